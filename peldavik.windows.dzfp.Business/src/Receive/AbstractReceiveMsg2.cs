/*
 * Receives invoice-issuing requests, has the tax device open each invoice, and reports the outcome
 * through an IResultHelper; subclasses supply the message content, failure reporting, XML
 * conversion and data comparison. ProcessMsg records the request, waits until offline-invoice
 * limits allow issuing, previews the next invoice code and number, opens the invoice, then
 * reports, optionally prints, and updates stock warnings. When the device error carries d11f or
 * d121, WhenBwOfflineOccured waits for the matching offline check to pass and re-enters
 * ProcessMsg, counting attempts per request in a static list. The repair members look up an
 * invoice already on the device by the previewed code and number, compare it with the request, and
 * report it as issued when they match. DataRepairWhenFailed serialises on a static lock shared by
 * every instance.
 */
using Hxzt;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using peldavik.windows.dzfp.Business.Helper;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract;
using peldavik.windows.dzfp.Contract.Interfaces;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.TaxDevice;
using peldavik.windows.dzfp.DB;
using System.IO;
using peldavik.windows.dzfp.Business.TaxCardService;
using peldavik.windows.dzfp.Contract.Enums;
using peldavik.windows.dzfp.Common;
using System.Text.RegularExpressions;
using System.Text;

namespace peldavik.windows.dzfp.Business.Receive
{
    public abstract class AbstractReceiveMsg2 : IReceiveMsg // 发票接收业务类
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static, so DataRepairWhenFailed runs one repair at a time across all instances and
        /// subclasses.
        /// </summary>
        private static object _lock = new object();
        /// <summary>
        /// Receives every success report; the factory near the end passes null here.
        /// </summary>
        protected readonly IResultHelper ResultHelper;
        private Fpxx _hxfpxx;
        /// <summary>
        /// Holds one entry per offline retry of a request number; duplicates are intended, because
        /// the count of equal entries is the retry count. It is static, so retries of the same
        /// request number from any instance share one count.
        /// </summary>
        private static List<string> bwRetryFpqqlsh = new List<string>();
        private static object lockbwretry = new object();
        public abstract void BuildKPFailedResult(string fpqqlsh, string erroMsg,
            out TaxMechResult result, out string content);
        /// <summary>
        /// Builds the message text sent with a success report, either from a freshly opened invoice
        /// or from repair data.
        /// </summary>
        protected abstract string CreateContent(Fpxx fpxx, string fpqqlsh, string returncode, string msg);
        protected abstract string CreateContent(DataRepairData fpxx, string fpqqlsh, string returncode, string msg);
        protected AbstractReceiveMsg2(IResultHelper resultHelper)
        {
            ResultHelper = resultHelper;
        }
        /// <summary>
        /// 修复数据
        /// 1、税控设备中的发票已开成功，但是返回数据失败
        /// 
        /// </summary>
        /// <param name="invoiceApply"></param>
        /// <returns></returns>
        public bool DataRepairWhenFailed(InvoiceApply invoiceApply)
        {
            // Only one repair may run at a time, since a repair can open an invoice on the device
            // again.
            lock (_lock)
            {
                try
                {
                    logger.Info("开始修复" + invoiceApply.Fpqqlsh);
                    var setting = AppConfigHelper.GetInstance().Setting;
                    // These are the same two setting calls ProcessMsg makes; here they come before
                    // the database file is located in the configured software folder.
                    AppConfigHelper.GetInstance().SoftFolderType(setting.SoftFolder);
                    DataRepairData drd = null;
                    var path = DBHelper.FindDBFile(setting.SoftFolder);
                    // IsSuccess looks up the request number in that database. A non-null drd means
                    // the invoice already exists, so the method returns true without reopening or
                    // reporting anything.
                    TaxCardService.BaseService.CreateInstance().IsSuccess(path, invoiceApply.Fpqqlsh, invoiceApply.Fplx.ToString(), out drd);
                    if (drd != null)
                    {
                        logger.Info(invoiceApply.Fpqqlsh + "已开票成功");
                        return true;
                    }
                    var taxcard = AbstractTaxDevice.GetTaxDevice();
                    var strResult = string.Empty;
                    var _fplx = Convert.ToInt32(invoiceApply.Fplx);
                    // Otherwise the invoice is opened again from the stored request data, with
                    // Fplx cast to FPLX.
                    var res = taxcard.OpenInvoice(invoiceApply.Data, (FPLX)_fplx);

                    if (res != null)
                    {
                        // Reports code 0000 and prints if printing is configured.
                        ProcessWhenSuccess(res, invoiceApply, "0000", "", true);
                    }
                    else
                    {
                        ProcessWhenFailed(invoiceApply.Fpqqlsh, string.IsNullOrEmpty(strResult) ? "未知错误" : strResult);
                    }

                    return true;

                }
                catch (DatabaseException ex)
                {
                    // A DatabaseException may carry the opened invoice in Fpxx. When it does, the
                    // invoice exists and is reported as a success with code 9999 and the exception
                    // text, with printing skipped. Without Fpxx the request is reported as failed.
                    logger.Info("Message: " + ex.Message + " StackTrace: " + ex.StackTrace + " InnerException: " + ex.InnerException);
                    var res = ex.Fpxx;
                    if (res != null)
                    {
                        ProcessWhenSuccess(res, invoiceApply, "9999", ex.Message,false);
                    }
                    else
                    {
                        ProcessWhenFailed(invoiceApply.Fpqqlsh, string.IsNullOrEmpty(ex.Message) ? "未知错误" : ex.Message);
                    }
                }
                catch (Exception ex)
                {
                    logger.Info("Message: " + ex.Message + " StackTrace: " + ex.StackTrace + " InnerException: " + ex.InnerException);
                    // Any other exception is reported as a failure, with the exception text or
                    // 未知错误 when that text is empty.
                    ProcessWhenFailed(invoiceApply.Fpqqlsh, string.IsNullOrEmpty(ex.Message) ? "未知错误" : ex.Message);
                }
                // Reached only after an exception. False therefore means the repair threw, even
                // when the catch block reported a success.
                return false;
            }

        }

