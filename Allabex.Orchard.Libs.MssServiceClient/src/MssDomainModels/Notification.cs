/*
 * A letter sent to a tenant, with its send time, theme and text.
 */
namespace Allabex.Orchard.Libs.MssDomainModels;

/// <summary>
///     Уведомление (письмо) арендатору
/// </summary>
public class Notification
{
    public long Id { get; set; }
    public DateTime? Sended { get; set; }
    public string Theme { get; set; }
    public string Text { get; set; }
}
