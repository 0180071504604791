/*
 * Contract for handling an InvoiceApply, with separate repair paths for failed and successful
 * outcomes.
 */
using peldavik.windows.dzfp.Contract.Models;

namespace peldavik.windows.dzfp.Contract.Interfaces
{
    public interface IReceiveMsg
    {
        bool ProcessMsg(InvoiceApply invoiceApply);

        bool DataRepairWhenFailed(InvoiceApply invoiceApply);
        bool DataRepairWhenSuccess(DataRepairData dd);
        void ProcessWhenFailed(string fpqqlsh, string msg);

        /// <summary>
        /// Both results come back through out parameters, so implementations must assign result and
        /// content on every path.
        /// </summary>
        void BuildKPFailedResult(string fpqqlsh, string erroMsg, out TaxMechResult result, out string content);
    }
}
