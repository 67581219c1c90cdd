/*
 * Row types for the MSS service extracts TPAL, TINFO, MAI2L and OPERL, one class per extract, each
 * derived from ServiceResponseRow as the generic transport methods require. Properties are named
 * after the service's columns and not after the domain models. Almost every column is kept as a
 * string, including dates, while Contract, ContractOperation and Notification hold DateTime? and
 * named properties, so a mapping step sits between the two.
 */
namespace Allabex.Orchard.Libs.MssServiceClient.Models;

/// <summary>
///     Строка выписки TPAL (договор)
/// </summary>
public class ContractServiceResponseRow : ServiceResponseRow
{
    public string a_type_n { get; set; }
    public string mode { get; set; }
    public string a_number { get; set; }
    public string a_date { get; set; }
    public string a_status_name { get; set; }
    public string nach_p_name { get; set; }
    public string a_date_b { get; set; }
    public string a_date_e { get; set; }
    public string a_date_canc { get; set; }
    public string corr_n2 { get; set; }
    public string obj_n { get; set; }
    /// <summary>
    /// Area and money columns are decimal here, unlike the other columns.
    /// </summary>
    public decimal area { get; set; }
    public string obj_addr { get; set; }
    public decimal summa { get; set; }
    public decimal saldo_a { get; set; }
    public decimal saldo_p { get; set; }
    public decimal saldo_prc { get; set; }
    public decimal saldo_ras { get; set; }
    public decimal saldo_s { get; set; }
    public string benefit_name { get; set; }
    public string delay_name { get; set; }
    public string isp { get; set; }
    public string post { get; set; }
    public string phone { get; set; }
    public string rec { get; set; }
    public string inn { get; set; }
    public string cppu { get; set; }
    public string cate { get; set; }
    public string cate_p { get; set; }
    public string bs { get; set; }
    public string ks { get; set; }
    public string bank_n { get; set; }
    public string bic { get; set; }
    public string kbk { get; set; }
    public string kbk_p { get; set; }
}

/// <summary>
///     Строка выписки TINFO (арендатор)
/// </summary>
public class ArendatorServiceResponseRow : ServiceResponseRow
{
    /// <summary>
    /// Every column of this extract is a string, including has_active_agreement, so any flag or
    /// number in it needs parsing by its reader.
    /// </summary>
    public string corr_type { get; set; }
    public string snils { get; set; }
    public string ogrn { get; set; }
    public string inn { get; set; }
    public string cppu { get; set; }
    public string sname { get; set; }
    public string name { get; set; }
    public string corr_address { get; set; }
    public string postal_address { get; set; }
    public string corr_phone { get; set; }
    public string corr_email { get; set; }
    public string boss_dol { get; set; }
    public string fio_boss { get; set; }
    public string in_bank { get; set; }
    public string bank_bik { get; set; }
    public string corr_acc { get; set; }
    public string ras_account { get; set; }
    public string doc_type { get; set; }
    public string doc_ser { get; set; }
    public string doc_num { get; set; }
    public string has_active_agreement { get; set; }
}

/// <summary>
///     Строка выписки MAI2L (уведомление)
/// </summary>
public class NotificationServiceResponseRow : ServiceResponseRow
{
    /// <summary>
    /// sent_at is a string here, while Notification.Sended is DateTime?.
    /// </summary>
    public string sent_at { get; set; }
    public string theme { get; set; }
    public string text { get; set; }
}

/// <summary>
///     Строка выписки OPERL (операция по договору)
/// </summary>
public class ContractOperationServiceResponseRow : ServiceResponseRow
{
    /// <summary>
    /// pcLink is the only long column; the sums are decimal and the date and period are strings.
    /// </summary>
    public long pcLink { get; set; }
    public string otype { get; set; }
    public string rdate { get; set; }
    public string dnote { get; set; }
    public string period { get; set; }
    public decimal sum_a { get; set; }
    public decimal sum_p { get; set; }
    public decimal sum_s { get; set; }
    public decimal sum_prc { get; set; }
    public decimal sum_ras { get; set; }
}
