using System;
using System.Collections.Generic;
using Hxzt;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Enums;
using peldavik.windows.dzfp.Contract.Models;

namespace peldavik.windows.dzfp.TaxDevice
{
    /// <summary>
    /// 税控设备基类，进程内只有一个设备对象（GetTaxDevice）
    /// </summary>
    public abstract class AbstractTaxDevice
    {
        protected static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private static readonly object locker = new object();
        private static AbstractTaxDevice taxDevice;

        protected string _nsrsbh;
        protected string _taxDeviceID;
        protected string _softfolder;
        protected string _jqbh;

        /// <summary>
        /// 税控盘口令
        /// </summary>
        public string SKPKL { get; set; }

        /// <summary>
        /// 证书口令
        /// </summary>
        public string CAPassword { get; set; }

        /// <summary>
        /// 取得当前税控设备：按设备类型创建一次并设置税控软件目录；口令已知后应用一次开票设置
        /// </summary>
        /// <returns>没有可用设备时返回null</returns>
        public static AbstractTaxDevice GetTaxDevice()
        {
            lock (locker)
            {
                var helper = AppConfigHelper.GetInstance();
                if (taxDevice == null)
                {
                    switch (GetDeviceType())
                    {
                        case DeviceType.HXTaxcard:
                            taxDevice = new HXTaxCard();
                            break;
                        case DeviceType.BWTaxcard:
                            taxDevice = new BWTaxCard();
                            break;
                        case DeviceType.Ukey:
                            taxDevice = new UKey();
                            break;
                        default:
                            return null;
                    }
                    taxDevice.SetSoftFolder(helper.Setting?.SoftFolder);
                }
                // 登录校验口令之后才有口令，此时初始化一次并开始上传离线发票
                var pwd = helper.TaxcardPwd;
                if (!taxDevice.IsInited() && pwd != null && !string.IsNullOrEmpty(pwd.CaPassword))
                {
                    try
                    {
                        taxDevice.InitSetting(GetTaxCardSetting(helper, pwd));
                        taxDevice.StartUpload();
                    }
                    catch (Exception e)
                    {
                        logger.Error("InitSetting Message: " + e.Message + Environment.NewLine + "StackTrace: " + e.StackTrace);
                    }
                }
                return taxDevice;
            }
        }

        /// <summary>
        /// 当前设备类型：航信/百望由税控软件判断，百望再按是否设置了百望key密码区分UKey
        /// </summary>
        public static DeviceType GetDeviceType()
        {
            switch (YYDeviceInfo.GetDeviceName())
            {
                case "HX":
                    return DeviceType.HXTaxcard;
                case "BW":
                    return string.IsNullOrEmpty(AppConfigHelper.GetInstance().Setting?.KeyPassword) ? DeviceType.BWTaxcard : DeviceType.Ukey;
                default:
                    return DeviceType.Unknown;
            }
        }

        private static TaxCardSetting GetTaxCardSetting(AppConfigHelper helper, TaxcardPWDSetting pwd)
        {
            var setting = helper.Setting;
            var print = setting.PrintSetting;
            int port;
            int.TryParse(setting.BWServerPort, out port);
            return new TaxCardSetting(pwd.CaPassword, pwd.TaxPWD)
            {
                directory = setting.SoftFolder,
                czy = setting.Czy,
                zcm = helper.ZCM,
                ipAddress = setting.BWServerIP,
                port = port,
                servicePath = setting.ServicePath,
                bVertical = print.bVertical,
                ApplyTaxIncluded = helper.GetSettings().ApplyTaxIncluded,
                PTPrinterConfig = GetPrinterConfig(print.PrinterName, print.TMargin, print.LMargin),
                ZPPrinterConfig = GetPrinterConfig(print.PrinterNameZP, print.TMarginZP, print.LMarginZP),
                JDCPrinterConfig = GetPrinterConfig(print.PrinterNameJDC, print.TMarginJDC, print.LMarginJDC),
                ESCPrinterConfig = GetPrinterConfig(print.PrinterNameESC, print.TMarginESC, print.LMarginESC),
                JSPrinterConfig = GetPrinterConfig(print.PrinterNameJP, null, null),
                PTQDrinterConfig = GetPrinterConfig(print.PrinterNamePTQD, print.TMarginPTQD, print.LMarginPTQD),
                ZPQDrinterConfig = GetPrinterConfig(print.PrinterNameZPQD, print.TMarginZPQD, print.LMarginZPQD)
            };
        }

        private static PrinterConfig GetPrinterConfig(string printerName, string topMargin, string leftMargin)
        {
            float top, left;
            float.TryParse(topMargin, out top);
            float.TryParse(leftMargin, out left);
            return new PrinterConfig { PrinterName = printerName, TopMargin = top, LeftMargin = left };
        }

