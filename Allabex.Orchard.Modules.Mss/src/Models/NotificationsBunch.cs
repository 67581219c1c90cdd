/*
 * One page of notifications with its paging numbers; Page and TotalPages are derived from them,
 * and both are 0 when Limit is not positive.
 */
using Allabex.Orchard.Libs.MssDomainModels;

namespace Allabex.Orchard.Modules.Mss.Models
{
    public class NotificationsBunch
    {
        public List<Notification> Notifications { get; set; }
        public int Start { get; set; }
        public int Limit { get; set; }
        public int Total { get; set; }
        public int Page
        {
            get
            {
                if (Limit <= 0) return 0;
                // A Start inside a page rounds down: Start 15 and Limit 10 give page 2.
                return Start / Limit + 1;
            }
        }
        
        public int TotalPages
        {
            get
            {
                if (Limit <= 0) return 0;
                if (Total <= 0) return 0;
                // Total 10 and Limit 10 give 1 page; Total 11 gives 2.
                return ((Total - 1) / Limit) + 1;
            }
        }
    }
}
