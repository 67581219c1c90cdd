/*
 * Domain model of a tenant's contract with its dates, leased object, debts, executor contacts and
 * payment details.
 */
namespace Allabex.Orchard.Libs.MssDomainModels;

/// <summary>
///     Договор арендатора
/// </summary>
public class Contract
{
    public long Id { get; set; }
    public string Type { get; set; }
    public string Mode { get; set; }
    public string Number { get; set; }
    /// <summary>
    /// Nullable, so a contract can lack any of these dates.
    /// </summary>
    public DateTime? Date { get; set; }
    public string Status { get; set; }
    public string PayPeriod { get; set; }
    public DateTime? DateStart { get; set; }
    public DateTime? DateEnd { get; set; }
    public DateTime? DateCancel { get; set; }
    public string Landlord { get; set; }
    public string AboutObject { get; set; }
    /// <summary>
    /// Decimal amounts default to 0 rather than null, so a missing value and a zero can't be told
    /// apart.
    /// </summary>
    public decimal AboutArea { get; set; }
    public string AboutAddress { get; set; }
    public decimal AboutSumma { get; set; }
    /// <summary>
    ///     Задолженность по арендной плате
    /// </summary>
    public decimal DebtBase { get; set; }
    /// <summary>
    ///     Задолженность по пеням
    /// </summary>
    public decimal DebtPenalties { get; set; }
    public decimal DebtPercentsForUse { get; set; }
    public decimal DebtPercentsForInstalments { get; set; }
    public decimal DebtFines { get; set; }
    public string BenefitName { get; set; }
    public string DelayName { get; set; }
    public string ExecutorFullName { get; set; }
    public string ExecutorPosition { get; set; }
    public string ExecutorPhone { get; set; }
    /// <summary>
    /// BillViewModelBuilder hands this object to the bill as the payee.
    /// </summary>
    public PaymentDetails PaymentDetails { get; set; }
}

/// <summary>
///     Платёжные реквизиты договора
/// </summary>
public class PaymentDetails
{
    /// <summary>
    /// Payee details printed on a bill.
    /// </summary>
    public string Payee { get; set; }
    public string INN { get; set; }
    public string CPPU { get; set; }
    public string OKTMO { get; set; }
    public string OKTMOpen { get; set; }
    public string BankAccount { get; set; }
    public string TreasuryAccount { get; set; }
    public string BankName { get; set; }
    public string BICtofk { get; set; }
    public string KBK { get; set; }
    public string KBKpen { get; set; }
}
