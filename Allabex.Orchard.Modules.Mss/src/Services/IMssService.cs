/*
 * Service behind the MSS pages: finds a user's tenants from an ESIA profile, an Orchard user or a
 * claims principal, returns paged bunches of contracts and notifications, single contracts and
 * their operations, and saves a tenant's extra details. GetActiveArendator picks one tenant from
 * the found list by a candidate id.
 */
using System.Security.Claims;
using Allabex.Orchard.Esia.Models;
using Allabex.Orchard.Libs.MssDomainModels;
using Allabex.Orchard.Modules.Mss.Models;
using Allabex.Orchard.Modules.Mss.ViewModels;
using OrchardCore.Users.Models;

namespace Allabex.Orchard.Modules.Mss.Services
{
    /// <summary>
    /// Арендаторы пользователя, их договоры, операции и уведомления для страниц модуля.
    /// </summary>
    public interface IMssService
    {
        /// <summary>
        /// Three overloads, one for each way a page can identify the user.
        /// </summary>
        Task<IList<Arendator>> GetArendatorsAsync(EsiaUserProfile userProfile);
        Task<IList<Arendator>> GetArendatorsAsync(User user);
        Task<IList<Arendator>> GetArendatorsAsync(ClaimsPrincipal user);
        /// <summary>
        /// Contracts and notifications are returned in bunches of start and limit, with list
        /// options as filters.
        /// </summary>
        Task<ContractsBunch> GetContractsBunchAsync(Arendator arendator, int start = 0, int limit = 0,
            ContractListOptions options = default, IEnumerable<string> getUniqueColumns = null);
        Task<Contract> GetContractAsync(Arendator arendator, long id);
        /// <summary>
        /// NotificationListOptions filters by a substring of the theme.
        /// </summary>
        Task<NotificationsBunch> GetNotificationsBunchAsync(Arendator arendator, int start = 0, int limit = 0, NotificationListOptions options = null);
        Task<IList<ContractOperation>> GetContractOperationsAsync(long id);
        Task<object> UpdateAdditionalArendatorInfoAsync(Arendator arendator, ArendatorAdditionalInfo arendatorInfo);
        Arendator GetActiveArendator(IList<Arendator> arendators, long CandidateId);
    }
}
