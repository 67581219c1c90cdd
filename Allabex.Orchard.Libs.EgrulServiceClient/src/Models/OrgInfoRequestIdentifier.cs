namespace Allabex.Orchard.Libs.EgrulServiceClient.Models
{
    /// <summary>
    /// Класс указывает параметры запроса для получения информации
    /// </summary>
    /// <remarks>
    /// Необходимо для корректного формирования Identifier строки,
    /// который передаётся через form-data вторым параметром
    /// </remarks>
    /// <example>
    /// {\"objectcode\": \"DICTIONARY_CORR_EGRUL\", \"licensekey\": \"xxxxxxy================\", \"searchcode\":
    /// \"1234567890123\"}
    /// </example>
    internal class OrgInfoRequestIdentifier
    {
        /// <summary>
        /// Код объекта запроса
        /// </summary>
        public string objectcode { get; set; }

        /// <summary>
        /// Код компонента запроса
        /// </summary>
        public string searchcode { get; set; }

        /// <summary>
        /// Код лицензионного ключа
        /// </summary>
        public string licensekey { get; set; }
    }
}
