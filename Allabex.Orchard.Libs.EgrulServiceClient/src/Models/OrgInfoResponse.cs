using System.Collections.Generic;

namespace Allabex.Orchard.Libs.EgrulServiceClient.Models
{
    /// <summary>
    /// Класс описывает ответ от сервиса
    /// </summary>
    public class OrgInfoResponse
    {
        /// <summary>
        /// Список данных
        /// </summary>
        public List<OrgInfoTable> Data { get; set; }

        /// <summary>
        /// Информация об ошибке
        /// </summary>
        public string ErrorMsg { get; set; }

    }
}
