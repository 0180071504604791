/*
 * Runs batch printing off the message bus. PrintInovke posts an InvoiceApply under the "PrintList"
 * token from a background task, and the handler registered in the static constructor picks it up.
 * The handler works through the unprinted items one at a time under the shared print lock. Before
 * each item it waits for the printer queue to go idle, then hands the item to the batch processor
 * from ProcesserFactory. On a queue timeout or an exception, ProcessWhenFailed reports every item
 * still unprinted over MQ with status "4".
 */
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Interfaces;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.Contract.Models.PrintModel;
using peldavik.windows.dzfp.Net.MQ;
using peldavik.windows.dzfp.Net.MQ.Connector;

namespace peldavik.windows.dzfp.Business.Print
{
    public static class BatchPrintHelper
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 批量打印由"PrintList"消息启动，首次使用本类时登记接收
        /// </summary>
        static BatchPrintHelper()
        {
            // The static constructor runs before the first use of the class, so the handler is
            // registered before PrintInovke sends its first message.
            Messenger.Default.Register<InvoiceApply>(typeof(BatchPrintHelper), "PrintList", PrintList);
        }

        /// <summary>
        /// 批量打印：与其他打印共用打印锁，逐张等打印队列空闲后打印（QDBZ为"1"时打印销货清单），
        /// 出错时未打印的发票以状态"4"回传
        /// </summary>
        private static void PrintList(InvoiceApply apply)
        {
            BatchPrintInvoiceParam invoiceParam = JsonConvert.DeserializeObject<BatchPrintInvoiceParam>(apply.Data);
            bool hasQD = invoiceParam.QDBZ == "1";
            lock (Receive.ReceiveMsgFactory.lockPrintjob)
            {
                try
                {
                    IPrintPaperInvoiceProcessor processor = ProcesserFactory.GetPrintPaperInvoiceProcesser(apply.Fpjz, PrintType.Batch);
                    // Setting item.IsPrint as each print succeeds lets ProcessWhenFailed report
                    // only the items not yet printed.
                    foreach (var item in invoiceParam.invoiceDatas.Where(x => !x.IsPrint))
                    {
                        // A queue that stays busy for the whole wait ends the batch. The failure
                        // report covers this item and all later ones.
                        if (!CheckPrintQueue((FPLX)apply.Fplx, hasQD, out string errorMsg))
                        {
                            ProcessWhenFailed(invoiceParam.invoiceDatas, errorMsg);
                            return;
                        }
                        item.IsPrint = hasQD ? processor.PrintSalesList(apply, item) : processor.PrintInvoice(apply, null, item);
                        if (!item.IsPrint)
                        {
                            // 销货清单打印失败已由处理器提示，不回传
                            return;
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    logger.Error("批量打印：" + ex.Message);
                    ProcessWhenFailed(invoiceParam.invoiceDatas, ex.Message);
                }
            }
        }


        /// <summary>
        /// Returns at once. The batch runs on a pool thread, which stays blocked while it waits for
        /// the lock and for the printer queue.
        /// </summary>
        public static void PrintInovke(InvoiceApply apply)
        {
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(apply, "PrintList");
            });
        }

        /// <summary>
        /// Reports all items whose IsPrint is false, with code "0000", status "4" and errorMsg,
        /// through MqHelper.SendReturnPrint. The Context is empty, unlike the per-invoice results
        /// that the processors send.
        /// </summary>
        public static void ProcessWhenFailed(List<BatchFpItem> fpItems, string errorMsg)
        {
            logger.Info($"上传服务器。");
            List<EnvoiceHis> printfailedList = fpItems
                            .Where(x => !x.IsPrint)
                            .Select(x => new EnvoiceHis() { fpDm = x.FpDm, fpHm = x.FpHm })
                            .ToList();

            PrintResult result = new PrintResult
            {
                code = "0000",
                msg = errorMsg,
                status = "4",
                list = printfailedList,
                corpid = AppConfigHelper.GetInstance().Corpid,
            };

            MqMessage<PrintResult> msg = new MqMessage<PrintResult>()
            {
                Data = result,
                Context = new Context()
                {
                }
            };
            MqHelper.GetInstance().SendReturnPrint(msg);
        }

        /// <summary>
        /// Polls up to 60 times with a 2-second sleep between polls, so a busy printer is waited on
        /// for about two minutes before false is returned. The queue counts as free only when the
        /// printer for this type and list flag shows no problem and no pending job; the job check
        /// runs only if the problem check passes. With isimmediately, a single poll decides.
        /// errorMsg keeps whatever the last check wrote.
        /// </summary>
        public static bool CheckPrintQueue(FPLX fplx, bool hasQD, bool isimmediately, out string errorMsg)
        {
            var printerName = PrintHelper.GetPrintName(fplx, hasQD);
            var i = 0;
            errorMsg = "";
            while (i < 60)
            {
                i++;
                if (!PrintHelper.ExistPrintProblem(printerName, ref errorMsg) && !PrintHelper.ExistPrintJob(printerName, ref errorMsg))
                {
                    return true;
                }

                if (isimmediately)
                {
                    return false;
                }

                System.Threading.Thread.Sleep(2000);
            }

            return false;
        }
        /// <summary>
        /// The waiting overload, used by PrintList.
        /// </summary>
        public static bool CheckPrintQueue(FPLX fplx, bool hasQD, out string errorMsg)
        {
            return CheckPrintQueue(fplx, hasQD, false, out errorMsg);
        }
        
    }

}
