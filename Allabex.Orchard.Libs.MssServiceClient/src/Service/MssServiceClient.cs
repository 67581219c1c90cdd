/*
 * Maps domain lookups for contracts, tenant info, notifications and contract operations onto
 * request objects sent through IMssServiceHttpClient, and turns the typed rows that come back into
 * domain models. Contract and notification lookups by snils or ogrn check IMssServiceCache first;
 * on a miss they ask the service and store the result under the same key type and value unless the
 * answer carries an error. Tenant info and operation lookups do not use this cache. Each request
 * gets a new Guid, the same object name and "InternalEOD" flag, and a "type" value that selects
 * the dataset. Updates of extra phone and email go through a dictionary-shaped request instead.
 */
using System.Globalization;
using Allabex.Orchard.Libs.MssDomainModels;
using Allabex.Orchard.Libs.MssServiceClient.Models;
using Allabex.Orchard.Libs.MssServiceClient.Options;
using Microsoft.Extensions.Options;

namespace Allabex.Orchard.Libs.MssServiceClient.Service;

/// <summary>
///     Клиент сервиса МСС
/// </summary>
public class MssServiceClient : IMssServiceClient
{
    private readonly MssServiceConfig mssServiceConfig;
    private readonly IMssServiceHttpClient mssServiceHttpClient;
    private readonly IMssServiceCache mssServiceCache;

    /// <summary>
    /// The config is read and checked here, so a client with a blank Url or LicenseKey can't be
    /// built and fails at injection time, not on the first request.
    /// </summary>
    public MssServiceClient(IOptions<MssServiceConfig> options, IMssServiceHttpClient mssServiceHttpClient, IMssServiceCache mssServiceCache)
    {
        mssServiceConfig = options.Value;
        this.mssServiceHttpClient = mssServiceHttpClient;
        DoValidateConfig();
        this.mssServiceCache = mssServiceCache;
    }

    /// <summary>
    ///     Загрузка договоров
    /// </summary>
    public async Task<IList<Contract>> GetContractsBySnils(string snils)
    {
        // The cache is keyed by the pair ("snils", value), so a snils and an ogrn with equal text
        // never share an entry. A null result means a miss, but a cached empty list counts as a
        // hit and is returned without asking the service.
        var contracts = await mssServiceCache.GetContractsAsync("snils", snils);
        if (contracts is not null)
            return contracts;
        var request = new ServiceRequestObject
        {
            Guid = Guid.NewGuid(),
            ObjectName = "выписка",
            Values = new Dictionary<string, string>
            {
                { "type", "TPAL" },
                { "InternalEOD", "true" },
                { "snils", snils }
            }
        };
        var response = await mssServiceHttpClient.FetchDataAsync<ContractServiceResponseRow>(request);
        // On an error answer the rows may be null, and getContractsFromResponse then gives an
        // empty list, so callers get an empty list rather than an exception.
        contracts = getContractsFromResponse(response);
        // An error answer is not cached, so the next call asks the service again.
        if (!response.Error)
            await mssServiceCache.SetContractsAsync("snils", snils, contracts);
        return contracts;
    }

    /// <summary>
    /// Same flow as GetContractsBySnils with the key type "ogrn", including skipping the cache when
    /// the answer is an error.
    /// </summary>
    public async Task<IList<Contract>> GetContractsByOgrn(string ogrn)
    {
        var contracts = await mssServiceCache.GetContractsAsync("ogrn", ogrn);
        if (contracts is not null)
            return contracts;
        var request = new ServiceRequestObject
        {
            Guid = Guid.NewGuid(),
            ObjectName = "выписка",
            Values = new Dictionary<string, string>
            {
                { "type", "TPAL" },
                { "InternalEOD", "true" },
                { "ogrn", ogrn }
            }
        };
        var response = await mssServiceHttpClient.FetchDataAsync<ContractServiceResponseRow>(request);
        contracts = getContractsFromResponse(response);
        if (!response.Error)
            await mssServiceCache.SetContractsAsync("ogrn", ogrn, contracts);
        return contracts;
    }

