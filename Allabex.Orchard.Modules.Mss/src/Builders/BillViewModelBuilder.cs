/*
 * Fills a BillViewModel step by step: the contract gives the number, date and payee details, the
 * tenant gives the payer's name, INN and address, and the caller sets titles and the sum. Calls
 * can come in any order and each returns the builder for chaining.
 */
using Allabex.Orchard.Libs.MssDomainModels;
using Allabex.Orchard.Modules.Mss.ViewModels;

namespace Allabex.Orchard.Modules.Mss.Builders
{
    /// <summary>
    /// Собирает квитанцию: реквизиты получателя из договора, плательщика из арендатора.
    /// </summary>
    public class BillViewModelBuilder
    {
        /// <summary>
        /// A single instance per builder: Build returns this same object, so any later call on the
        /// builder changes a bill already returned.
        /// </summary>
        private readonly BillViewModel bill = new BillViewModel();

        public BillViewModelBuilder UseContract(Contract contract)
        {
            bill.ContractNumber = contract.Number;
            bill.ContractDate = contract.Date;
            // Shares the contract's PaymentDetails object, so changing the payee changes the
            // contract's details too.
            bill.Payee = contract.PaymentDetails;
            return this;
        }

        public BillViewModelBuilder UseArendator(Arendator arendator)
        {
            bill.PayerName = arendator.FullName;
            bill.PayerInn = arendator.Inn;
            bill.PayerAddress = arendator.LegalAddress;
            return this;
        }

        public BillViewModelBuilder WithBillTitle(string title)
        {
            bill.BillTitle = title;
            return this;
        }

        public BillViewModelBuilder WithBillSumTitle(string title)
        {
            bill.BillSumTitle = title;
            return this;
        }

        public BillViewModelBuilder WithSum(decimal sum)
        {
            bill.Sum = sum;
            return this;
        }

        /// <summary>
        /// Calls that were never made leave their fields at their defaults.
        /// </summary>
        public BillViewModel Build() => bill;
    }
}
