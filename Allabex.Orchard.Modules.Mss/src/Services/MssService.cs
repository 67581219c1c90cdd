/*
 * Supplies tenant data by calling IMssServiceClient: it finds the arendators behind a user's ESIA
 * profile, loads their contracts and notifications, and cuts these into filtered pages. Arendator
 * lists are cached by profile for the lifetime of the service instance, so repeat calls skip the
 * remote lookups. Each contract or notification query fetches the arendator's full list, by OGRN
 * when one is set and otherwise by SNILS, then filters and pages it in memory. GetActiveArendator
 * picks which arendator from such a list a caller works with.
 */
using System.Security.Claims;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Identity;
using Allabex.Orchard.Esia.Models;
using Allabex.Orchard.Libs.MssDomainModels;
using Allabex.Orchard.Libs.MssServiceClient.Service;
using Allabex.Orchard.Modules.Mss.Models;
using Allabex.Orchard.Modules.Mss.ViewModels;
using OrchardCore.Entities;
using OrchardCore.Users.Models;

namespace Allabex.Orchard.Modules.Mss.Services
{

    public class MssService : IMssService
    {
        private readonly UserManager<IUser> userManager;
        private readonly IMssServiceClient mssServiceClient;
        /// <summary>
        /// Holds each profile's arendator list, empty ones included, for the lifetime of this
        /// service; entries are only added, never removed.
        /// </summary>
        private readonly ConcurrentDictionary<EsiaUserProfile, IList<Arendator>> arendatorScopeCache;

        public MssService(UserManager<IUser> userManager, IMssServiceClient mssServiceClient)
        {
            this.userManager = userManager;
            this.mssServiceClient = mssServiceClient;
            arendatorScopeCache = new ConcurrentDictionary<EsiaUserProfile, IList<Arendator>>();
        }

        public async Task<IList<Arendator>> GetArendatorsAsync(EsiaUserProfile userProfile)
        {
            var ret = new List<Arendator>();

            // No profile means an empty list and no cache entry.
            if (userProfile == null)
            {
                return ret;
            }
            if (arendatorScopeCache.TryGetValue(userProfile, out var retCached))
            {
                return retCached;
            }

            // SNILS is looked up as given, even when blank, and its arendator comes first;
            // GetActiveArendator falls back to that first entry.
            var arendator = await mssServiceClient.GetArendatorInfoBySnils(userProfile.SNILS);
            if (arendator != null)
            {
                ret.Add(arendator);
            }

            if (!String.IsNullOrWhiteSpace(userProfile.OGRNS))
            {
                // Each comma-separated OGRN is trimmed and looked up in turn, so "A, B" queries
                // "A" then "B". Lookups that return null are dropped.
                var ogrns = userProfile.OGRNS.Split(',');
                foreach (var ogrn in ogrns)
                {
                    arendator = await mssServiceClient.GetArendatorInfoByOgrn(ogrn.Trim());
                    if (arendator != null)
                    {
                        ret.Add(arendator);
                    }
                }
            }

            // Stores by indexer, which replaces any entry written meanwhile by a concurrent call
            // for the same profile.
            arendatorScopeCache[userProfile] = ret;

            return ret;
        }

        public Task<IList<Arendator>> GetArendatorsAsync(User user)
        {
            // A null user passes a null profile on, which ends in an empty list.
            var esiaUserProfile = user?.As<EsiaUserProfile>();
            return GetArendatorsAsync(esiaUserProfile);
        }

        public async Task<IList<Arendator>> GetArendatorsAsync(ClaimsPrincipal user)
        {
            var userProfile = (await userManager.GetUserAsync(user)) as User;
            return await GetArendatorsAsync(userProfile);
        }

