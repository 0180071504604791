/*
 * Keeps an in-memory list of blank invoice volumes read from the tax device, lowers each volume's
 * count as invoices are issued, raises low-stock warnings, and pushes stock data to a cloud
 * endpoint. UpdateFPStockDatas fills RemainFPItems from the device only when the device's tax
 * number matches the configured one. FPStockItemsUpdate and FPWarningIntemsInsert load that list
 * on first use, and all access to it goes through lockObj. GetFPStock answers a cloud sync command
 * by building a RequestBody with a status code and the stock, then posts it through
 * SendFPStockDatas once per tax device of the configured billing station. GetFPDatas and
 * DatasToFpVolumeList reshape device stock into FPVolumeInfo rows for two plain VAT invoice kinds.
 */
using Newtonsoft.Json;
using NLog;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using peldavik.windows.dzfp.Common;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.DB;
using peldavik.windows.dzfp.TaxDevice;

namespace peldavik.windows.dzfp.FPStock
{
    public static class FPStock
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 剩余的空白发票数据
        /// </summary>
        public static List<InvVolumeApp> RemainFPItems = null;

        /// <summary>
        /// Guards reads, writes and the lazy load of RemainFPItems. UpdateFPStockDatas also takes
        /// this lock, and C# monitors are reentrant, so calling it from inside the lock below does
        /// not deadlock.
        /// </summary>
        private static object lockObj = new object();

