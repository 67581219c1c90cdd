/*
 * Notification list page model with a filter by theme substring and a pager shape.
 */
using Allabex.Orchard.Libs.MssDomainModels;

namespace Allabex.Orchard.Modules.Mss.ViewModels
{
    /// <summary>
    /// Фильтр уведомлений по подстроке темы.
    /// </summary>
    public class NotificationListOptions
    {
        public string Title { get; set; }
    }

    public class NotificationListViewModel
    {
        public List<Notification> Notifications { get; set; }
        public NotificationListOptions Options { get; set; }
        /// <summary>
        /// A dynamic shape, so its members are checked only when the view runs.
        /// </summary>
        public dynamic Pager { get; set; }
    }
}