    /// <summary>
    ///     Загрузить данные об арендаторе по его снилс
    /// </summary>
    public async Task<Arendator?> GetArendatorInfoBySnils(string snils)
    {
        // A blank snils returns null without a call, the same result as "not found" or a service
        // error from getArendatorFromResponse.
        if (string.IsNullOrWhiteSpace(snils))
            return null;
        // Only this method strips hyphens and spaces from the snils, e.g. "123-456-789 01" is sent
        // as "12345678901". The other snils lookups send the value as given, and their cache keys
        // use it unchanged.
        var request = new ServiceRequestObject
        {
            Guid = Guid.NewGuid(),
            ObjectName = "выписка",
            Values = new Dictionary<string, string>
            {
                { "type", "TINFO" },
                { "InternalEOD", "true" },
                { "snils", snils.Replace("-", "").Replace(" ", "") }
            }
        };
        var response =
            await mssServiceHttpClient.FetchDataAsync<ArendatorServiceResponseRow>(request);
        return getArendatorFromResponse(response);
    }

    /// <summary>
    /// Same as GetArendatorInfoBySnils, but the ogrn is sent without any normalising.
    /// </summary>
    public async Task<Arendator?> GetArendatorInfoByOgrn(string ogrn)
    {
        if (string.IsNullOrWhiteSpace(ogrn))
            return null;
        var request = new ServiceRequestObject
        {
            Guid = Guid.NewGuid(),
            ObjectName = "выписка",
            Values = new Dictionary<string, string>
            {
                { "type", "TINFO" },
                { "InternalEOD", "true" },
                { "ogrn", ogrn }
            }
        };
        var response =
            await mssServiceHttpClient.FetchDataAsync<ArendatorServiceResponseRow>(request);
        return getArendatorFromResponse(response);
    }

    /// <summary>
    ///     Загрузка писем
    /// </summary>
    public async Task<IList<Notification>> GetNotificationsBySnils(string snils)
    {
        // Same cache pattern as the contract lookups, in the notification part of
        // IMssServiceCache; errors are not stored.
        var notifications = await mssServiceCache.GetNotificationsAsync("snils", snils);
        if (notifications is not null)
            return notifications;
        var request = new ServiceRequestObject
        {
            Guid = Guid.NewGuid(),
            ObjectName = "выписка",
            Values = new Dictionary<string, string>
            {
                { "type", "MAI2L" },
                { "InternalEOD", "true" },
                { "snils", snils }
            }
        };
        var response = await mssServiceHttpClient.FetchDataAsync<NotificationServiceResponseRow>(request);
        notifications = getNotificationsFromResponse(response);
        if (!response.Error)
            await mssServiceCache.SetNotificationsAsync("snils", snils, notifications);
        return notifications;
    }

    public async Task<IList<Notification>> GetNotificationsByOgrn(string ogrn)
    {
        var notifications = await mssServiceCache.GetNotificationsAsync("ogrn", ogrn);
        if (notifications is not null)
            return notifications;
        var request = new ServiceRequestObject
        {
            Guid = Guid.NewGuid(),
            ObjectName = "выписка",
            Values = new Dictionary<string, string>
            {
                { "type", "MAI2L" },
                { "InternalEOD", "true" },
                { "ogrn", ogrn }
            }
        };
        var response = await mssServiceHttpClient.FetchDataAsync<NotificationServiceResponseRow>(request);
        notifications = getNotificationsFromResponse(response);
        if (!response.Error)
            await mssServiceCache.SetNotificationsAsync("ogrn", ogrn, notifications);
        return notifications;
    }

    /// <summary>
    /// The contract id goes into "pcLink" as invariant-free ToString text. The result is not cached
    /// here, and the error flag is dropped, so a failed call shows up as an empty list.
    /// </summary>
    public async Task<IList<ContractOperation>> GetContractOperations(long contractId)
    {
        var request = new ServiceRequestObject
        {
            Guid = Guid.NewGuid(),
            ObjectName = "выписка",
            Values = new Dictionary<string, string>
            {
                { "type", "OPERL" },
                { "InternalEOD", "true" },
                { "pcLink", contractId.ToString() }
            }
        };
        var response =
            await mssServiceHttpClient.FetchDataAsync<ContractOperationServiceResponseRow>(request);
        return getContractOperationsFromResponse(response);
    }

    private IList<Notification> getNotificationsFromResponse(ServiceResponse<NotificationServiceResponseRow> mssResponse)
    {
        var ret = new List<Notification>();
        // When Rows is null, for instance after a non-success HTTP status in readFromService, the
        // list stays empty. An unparsable or missing sent_at gives a null Sended, not an
        // exception.
        if (mssResponse.Rows is not null)
            foreach (var msgRow in mssResponse.Rows)
            {
                var notification = new Notification
                {
                    Id = msgRow.link,
                    Sended = parseDate(msgRow.sent_at),
                    Theme = msgRow.theme,
                    Text = msgRow.text
                };
                ret.Add(notification);
            }

        return ret;
    }

