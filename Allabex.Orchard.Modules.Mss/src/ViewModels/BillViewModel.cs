using Allabex.Orchard.Libs.MssDomainModels;

namespace Allabex.Orchard.Modules.Mss.ViewModels
{
    /// <summary>
    /// Одна квитанция: получатель и его реквизиты по договору, плательщик, заголовки и сумма.
    /// </summary>
    public class BillViewModel
    {
        public string BillTitle { get; set; }
        public string BillSumTitle { get; set; }
        public decimal Sum { get; set; }
        public string ContractNumber { get; set; }
        public DateTime? ContractDate { get; set; }
        public PaymentDetails Payee { get; set; }
        public string PayerName { get; set; }
        public string PayerInn { get; set; }
        public string PayerAddress { get; set; }
    }
}
