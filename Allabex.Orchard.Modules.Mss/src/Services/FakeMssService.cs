/*
 * Serves made-up but repeatable arendator and contract data through IMssService without any
 * outside calls. Each arendator is hashed once with SHA-256 over its Ogrn and Snils into a
 * non-negative number, which is cached per service instance. That number fixes how many contracts
 * the arendator has. Offset by a contract's index, it also fixes every field of that contract. As
 * a result, the list call and GetContractAsync rebuild the same contract for the same index, so a
 * detail view agrees with the list without stored data.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Identity;
using Allabex.Orchard.Esia.Models;
using Allabex.Orchard.Libs.MssDomainModels;
using Allabex.Orchard.Libs.MssServiceClient.Service;
using Allabex.Orchard.Modules.Mss.Models;
using Allabex.Orchard.Modules.Mss.ViewModels;
using OrchardCore.Entities;
using OrchardCore.Users.Models;
using System.Text.RegularExpressions;

namespace Allabex.Orchard.Modules.Mss.Services
{
    public class FakeMssService : IMssService
    {
        private readonly UserManager<IUser> userManager;
        /// <summary>
        /// Memoizes the hash number per arendator, looked up by Arendator's own equality, so list
        /// and detail calls reuse it instead of rehashing.
        /// </summary>
        private Dictionary<Arendator, int> cacheArendatorUid = new Dictionary<Arendator, int>();

        public FakeMssService(UserManager<IUser> userManager)
        {
            this.userManager = userManager;
        }

        /// <summary>
        /// Builds an arendator of type Separated whose text fields are the SNILS behind a
        /// field-name prefix; for example, SNILS 123 gives Inn "Inn123". No lookup happens.
        /// </summary>
        private async Task<Arendator> GetArendatorBySnilsAsync(string snils)
        {
            return await Task.FromResult(new Arendator
            {
                Type = ArendatorType.Separated,
                Snils = snils,
                Inn = $"Inn{snils}",
                Kpp = $"Kpp{snils}",
                ShortName = $"ShortName{snils}",
                FullName = $"FullName{snils}",
                LegalAddress = $"LegalAddress{snils}",
                RealAddress = $"RealAddress{snils}",
                Phone = $"Phone{snils}",
                Email = $"Email{snils}",
                HeadPosition = $"HeadPosition{snils}",
                HeadFullName = $"HeadFullName{snils}",
                BankDetails = new BankDetails
                {
                    BankName = $"Bank{snils}"
                },
                IdentificationDocument = $"Document{snils}"
            });
        }

        /// <summary>
        /// Reuses the SNILS builder with the OGRN as the suffix, then turns the result into a Legal
        /// arendator with Snils cleared and Ogrn set, so its hash key becomes the OGRN alone.
        /// </summary>
        private async Task<Arendator> GetArendatorByOgrnAsync(string ogrn)
        {
            var ret = await GetArendatorBySnilsAsync(ogrn);
            ret.Type = ArendatorType.Legal;
            ret.Snils = null;
            ret.Ogrn = ogrn;

            return ret;
        }

        public async Task<IList<Arendator>> GetArendatorsAsync(EsiaUserProfile userProfile)
        {
            var ret = new List<Arendator>();

            // A non-blank SNILS wins even when OGRNS is also filled, so a returned list always
            // holds exactly one arendator.
            if (!String.IsNullOrWhiteSpace(userProfile.SNILS))
            {
                // Физ.лицо
                ret.Add(await GetArendatorBySnilsAsync(userProfile.SNILS));
            }
            else if (!String.IsNullOrWhiteSpace(userProfile.OGRNS))
            {
                // Only the first comma-separated OGRN is used, untrimmed: "A, B" gives "A".
                var ogrns = userProfile.OGRNS.Split(',');
                // Юр.лицо
                ret.Add(await GetArendatorByOgrnAsync(ogrns[0]));
            }
            else
            {
                throw new ArgumentOutOfRangeException();
            }

            return ret;
        }

        public Task<IList<Arendator>> GetArendatorsAsync(User user)
        {
            var esiaUserProfile = user.As<EsiaUserProfile>();
            return GetArendatorsAsync(esiaUserProfile);
        }

        public async Task<IList<Arendator>> GetArendatorsAsync(ClaimsPrincipal user)
        {
            var userProfile = (await userManager.GetUserAsync(user)) as User;
            return await GetArendatorsAsync(userProfile);
        }

        public async Task<ContractsBunch> GetContractsBunchAsync(Arendator arendator, int start = 0,
            int limit = 10, ContractListOptions options = default,
            IEnumerable<string> getUniqueColumns = null)
        {
            // Clamps the page size to 1..100: 0 becomes 1 and 250 becomes 100.
            limit = Math.Max(1, Math.Min(limit, 100));

            var arendatorUid = getArendatorUid(arendator);
            // Most arendators get 0 to 12 contracts. When uid % 16 is 13 to 15, the count is uid %
            // 777 instead; for example, uid 29 gives 29 % 16 = 13 and so 29 contracts.
            int total = arendatorUid % 16;
            if (total > 12)
                total = arendatorUid % 777;

            var ret = new ContractsBunch
            {
                Start = start,
                Limit = limit,
                Total = total,
                Contracts = new List<Contract>()
            };
            // With any filter set, every contract is generated and matched exactly on Status, Type
            // and Number before paging, so Total counts the matches rather than all contracts.
            if (options != null && (!string.IsNullOrWhiteSpace(options.Status) || !string.IsNullOrWhiteSpace(options.Type) ||
                                    !string.IsNullOrWhiteSpace(options.Number)))
            {
                for (int i = 0; i < total; i++)
                {
                    var result = this.MockGenerateContract(arendator, i);
                    if (string.IsNullOrWhiteSpace(options.Status) || result.Status == options.Status)
                        if (string.IsNullOrWhiteSpace(options.Type) || result.Type == options.Type)
                            if (string.IsNullOrWhiteSpace(options.Number) || result.Number == options.Number)
                                ret.Contracts.Add(result);
                }

                ret.Total = ret.Contracts.Count;

                // A Start at or past the last match falls back to the first page instead of an
                // empty one; for example, 4 matches with Start 10 restart at 0.
                if(ret.Total <= ret.Start)
                {
                    ret.Start = 0;
                }
                ret.Contracts = ret.Contracts.Skip(ret.Start).Take(ret.Limit).ToList();
            }
            else
            {
                // Without filters, only the requested window is generated: start 10, limit 10 and
                // 14 contracts give indices 10 to 13. A start past the total gives an empty list,
                // and Total stays unchanged.
                for (int i = start; i < Math.Min(total, start+limit); i++)
                {
                    var mock = this.MockGenerateContract(arendator, i);
                    ret.Contracts.Add(mock);
                }
            }

            return await Task.FromResult(ret);
        }

        public async Task<Contract> GetContractAsync(Arendator arendator, string id)
        {
            // The index is taken from the trailing digits after the last hyphen, e.g. "x-7" gives
            // 7; "x-" does not match.
            Match match = Regex.Match(id, "-(\\d+)$");
            if (!match.Success)
            {
                throw new ArgumentException("Некорректный параметр", nameof(id));
            }
            int i = Convert.ToInt32(match.Groups[1].Value);
            return await Task.FromResult(this.MockGenerateContract(arendator, i));
        }

        /// <summary>
        /// Returns the cached number when present. Otherwise it hashes Ogrn concatenated with Snils
        /// (a null part adds nothing) and keeps the absolute value of the first four hash bytes
        /// read as an int.
        /// </summary>
        private int getArendatorUid(Arendator arendator)
        {
            if (cacheArendatorUid.ContainsKey(arendator))
            {
                return cacheArendatorUid[arendator];
            }
            using (var sha256 = SHA256.Create())
            {
                var key = arendator.Ogrn + arendator.Snils;
                var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(key));
                var ret = Math.Abs(BitConverter.ToInt32(hash));
                cacheArendatorUid[arendator] = ret;
                return ret;
            }
        }

        private Contract MockGenerateContract(Arendator arendator, int i)
        {
            // Each index shifts the base number by 7717, so contracts of one arendator differ from
            // each other while staying reproducible for the same index.
            var arendatorUid = Math.Abs(getArendatorUid(arendator) + i * 7717);

            // For example, base 100 and index 1 give 7817, which yields Type1, Status2, AboutArea
            // 7817, AboutSumma 17000, DateStart 6 January, DateEnd 8 January and DateCancel 18
            // January. Each of those dates is null when the number divides by 11, 12 or 13
            // respectively. Id comes from string.GetHashCode, which .NET randomizes per process,
            // so Id is stable only within one run.
            return new Contract
            {
                Id = $"{arendator.Ogrn}{arendator.Snils}-{i}".GetHashCode(),
                Type = $"Type{arendatorUid % 4}",
                Mode = $"Way{arendatorUid}",
                Number = $"Number{arendatorUid}",
                Date = new DateTime(2022, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(arendatorUid),
                Status = $"Status{arendatorUid % 5}",
                PayPeriod = $"PayPeriod{arendatorUid}",
                DateStart = arendatorUid%11 == 0 ? null : new DateTime(2022, 1, 1 + arendatorUid % 21),
                DateEnd = arendatorUid%12 == 0 ? null : new DateTime(2022, 1, 1 + arendatorUid % 22),
                DateCancel = arendatorUid%13 == 0 ? null : new DateTime(2022, 1, 1 + arendatorUid % 30),
                Landlord = $"Landlord{arendatorUid}",
                AboutObject = $"AboutObject{arendatorUid}",
                AboutArea = arendatorUid % 20000,
                AboutAddress = $"AboutAddress{arendatorUid}",
                AboutSumma = (arendatorUid % 100) * 1000,
                DebtBase = arendatorUid,
                DebtPenalties = arendatorUid % 1 * 1000,
                DebtPercentsForUse = arendatorUid,
                DebtPercentsForInstalments = arendatorUid,
                DebtFines = arendatorUid,
                BenefitName = $"Privileges{arendatorUid}",
                DelayName = $"Postponements{arendatorUid}",
                ExecutorFullName = $"ExecutorFullName{arendatorUid}",
                ExecutorPosition = $"ExecutorPosition{arendatorUid}",
                ExecutorPhone = $"ExecutorPhone{arendatorUid}",
            };
        }

        public Task<Contract> GetContractAsync(Arendator arendator, long id)
        {
            throw new NotImplementedException();
        }

        public Task<NotificationsBunch> GetNotificationsBunchAsync(Arendator arendator, int start = 0, int limit = 0, NotificationListOptions options = null)
        {
            throw new NotImplementedException();
        }

        public Task<IList<ContractOperation>> GetContractOperationsAsync(long id)
        {
            throw new NotImplementedException();
        }

        public Task<object> UpdateAdditionalArendatorInfoAsync(Arendator arendator, ArendatorAdditionalInfo arendatorInfo)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Ignores CandidateId and picks the first arendator, or returns null for a null or empty
        /// list.
        /// </summary>
        public Arendator GetActiveArendator(IList<Arendator> arendators, long CandidateId)
        {
            if (arendators == null || arendators.Count == 0)
            {
                return null;
            }
            return arendators[0];
        }
    }
}