    private Arendator? getArendatorFromResponse(ServiceResponse<ArendatorServiceResponseRow> mssResponse)
    {
        // Null, an error flag and an empty row set all give null, so callers can't tell "not
        // found" from a failed call. Only the first row is used; any further rows are ignored.
        if (mssResponse == null)
            return null;
        if (mssResponse.Error)
            return null;
        if (mssResponse.Rows.Count == 0)
            return null;
        var arendatorRowResponse = mssResponse.Rows.First();
        // Type is ФизическоеЛицоИлиИП only when corr_type is exactly "ИП"; every other value, null
        // included, gives ЮридическоеЛицо. HasActiveAgreement is true only for the exact string
        // "1". The bank recipient reuses the short name sname.
        var arendator = new Arendator
        {
            Id = arendatorRowResponse.link,
            Type = arendatorRowResponse.corr_type
                   == "ИП"
                ? ArendatorType.ФизическоеЛицоИлиИП
                : ArendatorType.ЮридическоеЛицо,
            Snils = arendatorRowResponse.snils,
            Ogrn = arendatorRowResponse.ogrn,
            Inn = arendatorRowResponse.inn,
            Kpp = arendatorRowResponse.cppu,
            ShortName = arendatorRowResponse.sname,
            FullName = arendatorRowResponse.name,
            LegalAddress = arendatorRowResponse.corr_address,
            RealAddress = arendatorRowResponse.postal_address,
            Phone = arendatorRowResponse.corr_phone,
            Email = arendatorRowResponse.corr_email,
            HeadPosition = arendatorRowResponse.boss_dol,
            HeadFullName = arendatorRowResponse.fio_boss,
            BankDetails = new BankDetails
            {
                Recipient = arendatorRowResponse.sname,
                BankName = arendatorRowResponse.in_bank,
                Bik = arendatorRowResponse.bank_bik,
                CorrAccount = arendatorRowResponse.corr_acc,
                Account = arendatorRowResponse.ras_account
            },
            IdentificationDocument =
                $"{arendatorRowResponse.doc_type} {arendatorRowResponse.doc_ser} {arendatorRowResponse.doc_num}",
            HasActiveAgreement = arendatorRowResponse.has_active_agreement == "1"
        };
        return arendator;
    }


    private IList<Contract> getContractsFromResponse(ServiceResponse<ContractServiceResponseRow> mssResponse)
    {
        var ret = new List<Contract>();
        // Rows are sorted by the raw a_date text, which for yyyyMMdd strings is date order, then
        // by number and link, so contracts on the same date come out in a fixed order between
        // calls.
        if (mssResponse.Rows is not null)
            foreach (var row in mssResponse.Rows.OrderBy(x => x.a_date).ThenBy(x => x.a_number).ThenBy(x => x.link))
            {
                // All four dates go through parseDate, so each one is null when the field is
                // missing or not in yyyyMMdd form. DateCancel being null is the usual case for a
                // contract that was never cancelled.
                var contract = new Contract
                {
                    Id = row.link,
                    Type = row.a_type_n,
                    Mode = row.mode,
                    Number = row.a_number,
                    Date = parseDate(row.a_date),
                    Status = row.a_status_name,
                    PayPeriod = row.nach_p_name,
                    DateStart = parseDate(row.a_date_b),
                    DateEnd = parseDate(row.a_date_e),
                    DateCancel = parseDate(row.a_date_canc),
                    Landlord = row.corr_n2,
                    AboutObject = row.obj_n,
                    AboutArea = row.area,
                    AboutAddress = row.obj_addr,
                    AboutSumma = row.summa,
                    DebtBase = row.saldo_a,
                    DebtPenalties = row.saldo_p,
                    DebtPercentsForUse = row.saldo_prc,
                    DebtPercentsForInstalments = row.saldo_ras,
                    DebtFines = row.saldo_s,
                    BenefitName = row.benefit_name,
                    DelayName = row.delay_name,
                    ExecutorFullName = row.isp,
                    ExecutorPosition = row.post,
                    ExecutorPhone = row.phone,
                    PaymentDetails = new PaymentDetails
                    {
                        Payee = row.rec,
                        INN = row.inn,
                        CPPU = row.cppu,
                        OKTMO = row.cate,
                        OKTMOpen = row.cate_p,
                        BankAccount = row.bs,
                        TreasuryAccount = row.ks,
                        BankName = row.bank_n,
                        BICtofk = row.bic,
                        KBK = row.kbk,
                        KBKpen = row.kbk_p
                    }
                };

                ret.Add(contract);
            }

        return ret;
    }