        public async Task<ContractsBunch> GetContractsBunchAsync(Arendator arendator, int start = 0,
            int limit = 0, ContractListOptions options = default,
            IEnumerable<string> getUniqueColumns = null)
        {
            // Clamps the page size to 1..100, so the default 0 becomes 1 and 250 becomes 100.
            limit = Math.Max(1, Math.Min(limit, 100));

            var contracts = await getContractsByArendatorAsync(arendator);
            var ret = new ContractsBunch
            {
                Start = start,
                Limit = limit,
                Total = contracts.Count,
                Contracts = new List<Contract>()
            };

            // Distinct values are collected from all contracts, before any filter. Only "type" and
            // "status" are recognized, in any letter case, and each key keeps the caller's
            // spelling. Other names are skipped, and the same name given twice makes
            // Dictionary.Add throw.
            if (getUniqueColumns != null)
            {
                ret.UniqueColumns = new Dictionary<string, List<string>>();
                foreach (var columnName in getUniqueColumns)
                {
                    switch (columnName.ToLower())
                    {
                        case "type":
                            ret.UniqueColumns.Add(columnName, contracts.Select(x => x.Type).Distinct().ToList());
                            break;
                        case "status":
                            ret.UniqueColumns.Add(columnName, contracts.Select(x => x.Status).Distinct().ToList());
                            break;
                    }
                }
            }
            // With any filter set, Status and Type must match exactly and Total becomes the number
            // of matches; with no filter, Total stays the full count.
            if (options != null && (!string.IsNullOrWhiteSpace(options.Status) || !string.IsNullOrWhiteSpace(options.Type) ||
                                    !string.IsNullOrWhiteSpace(options.Number)))
            {
                for (int i = 0; i < contracts.Count; i++)
                {
                    var result = contracts[i];
                    if (string.IsNullOrWhiteSpace(options.Status) || result.Status == options.Status)
                        if (string.IsNullOrWhiteSpace(options.Type) || result.Type == options.Type)
                        {
                            if (!string.IsNullOrWhiteSpace(options.Number))
                            {
                                var numberFilterEmpty = true;
                                // A Number wrapped in double quotes must equal the inner text or
                                // the quoted text itself, so a quoted A1 matches only A1. An
                                // unquoted Number matches any contract number that contains it, so
                                // A1 also matches A10.
                                if (options.Number.Length > 1 && options.Number.StartsWith('\"') && options.Number.EndsWith('\"'))
                                {
                                    if (result.Number == options.Number.Substring(1, options.Number.Length - 2) || result.Number == options.Number)
                                        numberFilterEmpty = false;
                                    if (numberFilterEmpty)
                                        continue;
                                }
                                else if (!result.Number.Contains(options.Number))
                                    continue;
                            }
                            ret.Contracts.Add(result);
                        }
                }

                ret.Total = ret.Contracts.Count;

                // A Start at or past the last match restarts at the first page: 3 matches with
                // Start 20 return all 3 matches with Start 0.
                if(ret.Total <= ret.Start)
                {
                    ret.Start = 0;
                }
                ret.Contracts = ret.Contracts.Skip(ret.Start).Take(ret.Limit).ToList();
            }
            else
            {
                // Unfiltered paging keeps Start as given, so a Start past the end yields an empty
                // page.
                ret.Contracts = contracts.Skip(ret.Start).Take(ret.Limit).ToList();
            }

            return ret;
        }

        /// <summary>
        /// Loads all of the arendator's contracts and returns the one with this Id, or null when
        /// none matches.
        /// </summary>
        public async Task<Contract> GetContractAsync(Arendator arendator, long id)
        {
            var contracts = await getContractsByArendatorAsync(arendator);
            return contracts
                .Where(x => x.Id == id)
                .FirstOrDefault();
        }

