/*
 * One operation on a contract, with its date, note, period and five sums.
 */
namespace Allabex.Orchard.Libs.MssDomainModels;

/// <summary>
///     Операция по договору (начисление или оплата)
/// </summary>
public class ContractOperation
{
    public long Id { get; set; }
    /// <summary>
    /// Holds the Contract.Id it belongs to, the same id GetContractOperations takes.
    /// </summary>
    public long ContractId { get; set; }
    public string OperationType { get; set; }
    public DateTime? Date { get; set; }
    public string Note { get; set; }
    public string Period { get; set; }
    public decimal SumA { get; set; }
    public decimal SumP { get; set; }
    public decimal SumS { get; set; }
    public decimal SumPrc { get; set; }
    public decimal SumRas { get; set; }
}
