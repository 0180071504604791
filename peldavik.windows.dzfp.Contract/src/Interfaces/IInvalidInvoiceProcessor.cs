/*
 * Contract that takes an InvoiceApply and returns a bool success flag.
 */
using peldavik.windows.dzfp.Contract.Models;

namespace peldavik.windows.dzfp.Contract.Interfaces
{
    public interface IInvalidInvoiceProcessor
    {
        bool InvalidInvoice(InvoiceApply apply);
    }
}
