/*
 * Prints single items of a batch on the tax device for BatchPrintHelper. PrintInvoice prints one
 * item's invoice, records the send through PinvoicePrintProcessor.SavePrintLog and reports success
 * over MQ with status "3". On error it logs a failed entry and throws, so the batch loop reports
 * the remaining items. PrintSalesList prints a list only for the two list invoice types and
 * reports failure by returning false instead of throwing. Both read FpDm and FpHm from the
 * BatchFpItem rather than from apply.Data.
 */
using NLog;
using System;
using System.Collections.Generic;
using peldavik.windows.dzfp.Common;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Enums;
using peldavik.windows.dzfp.Contract.Interfaces;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.Contract.Models.PrintModel;
using peldavik.windows.dzfp.Net.MQ;
using peldavik.windows.dzfp.Net.MQ.Connector;
using peldavik.windows.dzfp.TaxDevice;

namespace peldavik.windows.dzfp.Business.Print
{
    public class BatchPrintProcessor : IPrintPaperInvoiceProcessor
    {
        private enum PrintInvoiceORSalesList
        {
            打印, 打印销货清单
        }

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// A static flag, so it is shared by all instances of this class. It is separate from
        /// PinvoicePrintProcessor.IsPrintBusy, and nothing in this class reads it.
        /// </summary>
        public static bool IsPrintBusy = false;
        /// <summary>
        /// The batch path passes item, whose FpDm, FpHm and Fpqqlsh drive the device call, the log
        /// entry and the result. msg only fills the result message and defaults to empty.
        /// </summary>
        public bool PrintInvoice(InvoiceApply apply, string msg = null, BatchFpItem item = null)
        {
            if (msg == null)
                msg = "";
            try
            {
                IsPrintBusy = true;
                FPLX fplx = (FPLX)apply.Fplx;
                logger.Info($"{FPLXExtern.GetName(fplx)}打印");
                AbstractTaxDevice.GetTaxDevice().PrintInvioce(fplx, item.FpDm, item.FpHm);
                PinvoicePrintProcessor.SavePrintLog(item.Fpqqlsh, item.FpDm, item.FpHm, InvoiceHisEnum.已发送打印, "");

                List<EnvoiceHis> printSuccessList = new List<EnvoiceHis>();
                printSuccessList.Add(new EnvoiceHis() { fpDm = item.FpDm, fpHm = item.FpHm });
                PrintResult result = new PrintResult
                {
                    fpqqlsh = item.Fpqqlsh,
                    code = "0000",
                    msg = msg.ToString(),
                    status = "3",
                    corpid = AppConfigHelper.GetInstance().Corpid,
                    list = printSuccessList
                };
                ProcessWhenSuccess(result);
                IsPrintBusy = false;
                return true;
            }
            catch (Exception ex)
            {
                logger.Error($"Message: {ex.Message} StackTrace: {ex.StackTrace} InnerException: {ex.InnerException}");
                IsPrintBusy = false;
                PinvoicePrintProcessor.SavePrintLog(item.Fpqqlsh, item.FpDm, item.FpHm, InvoiceHisEnum.发送打印请求失败, ex.Message);
                // Only the message is carried into the new exception. BatchPrintHelper.PrintList
                // catches it and reports the unprinted items as failed.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Sends the success result with a fresh Context, then shows a popup. Unlike the
        /// single-print processor, no invoice history status is changed here.
        /// </summary>
        protected void ProcessWhenSuccess(PrintResult result)
        {
            MqMessage<PrintResult> msg = new MqMessage<PrintResult>()
            {
                Data = result,
                Context = GetContext(),
            };
            MqHelper.GetInstance().SendReturnPrint(msg);
            NoticeEventClass.ShowPopMsg("已发送打印", "提示");
        }

        /// <summary>
        /// Each call makes a new Guid Id, so every MQ message gets its own context. The corp id,
        /// Nsrsbh and equipment code come from the current app settings.
        /// </summary>
        private static Context GetContext()
        {
            return new Context()
            {
                Id = Guid.NewGuid().ToString(),
                Corpid = AppConfigHelper.GetInstance().Corpid,
                Nsrsbh = AppConfigHelper.GetInstance().Setting.Nsrsbh,
                EquipmentCode = AppConfigHelper.GetInstance().Setting.EquipmentCode,
                Type = ContextEnum.FPDY.ToString(),
            };
        }


        public bool PrintSalesList(InvoiceApply apply, BatchFpItem item = null)
        {
            try
            {
                IsPrintBusy = true;
                FPLX fplx = (FPLX)apply.Fplx;
                // Only these two list types can be printed. Any other type shows a popup and
                // returns false, which stops the batch without an MQ failure report.
                if (fplx != FPLX.ZZSDZCPFPQD && fplx != FPLX.PTFPQD)
                {
                    logger.Info($"打印销货清单:{apply.Fpqqlsh}失败，后端传递发票类型错误，类型：{apply.Fplx}。");
                    NoticeEventClass.ShowPopMsg($"打印销货清单:{apply.Fpqqlsh}失败，请联系技术人员。", "提示");
                    return false;
                }

                var setting = AppConfigHelper.GetInstance().Setting;
                AppConfigHelper.GetInstance().SoftFolderType(setting.SoftFolder);
                AbstractTaxDevice device = AbstractTaxDevice.GetTaxDevice();
                logger.Info(string.Format("{0}销货清单打印，流水号：{1}", FPLXExtern.GetName(fplx), apply.Fpqqlsh));
                device.PrintQD((FPLX)apply.Fplx, item.FpDm, item.FpHm);
                PinvoicePrintProcessor.SavePrintLog(item.Fpqqlsh, item.FpDm, item.FpHm, InvoiceHisEnum.已发送打印, "");
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed here, so a device error also stops the batch through
                // the false return rather than through the helper's catch.
                IsPrintBusy = false;
                logger.Error(ex.Message);
                PinvoicePrintProcessor.SavePrintLog(item.Fpqqlsh, item.FpDm, item.FpHm, InvoiceHisEnum.发送打印请求失败, ex.Message);
                return false;
            }
        }

    }
}
