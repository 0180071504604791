/*
 * Saves an incoming invoice request. It sets the request's status to CreateProcess, inserts it
 * into the database, calls the invoice refresh notice, then writes its data as a GBK-encoded file
 * whose folder and name come from the subclass. The repair and failure members do no work.
 */
using System;
using System.IO;
using System.Text;
using NLog;
using peldavik.windows.dzfp.Common;
using peldavik.windows.dzfp.Contract.Enums;
using peldavik.windows.dzfp.Contract.Interfaces;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.DB;

namespace peldavik.windows.dzfp.Business.Receive
{
    internal abstract class AbstractReceiveMsg : IReceiveMsg
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        protected abstract string GetFileName(InvoiceApply invoiceApply);

        protected abstract string GetInputFolder();

        public bool ProcessMsg(InvoiceApply invoiceApply)
        {
            try
            {
                // Status is set before the insert so the stored row carries it.
                invoiceApply.Status = InvoiceApplyEnum.CreateProcess.ToString();
                Db.GetInstance().InsertInvoiceApply(new[] { invoiceApply });
                NoticeEventClass.RefreshInvoice();
                var folder = GetInputFolder();
                // The folder is created on demand so the write does not fail for a missing
                // directory.
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                // If this write throws, the database row is already inserted and the method
                // returns false.
                File.WriteAllText(folder + Path.DirectorySeparatorChar + GetFileName(invoiceApply), invoiceApply.Data,
                    Encoding.GetEncoding("GBK"));
                return true;
            }
            catch (Exception ex)
            {
                // Any exception is logged at Info level and swallowed; callers see only the false
                // return.
                logger.Info("Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }
            return false;
        }

        public bool DataRepairWhenFailed(InvoiceApply invoiceApply)
        {
            return true;
        }

        public bool DataRepairWhenSuccess(DataRepairData dd)
        {
            return true;
        }

        public void BuildKPFailedResult(string fpqqlsh, string erroMsg, out TaxMechResult result,
            out string content)
        {
            // Both outputs are null, so callers get no failure result.
            result = null;
            content = null;
        }

        public void ProcessWhenFailed(string fpqqlsh, string msg)
        {
        }
    }
}
