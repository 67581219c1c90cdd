using Allabex.Orchard.Libs.EgrulServiceClient.Models;
using System.Threading.Tasks;

namespace Allabex.Orchard.Libs.EgrulServiceClient.Services
{
    /// <summary>
    /// Both lookups send the same request and share one cache keyed by the raw search string.
    /// </summary>
    public interface IEgrulService
    {
        /// <summary>
        /// Получить информацию по юридическому лицу по ИНН
        /// </summary>
        /// <param name="Inn">ИНН юридического лица</param>
        /// <returns></returns>
        public Task<OrgInfo> GetOrgInfoByInnAsync(string Inn);


        /// <summary>
        /// Получить информацию по юридическому лицу по ОГРН
        /// </summary>
        /// <param name="Ogrn">ОГРН юридического лица</param>
        /// <returns></returns>
        public Task<OrgInfo> GetOrgInfoByOgrnAsync(string Ogrn);


    }
}
