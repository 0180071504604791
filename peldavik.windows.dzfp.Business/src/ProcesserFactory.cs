/*
 * Maps an invoice request's type fields to the processor that handles printing, received-message
 * results or invalidation, comparing the Fpjz code against "0" for electronic and "1" for paper. A
 * combination that no real processor covers gets a Null* processor instead of null. Its members do
 * nothing and report true, so callers can use the result without a null check.
 */
using peldavik.windows.dzfp.Business.Helper;
using peldavik.windows.dzfp.Business.Invalid;
using peldavik.windows.dzfp.Business.Print;
using peldavik.windows.dzfp.Business.Receive;
using peldavik.windows.dzfp.Contract.Interfaces;
using peldavik.windows.dzfp.Contract.Models;

namespace peldavik.windows.dzfp.Business
{
    public static class ProcesserFactory
    {
        public const string Einvoice = "0";
        public const string Paper = "1";
        /// <summary>
        /// Single printing exists only for paper (Fpjz "1"). Batch returns BatchPrintProcessor
        /// whatever fpjz is. Every other case, such as Single with "0", gets the no-op printer.
        /// </summary>
        public static IPrintPaperInvoiceProcessor GetPrintPaperInvoiceProcesser(string fpjz, PrintType type = PrintType.Single)
        {
            if (type == PrintType.Single)
            {
                if (Paper.Equals(fpjz))
                {
                    return new PinvoicePrintProcessor();
                }
            }
            else
            if (type == PrintType.Batch)
            {
                return new BatchPrintProcessor();
            }
            return new NullPrintPaperInvoiceProcessor();
        }

        /// <summary>
        /// EquipmentCode, empty by default, is passed to the result helper each processor is built
        /// with. A request that is not the paper-motor type and whose Fpjz is neither "0" nor "1",
        /// null included, gets NullMsgProcessor, so receiving, repair and failure reports for it do
        /// nothing.
        /// </summary>
        public static IReceiveMsg GetReceiveMsgProcesser(InvoiceApply invoiceApply, string EquipmentCode = "")
        {
            // The motor type is checked before Fpjz, so it always uses the motor-invoice helper, whether
            // electronic or paper.
            if (invoiceApply.Fplx == (int)FPLX.PaperMotor)
            {
                return new PaperMotorMsgV2(new MotorInvoiceResultHelper(EquipmentCode));
            }
            else
            if (Einvoice.Equals(invoiceApply.Fpjz))
            {
                return new EinvoiceMsgV2(new EInvoiceResultHelper(EquipmentCode));
            }
            else
            if (Paper.Equals(invoiceApply.Fpjz))
            {
                return new PaperInvoiceMsgV2(new PInvoiceResultHelper(EquipmentCode));
            }
            return new NullMsgProcessor();
        }

        /// <summary>
        /// Only paper invoices have an invalidation processor; any other fpjz, electronic included,
        /// gets one that does nothing and returns true.
        /// </summary>
        public static IInvalidInvoiceProcessor GetInvalidInvoiceProcesser(string fpjz, string EquipmentCode = "")
        {
            if (Paper.Equals(fpjz))
            {
                return new PinvoiceInvalidProcessor(EquipmentCode);
            }
            else
            {
                return new NullInvalidInvoiceProcessor();
            }
        }



    }

    /// <summary>
    /// No-op receive processor: every bool member returns true and ProcessWhenFailed does nothing,
    /// so DataRepair's success and failure paths both end without effect for such requests.
    /// </summary>
    public class NullMsgProcessor : IReceiveMsg
    {
        public bool ProcessMsg(InvoiceApply invoiceApply)
        {
            return true;
        }
        public bool DataRepairWhenFailed(InvoiceApply invoiceApply)
        {
            return true;
        }
        public bool DataRepairWhenSuccess(DataRepairData dd)
        {
            return true;
        }
        public void ProcessWhenFailed(string fpqqlsh, string msg)
        {
        }

        /// <summary>
        /// Both outputs are set to null, so callers get neither a result nor content.
        /// </summary>
        public void BuildKPFailedResult(string fpqqlsh, string erroMsg, out TaxMechResult result, out string content)
        {
            result = null;
            content = null;
        }
    }
    /// <summary>
    /// Returns true without invalidating anything, so a non-paper invalidation request looks
    /// successful to its caller.
    /// </summary>
    public class NullInvalidInvoiceProcessor : IInvalidInvoiceProcessor
    {
        public bool InvalidInvoice(InvoiceApply invoiceApply)
        {
            return true;
        }
    }

    public partial class NullPrintPaperInvoiceProcessor : IPrintPaperInvoiceProcessor
    {
        #region IPrintPaperInvoiceProcesser 成员

        /// <summary>
        /// Reports printing as done without printing; electronic single-print requests receive this
        /// processor.
        /// </summary>
        public bool PrintInvoice(InvoiceApply invoiceApply, string msg = null, BatchFpItem item = null)
        {
            return true;
        }

        public bool PrintSalesList(InvoiceApply invoiceApply, BatchFpItem item = null)
        {
            return true;
        }

        #endregion
    }

    public class NullGetCurFpInfoProcessor : IGetCurFpInfoProcessor
    {
        public bool GetCurFpInfoFun(GetCurFpInfoParam invoiceApply)
        {
            return true;
        }
    }

    /// <summary>
    /// Every red-info upload and download member returns true without doing any work.
    /// </summary>
    public class NullRedInfoUploadProcessor : IRedInfoUploadProcessor
    {
        public bool RedInfoUpload(ApplyWithContext<InvoiceApply> invoiceApply)
        {
            return true;
        }

        public bool DownloadGFRedInfo(ApplyWithContext<DownloadXXBModel> downloadXXB)
        {
            return true;
        }

        public bool DownloadGFRedInfobYTime(ApplyWithContext<Contract.Models.DownloadXXBModel> apply)
        {
            return true;
        }
    }
}
