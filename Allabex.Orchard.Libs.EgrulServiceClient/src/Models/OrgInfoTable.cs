using System.Collections.Generic;

namespace Allabex.Orchard.Libs.EgrulServiceClient.Models
{
    /// <summary>
    /// Информация об организации
    /// </summary>
    public class OrgInfoTable
    {
        /// <summary>
        /// Имя таблицы
        /// </summary>
        public string TableName { get; set; }

        /// <summary>
        /// Список колонок в таблице
        /// </summary>
        public List<string> Columns { get; set; }

        /// <summary>
        /// Список строк в таблице
        /// </summary>
        public List<List<object>> Rows { get; set; }
    }
}