        /// <summary>
        /// 数据修复--修复数据成功的发票
        /// </summary>
        /// <param name="dd"></param>
        /// <returns></returns>
        public bool DataRepairWhenSuccess(DataRepairData dd)
        {
            // Reports repair data found on the device as a success with code 0000 and an empty
            // message. Nothing is printed, and the result is always true.
            var res = ChangeToTaxMechResult(dd, dd.fpqqlsh, "0000", "");
            var msg = CreateContent(dd, dd.fpqqlsh, "0000", "");
            ResultHelper.ProcessWhenSuccess(res, msg);
            return true;
        }

        /// <summary>
        /// Converts the invoice to a TaxMechResult, asks the subclass for the message content, and
        /// reports both. Printing follows only when bPrint is true and the print setting is
        /// switched on.
        /// </summary>
        protected void ProcessWhenSuccess(Fpxx fpxx, InvoiceApply invoiceApply, string returncode, string msg, bool bPrint = true)
        {
            var res = ChangeToTaxMechResult(fpxx, invoiceApply.Fpqqlsh, returncode, msg);
            var msgt = CreateContent(fpxx, invoiceApply.Fpqqlsh, returncode, msg);
            ResultHelper.ProcessWhenSuccess(res, msgt);
            if (!bPrint)
                return;
            if (AppConfigHelper.GetInstance().Setting.PrintSetting.bPrint)
            {
                // The print processor receives the request with Data replaced by JSON holding only
                // the code and number. After this point the request XML is no longer on
                // invoiceApply.
                var ip53 = new InvalidInvoiceParam();
                ip53.FpDm = fpxx.FPDM;
                ip53.FpHm = fpxx.FPHM;
                invoiceApply.Data = JsonConvert.SerializeObject(ip53);
                
                if (ProcesserFactory.GetPrintPaperInvoiceProcesser(invoiceApply.Fpjz, PrintType.Single).PrintInvoice(invoiceApply, msg))
                {
                    // Marks the invoice type as opened. This pairs with the IsInoiceOpened = false
                    // record that ProcessMsg saves before opening.
                    DataRepair.SaveInvoiceStatus(new InvoiceStatus { Fplx = invoiceApply.Fplx.ToString(), IsInoiceOpened = true });
                }
                else
                {
                    logger.Info("发票打印失败");
                    if (AppConfigHelper.GetInstance().Setting.PrintSetting.bPrint)
                    {
                        // A failed print sets the global stop flag instead of failing the
                        // already-issued invoice.
                        NoticeEventClass.ShouldStopService = true;
                    }
                }
            }
        }

        public abstract void ProcessWhenFailed(string fpqqlsh, string msg);

        public abstract EinvoiceData ConvertToEinoivceData(string applyxml);

        public abstract bool CompareApplyDataWithTaxcardData(EinvoiceData applydata, EinvoiceData taxcarddata);

        private void UpdateInoiceApply(InvoiceApply invoiceApply)
        {
            // Every status change of a request goes through InsertInvoiceApply, followed by a
            // refresh of the invoice view.
            Db.GetInstance().InsertInvoiceApply(new InvoiceApply[] { invoiceApply });
            NoticeEventClass.RefreshInvoice();
        }

