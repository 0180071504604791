/*
 * Contract with two bool methods, each taking an InvoiceApply and an optional BatchFpItem that
 * defaults to null.
 */
using peldavik.windows.dzfp.Contract.Models;

namespace peldavik.windows.dzfp.Contract.Interfaces
{
    public interface IPrintPaperInvoiceProcessor
    {
        bool PrintInvoice(InvoiceApply apply, string msg = null, BatchFpItem item = null);

        bool PrintSalesList(InvoiceApply apply, BatchFpItem item = null);
    }
}