        /// <summary>
        /// 更新开票矩阵
        /// </summary>
        /// <param name="InvTypeCode"></param>
        /// <param name="InvNum"></param>
        public static void FPStockItemsUpdate(string InvTypeCode, string InvNum)
        {
            try
            {
                lock (lockObj)
                {
                    if (RemainFPItems == null)
                    {
                        // If the device's tax number differs from the configured one or the read
                        // fails, the list stays null and the method returns, so this issued
                        // invoice is not subtracted from any volume.
                        UpdateFPStockDatas();
                        if (RemainFPItems == null)
                        {
                            return;
                        }
                    }

                    // Example: a volume with FPHMStart "00000100" and FPHMEnd "00000199" and a
                    // matching code, with InvNum "00000150", gives 150 within [100, 199], so its
                    // RemainNums drops by one.
                    RemainFPItems.ForEach(p =>
                    {
                        // An invoice is counted against every volume of the same invoice code whose
                        // number range holds it, so overlapping ranges are all lowered. Numbers are
                        // compared as integers, so leading zeros do not matter; a non-numeric
                        // number throws and is only logged.
                        if (p.FPDM == InvTypeCode && int.Parse(InvNum) >= int.Parse(p.FPHMStart) && int.Parse(InvNum) <= int.Parse(p.FPHMEnd))
                        {
                            p.RemainNums--;
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed after logging, so the caller cannot tell whether the
                // count was lowered.
                logger.Error("FPStockItemsUpdate:" + ex.Message + "," + ex.StackTrace);
            }
        }


        /// <summary>
        /// 返回开票点下 所以税盘号
        /// </summary>
        /// <returns></returns>
        public static List<string> GetEquipmentCodeList()
        {
            List<string> equipmentList = new List<string>();
            // With bZDYT set, the codes come from the Taxmech entries of a billing station.
            // Otherwise the list holds just the single configured EquipmentCode.
            if (AppConfigHelper.GetInstance().Setting.bZDYT)
            {
                List<Billingstation> Billingstations = AppConfigHelper.GetInstance().Billingstations;

                if (Billingstations == null)
                {
                    // A missing station list yields an empty list rather than null.
                    return equipmentList;
                }

                InvoiceSetting setting = AppConfigHelper.GetInstance().Setting;

                Billingstation billStation = new Billingstation();
                if (setting != null)
                {
                    billStation = Billingstations.FirstOrDefault(p => p.Stationcode == setting.BillstationCode);
                }

                if (billStation == null)
                {
                    billStation = Billingstations.FirstOrDefault();
                }

                foreach (var item in billStation.Taxmeches)
                {
                    equipmentList.Add(item.Mechcode);
                }
            }
            else
            {
                equipmentList.Add(AppConfigHelper.GetInstance().Setting.EquipmentCode);
            }

            return equipmentList;
        }

        /// <summary>
        /// 获取存在的预警信息
        /// </summary>
        public static List<RemainLimitWarnInfo> FilterWarnInfos(List<RemainLimitWarnInfo> remainLimitWarnInfos)
        {
            if (remainLimitWarnInfos == null)
            {
                // A null input returns null, not an empty list, so callers must check for it.
                return null;
            }
            List<string> equipmentList = GetEquipmentCodeList();
            string Nsrsbh = AppConfigHelper.GetInstance().Setting.Nsrsbh;
            // Keeps warnings whose enabled flag is exactly "Y", case-sensitive here, and that
            // belong to the configured tax number and to one of this station's equipment codes.
            return remainLimitWarnInfos.FindAll(p => !string.IsNullOrEmpty(p.enabled)
                && p.enabled.Equals("Y")
                && p.taxmechItemes.nsrsbh == Nsrsbh
                && equipmentList.Contains(p.taxmechItemes.taxMechCode));
        }

        /// <summary>
        /// 插入发票余量不足提醒信息
        /// </summary>
        /// <param name="warninfo">发票预警信息</param>
        /// <param name="ifMsg"></param>
        public static void FPWarningIntemsInsert(RemainLimitWarnInfo warninfo, bool ifMsg = false)
        {
            try
            {
                // Disabled or null warnings are ignored. Unlike FilterWarnInfos, "y" is also
                // accepted, since the comparison ignores case under the current culture.
                if (warninfo == null || string.IsNullOrEmpty(warninfo.enabled)
                    || !string.Equals(warninfo.enabled, "Y", StringComparison.CurrentCultureIgnoreCase))
                {
                    return;
                }

                int RemainCount = 0;

                lock (lockObj)
                {
                    if (RemainFPItems == null)
                    {
                        UpdateFPStockDatas();

                        if (RemainFPItems == null)
                        {
                            return;
                        }
                    }

                    // Sums RemainNums over every volume whose FPLX equals the display name for the
                    // warning's invoice type, so all invoice codes of that type add up into one
                    // count. The sum is taken under the lock, but the decisions below use that
                    // snapshot.
                    RemainFPItems.ForEach(p =>
                    {
                        if (p.FPLX == RemainLimitWarnInfoItem.getTypeName(warninfo.taxmechItemes.invoiceType))
                        {
                            RemainCount += p.RemainNums;
                        }
                    });
                }

                // With ifMsg, a warning already stored for the same tax number, equipment code and
                // threshold suppresses everything, so each threshold is recorded and shown at most
                // once.
                if (ifMsg)//是否显示提示框
                {
                    //先判断预警信息是否已经存在了：1）税号、2）税盘号、3）预警数值、
                    IEnumerable<FPRemainWarningItem> fPRemainWarningItems = Db.GetInstance().GetFPRemainWarningItem(warninfo.taxmechItemes.nsrsbh, GetEquipmentCodeList());
                    List<FPRemainWarningItem> lstFPRemainWarningItem = new List<FPRemainWarningItem>();
                    if (fPRemainWarningItems != null && fPRemainWarningItems.Count() > 0)
                    {
                        lstFPRemainWarningItem = fPRemainWarningItems.ToList();
                    }
                    var item = lstFPRemainWarningItem.Find(p => p.WarningNumber == warninfo.taxmechItemes.remainLimit
                        && p.EquipmentCode == warninfo.taxmechItemes.taxMechCode
                        && p.Nsrsbh == warninfo.taxmechItemes.nsrsbh);
                    if (item != null)
                    {
                        return;
                    }

                    // Example: remainLimit 50 and RemainCount 30 record a warning and show the
                    // popup. A count of zero never triggers a warning on either path.
                    if (RemainCount != 0 && RemainCount < warninfo.taxmechItemes.remainLimit)
                    {
                        logger.Info("当前数量为:" + RemainCount.ToString() + "," + warninfo.taxmechItemes.remainLimit.ToString());

                        FPRemainWarningItem fPRemainWarningItem = new FPRemainWarningItem();
                        fPRemainWarningItem = new FPRemainWarningItem();
                        fPRemainWarningItem.EquipmentCode = warninfo.taxmechItemes.taxMechCode;
                        fPRemainWarningItem.Nsrsbh = warninfo.taxmechItemes.nsrsbh;
                        // WarningTime is stored as a local-time string in year-month-day
                        // hour:minute:second form.
                        fPRemainWarningItem.WarningTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        fPRemainWarningItem.WaringItem = "您的[" + RemainLimitWarnInfoItem.getTypeName(warninfo.taxmechItemes.invoiceType) + "]发票余量不足";
                        fPRemainWarningItem.FPNumber = RemainCount;
                        fPRemainWarningItem.WarningNumber = warninfo.taxmechItemes.remainLimit;
                        Db.GetInstance().InsertFPWarning(new FPRemainWarningItem[] { fPRemainWarningItem });

                        //弹窗提示
                        NoticeEventClass.ShowPopMsg("您的发票空白票数量过少，请及时到税务局购买发票，防止开票业务中断。", "提醒");

                        logger.Info("NoticeEventClass.ShowPopMsg,小于预警值");
                    }
                }
                else if (RemainCount != 0 && RemainCount == warninfo.taxmechItemes.remainLimit - 1)
                {
                    logger.Info("当前数量为:" + RemainCount.ToString() + "," + warninfo.taxmechItemes.remainLimit.ToString());

                    FPRemainWarningItem fPRemainWarningItem = new FPRemainWarningItem();
                    fPRemainWarningItem = new FPRemainWarningItem();
                    fPRemainWarningItem.EquipmentCode = warninfo.taxmechItemes.taxMechCode;
                    fPRemainWarningItem.Nsrsbh = warninfo.taxmechItemes.nsrsbh;
                    fPRemainWarningItem.WarningTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    fPRemainWarningItem.WaringItem = "您的[" + RemainLimitWarnInfoItem.getTypeName(warninfo.taxmechItemes.invoiceType) + "]发票余量不足";
                    fPRemainWarningItem.FPNumber = RemainCount;
                    fPRemainWarningItem.WarningNumber = warninfo.taxmechItemes.remainLimit;
                    Db.GetInstance().InsertFPWarning(new FPRemainWarningItem[] { fPRemainWarningItem });

                    //弹窗提示
                    NoticeEventClass.ShowPopMsg("您的发票空白票数量过少，请及时到税务局购买发票，防止开票业务中断。", "提醒");

                    logger.Info("NoticeEventClass.ShowPopMsg");
                }
            }
            catch (Exception ex)
            {
                logger.Error("FPWarningIntemsInsert:" + ex.Message + "," + ex.StackTrace);
            }
        }

        /// <summary>
        /// 响应税务云下发同步发票余量指令
        /// </summary>
        /// <param name="context">Nsrsbh,corpid</param>
        /// <param name="sksblx">sksblx为1（税控），2（税务UKey盘）</param>
        public static void GetFPStock(Context context, string sksblx = "1")
        {
            logger.Info("空白票同步");

            List<InvVolumeApp> datas = new List<InvVolumeApp>();
            RequestBody body = new RequestBody();

            try
            {
                String taxCodeInCloud = context.Nsrsbh; //云端发过来的nsrsbh
                String taxCodeInLocal = AppConfigHelper.GetInstance().Setting.Nsrsbh;

                if (taxCodeInCloud != taxCodeInLocal)
                {
                    //App配置的税号和云端下发的税号不一致
                    body.code = "9999";
                    body.msg = "收到的税号与界面配置的不一致";
                }
                else if (AbstractTaxDevice.GetTaxDevice().Nsrsbh == taxCodeInLocal)
                {
                    datas = AbstractTaxDevice.GetTaxDevice().GetFpStock();
                    // "0000" marks success and "9999" marks every failure. On failure, datas stays
                    // the empty list created above.
                    body.code = "0000";
                    body.msg = "成功";
                }
                else
                {
                    body.code = "9999";
                    body.msg = "税号不正确";
                }
            }
            catch (Exception ex)
            {
                logger.Error("GetFPStock Exception:" + "Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);

                body.code = "9999";
                body.msg = ex.Message;

                // This exact device error text is replaced with a message telling the user the tax
                // device is not connected. Any other exception message is passed through as is.
                if (ex.Message == "GetRealTaxCode failed")
                {
                    body.msg = "税盘未连接";
                }
            }

            //空白票同步
            Datas sendData = new Datas();
            // The reply is built and sent even after a failure, so the cloud gets the code and
            // message with an empty items list.
            sendData.items = datas;
            sendData.nsrsbh = context.Nsrsbh;
            sendData.corpid = context.Corpid;

            InvoiceSetting currentInvoiceSetiing = AppConfigHelper.GetInstance().Setting;
            sendData.SksbtBlx = sksblx;
            // The station is chosen by the configured BillstationCode only. Unlike
            // GetEquipmentCodeList, there is no fallback to the first station.
            Billingstation billingstation = AppConfigHelper.GetInstance().Billingstations.FirstOrDefault(p => p.Stationcode == currentInvoiceSetiing.BillstationCode);

            // The same body is serialized once per tax device, with only taxMechCode changed, so
            // every post carries the same stock items. The boolean result of each send is not
            // checked.
            foreach (Taxmech taxmech in billingstation.Taxmeches)
            {
                sendData.taxMechCode = taxmech.Mechcode;

                body.datas = sendData;
                SendFPStockDatas(JsonConvert.SerializeObject(body));
            }
            logger.Info("空白票同步完成");
        }

        #region 不同税盘的空白票数据转换

        /// <summary>
        /// Payload placed under "datas" in the cloud message. The JsonProperty names fix the wire
        /// field names, e.g. SksbtBlx is written as "sksbtblx".
        /// </summary>
        public struct Datas
        {
            [JsonProperty("nsrsbh")]
            public String nsrsbh;

            /// <summary>
            /// 税盘编码
            /// </summary>
            [JsonProperty("taxMechCode")]
            public String taxMechCode;

            [JsonProperty("corpid")]
            public String corpid;

            [JsonProperty("items")]
            public List<InvVolumeApp> items;

            [JsonProperty("sksbtblx")]
            public String SksbtBlx; //  sksblx为1（税控），2（税务UKey盘），发给税控平台需要从这里取值
        }

        /// <summary>
        /// Envelope posted to the cloud: a status code, a message and the Datas payload. Being a
        /// struct, assigning datas copies its fields, but the items list is still shared by
        /// reference.
        /// </summary>
        private struct RequestBody
        {
            [JsonProperty("code")]
            public String code;

            [JsonProperty("msg")]
            public String msg;

            [JsonProperty("datas")]
            public Datas datas;
        }

        /// <summary>
        /// JSON shape of a single invoice volume, with wire names set by JsonProperty. status is
        /// serialized from a single char.
        /// </summary>
        public class InvVolumeItem
        {
            [JsonProperty("startNo")]
            public string startNo;

            [JsonProperty("endNo")]
            public string endNo;

            [JsonProperty("remain")]
            public int remain;

            [JsonProperty("purchaseDate")]
            public string purchaseDate;

            [JsonProperty("invNum")]
            public int invNum;

            [JsonProperty("invType")]
            public string invType;

            [JsonProperty("invLimit")]
            public long invLimit;

            [JsonProperty("saledDate")]
            public string saledDate;

            [JsonProperty("status")]
            public char status;

            [JsonProperty("typeCode")]
            public string typeCode;
        }
        #endregion

        /// <summary>
        /// 发票数据转换
        /// </summary>
        /// <param name="datas"></param>
        /// <returns></returns>
        public static List<FPVolumeInfo> DatasToFpVolumeList(Datas datas)
        {
            // Keeps only volumes whose FPLX is one of two exact type names: roll-form plain VAT
            // invoices (first group) and plain VAT invoices (second group). Every other type is
            // dropped.
            List<FPVolumeInfo> listAndFPVolumeInfo = new List<FPVolumeInfo>();

            List<FPVolumeInfo> fpvolumeinfo = new List<FPVolumeInfo>();
            List<FPVolumeInfo> fpvolumeinfo1 = new List<FPVolumeInfo>();

            if (datas.items != null)
            {
                foreach (InvVolumeApp It in datas.items)
                {
                    if (It.FPLX.Equals("增值税普通发票(卷式)"))
                    {
                        FPVolumeInfo fpvolume = new FPVolumeInfo();
                        fpvolume.Fpdm = It.FPDM;
                        fpvolume.Fphm = It.FPHMStart;
                        fpvolume.Fplx = It.FPLX;
                        fpvolume.Number = It.RemainNums;
                        // SerialNumber restarts at 1 within each group. Example: items [plain A,
                        // roll B, plain C] give B serial 1, A serial 1 and C serial 2, in the
                        // output order B, A, C. Fphm takes the volume's start number and Number
                        // its remaining count.
                        fpvolume.SerialNumber = fpvolumeinfo.Count() + 1;
                        fpvolumeinfo.Add(fpvolume);
                    }
                    if (It.FPLX.Equals("增值税普通发票"))
                    {
                        FPVolumeInfo fpvolume = new FPVolumeInfo();
                        fpvolume.Fpdm = It.FPDM;
                        fpvolume.Fphm = It.FPHMStart;
                        fpvolume.Fplx = It.FPLX;
                        fpvolume.Number = It.RemainNums;
                        fpvolume.SerialNumber = fpvolumeinfo1.Count() + 1;
                        fpvolumeinfo1.Add(fpvolume);
                    }
                }
            }


            listAndFPVolumeInfo.AddRange(fpvolumeinfo);
            listAndFPVolumeInfo.AddRange(fpvolumeinfo1);

            return listAndFPVolumeInfo;
        }

        /// <summary>
        /// 获取将要插入的税盘数据
        /// </summary>
        /// <param name="datas"></param>
        /// <returns></returns>
        public static bool GetFPDatas(string nsrsbh, out List<FPVolumeInfo> datas)
        {
            // datas starts empty, so a false return or a caught exception still leaves the caller
            // a non-null list.
            datas = new List<FPVolumeInfo>();
            try
            {
                string TaxnoCloud = AbstractTaxDevice.GetTaxDevice().Nsrsbh;
                // Stock is read only when the connected device reports the requested tax number. A
                // mismatch is logged and returns false.
                if (TaxnoCloud == nsrsbh)
                {
                    List<InvVolumeApp> fpstock = AbstractTaxDevice.GetTaxDevice().GetFpStock();

                    Datas sendData = new Datas();
                    sendData.items = fpstock;

                    datas = DatasToFpVolumeList(sendData);
                }
                else
                {
                    logger.Error("插入税盘为：" + TaxnoCloud + ",nsrsbh：" + nsrsbh);
                    return false;
                }
            }
            catch (Exception ex)
            {
                logger.Error("GetFPDatas Exception:" + "Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
                // Errors are logged and then passed on to the caller, unlike the other methods
                // here, which swallow them.
                throw ex;
            }
            return true;
        }

        /// <summary>
        /// 发送FPStock数据到云上
        /// </summary>
        /// <param name="strData"></param>
        public static bool SendFPStockDatas(string strData)
        {
            logger.Info("发送空白票数据到税务云:" + strData);

            // The sendInventory address is used only when no syncBlankUrl entry exists.
            string urlName;

            //判断app.config中是否存在syncBlankUrl数据
            if (AppConfigHelper.GetInstance().NetAddr != null && AppConfigHelper.GetInstance().NetAddr.ContainsKey("syncBlankUrl"))
            {
                // The address comes from the NetAddr map loaded by AppConfigHelper, looked up by
                // key name.
                urlName = AppConfigHelper.GetInstance().NetAddr["syncBlankUrl"].Url;
            }
            else
            {
                urlName = AppConfigHelper.GetInstance().NetAddr["sendInventory"].Url;
            }

            RestRequest request = new RestRequest(urlName, Method.POST);

            // The request carries a signature header from SignUtils.Sign and sends strData as the
            // raw JSON body.
            request.AddHeader("sign", SignUtils.Sign(null));
            request.AddParameter("application/json", strData, ParameterType.RequestBody);

            string errorMessage;
            // Any nonzero result from NetHelper.RepeatExecute is reported as false. The error text
            // is not returned to the caller.
            if (peldavik.windows.dzfp.Net.Rest.NetHelper.RepeatExecute(request, out errorMessage, 2) != 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 开机读取开票矩阵
        /// </summary>
        public static void UpdateFPStockDatas()
        {
            logger.Info("UpdateFPStockDatas...");
            try
            {
                String taxCodeInLocal = AppConfigHelper.GetInstance().Setting.Nsrsbh;
                String taxCodeInSK = AbstractTaxDevice.GetTaxDevice().Nsrsbh;


                Datas datas = new Datas();
                // Stock is read from the device only when its tax number matches the configured
                // one. Otherwise datas.items stays null.
                if (taxCodeInSK == taxCodeInLocal)
                {
                    List<InvVolumeApp> fpstock = AbstractTaxDevice.GetTaxDevice().GetFpStock();
                    datas.items = fpstock;
                }

                // The device read happens outside the lock, so the lock is held only while the
                // list is swapped.
                lock (lockObj)
                {
                    // A null result keeps the previous list, which may itself still be null. A new
                    // list replaces all counts lowered by FPStockItemsUpdate with the device's
                    // figures.
                    if (datas.items != null)
                    {
                        RemainFPItems = datas.items;
                        logger.Info("FPStock.RemainFPItems:" + JsonConvert.SerializeObject(RemainFPItems));
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures leave RemainFPItems unchanged, and callers see only the log entry.
                logger.Error("UpdateFPStockDatas Exception:" + "Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace + Environment.NewLine + "InnerException: " + ex.InnerException);
            }
        }
    }
}
