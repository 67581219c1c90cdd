/*
 * Looks up an organization by INN or OGRN and caches each parsed result in a process-wide
 * dictionary keyed by the raw search string. Both public methods share one path. A cache hit
 * returns at once; otherwise the HTTP client fetches the response, OrgInfo.GetFromResponse maps
 * it, and the record is stored before it is returned.
 */
using Allabex.Orchard.Libs.EgrulServiceClient.Exceptions;
using Allabex.Orchard.Libs.EgrulServiceClient.Models;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Allabex.Orchard.Libs.EgrulServiceClient.Services
{
    public class EgrulService : IEgrulService
    {
        /// <summary>
        /// Static, so the cache outlives each scoped instance and is shared by all of them; nothing
        /// in this class removes entries.
        /// </summary>
        private static ConcurrentDictionary<string, OrgInfo> egrulServiceCache
            = new ConcurrentDictionary<string, OrgInfo>();

        private readonly IOrgInfoHttpClient orgInfoHttpClient;

        public EgrulService(IOrgInfoHttpClient orgInfoHttpClient)
        {
            this.orgInfoHttpClient = orgInfoHttpClient;
        }

        /// <summary>
        /// Получить информацию по юридическому лицу по ИНН
        /// </summary>
        /// <param name="Inn">ИНН юридического лица</param>
        /// <returns></returns>
        /// <exception cref="GetOrgInfoException"></exception>
        public Task<OrgInfo> GetOrgInfoByInnAsync(string Inn)
        {
            return GetOrgInfoAsync(Inn);
        }

        /// <summary>
        /// Получить информацию по юридическому лицу по ОГРН
        /// </summary>
        /// <param name="Ogrn">ОГРН юридического лица</param>
        /// <returns></returns>
        /// <exception cref="GetOrgInfoException"></exception>
        public Task<OrgInfo> GetOrgInfoByOgrnAsync(string Ogrn)
        {
            return GetOrgInfoAsync(Ogrn);
        }

        private async Task<OrgInfo> GetOrgInfoAsync(string InnOrOgrn)
        {
            if (egrulServiceCache.ContainsKey(InnOrOgrn))
            {
                return egrulServiceCache[InnOrOgrn];
            }
            var orgInfoResponse = await orgInfoHttpClient.FetchOrgInfoAsync(InnOrOgrn);
            if (orgInfoResponse != null)
            {
                var orgInfo = OrgInfo.GetFromResponse(orgInfoResponse);
                // Two concurrent misses for the same key both fetch. TryAdd keeps whichever record
                // arrives first, while each caller gets its own. Mapping errors from
                // GetFromResponse propagate as argument exceptions and are never cached.
                egrulServiceCache.TryAdd(InnOrOgrn, orgInfo);
                return orgInfo;
            }
            throw new GetOrgInfoException($"Не удалось получить информацию по организации: {InnOrOgrn}");
        }
    }
}