        /// <summary>
        /// 发票类型转为税控接口的发票类型（百望、航信、UKey相同）
        /// </summary>
        protected int ConvertFplx(int contractFplx)
        {
            switch (contractFplx)
            {
                case (int)FPLX.EinvoiceCommon:
                case (int)FPLX.Paper_CPY_DZPT:
                    return 51;
                case (int)FPLX.EinvoiceSpecial:
                    return 52;
                case (int)FPLX.PaperComon:
                case (int)FPLX.Paper_CPY_PT:
                    return 2;
                case (int)FPLX.PaperSpecial:
                case (int)FPLX.Parper_CPY_ZY:
                    return 0;
                case (int)FPLX.PaperMotor:
                    return 12;
                case (int)FPLX.Paper_CPY_JSFP:
                case (int)FPLX.Parper_ZZPT_JP:
                    return 41;
                case (int)FPLX.PaperESC:
                    return 42;
                default:
                    throw new Exception(string.Format("不支持此票种：{0}", contractFplx));
            }
        }

        /// <summary>
        /// 取明细数值，没有或不是数字时为0
        /// </summary>
        protected double TryGetMXValue<TKey>(Dictionary<TKey, string> line, TKey key)
        {
            string text;
            double value;
            if (line.TryGetValue(key, out text) && double.TryParse(text, out value))
            {
                return value;
            }
            return 0;
        }

        /// <summary>
        /// 纳税人识别号
        /// </summary>
        public abstract string Nsrsbh { get; }
        /// <summary>
        /// 税控软件目录
        /// </summary>
        public abstract string TaxSoftFolder { get; }
        /// <summary>
        /// 税控设备编号
        /// </summary>
        public abstract string TaxDeviceID { get; }
        /// <summary>
        /// 税控盘编号
        /// </summary>
        public abstract string SKPBH { get; }
        /// <summary>
        /// 设备配置的标识
        /// </summary>
        public abstract string TaxCardSettingId { get; }

        public virtual bool IsHasOfflineTime { get { return false; } }
        public virtual string UpLoadTaxAddressConfig { get { return string.Empty; } }

        public abstract void InitSetting(TaxCardSetting setting);
        public abstract bool IsInited();
        public abstract Fpxx ConvertToFpxx<T>(T t);
        public abstract bool Init(string data, string password);
        public abstract string GetSeed(string password);
        public abstract CheckPassword CheckSKPKL(string skpkl, out string retMsg);
        public abstract CheckPassword CheckCertPwd(string certpwd, string skpkl, out string retMsg);
        public abstract Fpxx OpenInvoice(string xml, FPLX fplx);
        public abstract void PrintInvioce(FPLX fplx, string fpdm, string fphm);
        public abstract void PrintQD(FPLX fplx, string fpdm, string fphm);
        public abstract bool WasteInvioce(FPLX fplx, string fpdm, string fphm);
        public abstract Fpxx GetFpFromDevice(string fpdm, string fphm, FPLX fplx);
        public abstract CurrentFPDMHM GetCurFpInfo(FPLX fplx);
        public abstract List<InvVolumeApp> GetFpStock();
        public abstract string GetJspbh();
        public abstract void RepairFp(string fpdm, string fphm, DateTime kprq);
        public abstract void StartUpload();
        public abstract void StopUpload();
        public abstract string UploadXXB(string xml);
        public abstract string DownloadXXB(DateTime beginDate, DateTime endDate, string xxbbh);
        public abstract void CancelXXB(string xxbbh);
        public abstract DateTime GetDeviceTime();
        public abstract int GetOffLineTime();
        public abstract InvSimpleDetail GetFirstOffLineInv();
        public abstract OfflineInvAmount GetOfflineInvAmout(FPLX fplx);
        public abstract SwjgInfo GetSwjgdm(string capwd);

        public virtual void SetSoftFolder(string softfolder)
        {
            _softfolder = softfolder;
        }

        public virtual int GetOffLineTime(FPLX fplx)
        {
            throw new NotSupportedException();
        }

        public virtual InvSimpleDetail GetFirstOffLineInv(FPLX fplx)
        {
            throw new NotSupportedException();
        }

        public virtual int GetOfflineInvoiceNum()
        {
            throw new NotSupportedException();
        }

        public virtual int GetKpNo()
        {
            throw new NotSupportedException();
        }

        public virtual string GetTaxCode()
        {
            throw new NotSupportedException();
        }

        public virtual string GetTaxDeviceNum()
        {
            throw new NotSupportedException();
        }
    }
}
