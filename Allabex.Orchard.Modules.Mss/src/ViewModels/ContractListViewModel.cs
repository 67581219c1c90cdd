using Allabex.Orchard.Libs.MssDomainModels;

namespace Allabex.Orchard.Modules.Mss.ViewModels
{
    /// <summary>
    /// Фильтр списка договоров: пустое поле не фильтрует; номер в кавычках ищется точно.
    /// </summary>
    public class ContractListOptions
    {
        public string Status { get; set; }
        public string Type { get; set; }
        public string Number { get; set; }
    }

    /// <summary>
    /// Страница списка договоров активного арендатора; FilterOptions - значения для выбора в
    /// фильтрах по всем договорам.
    /// </summary>
    public class ContractListViewModel
    {
        public Arendator ActiveArendator { get; set; }
        public List<Contract> Contracts { get; set; }
        public Dictionary<string, List<string>> FilterOptions { get; set; }
        public ContractListOptions Options { get; set; }
        public dynamic Pager { get; set; }
    }
}