        /// <summary>
        /// Previews the code and number the device will assign next. On an exception it returns the
        /// empty CurrentFPDMHM created at the start and puts the exception text in errmsg.
        /// ProcessMsg treats an empty code or number as fatal.
        /// </summary>
        private CurrentFPDMHM GetCurrentFPDMHM(int fplx, out string errmsg)
        {
            var _fplx = Convert.ToInt32(fplx);
            CurrentFPDMHM res = new CurrentFPDMHM();
            errmsg = string.Empty;
            try
            {

                res = AbstractTaxDevice.GetTaxDevice().GetCurFpInfo((FPLX)_fplx);
            }
            catch (Exception ex)
            {
                logger.Error("GetCurrentFPDMHM: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
                errmsg = ex.Message;
            }
            return res;

        }

        #region 开具发票
        /// <summary>
        /// Returns true once the device call has returned, whether it reported success or failure.
        /// Returns false after an exception, unless the offline retry path supplies its own result.
        /// </summary>
        public bool ProcessMsg(InvoiceApply invoiceApply)
        {
            try
            {
                var errmsg = string.Empty;
                invoiceApply.Status = InvoiceApplyEnum.收到开票申请.ToString();
                invoiceApply.Ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // The first check only decides whether to record the waiting status. The loop
                // below calls the check again and polls every 5 seconds until it passes, with no
                // upper bound on the wait.
                if (!CheckOffline(invoiceApply))
                {
                    invoiceApply.Status = InvoiceApplyEnum.等待离线发票上传.ToString();
                    UpdateInoiceApply(invoiceApply);
                }
                while (true)
                {
                    if (CheckOffline(invoiceApply)) break;
                    Thread.Sleep(5000);
                }
                var curfpdmhm = GetCurrentFPDMHM(invoiceApply.Fplx, out errmsg);
                // The previewed code and number are saved with the 开票中 status. RepairFPFromTaxcard
                // can then find this invoice on the device by them, even if the open call never
                // returns its data.
                invoiceApply.PreFPDM = curfpdmhm.InvTypeCode;
                invoiceApply.PreFPHM = curfpdmhm.InvNum;
                invoiceApply.Status = InvoiceApplyEnum.开票中.ToString();
                UpdateInoiceApply(invoiceApply);
                if (string.IsNullOrEmpty(curfpdmhm.InvTypeCode) || string.IsNullOrEmpty(curfpdmhm.InvNum))
                {
                    if (string.IsNullOrWhiteSpace(errmsg)) errmsg = "预览发票代码号码失败";
                    throw new Exception(errmsg);
                }
                // Issuing is refused while a process named newskkp is running; this check comes
                // after the status has already been set to 开票中.
                if (ProcessHelper.CheckProcess("newskkp"))
                {
                    errmsg = "检测到助手和税控软件同时打开，存在冲突，请关闭开票软件后 ，重新开票";
                    throw new Exception(errmsg);
                }

                var setting = AppConfigHelper.GetInstance().Setting;
                AppConfigHelper.GetInstance().SoftFolderType(setting.SoftFolder);
                var baseservice = TaxCardService.BaseService.CreateInstance();
                // Archives the request XML before opening, so the file exists even if the open
                // call throws.
                BackupInputFile(invoiceApply);//归档
                // For printed types other than 增值发票, the type is recorded as not yet opened before
                // the device call. ProcessWhenSuccess flips the flag after a successful print.
                if (AppConfigHelper.GetInstance().Setting.PrintSetting.bPrint && invoiceApply.Fplx != (int)FPLX.增值发票)
                {
                    DataRepair.SaveInvoiceStatus(new InvoiceStatus { Fplx = invoiceApply.Fplx.ToString(), IsInoiceOpened = false });
                }
                var strResult = string.Empty;
                var res = baseservice.OpenInvoice(invoiceApply.Data, (FPLX)invoiceApply.Fplx);


                if (res != null)
                {
                    ProcessWhenSuccess(res, invoiceApply, "0000", "");
                    //剩余预警监控相关
                    try
                    {
                        // Stock data is loaded on first use. While it or the warning limits are
                        // still null, the warning update is skipped.
                        if (FPStock.FPStock.RemainFPItems == null)
                        {
                            FPStock.FPStock.UpdateFPStockDatas();
                        }

                        if (FPStock.FPStock.RemainFPItems != null && AppConfigHelper.GetInstance().RemainLimitWarn != null)
                        {
                            //更新已经开具的发票的发票库存
                            FPStock.FPStock.FPStockItemsUpdate(res.FPDM, res.FPHM);
                            //更新预警
                            var warnings = FPStock.FPStock.FilterWarnInfos(AppConfigHelper.GetInstance().RemainLimitWarn);
                            if (warnings != null)
                            {
                                // Only the warning for this request's invoice type is inserted.
                                // Find returns null when no warning matches, and that null is
                                // passed on unchanged.
                                FPStock.FPStock.FPWarningIntemsInsert(warnings.Find(p => p.taxmechItemes.invoiceType == invoiceApply.Fplx), false);
                            }
                        }


                    }
                    catch (Exception e)
                    {
                        // Warning errors are only logged, so a stock problem does not turn an
                        // issued invoice into a failure.
                        logger.Error("开票成功，预警处理：" + e.Message + "," + e.StackTrace);
                    }
                }
                else
                {
                    ProcessWhenFailed(invoiceApply.Fpqqlsh,
                        string.IsNullOrEmpty(strResult) ? "未知错误" : strResult);
                    // After a failed open, the stock data is reloaded in full rather than adjusted
                    // by one invoice.
                    FPStock.FPStock.UpdateFPStockDatas();
                }
                return true;

            }
            catch (DatabaseException ex)
            {
                logger.Error("Message: " + ex.Message + " StackTrace: " + ex.StackTrace + " InnerException: " + ex.InnerException);
                // Same handling as in DataRepairWhenFailed, except that a success recovered from
                // the exception is also printed.
                var res = ex.Fpxx;
                if (res != null)
                {
                    ProcessWhenSuccess(res, invoiceApply, "9999", ex.Message,true);
                }
                else
                {
                    ProcessWhenFailed(invoiceApply.Fpqqlsh, string.IsNullOrEmpty(ex.Message) ? "未知错误" : ex.Message);
                }
            }
            catch (Exception ex)
            {
                // The device code is looked for first in ex.Data under BusinessCode, then in the
                // message. Either d11f or d121 sends the request to the offline retry path, whose
                // result replaces false.
                var detail = ex.Data["BusinessCode"]?.ToString();
                if (!string.IsNullOrEmpty(detail))
                {
                    if (detail.Contains("d11f") || detail.Contains("d121"))
                    {
                        return WhenBwOfflineOccured(invoiceApply, detail);
                    }
                }

                var msg = ex.Message;
                if (msg.Contains("d11f") || msg.Contains("d121"))
                {
                    return WhenBwOfflineOccured(invoiceApply, msg);
                }
                logger.Info("process ex:" + JsonConvert.SerializeObject(ex));
                var exMsg = string.Format("Exception type: {0}, Message: {1}, StackTrace: {2}, InnerException: {3}", ex.GetType(), ex.Message, ex.StackTrace, ex.InnerException);
                logger.Error(exMsg);
                ProcessWhenFailed(invoiceApply.Fpqqlsh, string.IsNullOrEmpty(ex.Message) ? "未知错误" : ex.Message);

            }
            return false;
        }

        /// <summary>
        /// Each call adds one list entry for the request, then re-enters ProcessMsg, which may lead
        /// back here. The limit test counts entries before adding, so successive calls see 0, 1, 2,
        /// 3 and 4. The fifth call finds 4 &gt; 3, clears the entries, reports failure with the
        /// error text and returns false, after four re-entries.
        /// </summary>
        private bool WhenBwOfflineOccured(InvoiceApply apply, string errcode)
        {
            if (bwRetryFpqqlsh.Where(u => u == apply.Fpqqlsh).Count() > 3)
            {
                lock (lockbwretry)
                {
                    bwRetryFpqqlsh.RemoveAll(u => u == apply.Fpqqlsh);
                }
                logger.Info("该发票请求:" + apply.Fpqqlsh + "已经重试3次，停止重试");
                ProcessWhenFailed(apply.Fpqqlsh, string.IsNullOrEmpty(errcode) ? "开票出错，请重试" : errcode);
                return false;
            }
            lock (lockbwretry)
            {
                bwRetryFpqqlsh.Add(apply.Fpqqlsh);
            }
            // From here the request shows as waiting for offline upload, just as when ProcessMsg's
            // own offline check fails.
            logger.Info("检查百望离线发票,流水号：" + apply.Fpqqlsh + "，错误信息：" + errcode);
            apply.Status = InvoiceApplyEnum.等待离线发票上传.ToString();
            UpdateInoiceApply(apply);
            try
            {
                // Polls every 5 seconds until the offline check chosen by the error code passes.
                // An exception in the check or in the repair lookup ends the wait and falls
                // through to a new attempt.
                while (!CheckBWOffline(apply, errcode))
                {
                    logger.Info("等待发票上传");
                    Thread.Sleep(5000);
                }

                //检查该发票是否已经被开出
                if (DataRepair.RepairBeforeOpenInvoice(apply))
                {
                    // The earlier attempt already produced this invoice, so no new attempt is made
                    // and the request counts as done. The retry entries for it stay in the list in
                    // this case.
                    logger.Info("该发票：" + apply.Fpqqlsh + ",发票代码：" + apply.PreFPDM + "发票号码" + apply.PreFPHM + "已经被开出。");
                    return true;
                }
            }
            catch (Exception e)
            {
                logger.Error("WhenBwOfflineOccured Message: " + e.Message + " StackTrace: " + e.StackTrace + " InnerException: " + e.InnerException);
            }

            // The new attempt runs in full, including its own offline wait and a fresh code and
            // number preview. The RemoveAll afterwards has no effect when an inner call has
            // already cleared the entries.
            var res = ProcessMsg(apply);
            bwRetryFpqqlsh.RemoveAll(u => u == apply.Fpqqlsh);
            return res;
        }

        /// <summary>
        /// 检查百望离线发票
        /// 判断是否上传完成，主要判断离线金额和离线时间
        /// </summary>
        /// <returns></returns>
        private bool CheckBWOffline(InvoiceApply apply, string errcode)
        {


            // Reports ready when the device has no first offline invoice (marked by
            // DateTime.MinValue), or when the checks named in the error text pass. If the text
            // holds both codes, both checks run.
            var fplx = (FPLX)apply.Fplx;
            var hxinfo = YYDeviceInfo.GetDeviceName();
            var firstoff = ServiceDataContext.TaxDevice.GetFirstOffLineInv(fplx);
            if (firstoff.OffTime == DateTime.MinValue) return true;
            if (errcode.Contains("d11f"))
            {
                var offLimitHour = ServiceDataContext.TaxDevice.GetOffLineTime(fplx);
                var devicetime = ServiceDataContext.TaxDevice.GetDeviceTime();
                var devicetimedetla = devicetime - firstoff.OffTime;
                logger.Info($"税盘时钟：{devicetime}第一张发票开票时间：{firstoff.OffTime}");
                var overtime = new TimeSpan(offLimitHour, 0, 0);
                // Stays not ready while the time since the first offline invoice has reached the
                // limit. Example: with a 72-hour limit and the device clock 80 hours past the
                // first offline invoice, 80 − 72 = 8 ≥ 0, so false; at 50 hours the check passes.
                if (devicetimedetla - overtime >= new TimeSpan(0, 0, 0))
                {
                    logger.Info($"离线时长小于0，离线时长为：{devicetimedetla}，离线限定时间为：{offLimitHour}");
                    return false;
                }
            }
            if (errcode.Contains("d121"))
            {
                var invamsg = ServiceDataContext.TaxDevice.GetOfflineInvAmout(fplx);
                // The remaining offline amount is the allowed total minus the amount already used,
                // and the request's hjje must fit in it. Example: a total of 100000 with 95000
                // used leaves 5000, so a request with hjje 6000 keeps waiting.
                var lastAmount = invamsg.InvTotalAmount - invamsg.InvAmount;//剩余额度
                var taxfp = ConvertToEinoivceData(apply.Data);
                if (lastAmount < taxfp.hjje)
                {
                    logger.Info($"离线金额超限：限定金额为{invamsg.InvTotalAmount},离线金额为：{invamsg.InvAmount}");
                    return false;
                }
            }
            return true;

        }

        /// <summary>
        /// 检查离线发票
        /// 判断是否上传完成，主要判断离线金额和离线时间
        /// </summary>
        /// <returns></returns>
        private bool CheckOffline(InvoiceApply apply)
        {
            // Returns false to keep ProcessMsg waiting. Any exception returns true, so a failing
            // check does not block issuing.
            try
            {
                var taxdevice = AbstractTaxDevice.GetTaxDevice();
                if (taxdevice.IsHasOfflineTime)
                {
                    //离线时长限值小于24，则不检查离线额度

                    var offTimeLimit = taxdevice.GetOffLineTime((FPLX)apply.Fplx);
                    // When the device's time limit is 24 or less, only the number of offline
                    // invoices matters: any pending offline invoice blocks issuing, none allows
                    // it, and the amount check is skipped. Limits above 24 fall through to the hx
                    // branch.
                    if (offTimeLimit <= 24)
                    {
                        logger.Info($"离线时长小于24，为：{offTimeLimit}");
                        var offlineInvoiceNum = taxdevice.GetOfflineInvoiceNum();
                        logger.Info($"离线张数为：{offlineInvoiceNum}");
                        if (offlineInvoiceNum > 0)
                        {
                            return false;
                        }
                        return true;
                    }

                }

                // For the hx device, the same time and amount rules as CheckBWOffline are applied,
                // using the parameterless time calls. When either limit is exceeded, the first
                // offline invoice is passed to RepairFp before the check reports not ready.
                if (YYDeviceInfo.GetDeviceName().Equals("hx", StringComparison.OrdinalIgnoreCase))
                {
                    var taxcard = AbstractTaxDevice.GetTaxDevice();
                    var offLimitHour = taxcard.GetOffLineTime();
                    var firstoff = taxcard.GetFirstOffLineInv();
                    logger.Info($"get firstofflineinv:{firstoff.OffTime}");
                    if (firstoff.OffTime == DateTime.MinValue) return true;
                    var devicetimedetla = taxcard.GetDeviceTime() - firstoff.OffTime;
                    logger.Info($"税盘时钟：{taxcard.GetDeviceTime()}第一张发票开票时间：{firstoff.OffTime}，发票代码：{firstoff.TypeCode}发票号码：{firstoff.InvNo}");
                    var overtime = new TimeSpan(offLimitHour, 0, 0);
                    if (devicetimedetla - overtime >= new TimeSpan(0, 0, 0))
                    {
                        logger.Info($"离线时长小于0，离线时长为：{devicetimedetla}，离线限定时间为：{offLimitHour}");
                        logger.Info($"主动修复发票  发票代码：{firstoff.TypeCode}  发票号码：{firstoff.InvNo}");
                        taxcard.RepairFp(firstoff.TypeCode, firstoff.InvNo.ToString(), firstoff.OffTime);
                        return false;
                    }
                    logger.Info("对应的发票类型" + apply.Fplx.ToString());
                    var invamsg = taxcard.GetOfflineInvAmout((FPLX)apply.Fplx);
                    var lastAmount = invamsg.InvTotalAmount - invamsg.InvAmount;//剩余额度
                    logger.Info("序列化信息" + apply.Data);
                    var taxfp = ConvertToEinoivceData(apply.Data);
                    if (lastAmount < taxfp.hjje)
                    {
                        logger.Info($"离线金额超限：限定金额为{invamsg.InvTotalAmount},离线金额为：{invamsg.InvAmount}");
                        logger.Info($"主动修复发票  发票代码：{firstoff.TypeCode}  发票号码：{firstoff.InvNo}");
                        taxcard.RepairFp(firstoff.TypeCode, firstoff.InvNo.ToString(),firstoff.OffTime);
                        return false;
                    }
                }
                // Devices with neither rule in force are treated as ready.
                return true;
            }
            catch (Exception e)
            {
                logger.Error("CheckOffline Message: " + e.Message + " StackTrace: " + e.StackTrace + " InnerException: " + e.InnerException);
                return true;
            }



        }

        /// <summary>
        /// Reads back the archive file that BackupInputFile writes, using the same folder and name
        /// pattern. Returns an empty string when the folder or file is missing or reading throws.
        /// </summary>
        private string GetInputFileData(string strFplx, string Fpqqlsh)
        {
            try
            {
                var invoiceFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\YYEinvoiceClientV2\\invoice";
                if (!Directory.Exists(invoiceFolder))
                {
                    return "";
                }
                var file = invoiceFolder + Path.DirectorySeparatorChar + Fplx.GetNameOfFplx(strFplx) + "_" + Fpqqlsh + ".xml";
                if (!File.Exists(file))
                {
                    return "";
                }
                var sr = new StreamReader(file);
                var str = sr.ReadToEnd();
                sr.Close();
                return str;
            }
            catch (Exception e)
            {
                logger.Error("Message: " + e.Message + " StackTrace: " + e.StackTrace + " InnerException: " + e.InnerException);
            }
            return "";
        }



        /// <summary>
        /// Writes the request data in GBK under YYEinvoiceClientV2\invoice in the Personal folder,
        /// named from the invoice type name and request number. A repeated request number of the
        /// same type overwrites its earlier file. Errors are only logged and never stop issuing.
        /// </summary>
        private void BackupInputFile(InvoiceApply invoiceApply)
        {
            try
            {
                var invoiceFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\YYEinvoiceClientV2\\invoice";
                if (!Directory.Exists(invoiceFolder))
                {
                    Directory.CreateDirectory(invoiceFolder);
                }
                File.WriteAllText(invoiceFolder + Path.DirectorySeparatorChar +
                                  Fplx.GetNameOfFplx(invoiceApply.Fplx.ToString()) + "_" +
                                  invoiceApply.Fpqqlsh + ".xml", invoiceApply.Data, Encoding.GetEncoding("GBK"));//gbk编码
                ExcuteDelOneMonthFile(invoiceFolder);
            }
            catch (Exception e)
            {
                logger.Error("Message: " + e.Message + " StackTrace: " + e.StackTrace + " InnerException: " + e.InnerException);
            }
        }

        /// <summary>
        /// 每月的一号执行删除一个月之前文件的操作
        /// </summary>
        /// <param name="inputFileFolder"></param>
        private void ExcuteDelOneMonthFile(string inputFileFolder)
        {
            // Runs only when today is the 1st. Each file in the folder last accessed more than one
            // month before now is then deleted. Example: on the 1st, a file last read 40 days
            // earlier is removed, while one read 20 days earlier stays.
            var now = DateTime.Today;
            if (now.Day != 1) return;
            var files = Directory.GetFiles(inputFileFolder);
            foreach (var f in files)
            {
                var fileinfo = new FileInfo(f);
                if (fileinfo.LastAccessTime < DateTime.Now.AddMonths(-1))
                {
                    fileinfo.Delete();
                }
            }

        }
        #endregion

        protected TaxMechResult ChangeToTaxMechResult(Fpxx fpxx, string fpqqlsh, string returncode, string msg)
        {
            // A null invoice gives empty strings and a null Kprq. Otherwise Kprq is the opening
            // time as 14 digits, yyyyMMddHHmmss. Ewm is always empty.
            return new TaxMechResult
            {
                Fpqqlsh = fpqqlsh,
                Bz = fpxx == null ? "" : fpxx.BZ,
                Ewm = string.Empty,
                FpDm = fpxx == null ? "" : fpxx.FPDM,
                FpHm = fpxx == null ? "" : fpxx.FPHM,
                FpMw = fpxx == null ? "" : fpxx.FPMW,
                Jqbh = fpxx == null ? "" : fpxx.JQBH,
                Jym = fpxx == null ? "" : fpxx.JYM,
                Returncode = returncode,
                Returnmsg = msg,
                Kprq = fpxx != null ? fpxx.KPRQ.ToString("yyyyMMddHHmmss") : null
            };

        }

        protected TaxMechResult ChangeToTaxMechResult(DataRepairData fpxx, string fpqqlsh, string returncode, string msg)
        {
            // Repair data carries kprq as text, which is parsed back to a date and reformatted.
            // Null repair data or an empty kprq gives an empty Kprq rather than null.
            return new TaxMechResult
            {
                Fpqqlsh = fpqqlsh,
                Bz = fpxx == null ? "" : fpxx.bz,
                Ewm = string.Empty,
                FpDm = fpxx == null ? "" : fpxx.fpDm,
                FpHm = fpxx == null ? "" : fpxx.fpHm,
                FpMw = fpxx == null ? "" : fpxx.fpMw,
                Jqbh = fpxx == null ? "" : fpxx.jqbh,
                Jym = fpxx == null ? "" : fpxx.jym,
                Returncode = returncode,
                Returnmsg = msg,
                Kprq = string.IsNullOrEmpty(fpxx?.kprq) ? "" : Convert.ToDateTime(fpxx.kprq).ToString("yyyyMMddHHmmss")
            };

        }

        private double TryGetMXValue<T>(Dictionary<T, string> dic, T key)
        {
            // A missing key, empty text and unparsable text all yield 0; in the last case
            // double.TryParse sets its out value to 0.
            string m = null;
            dic.TryGetValue(key, out m);
            double ret = 0;
            if (!string.IsNullOrEmpty(m))
            {
                double.TryParse(m, out ret);
            }
            else
            {
                ret = 0;
            }
            return ret;
        }

        #region 数据修复

        /// <summary>
        /// 从税控设备中查询已开具的发票信息
        /// </summary>
        /// <param name="fpdm"></param>
        /// <param name="fphm"></param>
        /// <param name="fplx"></param>
        /// <returns>
        /// item.xmslwithdiscount 商品数量为百望开票子系统的数量两位小数的数据
        /// </returns>
        protected EinvoiceData GetFPDATAFromTaxCard(string fpdm, string fphm, int fplx)
        {
            EinvoiceData fpxx = null;
            // Returns null when the device finds no invoice for this code, number and type.
            var res = AbstractTaxDevice.GetTaxDevice().GetFpFromDevice(fpdm, fphm, (FPLX)fplx);
            if (res == null)
            {
                return fpxx;
            }

            fpxx = new EinvoiceData
            {
                fpDm = res.FPDM,
                fpHm = res.FPHM,
                bz = res.BZ,
                fhr = res.FHR,
                gmfDzdh = res.GFDZDH,
                gmfMc = res.GFMC,
                gmfNsrsbh = res.GFSH,
                gmfYhzh = res.GFYHZH,
                hjje = res.JE,
                hjse = res.SE,
                kpr = res.KPR,
                skr = res.SKR,
                xsfDzdh = res.XFDZDH,
                xsfMc = res.XFMC,
                xsfNsrsbh = res.XFSH,
                xsfYhzh = res.XFYHZH,
                yfpDm = res.BLUEFPDM,
                yfpHm = res.BLUEFPHM,
                fpMw = res.FPMW,
                jym = res.JYM,
                kprq = Convert.ToDateTime(res.KPRQ),
                jqbh = res.JQBH
            };

            List<item> itemmessage = new List<item>();
            // Motor vehicle and second-hand car invoices have no item list on the device, so one
            // item is built from the vehicle fields.
            if (fplx == (int)FPLX.机动车发票 || fplx == (int)FPLX.二手车发票)
            {
                itemmessage = new List<item>() {
                    new item()
                    {xmmc=res.CLLX,

                ggxh=res.CPXH,
                detailMotor=new DetailMotor()
                {
                    cd=res.CD,
                    cjhm=res.CLSBDH,
                    fdjhm=res.FDJHM,
                    jkzmsh=res.JKZMSH,
                    sjdh=res.SJDH,
                    xcrs=res.XCRS,
                    dunwei=res.DW,
                    hgzh=res.HGZH
                }
                }

                };
            }
            else
            {
                // Other types take their item list directly from the device's MXXX.
                itemmessage = res.MXXX;
            }
            fpxx.items = itemmessage;

            if (fplx == (int)FPLX.二手车发票)
            {
                // items[0] always exists here, being the single item built above for this type.
                // Its detail gets the ESC_ fields, and bz and kpr are taken from the ESC_ values
                // instead of the general ones.
                var dmx = fpxx.items[0].detailMotor;
                fpxx.fpDm = res.FPDM;
                fpxx.fpHm = res.FPHM;
                fpxx.gmfMc = res.GFMC;
                fpxx.bz = res.ESC_BZ;
                fpxx.kpr = res.ESC_KPR;
                dmx.ESC_gfdm = res.ESC_GFDM;
                dmx.ESC_gfdz = res.ESC_GFDZ;
                dmx.ESC_gfdh = res.ESC_GFDH;
                dmx.ESC_xfmc = res.ESC_XFMC;
                dmx.ESC_xfdm = res.ESC_XFDM;
                dmx.ESC_xfdz = res.ESC_XFDZ;
                dmx.ESC_xfdh = res.ESC_XFDH;
                dmx.ESC_cpzh = res.ESC_CPZH;
                dmx.ESC_djzh = res.ESC_DJZH;
                dmx.ESC_cllx = res.ESC_CLLX;
                dmx.ESC_cjh = res.ESC_CJH;
                dmx.ESC_cpxh = res.ESC_CPXH;
                dmx.ESC_cgsmc = res.ESC_CGSMC;
                dmx.ESC_jydwmc = res.ESC_JYMC;
                dmx.ESC_jysbh = res.ESC_JYSH;
                dmx.ESC_jydz = res.ESC_JYDZ;
                dmx.ESC_jyyhzh = res.ESC_JYYHZH;
                dmx.ESC_jydh = res.ESC_JYDH;
                dmx.ESC_scmc = res.ESC_SCMC;
                dmx.ESC_scsbh = res.ESC_SCSH;
                dmx.ESC_scdz = res.ESC_SCDZ;
                dmx.ESC_scyhzh = res.ESC_SCYHZH;
                dmx.ESC_scdh = res.ESC_SCDH;
                dmx.ESC_cjh = res.ESC_CJH;
            }
            if (Regex.IsMatch(fpxx.gmfNsrsbh, "^0*$")) //购方税号校验：如果全是0，则置空，兼容个别客户端使用0来代表个人
            {
                fpxx.gmfNsrsbh = string.Empty;
            }
            // Copied so RepairFPFromTaxcard can carry IsHasofd into the repair data.
            fpxx.IsHasofd = res.IsHasofd;
            return fpxx;
        }
        #endregion

        protected bool ComparePaperAndEinvoice(EinvoiceData applydata, EinvoiceData taxcardata)
        {
            // Checks in stages: the CommonCompare fields first, then gmfDzdh, gmfYhzh, fhr, skr
            // and the item count, then the items themselves. Items are matched by position, not by
            // content.
            var isSuccess = CommonCompare(applydata, taxcardata);
            if (!isSuccess) return isSuccess;
            isSuccess = this.CompareSring(applydata.gmfDzdh, taxcardata.gmfDzdh) &&
                        CompareSring(applydata.gmfYhzh, taxcardata.gmfYhzh) &&
                        CompareSring(applydata.fhr, taxcardata.fhr) &&
                        CompareSring(applydata.skr, taxcardata.skr) &&
                        applydata.items.Count == taxcardata.items.Count;

            if (!isSuccess) return isSuccess;
            //明细校验
            for (var i = 0; i < applydata.items.Count; i++)
            {
                var applyitem = applydata.items[i];
                var taxcarditem = taxcardata.items[i];
                // spbm must match exactly; text fields treat null as empty. Numeric fields may
                // differ by less than 0.01: xmje 100.004 against 100.00 passes, 100.02 against
                // 100.00 fails.
                isSuccess = applyitem.spbm == taxcarditem.spbm &&
                            CompareSring(applyitem.ggxh, taxcarditem.ggxh) &&
                            CompareSring(applyitem.dw, taxcarditem.dw) &&
                            Math.Abs(applyitem.xmsl - taxcarditem.xmsl) < 0.01 &&
                            Math.Abs(applyitem.xmdj - taxcarditem.xmdj) < 0.01 &&
                            Math.Abs(applyitem.xmje - taxcarditem.xmje) < 0.01 &&
                            Math.Abs(applyitem.sl - taxcarditem.sl) < 0.01 &&
                            Math.Abs(applyitem.kce - taxcarditem.kce) < 0.01;
                if (!isSuccess) break;
            }
            return isSuccess;
        }

        protected bool CommonCompare(EinvoiceData applydata, EinvoiceData taxcardata)
        {
            // These four fields are checked with null treated as empty, so a missing yfpDm on one
            // side and "" on the other still match.
            return this.CompareSring(applydata.gmfMc, taxcardata.gmfMc) &&
             this.CompareSring(applydata.gmfNsrsbh, taxcardata.gmfNsrsbh) &&
             this.CompareSring(applydata.yfpDm, taxcardata.yfpDm) &&
             CompareSring(applydata.yfpHm, taxcardata.yfpHm);
        }

        /// <summary>
        /// Maps the invoice type text to a handler: "1" or "2" gives EinvoiceMsgV2, "3" or "4"
        /// gives PaperInvoiceMsgV2, and any other non-empty value gives PaperMotorMsgV2. Each
        /// handler is built with null passed as the result helper.
        /// </summary>
        public static AbstractReceiveMsg2 GetRepairInvioceFromTaxdeviceHander(string fplx)
        {
            if (string.IsNullOrEmpty(fplx)) return null;
            if ("1" == fplx || "2" == fplx)
            {
                return new EinvoiceMsgV2(null);
            }
            else if ("3" == fplx || "4" == fplx)
            {
                return new PaperInvoiceMsgV2(null);
            }
            return new PaperMotorMsgV2(null);
        }

        public bool RepairFPFromTaxcard(InvoiceApply apply, out DataRepairData fpxx)
        {
            // The device is queried with the previewed code and number saved by ProcessMsg before
            // either result is checked for null.
            var applyfpxx = ConvertToEinoivceData(apply.Data);
            var taxcardfp = GetFPDATAFromTaxCard(apply.PreFPDM, apply.PreFPHM, Convert.ToInt32(apply.Fplx));
            if (applyfpxx == null)
            {
                logger.Info("转换开票xml失败，修复失败，流水号：" + apply.Fpqqlsh);
                fpxx = null;
                return false;
            }
            if (taxcardfp == null)
            {
                logger.Info("未能从税盘查到发票代码：" + apply.PreFPDM + "发票号码：" + apply.PreFPHM + "，修复失败，流水号：" + apply.Fpqqlsh);
                fpxx = null;
                return false;
            }
            // The subclass decides what counts as a match, for example through
            // ComparePaperAndEinvoice.
            var res = CompareApplyDataWithTaxcardData(applyfpxx, taxcardfp);
            if (res)
            {
                logger.Info("该发票：" + apply.Fpqqlsh + "与税盘信息对比一致");
                // kprq is written as yyyy-MM-dd HH:mm:ss text, which ChangeToTaxMechResult parses
                // back when DataRepairWhenSuccess reports this data.
                fpxx = new DataRepairData
                {
                    fpqqlsh = apply.Fpqqlsh,
                    bz = taxcardfp.bz,
                    fpDm = taxcardfp.fpDm,
                    fpHm = taxcardfp.fpHm,
                    fpMw = taxcardfp.fpMw,
                    jqbh = taxcardfp.jqbh,
                    jym = taxcardfp.jym,
                    IsHasOfd = taxcardfp.IsHasofd,
                    kprq = taxcardfp.kprq.ToString("yyyy-MM-dd HH:mm:ss"),
                    Fplx = (FPLX)Convert.ToInt32(apply.Fplx),
                };

                return res;
            }
            logger.Info("该发票：" + apply.Fpqqlsh + "与税盘信息对比不一致");
            fpxx = null;
            return res;
        }

        protected bool CompareSring(string s1, string s2)
        {
            // Null and empty strings compare equal, so a field missing on one side matches an
            // empty field on the other.
            s1 = s1 == null ? string.Empty : s1;
            s2 = s2 == null ? string.Empty : s2;
            return s1 == s2;
        }
    }
}
