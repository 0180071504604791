/*
 * Contract whose methods each take an apply wrapped in ApplyWithContext and return bool; two of
 * them wrap a DownloadXXBModel.
 */
using peldavik.windows.dzfp.Contract.Models;

namespace peldavik.windows.dzfp.Contract.Interfaces
{
    public interface IRedInfoUploadProcessor
    {
        bool RedInfoUpload(ApplyWithContext<InvoiceApply> apply);
        bool DownloadGFRedInfo(ApplyWithContext<DownloadXXBModel> downloadXXB);
        bool DownloadGFRedInfobYTime(ApplyWithContext<DownloadXXBModel> apply);
    }
}