    private IList<ContractOperation> getContractOperationsFromResponse(
        ServiceResponse<ContractOperationServiceResponseRow> mssResponse)
    {
        var ret = new List<ContractOperation>();
        // Rows keep the order the service sends; unlike contracts they are not sorted.
        if (mssResponse.Rows is not null)
            foreach (var row in mssResponse.Rows)
            {
                var contractOperation = new ContractOperation
                {
                    Id = row.link,
                    ContractId = row.pcLink,
                    OperationType = row.otype,
                    Date = parseDate(row.rdate),
                    Note = row.dnote,
                    Period = row.period,
                    SumA = row.sum_a,
                    SumP = row.sum_p,
                    SumS = row.sum_s,
                    SumPrc = row.sum_prc,
                    SumRas = row.sum_ras
                };
                ret.Add(contractOperation);
            }

        return ret;
    }

    /// <summary>
    ///     Преобразование строки из ЗЭД в дату
    /// </summary>
    /// <param name="yyyymmdd">Дата в формате ЗЭД yyyyMMdd</param>
    /// <returns>DateTime</returns>
    private DateTime? parseDate(string yyyymmdd)
    {
        DateTime result;
        // Only exact eight-digit yyyyMMdd text parses, e.g. "20240131" gives 31 January. Null,
        // empty and strings with separators such as "2024-01-31" give null.
        if (DateTime.TryParseExact(yyyymmdd, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
            return result;
        else
            return null;
    }

    /// <summary>
    ///     Метод для проверки заданы ли все необходимы параметры для выполнения запросов к сервисной шине
    /// </summary>
    /// <exception cref="OptionsValidationException">Выкидываем если не задано</exception>
    private void DoValidateConfig()
    {
        // Only Url and LicenseKey are checked; the database fields used in readFromService may
        // still be empty.
        if (string.IsNullOrWhiteSpace(mssServiceConfig.Url) || string.IsNullOrWhiteSpace(mssServiceConfig.LicenseKey))
            throw new OptionsValidationException("MssServiceConfig", typeof(MssServiceConfig),
                new[] { "Настройки для MssServiceConfig не заданы" });
    }

    /// <summary>
    /// Sends one record with both identifiers; the unused one is an empty string, set by the public
    /// wrappers. The result is true when the service reports no error; returned rows are ignored.
    /// </summary>
    private async Task<bool> UpdateArendatorAdditionalInfo(string snils, string ogrn, ArendatorAdditionalInfo arendatorInfo)
    {
        // The nested dictionaries give the additionals/additional/name-value shape that XmlHelper
        // turns into XML under the root name passed below; phone and email are always both sent,
        // even when null.
        Dictionary<string, object> dict = new()
        {
            { "snils", snils },
            { "ogrn", ogrn },
            {
                "additionals", new Dictionary<string, object>
                {
                    {
                        "additional", new List<Dictionary<string, object>>()
                        {
                            new()
                            {
                                { "name", "additional_phone" },
                                { "value", arendatorInfo.Phone }
                            },
                            new()
                            {
                                { "name", "additional_mail" },
                                { "value", arendatorInfo.Email }
                            },
                        }
                    }
                }
            }
        };
        // This path goes through FetchDataByDictAsync, which has no memory cache or semaphore, so
        // each update reaches the service.
        var httpResponse = await mssServiceHttpClient.FetchDataByDictAsync<ServiceResponseRow>(dict,"lka_corr_additional",Guid.NewGuid());
        return !httpResponse.Error;
    }

    public Task<bool> UpdateArendatorAdditionalInfoByOgrn(string ogrn, ArendatorAdditionalInfo arendatorInfo)
    {
        // Updating by ogrn sends an empty snils.
        return UpdateArendatorAdditionalInfo("",ogrn,arendatorInfo);
    }

    public Task<bool> UpdateArendatorAdditionalInfoBySnils(string snils, ArendatorAdditionalInfo arendatorInfo)
    {
        // Updating by snils sends an empty ogrn.
        return UpdateArendatorAdditionalInfo(snils,"",arendatorInfo);
    }
}
