/*
 * Handles a single paper-invoice print request, where apply.Data is JSON holding the FpDm and FpHm
 * to print. PrintInvoice guards against overlap with the static IsPrintBusy flag and moves the
 * invoice history through PRINTING to PRINTED or PRINT_FAILED. It drives the tax device and sends
 * the outcome over MQ as status "3" or "4". PrintSalesList prints a sales list for the list
 * invoice types without touching history status. SavePrintLog, also used by BatchPrintProcessor,
 * records each send attempt in the print log, and BackupInputFile keeps a copy of the request
 * JSON.
 */
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using peldavik.windows.dzfp.Common;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Enums;
using peldavik.windows.dzfp.Contract.Interfaces;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.Contract.Models.PrintModel;
using peldavik.windows.dzfp.DB;
using peldavik.windows.dzfp.Net.MQ;
using peldavik.windows.dzfp.Net.MQ.Connector;
using peldavik.windows.dzfp.TaxDevice;

namespace peldavik.windows.dzfp.Business.Print
{
    public class PinvoicePrintProcessor : IPrintPaperInvoiceProcessor
    {
        private enum PrintInvoiceORSalesList
        {
            打印, 打印销货清单
        }

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static state shared by every instance. It is set at the start of a print and cleared
        /// when that print finishes or fails, in both PrintInvoice and PrintSalesList.
        /// </summary>
        public static bool IsPrintBusy = false;

        public void BatchPrint()
        {

        }
        public void BatchPrintQD()
        {

        }