        public async Task<NotificationsBunch> GetNotificationsBunchAsync(Arendator arendator, int start = 0, int limit = 0, NotificationListOptions options = null)
        {
            limit = Math.Max(1, Math.Min(limit, 100));

            var notifications = await getNotificationsByArendatorAsync(arendator);
            var ret = new NotificationsBunch
            {
                Start = start,
                Limit = limit,
                Total = notifications.Count,
                Notifications = new List<Notification>()
            };

            // Only a non-blank Title filters: notifications whose Theme contains it, compared
            // case-sensitively, are kept. Total and Start are then reset as they are for
            // contracts.
            if (options != null && !string.IsNullOrWhiteSpace(options.Title))
            {
                for (int i = 0; i < notifications.Count; i++)
                {
                    var result = notifications[i];
                    if (string.IsNullOrWhiteSpace(options.Title) || result.Theme.Contains(options.Title))
                        ret.Notifications.Add(result);
                }

                ret.Total = ret.Notifications.Count;

                if (ret.Total <= ret.Start)
                {
                    ret.Start = 0;
                }
                ret.Notifications = ret.Notifications.Skip(ret.Start).Take(ret.Limit).ToList();
            }
            else
            {
                ret.Notifications = notifications.Skip(ret.Start).Take(ret.Limit).ToList();
            }

            return ret;
        }

        public async Task<IList<ContractOperation>> GetContractOperationsAsync(long id)
        {
            return await mssServiceClient.GetContractOperations(id);
        }

        /// <summary>
        /// Подтягивает уведомления по арендатору из Сервиса доступа к данным МИС 
        /// </summary>
        /// <param name="arendator">Контрагент</param>
        /// <returns>Список уведомлений по арендатору</returns>
        private async Task<IList<Notification>> getNotificationsByArendatorAsync(Arendator arendator)
        {
            // OGRN takes precedence over SNILS, and a null reply becomes an empty list so callers
            // can count and page it.
            IList<Notification> ret;
            if (!String.IsNullOrEmpty(arendator.Ogrn))
            {
                ret = await mssServiceClient.GetNotificationsByOgrn(arendator.Ogrn);
            }
            else
            {
                ret = await mssServiceClient.GetNotificationsBySnils(arendator.Snils);
            }

            if (ret == null)
            {
                ret = new List<Notification>();
            }

            return ret;
        }
        /// <summary>
        /// Подтягивает из Сервиса доступа к данным МИС все договоры арендатора.
        /// </summary>
        /// <param name="arendator">Контрагент</param>
        /// <returns>Список договоров арендатора</returns>
        private async Task<IList<Contract>> getContractsByArendatorAsync(Arendator arendator)
        {
            // Uses the same OGRN-first choice and null-to-empty rule as for notifications.
            IList<Contract> ret;
            if (!String.IsNullOrEmpty(arendator.Ogrn))
            {
                ret = await mssServiceClient.GetContractsByOgrn(arendator.Ogrn);
            }
            else
            {
                ret = await mssServiceClient.GetContractsBySnils(arendator.Snils);
            }

            if (ret == null)
            {
                ret = new List<Contract>();
            }

            return ret;
        }

        public async Task<object> UpdateAdditionalArendatorInfoAsync(Arendator arendator, ArendatorAdditionalInfo arendatorInfo)
        {
            // Sends the update by OGRN when the arendator has one, otherwise by SNILS, and returns
            // the client's reply unchanged.
            object ret;
            if (!String.IsNullOrEmpty(arendator.Ogrn))
            {
                ret = await mssServiceClient.UpdateArendatorAdditionalInfoByOgrn(arendator.Ogrn, arendatorInfo);
            }
            else
            {
                ret = await mssServiceClient.UpdateArendatorAdditionalInfoBySnils(arendator.Snils, arendatorInfo);
            }
            return ret;
        }

        /// <summary>
        /// Returns the arendator whose Id equals CandidateId, else the first one. With Ids 5 and 9,
        /// candidate 9 gives the second and candidate 3 gives the first; null or empty input gives
        /// null.
        /// </summary>
        public Arendator GetActiveArendator(IList<Arendator> arendators, long CandidateId)
        {
            if (arendators == null || arendators.Count == 0)
            {
                return null;
            }
            return arendators.Where(x => x.Id == CandidateId).FirstOrDefault() ?? arendators[0];
        }
    }
}
