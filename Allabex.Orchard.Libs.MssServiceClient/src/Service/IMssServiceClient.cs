/*
 * Lookup of a tenant, their contracts and notifications by SNILS or by OGRN, plus a contract's
 * operations and updates of a tenant's extra details.
 */
using Allabex.Orchard.Libs.MssDomainModels;

namespace Allabex.Orchard.Libs.MssServiceClient.Service;

/// <summary>
///     Клиент сервиса МСС
/// </summary>
public interface IMssServiceClient
{
    Task<IList<Contract>> GetContractsBySnils(string snils);
    Task<IList<Contract>> GetContractsByOgrn(string ogrn);
    /// <summary>
    /// Null means no tenant was found for the key.
    /// </summary>
    Task<Arendator?> GetArendatorInfoBySnils(string snils);
    Task<Arendator?> GetArendatorInfoByOgrn(string ogrn);
    Task<IList<Notification>> GetNotificationsBySnils(string snils);
    Task<IList<Notification>> GetNotificationsByOgrn(string ogrn);
    Task<IList<ContractOperation>> GetContractOperations(long contractId);
    /// <summary>
    /// The bool reports whether the update went through.
    /// </summary>
    Task<bool> UpdateArendatorAdditionalInfoByOgrn(string ogrn, ArendatorAdditionalInfo arendatorInfo);
    Task<bool> UpdateArendatorAdditionalInfoBySnils(string snils, ArendatorAdditionalInfo arendatorInfo);
}
