/*
 * One page of contracts with its paging numbers and optional distinct column values; Page and
 * TotalPages are derived from them, and both are 0 when Limit is not positive.
 */
using Allabex.Orchard.Libs.MssDomainModels;

namespace Allabex.Orchard.Modules.Mss.Models
{
    public class ContractsBunch
    {
        public List<Contract> Contracts { get; set; }
        public int Start { get; set; }
        public int Limit { get; set; }
        public int Total { get; set; }
        public Dictionary<string, List<string>> UniqueColumns { get; set; }
        public int Page
        {
            get
            {
                if (Limit <= 0) return 0;
                // Start 20 and Limit 10 give page 3.
                return Start / Limit + 1;
            }
        }
        
        public int TotalPages
        {
            get
            {
                if (Limit <= 0) return 0;
                if (Total <= 0) return 0;
                // Rounds up: Total 21 and Limit 10 give 3 pages.
                return ((Total - 1) / Limit) + 1;
            }
        }
    }
}