        public bool PrintInvoice(InvoiceApply apply, string msg = null, BatchFpItem item = null)
        {
            if (msg == null)
                msg = "";
            // apply.Data must deserialize to InvalidInvoiceParam. This runs outside the try, so
            // bad JSON throws to the caller with no history or MQ update.
            InvalidInvoiceParam invalidInvoiceParam = JsonConvert.DeserializeObject<InvalidInvoiceParam>(apply.Data);
            // The same one-item list is sent in both the success result and the failure result.
            EnvoiceHis envoiceHis = new EnvoiceHis() { fpDm = invalidInvoiceParam.FpDm, fpHm = invalidInvoiceParam.FpHm };
            List<EnvoiceHis> printSuccessList = new List<EnvoiceHis>();
            printSuccessList.Add(envoiceHis);
            bool isPrinting = false;
            try
            {                
                // A busy printer is treated as a failure: the catch below marks history
                // PRINT_FAILED and reports status "4", and leaves the flag to the running print.
                if (IsPrintBusy)
                {
                    throw new Exception("有其他打印任务进行中");
                }
                // isPrinting records that this call owns the flag, and the catch tests it before
                // clearing the flag.
                IsPrintBusy = isPrinting = true;
                InvoiceHis his = new InvoiceHis()
                {
                    Fpqqlsh = apply.Fpqqlsh,
                    ErrorMsg = msg,
                    Status = InvoiceHisEnum.PRINTING.ToString(),
                    Ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                };
                // History moves to PRINTING before the device call, so a process that stops
                // mid-print leaves the record in PRINTING rather than in either final state.
                Db.GetInstance().UpdateInvoiceHisStatus(his);
                NoticeEventClass.RefreshInvoice();
                var setting = AppConfigHelper.GetInstance().Setting;
                AppConfigHelper.GetInstance().SoftFolderType(setting.SoftFolder);
                FPLX fplx = (FPLX)apply.Fplx;
                logger.Info($"{FPLXExtern.GetName(fplx)}打印");
                AbstractTaxDevice.GetTaxDevice().PrintInvioce(fplx, invalidInvoiceParam.FpDm, invalidInvoiceParam.FpHm);
                SavePrintLog(apply.Fpqqlsh, invalidInvoiceParam.FpDm, invalidInvoiceParam.FpHm, InvoiceHisEnum.已发送打印, "");
                PrintResult result = new PrintResult
                {
                    fpqqlsh = apply.Fpqqlsh,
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
                if (isPrinting)
                {
                    IsPrintBusy = false;
                }
                // The print log and the history both record the failure. The failed result still
                // carries code "0000"; status "4" is what marks it as failed.
                SavePrintLog(apply.Fpqqlsh, invalidInvoiceParam.FpDm, invalidInvoiceParam.FpHm, InvoiceHisEnum.发送打印请求失败, ex.Message);
                PrintResult result = new PrintResult
                {
                    fpqqlsh = apply.Fpqqlsh,
                    code = "0000",
                    msg = msg.ToString(),
                    status = "4",
                    corpid = AppConfigHelper.GetInstance().Corpid,
                    list = printSuccessList
                };
                ProcessWhenFailed(result);
                return false;
            }
        }

        /// <summary>
        /// Order: history is set to PRINTED and the list refreshed, then the result goes out over
        /// MQ, then the UI is refreshed again and the popup shown. An exception here propagates
        /// into PrintInvoice's catch, which then reports status "4" even though the device print
        /// was already sent.
        /// </summary>
        protected void ProcessWhenSuccess(PrintResult result)
        {


            // 更新数据库
            InvoiceHis his = new InvoiceHis()
            {
                Fpqqlsh = result.fpqqlsh,
                Status = InvoiceHisEnum.PRINTED.ToString(),
                Ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            };
            Db.GetInstance().UpdateInvoiceHisStatus(his);
            NoticeEventClass.RefreshInvoice();

            MqMessage<PrintResult> msg = new MqMessage<PrintResult>()
            {
                Data = result,
                Context = GetContext(),
            };
            MqHelper.GetInstance().SendReturnPrint(msg);

            // 更新ui
            NoticeEventClass.RefreshInvoice();
            NoticeEventClass.ShowPopMsg("已发送打印", "提示");
        }
        /// <summary>
        /// Mirrors ProcessWhenSuccess with PRINT_FAILED and appends result.msg to the popup. That
        /// msg is the caller's text, not the exception message, which goes only to the logger and
        /// the print log.
        /// </summary>
        protected void ProcessWhenFailed(PrintResult result)
        {
           
            // 更新数据库
            InvoiceHis his = new InvoiceHis()
            {
                Fpqqlsh = result.fpqqlsh,
                Status = InvoiceHisEnum.PRINT_FAILED.ToString(),
                Ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            };
            Db.GetInstance().UpdateInvoiceHisStatus(his);
            NoticeEventClass.RefreshInvoice();

            MqMessage<PrintResult> msg = new MqMessage<PrintResult>()
            {
                Data = result,
                Context = GetContext(),
            };
            MqHelper.GetInstance().SendReturnPrint(msg);

            NoticeEventClass.ShowPopMsg("发送打印请求失败" + result.msg, "提示");
        }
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


        /// <summary>
        /// Unlike PrintInvoice, a busy flag makes this return false with only a log line. Errors
        /// are rethrown carrying just the message, after the flag is cleared and the failure is
        /// logged.
        /// </summary>
        public bool PrintSalesList(InvoiceApply apply, BatchFpItem item = null)
        {
            InvalidInvoiceParam invalidInvoiceParam = JsonConvert.DeserializeObject<InvalidInvoiceParam>(apply.Data);
            try
            {
                if (IsPrintBusy)
                {
                    logger.Info($"有其他打印任务，本次打印取消：{apply.Fpqqlsh}");
                    return false;
                }
                IsPrintBusy = true;
                FPLX fplx = (FPLX)apply.Fplx;
                if (fplx != FPLX.ZZSDZCPFPQD && fplx != FPLX.PTFPQD)
                {
                    logger.Info($"打印销货清单:{apply.Fpqqlsh}失败，后端传递发票类型错误，类型：{apply.Fplx}。");
                    NoticeEventClass.ShowPopMsg($"打印销货清单:{apply.Fpqqlsh}失败，请联系技术人员。", "提示");
                    IsPrintBusy = false;
                    return false;
                }
              
                var setting = AppConfigHelper.GetInstance().Setting;
                AppConfigHelper.GetInstance().SoftFolderType(setting.SoftFolder);
                AbstractTaxDevice device = AbstractTaxDevice.GetTaxDevice();
                // The request JSON is backed up before the device call, so a copy exists even if
                // printing then fails.
                BackupInputFile(apply, PrintInvoiceORSalesList.打印销货清单);
                logger.Info(string.Format("{0}销货清单打印，流水号：{1}", FPLXExtern.GetName(fplx), apply.Fpqqlsh));
                device.PrintQD((FPLX)apply.Fplx, invalidInvoiceParam.FpDm, invalidInvoiceParam.FpHm);
                SavePrintLog(apply.Fpqqlsh, invalidInvoiceParam.FpDm, invalidInvoiceParam.FpHm, InvoiceHisEnum.已发送打印, "");
                IsPrintBusy = false;
                return true;
            }
            catch (Exception ex)
            {
                IsPrintBusy = false;
                SavePrintLog(apply.Fpqqlsh, invalidInvoiceParam.FpDm, invalidInvoiceParam.FpHm, InvoiceHisEnum.发送打印请求失败, ex.Message);
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// 记录打印日志（操作员为登录用户），刷新界面
        /// </summary>
        internal static void SavePrintLog(string fpqqlsh, string fpdm, string fphm, InvoiceHisEnum status, string errorMsg)
        {
            // userName is null when userinfo.json reads as null. The status is stored as the enum
            // member's name.
            Db.GetInstance().InsertPrintLog(new PrintLogModel
            {
                fpqqlsh = fpqqlsh,
                fpdm = fpdm,
                fphm = fphm,
                userName = ConfigFileHelper.ReadConfig<UserInfo>("userinfo.json")?.Usercode,
                status = status.ToString(),
                errorMsg = errorMsg,
                ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            });
            NoticeEventClass.RefreshInvoice();
        }

        /// <summary>
        /// Writes apply.Data to Documents\GardeVo\invoice as {type name}{print
        /// kind}{Fpqqlsh}.json. A repeated Fpqqlsh overwrites the earlier file. Errors are logged
        /// and swallowed so a backup never blocks printing.
        /// </summary>
        private void BackupInputFile(InvoiceApply invoiceApply, PrintInvoiceORSalesList printType)
        {
            try
            {
                var path = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\GardeVo\\invoice";
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                path = path + Path.DirectorySeparatorChar + $"{FPLXExtern.GetName((FPLX)invoiceApply.Fplx)}{printType.ToString()}{invoiceApply.Fpqqlsh}.json";
                File.WriteAllText(path, invoiceApply.Data, Encoding.GetEncoding("UTF-8"));
            }
            catch (Exception ex)
            {
                logger.Error($"Message: {ex.Message} StackTrace: {ex.StackTrace} InnerException: {ex.InnerException}");
            }
        }
    }
}
