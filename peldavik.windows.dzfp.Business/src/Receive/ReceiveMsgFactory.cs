/*
 * Receives queue messages given as a dictionary with a "context" entry and a "data" entry, parses
 * both from their JSON text, and routes each message by the context's Type to a handler for
 * issuing, voiding, printing, gathering, stock, inventory, warnings, red-info work or previews.
 * Consumer_Received is the single entry point. Most handlers deserialize the data entry, get a
 * processor from a factory or a constructor, call it, and log exceptions rather than pass them on.
 * New-invoice requests are deduplicated by request serial through an in-progress list, then
 * checked against stored status and repair under DataRepair's lock, and only then go to the
 * database check and processing. Printing is gated by the shared lockPrintjob monitor and by
 * printer-state checks, and warning settings are kept in AppConfigHelper and saved back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using peldavik.windows.dzfp.Business.Print;
using peldavik.windows.dzfp.Common;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Common.Print;
using peldavik.windows.dzfp.Contract.Enums;
using peldavik.windows.dzfp.Contract.Interfaces;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.Contract.Models.PrintModel;
using peldavik.windows.dzfp.DB;
using peldavik.windows.dzfp.GatherEinvoice;
using peldavik.windows.dzfp.Net.MQ;
using peldavik.windows.dzfp.Net.MQ.Connector;
using peldavik.windows.dzfp.TaxDevice;

namespace peldavik.windows.dzfp.Business.Receive
{
    /// <summary>
    /// 消息接收方法
    /// 包括：消息开票，消息处理，反馈
    /// </summary>
    public class ReceiveMsgFactory
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Static, so every instance shares this lock even though each instance has its own
        /// beOpengingfpqqlsh list; a request is deduplicated only against requests received by the
        /// same instance.
        /// </summary>
        private static readonly Object locklist = new Object();

        /// <summary>
        /// 正在开票的发票请求流水号
        /// </summary>
        private List<string> beOpengingfpqqlsh = new List<string>();

        /// <summary>
        /// 打印独占锁
        /// </summary>
        public static Object lockPrintjob = new Object();

        /// <summary>
        /// Static lock that RemainLimitRiskWarn holds for its whole update, so warning changes from
        /// all instances run one at a time.
        /// </summary>
        private static readonly Object lockObj = new Object();

        /// <summary>
        /// 消息接收主处理方法
        /// </summary>
        /// <param name="messageObj"></param>
        public void Consumer_Received(Dictionary<String, Object> messageObj)
        {
            //消息体
            Context context = GetContext(messageObj);

            // Each branch compares the enum member's name to context.Type with case-sensitive
            // Equals, so the sender must use the exact member name. A Type that matches no branch
            // is dropped without any log line.
            if (ContextEnum.NewInvoice.ToString().Equals(context.Type))
            {
                //开票消息
                logger.Info("消息类型：新开票。");
                // The data entry is parsed here only to read Fpqqlsh for deduplication;
                // OpenNewInvoice parses the same entry again for its own work.
                InvoiceApply invoiceApply = GetInvoiceApply(messageObj);
                var fpqqlsh = invoiceApply.Fpqqlsh;
                // A blank or whitespace serial can't be tracked in the in-progress list, so the
                // request is dropped before anything is locked or issued.
                if (string.IsNullOrWhiteSpace(fpqqlsh))
                {
                    logger.Info($"发票请求流水号为空，停止后续开票");
                    return;
                }

                // The in-progress list is shared by every caller of this instance, so the check,
                // adds and removals go through locklist.
                lock (locklist)
                {
                    // A second message with the same serial that arrives while the first is still
                    // inside OpenNewInvoice returns here, so one serial is issued by only one
                    // thread at a time. After the first finishes and its serial is removed, a
                    // repeat gets through and is left to the status and database checks in
                    // OpenNewInvoice.
                    if (beOpengingfpqqlsh.Contains(fpqqlsh))
                    {
                        logger.Info($"该发票请求：{fpqqlsh}正在进行开票中，本次请求停止");
                        return;
                    }
                    beOpengingfpqqlsh.Add(fpqqlsh);
                }

                // The finally block removes the serial even when OpenNewInvoice rethrows. Without
                // it, one failed request would block every later retry of the same serial on this
                // instance.
                try
                {
                    OpenNewInvoice(messageObj);
                }
                finally
                {
                    lock (locklist)
                    {
                        // RemoveAll drops every copy of the serial. Only one copy is expected,
                        // because Add runs after the Contains check under the same lock.
                        beOpengingfpqqlsh.RemoveAll(u => u.Equals(fpqqlsh));
                    }
                }
            }
            else if (ContextEnum.ReturnMessage.ToString().Equals(context.Type))
            {
                //回传反馈消息
                logger.Info("消息类型：回执消息。");

                ReceiveReturnMessage(messageObj);
            }
            else if (ContextEnum.InvalidInvoice.ToString().Equals(context.Type))
            {
                //发票作废消息
                logger.Info("消息类型：发票作废。");

                InvalidInvoice(messageObj);
            }
            else if (ContextEnum.GatherEinvoice.ToString().Equals(context.Type))
            {
                //数据采集
                logger.Info("消息类型：数据采集。");

                GatherEinvoiceMessage(messageObj);
            }
            else if (ContextEnum.FPStock.ToString().Equals(context.Type))
            {
                //库存查询
                logger.Info("消息类型：库存查询。");

                GatherFPStock(messageObj);
            }
            else if (ContextEnum.PrintPreview.ToString().Equals(context.Type))
            {
                //打印预览
                logger.Info("消息类型：打印预览。");

                PrintPaperInvoicecORSalesList(messageObj, ContextEnum.PrintPreview);
            }
            else if (ContextEnum.GetFPHMDM.ToString().Equals(context.Type))
            {
                //查询号码代码
                logger.Info("消息类型：查询号码代码。");

                PreviewHmdm(messageObj);
            }
            else if (ContextEnum.FPInventory.ToString().Equals(context.Type))
            {
                //盘点
                logger.Info("消息类型：发票盘点");
                InvoiceInVentory(messageObj);
            }
            else if (ContextEnum.RemainLimitRiskWarn.ToString().Equals(context.Type))
            {
                //空白票预警
                logger.Info("消息类型：空白票预警");
                RemainLimitRiskWarn(messageObj);
            }
            else if (ContextEnum.REDINFO.ToString().Equals(context.Type))
            {
                //上传红字信息表
                logger.Info("消息类型：上传红字信息表。");

                RedInfoUpload(messageObj);
            }
            else if (ContextEnum.GetFpHmDmV2.ToString().Equals(context.Type))
            {
                //查询多号段号码代码
                logger.Info("消息类型：多号段发票号码代码预览");

                PreviewHmdmV2(messageObj);
            }
            else if (ContextEnum.DOWNLOADXXB.ToString().Equals(context.Type))
            {
                //下载购方红字申请表
                logger.Info("消息类型：下载购方红字申请表");
                DownloadGFXXB(messageObj);
            }
            else if (ContextEnum.DOWNLOADXXBBYTime.ToString().Equals(context.Type))
            {
                //按照时间范围下载红字申请表
                logger.Info("消息类型：按照时间范围下载红字申请表");
                DownloadGFXXBByTime(messageObj);
            }
            else if (ContextEnum.UpdatePreviewMonitor.ToString().Equals(context.Type))
            {
                //改变发票预览
                logger.Info("消息类型：改变预览发票设置");
                UpdatePreviewMonitor(messageObj);
            }
            else if (ContextEnum.UndoRedinfo.ToString().Equals(context.Type))
            {
                logger.Info("消息类型：撤销红字信息表");
                UndoRedinfo(messageObj);
            }
            else if (ContextEnum.PrintBatchList.ToString().Equals(context.Type))
            {
                logger.Info("消息类型：批量打印");
                PrintList(messageObj);
            }
        }

        /// <summary>
        /// Generic form of the data-entry readers further down. A missing key or empty text gives
        /// default(T), which is null for reference types; otherwise the entry's ToString() text is
        /// deserialized as JSON into T.
        /// </summary>
        private T GetDataContext<T>(Dictionary<String, Object> messageObj)
        {
            messageObj.TryGetValue("data", out Object data);
            if (String.IsNullOrEmpty(data?.ToString()))
            {
                return default(T);
            }
            T responseContent = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(data.ToString());
            return responseContent;
        }

        public void UndoRedinfo(Dictionary<String, Object> messageObj)
        {
            var applymodel = GetDataContext<UndoRedInfoEntity>(messageObj);
            // Null covers both a missing data entry and JSON that deserializes to null. This
            // handler has no try block, so a parse or processing exception goes back to the caller
            // of Consumer_Received.
            if (applymodel == null)
            {
                logger.Error("消息为空！");
                return;
            }
            // A new UndoRedInfoProcessor is built for each message. The completion log below is
            // written after UndoRedinfoData returns, and its outcome is not checked here.
            var factory = new peldavik.windows.dzfp.Business.UndoRedinfo.UndoRedInfoProcessor();
            factory.UndoRedinfoData(applymodel);
            logger.Info("撤销红字信息表完成。流水号：{0}；", applymodel.Fpqqlsh);
        }

        public void PrintList(Dictionary<String, Object> messageObj)
        {
            try
            {
                InvoiceApply apply = GetInvoiceApply(messageObj);
                if (apply == null)
                {
                    logger.Error("消息为空！");
                    return;
                }
                Context context = GetContext(messageObj);

                // apply.Data holds a second JSON layer inside the data entry. It is parsed here
                // into the batch print parameters, which carry the invoice list and the QDBZ flag.
                BatchPrintInvoiceParam invoiceParam = Newtonsoft.Json.JsonConvert.DeserializeObject<BatchPrintInvoiceParam>(apply.Data);
                logger.Info("批量打印发票。流水号：{0}；发票发票个数为{1}", apply.Fpqqlsh, invoiceParam.invoiceDatas.Count);
                string errorMsg = "";
                // processlist keeps only the entries whose IsPrint is false, reduced to code and
                // number. It is the list the reply reports for this request.
                List<EnvoiceHis> processlist = invoiceParam.invoiceDatas.Where(x => !x.IsPrint).Select(x => new EnvoiceHis { fpDm = x.FpDm, fpHm = x.FpHm }).ToList();
                bool checkresult = false;
                // checkresult true means the job is refused. It becomes true when CheckPrintQueue
                // returns false or when CheckPrintChecked finds automatic paper printing enabled.
                // Because || stops early, errorMsg holds the message of whichever check ran last.
                // For example, a passing queue check with bPrint on gives true with the
                // CheckPrintChecked message.
                checkresult = !BatchPrintHelper.CheckPrintQueue((FPLX)apply.Fplx, invoiceParam.QDBZ == "1", true, out errorMsg) || CheckPrintChecked(out errorMsg);
                if (!checkresult)
                {
                    // The busy flag of PinvoicePrintProcessor is consulted only when both checks
                    // pass, so a batch that is already running also refuses the new one.
                    checkresult = PinvoicePrintProcessor.IsPrintBusy;
                    if (checkresult)
                    {
                        errorMsg = "打印机状态繁忙";
                    }
                }

                if (checkresult)
                {
                    ShowPopMsg("打印任务启动失败," + errorMsg, "新消息");
                    logger.Error(errorMsg);
                    // Replies are sent only when QDBZ is not "1"; a sales-list batch gets the
                    // popup and the log but no queue reply. Status "2" marks the refusal and
                    // carries errorMsg, and this reply has no fpqqlsh set.
                    if (invoiceParam.QDBZ != "1")
                    {
                        PrintResult result = new PrintResult { code = "0000", msg = errorMsg, status = "2", list = processlist, corpid = AppConfigHelper.GetInstance().Corpid };
                        MqMessage<PrintResult> message = new MqMessage<PrintResult> { Data = result, Context = new Context() };
                        MqHelper.GetInstance().SendReturnPrint(message);
                    }

                }
                else
                {

                    if (invoiceParam.QDBZ != "1")
                    {
                        // Status "1" acknowledges the start and includes the request serial. It is
                        // sent before PrintInovke runs, so the sender learns of acceptance before
                        // any printing outcome.
                        PrintResult result = new PrintResult { fpqqlsh = apply.Fpqqlsh, code = "0000", msg = errorMsg, status = "1", list = processlist, corpid = AppConfigHelper.GetInstance().Corpid };
                        MqMessage<PrintResult> message = new MqMessage<PrintResult> { Data = result, Context = new Context() };
                        MqHelper.GetInstance().SendReturnPrint(message);
                    }

                    ShowPopMsg(string.Format("收到批量打印请求，流水号：{0}；发票个数[{1}]", apply.Fpqqlsh, invoiceParam.invoiceDatas.Count), "新消息");
                    // PrintInovke receives the whole apply, not the parsed batch parameters.
                    BatchPrintHelper.PrintInovke(apply);
                }

                // This line is reached on both the refused path and the started path.
                logger.Info("发票打印预览完成。流水号：{0}", apply.Fpqqlsh);
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + " StackTrace: " + ex.StackTrace + " InnerException: " + ex.InnerException);
                return;
            }
        }
        /// <summary>
        /// Returns true, with a message for the web sender, when the bPrint setting is on;
        /// PrintList treats that as a refusal. Returns false, with errorMsg left empty, otherwise.
        /// </summary>
        private bool CheckPrintChecked(out string errorMsg)
        {
            errorMsg = "";
            if (AppConfigHelper.GetInstance().Setting.PrintSetting.bPrint)
            {
                errorMsg = "从网页操作打印需先在助手打印机设置中关闭纸票自动打印。请关闭后重新发起";
                return true;
            }
            return false;
        }
        public void UpdatePreviewMonitor(Dictionary<String, Object> messageObj)
        {
            // The data entry is taken as raw text, not JSON, and mapped to a push name. An unknown
            // or missing value yields an empty name, and RestartPreviewMonitor is invoked only if
            // a handler is attached.
            PreviewGlobalValue.previewType = ConvertPushName(GetPreviewMonnitor(messageObj));
            logger.Info("改变消息类型为" + PreviewGlobalValue.previewType);
            NoticeEventClass.RestartPreviewMonitor?.Invoke();
        }
        private string ConvertPushName(string type)
        {
            // Matching is exact and case-sensitive, and a null type falls through to default. For
            // example, "Y" gives PreviewHmdmResultPush, while "y" or null gives an empty string.
            switch (type)
            {
                case "Y":
                    return "PreviewHmdmResultPush";

                case "segment-preview":
                    return "PreviewHmdmResultV2Push";

                default:
                    return "";

            }
        }
        /// <summary>
        /// Unlike the JSON readers, this returns the data entry's text unchanged, or null when the
        /// entry is missing or empty.
        /// </summary>
        private string GetPreviewMonnitor(Dictionary<String, Object> messageObj)
        {
            messageObj.TryGetValue("data", out Object apply);
            if (string.IsNullOrEmpty(apply?.ToString()))
            {
                return null;
            }
            return apply.ToString();
        }

        /// <summary>
        /// 采集票证使用评估结果和票源库存数量
        /// </summary>
        /// <param name="messageObj"></param>
        public void GatherFPStock(Dictionary<String, Object> messageObj)
        {
            try
            {
                logger.Info("处理空白票卷采集消息。");
                messageObj.TryGetValue("data", out Object data);
                if (String.IsNullOrEmpty(data?.ToString()))
                {
                    return;
                }
                logger.Info("GatherFPStock的Data为" + data?.ToString());
                // Data text of "null" deserializes to null. The fallback then supplies sksbtblx
                // "1" so the stock query still runs.
                SKSBLXInfo dData = Newtonsoft.Json.JsonConvert.DeserializeObject<SKSBLXInfo>(data.ToString());
                if (dData==null)
                {
                    dData = new SKSBLXInfo();
                    dData.sksbtblx = "1";
                }
                // GetFPStock gets a freshly parsed context, which is null when the message has no
                // context entry.
                FPStock.FPStock.GetFPStock(GetContext(messageObj), dData.sksbtblx);
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }
        }

        /// <summary>
        /// 处理发票盘点消息
        /// </summary>
        /// <param name="messageObj"></param>
        public void InvoiceInVentory(Dictionary<string, object> messageObj)
        {
            try
            {
                logger.Info("处理发票盘点消息。");
                messageObj.TryGetValue("data", out Object data);
                if (String.IsNullOrEmpty(data?.ToString()))
                {
                    return;
                }
                // The empty-data check above has already returned for missing text.
                // GetFpInventoryApply parses the same text again and yields null only for JSON
                // that deserializes to null.
                FPInventory.FPInventory.GetFPInventory(GetFpInventoryApply(messageObj));

            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }
        }

        /// <summary>
        /// 空白票预警
        /// </summary>
        /// <param name="messageObj"></param>
        public void RemainLimitRiskWarn(Dictionary<String, Object> messageObj)
        {
            try
            {
                // The read-modify-save of the shared RemainLimitWarn list in AppConfigHelper
                // happens entirely inside this lock. Returning from inside the lock still releases
                // it.
                lock (lockObj)
                {
                    logger.Info("处理空白票预警消息。");
                    messageObj.TryGetValue("data", out Object data);
                    if (String.IsNullOrEmpty(data?.ToString()))
                    {
                        return;
                    }

                    RemainLimitWarnInfo currentData = GetRemainLimitWarn(messageObj);

                    if (currentData == null)
                    {
                        return;
                    }
                    Context context = GetContext(messageObj);
                    if (context == null)
                    {
                        return;
                    }
                    List<RemainLimitWarnInfo> list = AppConfigHelper.GetInstance().RemainLimitWarn;
                    // An enabled value of "N", compared ignoring case under the current culture,
                    // removes this machine's entries. Any other value, including empty, goes to
                    // the add-or-update path below.
                    if (!string.IsNullOrEmpty(currentData.enabled) && string.Equals(currentData.enabled, "N", StringComparison.CurrentCultureIgnoreCase))//禁用
                    {
                        if (list == null)
                        {
                            return;
                        }
                        // The loop runs backwards so that removing an entry doesn't shift the next
                        // candidate past the index. Entries are matched by the context's Nsrsbh
                        // and EquipmentCode, not by the message's taxmechItemes.
                        for (int i = list.Count() - 1; i >= 0; i--)
                        {
                            if (list[i].taxmechItemes.nsrsbh.Equals(context.Nsrsbh) && list[i].taxmechItemes.taxMechCode.Equals(context.EquipmentCode))
                            {
                                list.Remove(list[i]);
                            }
                        }
                        // The list is written back and saved even when nothing matched, and this
                        // path returns before FPWarningIntemsInsert is called.
                        AppConfigHelper.GetInstance().RemainLimitWarn = list;
                        AppConfigHelper.GetInstance().SaveFPRemainLimitWarnInfo(list);
                        return;
                    }
                    bool ifFind = false;
                    if (AppConfigHelper.GetInstance().RemainLimitWarn == null)
                    {
                        AppConfigHelper.GetInstance().RemainLimitWarn = new List<RemainLimitWarnInfo>();
                    }
                    AppConfigHelper.GetInstance().RemainLimitWarn.ForEach(item =>
                    {
                        // An entry is updated only when its enabled is "Y" and its nsrsbh and
                        // taxMechCode equal the incoming values; enabled and remainLimit are then
                        // copied over. A matching entry with another enabled value is left alone,
                        // so the message is appended as a new entry.
                        if (!string.IsNullOrEmpty(item.enabled) && string.Equals(item.enabled, "Y", StringComparison.CurrentCultureIgnoreCase) && item.taxmechItemes.nsrsbh.Equals(currentData.taxmechItemes.nsrsbh) && item.taxmechItemes.taxMechCode.Equals(currentData.taxmechItemes.taxMechCode))
                        {
                            ifFind = true;
                            item.enabled = currentData.enabled;
                            item.taxmechItemes.remainLimit = currentData.taxmechItemes.remainLimit;
                        }

                    });

                    if (!ifFind)
                    {
                        AppConfigHelper.GetInstance().RemainLimitWarn.Add(currentData);
                    }
                    // The whole list is saved after each update or add. The incoming warning is
                    // then passed to FPWarningIntemsInsert with true.
                    AppConfigHelper.GetInstance().SaveFPRemainLimitWarnInfo(AppConfigHelper.GetInstance().RemainLimitWarn);
                    FPStock.FPStock.FPWarningIntemsInsert(currentData,true);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }
        }


        /// <summary>
        /// 发票类型转换
        /// </summary>
        /// <param name="invoiceType"></param>
        /// <returns></returns>
        private static int InvoiceTypeConvert(int invoiceType)
        {
            // Maps 8 to 1, 10 to 3 and 11 to 4, and returns every other value unchanged; for
            // example, 2 stays 2. GatherEinvoiceMessage picks its gatherer class from the mapped
            // value.
            var _invoiceType = invoiceType;
            if (invoiceType == 8)
            {
                _invoiceType = 1;
            }
            else if (invoiceType == 10)
            {
                _invoiceType = 3;
            }
            else if (invoiceType == 11)
            {
                _invoiceType = 4;
            }
            else
            {
                _invoiceType = invoiceType;
            }

            return _invoiceType;
        }

        private void GatherEinvoiceMessage(Dictionary<String, Object> messageObj)
        {
            try
            {
                logger.Info("处理采集消息。");
                messageObj.TryGetValue("data", out Object data);
                if (String.IsNullOrEmpty(data?.ToString()))
                {
                    return;
                }

                // The data entry must be a flat JSON object of strings, from which gatherSerial,
                // gatherDate and the optional gatherEndDate are read. A parse failure here is
                // caught only by the outer catch, so no GatherFail is sent.
                Dictionary<string, string> gatherMessage = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(data.ToString());

                #region 开始处理采集任务
                // Every failure inside this block reports GatherFail with gatherSerial before
                // returning. If gatherSerial itself is missing, the indexer throws
                // KeyNotFoundException from that catch, and the outer catch logs it.
                try
                {
                    #region 获取开票代码，开票类型等信息
                    Context context = GetContext(messageObj);
                    string softfolder = AppConfigHelper.GetInstance().Setting.SoftFolder;
                    string findDBFile = DBHelper.FindDBFile(softfolder);
                    string mechcode = context.EquipmentCode;
                    var billingstations = AppConfigHelper.GetInstance().Billingstations;
                    var set = AppConfigHelper.GetInstance().Setting;
                    var billingstation = new Billingstation();
                    if (set != null)
                    {
                         // The billing station chosen is the first one whose Stationcode equals
                         // the configured BillstationCode.
                         billingstation = billingstations.FirstOrDefault(p => p.Stationcode == set.BillstationCode);
                    }

                    // The invoice type comes from that station's first Taxmech whose Mechcode
                    // equals the message context's EquipmentCode. The type is converted before a
                    // gatherer is chosen.
                    int fplx = billingstation.Taxmeches.Where(p => p.Mechcode == mechcode).FirstOrDefault().Invoicetype;
                    logger.Info(string.Format( "要采集的发票类型为{0}",fplx));
                    int invoicetype = InvoiceTypeConvert(fplx); 
                    #endregion

                    #region 非空检验
                    // An empty result from FindDBFile ends the gather with GatherFail before any
                    // date is read.
                    if (findDBFile == "")
                    {
                        logger.Error("GatherEinvoice findDBFile failed");
                        PrivateApi.GatherFail(gatherMessage["gatherSerial"]);
                        return;
                    }

                    gatherMessage.TryGetValue("gatherDate", out string strgatherDate);
                    logger.Info("strgatherDate:" + strgatherDate);
                    // A missing gatherDate throws, and the inner catch turns that into GatherFail.
                    // gatherEndDate may be absent.
                    if (string.IsNullOrEmpty(strgatherDate))
                    {
                        throw new Exception("发票采集日期字符格式不正确：" + strgatherDate);
                    }

                    gatherMessage.TryGetValue("gatherEndDate", out string enddatestr);
                    logger.Info("enddatestr:" + enddatestr);

                    DateTime beginTime;
                    DateTime gatherDateTime = Convert.ToDateTime(strgatherDate);
                    // Moves the gather date to day 1 of its month at 00:00. For example, day 17 at
                    // 10:00 becomes day 1 at 00:00.
                    DateTime dateTime = gatherDateTime.AddDays(-gatherDateTime.Day + 1).Subtract(gatherDateTime.TimeOfDay);
                    // beginTime holds the last second of a month and is passed to the gatherer
                    // right after dateTime. Without gatherEndDate, day 1 at 00:00 plus one month
                    // minus one second gives the last day of that same month at 23:59:59. With
                    // gatherEndDate, the same shift is applied to that value as given, so an end
                    // date of day 1 at 00:00 also gives the last second of its month.
                    if (string.IsNullOrEmpty(enddatestr))
                    {
                        beginTime = dateTime.AddMonths(1).AddSeconds(-1);
                    }
                    else
                    {
                        beginTime = Convert.ToDateTime(enddatestr).AddMonths(1).AddSeconds(-1);
                    }

                    #endregion

                    IGatherData gatherData;
                    List<GatherEinvoiceData> gatherEinvoiceDatas;
                    #region 开始采集
                    // The device type picks the gatherer family, and the converted type picks the
                    // class within it: 5 and 15 have their own classes, and every other type uses
                    // the normal gatherer. Any device type other than Baiwang, Baiwang_Usb or
                    // Huaxing throws and ends in GatherFail.
                    DeviceType deviceType = AbstractTaxDevice.GetDeviceType();
                    AbstractTaxDevice taxDevice = AbstractTaxDevice.GetTaxDevice();
                    string nsrsbh = taxDevice.Nsrsbh;
                    string devid = taxDevice.TaxDeviceID;

                    
                    if (deviceType == DeviceType.Baiwang || deviceType == DeviceType.Baiwang_Usb)
                    {
                        if (invoicetype.ToString() == "5")
                        {
                            gatherData = new GatherJDCBW(softfolder, dateTime, beginTime, nsrsbh, devid, invoicetype);
                        }
                        else if (invoicetype.ToString() == "15")
                        {
                            gatherData = new GatherESCBW(softfolder, dateTime, beginTime, nsrsbh, devid, invoicetype);
                        }
                        else
                        {
                            gatherData = new GatherNormalBW(softfolder, dateTime, beginTime, nsrsbh, devid, invoicetype);
                        }
                    }
                    else if (deviceType == DeviceType.Huaxing)
                    {
                        if (invoicetype.ToString() == "5")
                        {
                            gatherData = new GatherHXJDC(softfolder, dateTime, beginTime, nsrsbh, devid, invoicetype);
                        }
                        else if (invoicetype.ToString() == "15")
                        {
                            logger.Info("收到采集二手车类型发票");
                            gatherData = new GatherHXESC(softfolder, dateTime, beginTime, nsrsbh, devid, invoicetype);
                        }
                        else
                        {
                            gatherData = new GatherHXNormalInvoice(softfolder, dateTime, beginTime, nsrsbh, devid, invoicetype);
                        }
                    }
                    else
                    {
                        logger.Info(string.Format("税控类型错误：{0}", taxDevice));
                        throw new Exception(string.Format("税控类型错误：{0}", taxDevice));
                    }

                    gatherEinvoiceDatas = gatherData.GetEinvoiceDatas(); 
                    #endregion

                    // A null result and a false return from SendEinvoiceDatas both report
                    // GatherFail. On success nothing further is sent from here.
                    if (gatherEinvoiceDatas == null)
                    {
                        logger.Error("einvoiceDatas == null");
                        PrivateApi.GatherFail(gatherMessage["gatherSerial"]);
                        return;
                    }
                    if (!PrivateApi.SendEinvoiceDatas(gatherEinvoiceDatas, gatherMessage["gatherSerial"]))
                    {
                        logger.Error("SendEinvoiceDatas send fail");
                        PrivateApi.GatherFail(gatherMessage["gatherSerial"]);
                        return;
                    }
                }
                catch (Exception e)
                {
                    logger.Error("Message: " + e.Message + Environment.NewLine + "StackTrace: " + e.StackTrace + Environment.NewLine + "InnerException: " + e.InnerException);
                    PrivateApi.GatherFail(gatherMessage["gatherSerial"]);
                    return;
                }
                #endregion  
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }
        }

        private void PrintPaperInvoicecORSalesList(Dictionary<String, Object> messageObj, ContextEnum contextType)
        {
            // locktaken starts as false, so the finally block exits the monitor only if this call
            // entered it, including when parsing fails before TryEnter runs.
            bool locktaken = false;
            try
            {
                InvoiceApply apply = GetInvoiceApply(messageObj);
                if (apply == null)
                {
                    logger.Error("消息为空！");
                    return;
                }

                PrintInvoiceParam invoiceParam = Newtonsoft.Json.JsonConvert.DeserializeObject<PrintInvoiceParam>(apply.Data);
                logger.Info("打印预览。流水号：{0}；发票代码[{1}]，发票号码[{2}]。", apply.Fpqqlsh, invoiceParam.FpDm, invoiceParam.FpHm);
                ShowPopMsg("收到新的打印预览，流水号：" + apply.Fpqqlsh + "；发票代码[" + invoiceParam.FpDm + "]，发票号码[" + invoiceParam.FpHm + "]。", "新消息");
                //使用统一的锁在打印方法入口和打印请求发出判断
                locktaken = System.Threading.Monitor.TryEnter(lockPrintjob);
                // TryEnter doesn't wait. If another print job holds lockPrintjob, this preview is
                // cancelled with a popup instead of being queued.
                if (locktaken)
                {
                    IPrintPaperInvoiceProcessor processor = ProcesserFactory.GetPrintPaperInvoiceProcesser(apply.Fpjz, PrintType.Single);
                    // QDBZ "1" routes to the sales-list print, and an empty or any other value
                    // prints the invoice itself. The processor is chosen by apply.Fpjz with
                    // PrintType.Single.
                    if (!string.IsNullOrEmpty(invoiceParam.QDBZ) && invoiceParam.QDBZ == "1")
                    {
                        processor.PrintSalesList(apply, null);
                    }
                    else
                    {
                        processor.PrintInvoice(apply, null, null);
                    }
                    logger.Info("发票打印预览完成。流水号：{0}；发票代码[{1}]，发票号码[{2}]。", apply.Fpqqlsh, invoiceParam.FpDm, invoiceParam.FpHm);
                }
                else
                {
                    var errormsg = "存在其他打印任务，本次打印取消";
                    logger.Info(apply.Fpqqlsh + ":" + errormsg);
                    ShowPopMsg(errormsg, "提示");
                }
                
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + " StackTrace: " + ex.StackTrace + " InnerException: " + ex.InnerException);
                return;
            }
            finally
            {
                if (locktaken)
                    System.Threading.Monitor.Exit(lockPrintjob);
            }
        }

        private void PreviewHmdm(Dictionary<String, Object> messageObj)
        {
            try
            {
                GetCurFpInfoParam apply = GetHmDmApply(messageObj);
                if (apply == null)
                {
                    logger.Error("发票号码代码查询消息为空！");
                    return;
                }

                // A new processor is created for each request with an empty argument, whereas the
                // V2 path passes the context's EquipmentCode.
                IGetCurFpInfoProcessor processor = GetGetCurFpInfoProcesser();
                processor.GetCurFpInfoFun(apply);
                logger.Info("发票号码代码预览完成,类型：{0}", apply.fplx);
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + " StackTrace: " + ex.StackTrace + " InnerException: " + ex.InnerException);
                return;
            }
        }

        private void PreviewHmdmV2(Dictionary<String, Object> messageObj)
        {
            try
            {
                GetFpHmDmV2Param apply = GetHmDmV2Apply(messageObj);
                if (apply == null)
                {
                    logger.Error("发票号码代码查询消息为空！");
                    return;
                }
                var context = GetContext(messageObj);

                IGetFpHmDmV2Processor processor = GetFpHmDmV2InfoProcesser(context.EquipmentCode);
                processor.GetHmDmV2Fun(apply);
                logger.Info("发票号码代码预览完成,类型：{0}", apply.fplx);
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + " StackTrace: " + ex.StackTrace + " InnerException: " + ex.InnerException);
                return;
            }
        }

        private void InvalidInvoice(Dictionary<String, Object> messageObj)
        {
            try
            {
                InvoiceApply apply = GetInvoiceApply(messageObj);
                if (apply == null)
                {
                    logger.Error("消息为空！");
                    return;
                }

                // apply.Data is parsed only for the code and number used in logs and the popup;
                // the void itself receives the whole apply.
                InvalidInvoiceParam param = Newtonsoft.Json.JsonConvert.DeserializeObject<InvalidInvoiceParam>(apply.Data);
                logger.Info("发票作废。流水号：{0}；发票代码[{1}]，发票号码[{2}]。", apply.Fpqqlsh, param.FpDm, param.FpHm);
                ShowPopMsg("收到新的发票作废请求，流水号：" + apply.Fpqqlsh + "；发票代码[" + param.FpDm + "]，发票号码[" + param.FpHm + "]。", "新消息");
                Context context = GetContext(messageObj);
                // The processor is chosen by Fpjz and the context's EquipmentCode. A false result
                // is only logged as a failure, and nothing is sent back from here.
                if (ProcesserFactory.GetInvalidInvoiceProcesser(apply.Fpjz, context.EquipmentCode).InvalidInvoice(apply))
                {
                    logger.Info("发票作废完成。流水号：{0}；发票代码[{1}]，发票号码[{2}]。", apply.Fpqqlsh, param.FpDm, param.FpHm);
                }
                else
                {
                    logger.Info("发票作废失败。流水号：{0}；发票代码[{1}]，发票号码[{2}]。", apply.Fpqqlsh, param.FpDm, param.FpHm);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + " StackTrace: " + ex.StackTrace + " InnerException: " + ex.InnerException);
                return;
            }
        }

        private IGetCurFpInfoProcessor GetGetCurFpInfoProcesser()
        {
            return new peldavik.windows.dzfp.Business.GetCurFpInfo.GetCurFpInfoProcessor("");
        }

        private IGetFpHmDmV2Processor GetFpHmDmV2InfoProcesser(string EquipmentCode = "")
        {
            return new peldavik.windows.dzfp.Business.GetHmDmV2.GetHmDmV2Processor(EquipmentCode);
        }

        public void OpenNewInvoice(Dictionary<String, Object> messageObj)
        {
            try
            {
                InvoiceApply apply = GetInvoiceApply(messageObj);
                logger.Info("OpenNewInvoice:" + Newtonsoft.Json.JsonConvert.SerializeObject(apply));
                if (apply == null)
                {
                    logger.Error("消息为空！");
                    return;
                }

                logger.Info("新开单据。流水号：" + apply.Fpqqlsh);
                ShowPopMsg("收到新的开票请求：发票请求流水号：" + apply.Fpqqlsh, "新消息");
                // DataRepair._lockRepair is the lock also taken by the repair and upload code, so
                // the status check and any repair it triggers can't run alongside that code. An
                // exception inside is logged, and issuance continues to the database check instead
                // of stopping.
                lock (DataRepair._lockRepair)//这把修复（上送）开票锁的定义是：lock(DataRepair._lockRepair)
                {
                    try
                    {
                        if (!KPStatusProcessBeforeKp(apply))
                        {
                            logger.Info("此发票" + apply.Fpqqlsh + "：" + "根据修复状态，停止后续开票");
                            return;
                        }
                    }
                    catch (Exception ex1)
                    {
                        logger.Error("开票前发票处理出错， Message: " + ex1.Message + Environment.NewLine + "StackTrace: " + ex1.StackTrace + Environment.NewLine + "InnerException: " + ex1.InnerException);
                    }
                }
                //如果返回false说明此流水号已存在
                if (!Db.GetInstance().ProcessDbBeforeInvoice(apply))
                {
                    logger.Info("该流水号已存在：" + apply.Fpqqlsh);
                    return;
                }

                // The context is read only after both pre-checks pass, and only its EquipmentCode
                // is used.
                Context context = GetContext(messageObj);
                

                // The processor is chosen from the apply and the context's EquipmentCode, and
                // ProcessMsg does the actual issuing.
                IReceiveMsg processor = ProcesserFactory.GetReceiveMsgProcesser(apply, context.EquipmentCode);
                processor.ProcessMsg(apply);

                logger.Info("新开单据结束。流水号：" + apply.Fpqqlsh);
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + " StackTrace: " + ex.StackTrace + " InnerException: " + ex.InnerException);
                // The exception is rethrown after logging, so the caller sees the failure after
                // Consumer_Received's finally has removed the serial. Most other handlers here
                // swallow their exceptions.
                throw ex;
            }
        }

        private void ReceiveReturnMessage(Dictionary<String, Object> messageObj)
        {
            try
            {
                logger.Info("处理回传消息。");
                // A message with no data entry is dropped without logging. The completion log is
                // written before the history update runs.
                InvoiceApply apply = GetInvoiceApply(messageObj);
                if (apply != null)
                {
                    logger.Info("处理回传消息完成。流水号：" + apply.Fpqqlsh);
                    ProcessPdfResultBack(apply);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + " StackTrace: " + ex.StackTrace + " InnerException: " + ex.InnerException);
            }
        }

        private void ProcessPdfResultBack(InvoiceApply apply)
        {
            try
            {
                // The history starts as Success with the current local time. It becomes Fail with
                // the sender's ErrorMsg only when apply.Status equals the Fail name exactly, so
                // any other status counts as success.
                InvoiceHis his = new InvoiceHis
                {
                    Fpqqlsh = apply.Fpqqlsh,
                    Status = InvoiceHisEnum.Success.ToString(),
                    Ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };
                if (InvoiceApplyEnum.Fail.ToString().Equals(apply.Status))
                {
                    his.Status = InvoiceHisEnum.Fail.ToString();
                    his.ErrorMsg = apply.ErrorMsg;
                    ShowPopMsg("发票请求流水号：" + apply.Fpqqlsh + "生成版式文件出错！", "新消息");
                }
                else
                {
                    ShowPopMsg("发票请求流水号：" + apply.Fpqqlsh + his.Status, "新消息");
                }
                logger.Info("更新历史信息状态为生成成功前。流水号：" + apply.Fpqqlsh);
                Db.GetInstance().UpdateInvoiceHisStatus(his);
                // RefreshInvoice runs after the history update.
                NoticeEventClass.RefreshInvoice();
                logger.Info("更新历史信息状态为生成成功后。流水号：" + apply.Fpqqlsh);
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + " StackTrace: " + ex.StackTrace + " InnerException: " + ex.InnerException);
            }
        }
        /// <summary>
        /// Every popup is also logged, and the title defaults to 新消息.
        /// </summary>
        private void ShowPopMsg(String msg, String title = "新消息")
        {
            logger.Info("提示消息：" + msg);
            NoticeEventClass.ShowPopMsg(msg, title);
        }

        private void RedInfoUpload(Dictionary<String, Object> messageObj)
        {
            try
            {
                InvoiceApply apply = GetInvoiceApply(messageObj);
                Context context = GetContext(messageObj);

                // The wrapper is built before the null check and may hold a null context. A null
                // apply stops before the processor runs.
                ApplyWithContext<InvoiceApply> dataWithContent = new ApplyWithContext<InvoiceApply>
                {
                    Apply = apply,
                    Context = context
                };

                if (apply == null)
                {
                    logger.Error("消息为空！");
                    return;
                }

                GetRedInfoUploadProcesser(apply.Fpjz).RedInfoUpload(dataWithContent);

                logger.Info("上传红字信息表完成。流水号：{0}；", apply.Fpqqlsh);
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }
        }

        /// <summary>
        /// Returns a new RedInfoUploadProcessor on each call, whatever fpjz is passed. The download
        /// handlers use the same processor type for their downloads.
        /// </summary>
        private Contract.Interfaces.IRedInfoUploadProcessor GetRedInfoUploadProcesser(string fpjz)
        {
            return new peldavik.windows.dzfp.Business.RedInfoUpload.RedInfoUploadProcessor();
        }

        private void DownloadGFXXB(Dictionary<String, Object> messageObj)
        {
            try
            {
                DownloadXXBModel apply = GetDownloadXXBModel(messageObj);
                Context context = GetContext(messageObj);

                ApplyWithContext<DownloadXXBModel> dataWithContent = new ApplyWithContext<DownloadXXBModel>
                {
                    Apply = apply,
                    Context = context
                };

                if (apply == null)
                {
                    logger.Error("消息为空！");
                    return;
                }

                GetRedInfoUploadProcesser("纸票").DownloadGFRedInfo(dataWithContent);

                logger.Info("下载购方红字信息表完成。流水号：{0}；", apply.XXBLsh);
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }
        }


        /// <summary>
        /// Same flow as DownloadGFXXB but calls the time-range download. The completion log still
        /// reports XXBLsh.
        /// </summary>
        private void DownloadGFXXBByTime(Dictionary<String, Object> messageObj)
        {
            try
            {
                DownloadXXBModel apply = GetDownloadXXBModel(messageObj);
                Context context = GetContext(messageObj);

                ApplyWithContext<DownloadXXBModel> dataWithContent = new ApplyWithContext<DownloadXXBModel>
                {
                    Apply = apply,
                    Context = context
                };

                if (apply == null)
                {
                    logger.Error("消息为空！");
                    return;
                }

                GetRedInfoUploadProcesser("纸票").DownloadGFRedInfobYTime(dataWithContent);

                logger.Info("下载购方红字信息表完成。流水号：{0}；", apply.XXBLsh);
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }
        }
        /// <summary>
        /// 获取上下文
        /// </summary>
        /// <param name="messageObj"></param>
        /// <returns></returns>
        private Context GetContext(Dictionary<String, Object> messageObj)
        {
            // Returns null when the context entry is missing or renders as empty text. Otherwise
            // its ToString() text is parsed as JSON, so the dictionary value must render as the
            // JSON of a Context.
            messageObj.TryGetValue("context", out Object context);
            if (String.IsNullOrEmpty(context?.ToString()))
            {
                return null;
            }
            Context ctx = Newtonsoft.Json.JsonConvert.DeserializeObject<Context>(context.ToString());
            return ctx;
        }

        /// <summary>
        /// 获取开票消息
        /// </summary>
        /// <param name="messageObj"></param>
        /// <returns></returns>
        private InvoiceApply GetInvoiceApply(Dictionary<String, Object> messageObj)
        {
            // Serves every handler that reads an InvoiceApply, including the deduplication step in
            // Consumer_Received. Returns null on a missing or empty data entry.
            messageObj.TryGetValue("data", out Object apply);
            if (String.IsNullOrEmpty(apply?.ToString()))
            {
                return null;
            }
            InvoiceApply invoceApply = Newtonsoft.Json.JsonConvert.DeserializeObject<InvoiceApply>(apply.ToString());
            return invoceApply;
        }

        private DownloadXXBModel GetDownloadXXBModel(Dictionary<String, Object> messageObj)
        {
            messageObj.TryGetValue("data", out Object apply);
            if (String.IsNullOrEmpty(apply?.ToString()))
            {
                return null;
            }
            DownloadXXBModel invoceApply = Newtonsoft.Json.JsonConvert.DeserializeObject<DownloadXXBModel>(apply.ToString());
            return invoceApply;
        }

        /// <summary>
        /// 获取发票号代码消息
        /// </summary>
        /// <param name="messageObj"></param>
        /// <returns></returns>
        private GetCurFpInfoParam GetHmDmApply(Dictionary<String, Object> messageObj)
        {
            messageObj.TryGetValue("data", out Object apply);
            if (String.IsNullOrEmpty(apply?.ToString()))
            {
                return null;
            }
            GetCurFpInfoParam invoceApply = Newtonsoft.Json.JsonConvert.DeserializeObject<GetCurFpInfoParam>(apply.ToString());
            return invoceApply;
        }

        /// <summary>
        /// 获取多号段发票号码代码
        /// </summary>
        /// <param name="messageObj"></param>
        /// <returns></returns>
        private GetFpHmDmV2Param GetHmDmV2Apply(Dictionary<String, Object> messageObj)
        {
            messageObj.TryGetValue("data", out Object apply);
            if (String.IsNullOrEmpty(apply?.ToString()))
            {
                return null;
            }
            GetFpHmDmV2Param invoceApply = Newtonsoft.Json.JsonConvert.DeserializeObject<GetFpHmDmV2Param>(apply.ToString());
            return invoceApply;
        }

        /// <summary>
        /// 获取批量发票代码盘点信息
        /// </summary>
        /// <param name="messageObj"></param>
        /// <returns></returns>
        private GetCurFpInventoryInfo GetFpInventoryApply(Dictionary<String, Object> messageObj)
        {
            messageObj.TryGetValue("data", out Object apply);
            if (String.IsNullOrEmpty(apply?.ToString()))
            {
                return null;
            }
            GetCurFpInventoryInfo invoceApply = Newtonsoft.Json.JsonConvert.DeserializeObject<GetCurFpInventoryInfo>(apply.ToString());
            return invoceApply;
        }

        private RemainLimitWarnInfo GetRemainLimitWarn(Dictionary<String, Object> messageObj)
        {
            // Serves RemainLimitRiskWarn and returns null when the data entry is missing or empty.
            messageObj.TryGetValue("data", out Object apply);
            if (String.IsNullOrEmpty(apply?.ToString()))
            {
                return null;
            }
            var modifyModel = Newtonsoft.Json.JsonConvert.DeserializeObject<RemainLimitWarnInfo>(apply.ToString());
            var remainLimitWarnInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<RemainLimitWarnInfo>(apply.ToString());

            return remainLimitWarnInfo;
        }

        /// <summary>
        /// 类销毁前
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Passes the configured SoftFolder to SoftFolderType. A failure, including a
                // missing Setting, is logged and not rethrown, so teardown continues.
                AppConfigHelper.GetInstance().SoftFolderType(AppConfigHelper.GetInstance().Setting.SoftFolder);
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + " StackTrace: " + ex.StackTrace + " InnerException: " + ex.InnerException);

            }
        }
        /// <summary>
        /// 开票前对状态做处理
        /// </summary>
        /// <returns></returns>
        private bool KPStatusProcessBeforeKp(InvoiceApply newapply)
        {
            // The status comes from the stored apply and is overridden by the stored history when
            // one exists, so the history wins. For example, an apply in 开票中 with a history in
            // Success leaves status as Success.
            var status = string.Empty;
            var apply = Db.GetInstance().GetInvoiceApplyByFpqqlsh(newapply.Fpqqlsh);
            if (apply != null)
                status = apply.Status;
            var history = Db.GetInstance().GetInvoiceHisByFpqqlsh(newapply.Fpqqlsh);
            if (history != null)
                status = history.Status;
            logger.Info("KpStatusProcess:" + newapply.Fpqqlsh + "," + status);
            // A history in one of these six states sends the stored result back on the queue.
            // Returning true then lets OpenNewInvoice continue to its database check.
            if (history != null && (status == InvoiceHisEnum.正在生成版式文件.ToString() || status == InvoiceHisEnum.开票完成.ToString()
                || status == InvoiceHisEnum.NormalAbnormal.ToString() || status == InvoiceHisEnum.Success.ToString() || status == InvoiceHisEnum.Fail.ToString()
                || status == InvoiceHisEnum.Init.ToString()))
            {
                var m = string.Empty;
                // History Fpjz "0" reports InvoiceType Success, and any other value reports Fail.
                // Msg and Content come from the history's ErrorMsg and Data.
                if (history.Fpjz == "0")
                    m = InvoiceReturnResultEnum.Success.ToString();
                else
                    m = InvoiceReturnResultEnum.Fail.ToString();
                InvoiceReturnResult result = new InvoiceReturnResult
                {
                    Code = "0000",
                    Msg = history.ErrorMsg,
                    Content = history.Data,
                    InvoiceType = m
                };

                // A fresh Context with a new Guid and the configured corp, taxpayer and equipment
                // values addresses the reply as InvoiceResult. The fpqqlsh header carries the
                // history's serial.
                Context context = new Context
                {
                    Id = Guid.NewGuid().ToString(),
                    Corpid = AppConfigHelper.GetInstance().Corpid,
                    Nsrsbh = AppConfigHelper.GetInstance().Setting.Nsrsbh,
                    EquipmentCode = AppConfigHelper.GetInstance().Setting.EquipmentCode,
                    Type = ContextEnum.InvoiceResult.ToString()
                };

                MqMessage<InvoiceReturnResult> message = new MqMessage<InvoiceReturnResult>
                {
                    Data = result,
                    Context = context
                };
                MqHelper.GetInstance().SendReturnMessage(message, new Dictionary<string, object> { { "fpqqlsh", history.Fpqqlsh } });
                return true;
            }
            // An in-process (开票中) or Fail apply without a history status goes to repair first. A successful
            // repair stops issuance.
            if(status==InvoiceApplyEnum.开票中.ToString()|| status == InvoiceApplyEnum.Fail.ToString())
            {
                if(DataRepair.RepairBeforeOpenInvoice(newapply))
                {
                    return false;
                }
                else
                {
                    // A repair that returns false lets the request go on to the database check and
                    // issuing.
                    return true;
                }
            }
            else
            {
                // Any other status, including empty when neither record exists, lets issuance
                // proceed.
                return true;
            }
           
        }
    }
}
