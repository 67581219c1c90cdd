/*
 * Holds the lookup service's endpoint URL and license key, bound from configuration.
 */
namespace Allabex.Orchard.Modules.Mss.Options
{
    public class EgrulServiceConfig
    {
        public string Url { get; set; }

        public string LicenseKey { get; set; }
    }
}
