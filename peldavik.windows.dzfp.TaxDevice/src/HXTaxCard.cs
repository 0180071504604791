/*
 * Adapts a YYTC.YYTaxCard instance and the native JSDiskDll library to the AbstractTaxDevice
 * contract. It turns shared enum values and models into calls on the card, and turns the card's
 * results back into Contract models. InitSetting must run first: it builds yytaxCard from printer
 * settings and the certificate password, and the invoicing, printing, voiding, stock and upload
 * methods all use that instance. Identity properties read from a Hxzt.HX instance, or for SKPBH
 * straight from the disk through native calls, and cache non-empty results in base-class fields.
 * CheckCertPwd stores tax office details in SwjgInfo, which GetSwjgdm later returns without
 * touching the device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.Contract.Enums;

namespace peldavik.windows.dzfp.TaxDevice
{
    public class HXTaxCard : AbstractTaxDevice
    {
        /// <summary>
        /// Tax office code and name kept from the last successful CheckCertPwd; GetSwjgdm reads it
        /// back, so that call depends on a prior password check.
        /// </summary>
        YYTC.Swjg SwjgInfo;
        /// <summary>
        /// Card wrapper created by InitSetting; it stays null until then, which is exactly what
        /// IsInited tests, and the card-backed methods below dereference it.
        /// </summary>
        YYTC.YYTaxCard yytaxCard;
        /// <summary>
        /// Native entry that opens the disk; GetHxSKPBH treats a return value of zero or less as no
        /// disk present.
        /// </summary>
        [DllImport("JSDiskDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        private static extern int OpenJsp();
        /// <summary>
        /// Native command call used by GetHxSKPBH; the code reads the byte buffer pi after the
        /// calls, and a return of 0 is the only status treated as success.
        /// </summary>
        [DllImport("JSDiskDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 CallCmdQiYe(byte bICType, byte bUkeyType, byte bFunc, byte bSubFunc, byte bInLen,
            UInt16 uBufLen, byte[] pi);

        /// <summary>
        /// Copies each printer's name and margins, plus the vertical flag and the tax-included
        /// flag, into a dictionary under fixed string keys for YYTC.YYTaxCard.CreateInstance.
        /// </summary>
        public override void InitSetting(TaxCardSetting setting)
        {
            var dic = new Dictionary<string, object>();
            dic["printerNamePT"] = setting.PTPrinterConfig.PrinterName;
            dic["printerNameZP"] = setting.ZPPrinterConfig.PrinterName;
            dic["printerNameJDC"] = setting.JDCPrinterConfig.PrinterName;
            dic["printerNameESC"] = setting.ESCPrinterConfig.PrinterName;
            // The bVertical setting is passed under the key printerLandscape.
            dic["printerLandscape"] = setting.bVertical;
            dic["printerLeftMarginPT"] = setting.PTPrinterConfig.LeftMargin;
            dic["printerTopMarginPT"] = setting.PTPrinterConfig.TopMargin;
            dic["printerLeftMarginZP"] = setting.ZPPrinterConfig.LeftMargin;
            dic["printerTopMarginZP"] = setting.ZPPrinterConfig.TopMargin;
            dic["printerTopMarginJDC"] = setting.JDCPrinterConfig.TopMargin;
            dic["printerLeftMarginJDC"] = setting.JDCPrinterConfig.LeftMargin;
            dic["printerTopMarginESC"] = setting.ESCPrinterConfig.TopMargin;
            dic["printerLeftMarginESC"] = setting.ESCPrinterConfig.LeftMargin;
            dic["printerNameJS"] = setting.JSPrinterConfig.PrinterName;
            dic["printerNameZPQD"] = setting.ZPQDrinterConfig.PrinterName;
            dic["printerNamePTQD"] = setting.PTQDrinterConfig.PrinterName;
            dic["printerLeftMarginPTQD"] = setting.PTQDrinterConfig.LeftMargin;
            dic["printerTopMarginPTQD"] = setting.PTQDrinterConfig.TopMargin;
            dic["printerLeftMarginZPQD"] = setting.ZPQDrinterConfig.LeftMargin;
            dic["printerTopMarginZPQD"] = setting.ZPQDrinterConfig.TopMargin;
            dic["IncludeTax"] = setting.ApplyTaxIncluded;
            logger.Info("dics:" + (JsonConvert.SerializeObject(dic)));
            // The certificate password is added after the log line, so it is never logged.
            dic["password"] = setting.certPassword;
            // Replaces any previous card instance, so calling InitSetting again rebinds every
            // later card call to the new one.
            yytaxCard = YYTC.YYTaxCard.CreateInstance(dic);
        }

        /// <summary>
        /// 创建航天税盘实体
        /// </summary>
        private Hxzt.HX Getdevice()
        {
            // An empty folder is turned into null, so CreateInstance gets either null or a
            // non-empty path, never an empty string.
            if (string.IsNullOrEmpty(_softfolder))
            {
                return Hxzt.HX.CreateInstance(null);
            }
            return Hxzt.HX.CreateInstance(_softfolder);
        }

        /// <summary>
        /// The tax number is fetched from the device only while the cached _nsrsbh is null or
        /// empty; once a non-empty value is read it is reused without touching the device.
        /// </summary>
        public override string Nsrsbh { get { if (string.IsNullOrEmpty(_nsrsbh)) _nsrsbh = Getdevice().TaxCode; return _nsrsbh; } }

        /// <summary>
        /// Not cached: each read calls Getdevice again.
        /// </summary>
        public override string TaxSoftFolder { get { return Getdevice().Directory; } }

        public override string TaxDeviceID { get { if (string.IsNullOrEmpty(_taxDeviceID)) _taxDeviceID = Getdevice().MachineNumber; return _taxDeviceID; } }

        /// <summary>
        /// GetHxSKPBH returns an empty string on any failure, so a failed read leaves _jqbh empty
        /// and the next access tries the disk again.
        /// </summary>
        public override string SKPBH { get { if (string.IsNullOrEmpty(_jqbh)) { _jqbh = GetHxSKPBH(); } return _jqbh; } }

        /// <summary>
        /// Joins the two identities with a dot, so tax number X and device ID Y give "X.Y"; either
        /// part may trigger a device read the first time.
        /// </summary>
        public override string TaxCardSettingId { get { return this.Nsrsbh + "." + this.TaxDeviceID; } }

        /// <summary>
        /// Opens the disk, then issues three command calls that differ only in the second argument
        /// and, on the last, the buffer length, all into one buffer. Any failed step throws, and
        /// the catch turns every exception into a logged error and an empty result, so callers
        /// never see an exception from here.
        /// </summary>
        static string GetHxSKPBH()
        {

            string jqbh;
            try
            {
                // One 256-byte buffer is shared by all three calls; only its contents after the
                // last call are read.
                byte[] D = new byte[256];

                int status = OpenJsp();
                if (status <= 0)
                {
                    throw new Exception("没有税盘");
                }

                // Each call must return 0; any other status aborts the sequence with that status
                // in the message.
                status = CallCmdQiYe(1, 1, 0xe3, 0, 20, (UInt16)0, D);
                if (status != 0)
                {
                    throw new Exception("CallCmdQiYe 1 returns " + status);
                }

                status = CallCmdQiYe(1, 2, 0xe3, 0, 20, (UInt16)0, D);
                if (status != 0)
                {
                    throw new Exception("CallCmdQiYe 2 returns " + status);
                }

                status = CallCmdQiYe(1, 3, 0xe3, 0, 20, 147, D);
                if (status != 0)
                {
                    throw new Exception("CallCmdQiYe 3 returns " + status);
                }
                // Eight bytes so BitConverter.ToUInt64 can read it; only six are filled, and the
                // top two stay zero.
                var temp = new byte[8];
                // Copies D[121] down to D[116] into temp[0] up to temp[5], reversing their order.
                // Example: if D[121] is 0x01 and D[116] through D[120] are zero, temp[0] is 1 and,
                // read little-endian as on Windows, the result is "1".
                for (int i = 0; i < 6; i++)
                {
                    temp[i] = D[121 - i];
                }
                // The number is rendered in decimal with no padding, so zero high-order bytes give
                // a shorter string.
                jqbh = (BitConverter.ToUInt64(temp, 0)).ToString();
            }
            catch (Exception e)
            {
                logger.Error("GetHxSKPBH Message: " + e.Message + Environment.NewLine
                    + "StackTrace: " + e.StackTrace + Environment.NewLine
                    + "InnerException: " + (e.InnerException == null ? string.Empty : e.InnerException.ToString()));
                // The empty string is the failure signal the SKPBH property relies on to leave its
                // cache unset.
                jqbh = string.Empty;
            }
            return jqbh;

        }

        /// <summary>
        /// Maps a YYTC.Fpxx onto the contract Fpxx field by field; for any other T the as-cast
        /// yields null and the method returns null. An unparseable kprq string makes
        /// Convert.ToDateTime throw.
        /// </summary>
        public override Fpxx ConvertToFpxx<T>(T t)
        {
            var inputfpxx = t as YYTC.Fpxx;
            if (inputfpxx == null) return null;

            var fpxx = new Fpxx();
            fpxx.FPDM = inputfpxx.fpdm;
            fpxx.FPHM = inputfpxx.fphm;
            fpxx.FPMW = inputfpxx.MW_Plain;
            fpxx.BZ = inputfpxx.BZ_Plain;
            fpxx.JQBH = inputfpxx.jqbh;
            fpxx.JYM = inputfpxx.jym;
            fpxx.KPRQ = Convert.ToDateTime(inputfpxx.kprq);
            fpxx.FHR = inputfpxx.fhr;
            fpxx.GFDZDH = inputfpxx.gfdzdh;
            fpxx.GFMC = inputfpxx.gfmc;
            fpxx.GFSH = inputfpxx.gfsh;
            fpxx.GFYHZH = inputfpxx.gfyhzh;
            // Null or empty amounts become "0" before conversion, so JE and SE come out as 0.0;
            // other non-numeric text still throws.
            fpxx.JE = Convert.ToDouble(string.IsNullOrEmpty(inputfpxx.je) ? "0" : inputfpxx.je);
            fpxx.SE = Convert.ToDouble(string.IsNullOrEmpty(inputfpxx.se) ? "0" : inputfpxx.se);
            fpxx.KPR = inputfpxx.kpr;
            fpxx.SKR = inputfpxx.skr;
            fpxx.XFDZDH = inputfpxx.xfdzdh;
            fpxx.XFMC = inputfpxx.xfmc;
            fpxx.XFSH = inputfpxx.xfsh;
            fpxx.XFYHZH = inputfpxx.xfyhzh;
            fpxx.BLUEFPDM = inputfpxx.blueFpdm;
            fpxx.BLUEFPHM = inputfpxx.blueFphm;
            fpxx.XFDZ = inputfpxx.xfdz;
            fpxx.XFDH = inputfpxx.xfdh;
            fpxx.XFYH = inputfpxx.xfyh;
            fpxx.XFZH = inputfpxx.xfzh;
            fpxx.CLLX = inputfpxx.cllx;
            fpxx.CPXH = inputfpxx.cpxh;
            fpxx.ZYSPMC = inputfpxx.zyspmc;

            fpxx.CD = inputfpxx.cd;
            fpxx.CLSBDH = inputfpxx.clsbdh;
            fpxx.FDJHM = inputfpxx.fdjhm;
            fpxx.JKZMSH = inputfpxx.jkzmsh;
            fpxx.SJDH = inputfpxx.sjdh;
            fpxx.XCRS = inputfpxx.xcrs;
            fpxx.DW = inputfpxx.dw;
            fpxx.HGZH = inputfpxx.hgzh;


            fpxx.ESC_BZ = inputfpxx.esc_bz;
            fpxx.ESC_KPR = inputfpxx.esc_kpr;
            fpxx.ESC_GFDM = inputfpxx.esc_gfdm;
            fpxx.ESC_GFDZ = inputfpxx.esc_gfdz;
            fpxx.ESC_GFDH = inputfpxx.esc_gfdh;
            fpxx.ESC_XFMC = inputfpxx.esc_xfmc;
            fpxx.ESC_XFDM = inputfpxx.esc_xfdm;
            fpxx.ESC_XFDZ = inputfpxx.esc_xfdz;
            fpxx.ESC_XFDH = inputfpxx.esc_xfdh;
            fpxx.ESC_CPZH = inputfpxx.esc_cpzh;
            fpxx.ESC_DJZH = inputfpxx.esc_djzh;
            fpxx.ESC_CLLX = inputfpxx.esc_cllx;
            fpxx.ESC_CJH = inputfpxx.esc_cjh;
            fpxx.ESC_CPXH = inputfpxx.esc_cpxh;
            fpxx.ESC_CGSMC = inputfpxx.esc_cgsmc;
            fpxx.ESC_JYMC = inputfpxx.esc_jymc;
            fpxx.ESC_JYSH = inputfpxx.esc_jysh;
            fpxx.ESC_JYDZ = inputfpxx.esc_jydz;
            fpxx.ESC_JYYHZH = inputfpxx.esc_jyyhzh;
            fpxx.ESC_JYDH = inputfpxx.esc_jydh;
            fpxx.ESC_SCMC = inputfpxx.esc_scmc;
            fpxx.ESC_SCSH = inputfpxx.esc_scsh;
            fpxx.ESC_SCDZ = inputfpxx.esc_scdz;
            fpxx.ESC_SCYHZH = inputfpxx.esc_scyhzh;
            fpxx.ESC_SCDH = inputfpxx.esc_scdh;
            // The card's randomNum is exposed as TQM.
            fpxx.TQM = inputfpxx.randomNum;

            List<Dictionary<YYTC.SPXX, string>> list;
            // Line items come from Qdxx when it holds at least one entry, otherwise from Mxxx,
            // never both.
            if (inputfpxx.Qdxx != null && inputfpxx.Qdxx.Count > 0)
            {
                list = inputfpxx.Qdxx;
            }
            else
            {
                list = inputfpxx.Mxxx;
            }
            // MXXX is always a list, left empty when the chosen source is null.
            fpxx.MXXX = new List<Contract.Models.item>();
            if (list != null)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    // Each field is read by YYTC.SPXX key through the dictionary indexer, so a row
                    // missing one of those keys throws KeyNotFoundException; only kce goes through
                    // TryGetMXValue. Empty numeric values become 0.
                    var item = new Contract.Models.item
                    {
                        dw = list[i][YYTC.SPXX.ATTR_SPDW],
                        ggxh = list[i][YYTC.SPXX.ATTR_SPXH],
                        se = Convert.ToDouble(
                            string.IsNullOrEmpty(list[i][YYTC.SPXX.ATTR_SPSE]) ? "0" : list[i][YYTC.SPXX.ATTR_SPSE]),
                        sl = Convert.ToDouble(
                            string.IsNullOrEmpty(list[i][YYTC.SPXX.ATTR_SPSL]) ? "0" : list[i][YYTC.SPXX.ATTR_SPSL]),
                        xmsl =
                            Convert.ToDouble(string.IsNullOrEmpty(list[i][YYTC.SPXX.ATTR_SPSL1])
                                ? "0"
                                : list[i][YYTC.SPXX.ATTR_SPSL1]),
                        spbm = list[i][YYTC.SPXX.ATTR_SPBM],
                        xmdj =
                            Convert.ToDouble(string.IsNullOrEmpty(list[i][YYTC.SPXX.ATTR_SPDJ])
                                ? "0"
                                : list[i][YYTC.SPXX.ATTR_SPDJ]),
                        xmje =
                            Convert.ToDouble(string.IsNullOrEmpty(list[i][YYTC.SPXX.ATTR_SPJE])
                                ? "0"
                                : list[i][YYTC.SPXX.ATTR_SPJE]),
                        kce = TryGetMXValue(list[i], YYTC.SPXX.ATTR_SE1)
                    };
                    fpxx.MXXX.Add(item);
                }
            }
            //航信版电子普票需要处理地址、账号、开户行
            if (inputfpxx.fplx == YYTC.FPLX.DZPP)
            {
                // For this invoice type, the combined seller fields set earlier are overwritten
                // with the separate address and phone, and bank and account, strings joined with
                // no separator.
                fpxx.XFDZDH = inputfpxx.xfdz + inputfpxx.xfdh;
                fpxx.XFYHZH = inputfpxx.xfyh + inputfpxx.xfzh;
            }
            if (inputfpxx.fplx == YYTC.FPLX.DZVAT)
            {
                // Only this type sets IsHasofd; for every other type it keeps its default.
                fpxx.IsHasofd = true;
            }
            return fpxx;
        }

        /// <summary>
        /// With no number given, the dates are sent as eight-digit yyyyMMdd strings; with a number,
        /// both dates are ignored and sent as empty strings.
        /// </summary>
        public override string DownloadXXB(DateTime beginDate, DateTime endDate, string xxbbh)
        {
            if (string.IsNullOrEmpty(xxbbh))
                return yytaxCard.DownloadXXB(beginDate.ToString("yyyyMMdd"), endDate.ToString("yyyyMMdd"),
                    xxbbh);
            else
                return yytaxCard.DownloadXXB(string.Empty, string.Empty,
                     xxbbh);
        }

        /// <summary>
        /// Picks the card query by type, with CPYDZZP, CPYPT and CPYZY sharing the queries of DZZP,
        /// PT and ZY. Unsupported types get empty InvNum and InvTypeCode, and EndNum stays as the
        /// default constructor left it.
        /// </summary>
        public override CurrentFPDMHM GetCurFpInfo(FPLX fplx)
        {
            YYTC.InvCodeNum hxInv = new YYTC.InvCodeNum();
            if (FPLX.DZZP == fplx || FPLX.CPYDZZP == fplx)
            {
                hxInv = yytaxCard.GetCurFpInfoDZ();
            }
            else if (FPLX.PT == fplx || FPLX.CPYPT == fplx)
            {
                hxInv = yytaxCard.GetCurFpInfoPT();
            }
            else if (FPLX.ZY == fplx || FPLX.CPYZY == fplx)
            {
                hxInv = yytaxCard.GetCurFpInfoZY();
            }
            else if (FPLX.JDC == fplx)
            {
                hxInv = yytaxCard.GetCurFpInfoJDC();
            }
            else if (FPLX.ESC == fplx)
            {
                hxInv = yytaxCard.GetCurFpInfoESC();
            }
            else if (FPLX.DZZY == fplx)
            {
                hxInv = yytaxCard.GetCurFpInfoDZZY();
            }
            else
            {
                hxInv.InvNum = string.Empty;
                hxInv.InvTypeCode = string.Empty;
            }
            return YYTCInvcodeConvert(hxInv);
        }
        /// <summary>
        /// Copies the three fields one to one into the contract model.
        /// </summary>
        private CurrentFPDMHM YYTCInvcodeConvert(YYTC.InvCodeNum invCodeNum)
        {
            return new CurrentFPDMHM
            {
                InvNum = invCodeNum.InvNum,
                InvTypeCode = invCodeNum.InvTypeCode,
                EndNum = invCodeNum.EndNum
            };
        }
        public override List<InvVolumeApp> GetFpStock()
        {
            // Volumes with a Number of zero or less are dropped before conversion.
            var invVolumeAppsHX = yytaxCard.GetFpStock()?.Where(u => u.Number > 0)?.ToList();
            return ConvertToInvVolumeApp(invVolumeAppsHX);
        }

        /// <summary>
        /// Turns each card volume into a contract volume with a start and end number range, a
        /// readable type name and a formatted sale date.
        /// </summary>
        private List<InvVolumeApp> ConvertToInvVolumeApp(List<YYTC.InvVolumeApp> invVolumeAppsHX)
        {
            List<InvVolumeApp> invVolumeApps = new List<InvVolumeApp>();
            foreach (var invVolumeAppHX in invVolumeAppsHX)
            {
                InvVolumeApp invVolumeApp = new InvVolumeApp();
                invVolumeApp.FPHMStart = invVolumeAppHX.HeadCode.ToString();
                // The end of the range is inclusive: HeadCode 1000 with Number 50 gives 1000 to
                // 1049.
                invVolumeApp.FPHMEnd = (invVolumeAppHX.HeadCode + invVolumeAppHX.Number - 1).ToString();
                invVolumeApp.RemainNums = invVolumeAppHX.Number;
                invVolumeApp.PurchaseDate = invVolumeAppHX.BuyDate;
                invVolumeApp.PurchaseNums = invVolumeAppHX.BuyNumber;
                // Unlisted type codes are labelled as unknown rather than rejected.
                switch (invVolumeAppHX.InvType)
                {
                    case 0: invVolumeApp.FPLX = "增值税专用发票"; break;
                    case 2: invVolumeApp.FPLX = "增值税普通发票"; break;
                    case 51: invVolumeApp.FPLX = "增值税电子普通发票"; break;
                    case 52: invVolumeApp.FPLX = "增值税电子专用发票"; break;
                    case 41: invVolumeApp.FPLX = "增值税普通发票(卷式)"; break;
                    case 12: invVolumeApp.FPLX = "机动车销售统一发票"; break;
                    case 42: invVolumeApp.FPLX = "二手车销售统一发票"; break;
                    default: invVolumeApp.FPLX = "未知"; break;
                }
                invVolumeApp.FPDM = invVolumeAppHX.TypeCode;
                invVolumeApp.InvLimit = invVolumeAppHX.InvLimit;
                // The sale date is written as yyyy-MM-dd text.
                invVolumeApp.SaledDate = invVolumeAppHX.SaledDate.ToString("yyyy-MM-dd");
                invVolumeApp.Status = invVolumeAppHX.Status;
                invVolumeApps.Add(invVolumeApp);
            }
            return invVolumeApps;

        }

        public override string GetJspbh()
        {
            return yytaxCard.GetJspbh();
        }

        /// <summary>
        /// The password argument is not passed on; the seed comes from the static card call alone.
        /// </summary>
        public override string GetSeed(string password)
        {
            return YYTC.YYTaxCard.GetSeed();
        }

        /// <summary>
        /// Only data is passed to the static card initialiser; password is not used here.
        /// </summary>
        public override bool Init(string data, string password)
        {
            return YYTC.YYTaxCard.Init(data);
        }

        /// <summary>
        /// Allows one retry, so at most two attempts reach the card.
        /// </summary>
        public override Fpxx OpenInvoice(string xml, FPLX fplx)
        {
            return RetryOpenInvoice(xml, fplx, 1);
        }

        /// <summary>
        /// Retries only when the error message contains the specific mismatch text and retries
        /// remain, reopening the card before each retry. Example: with retryTime 1, a first failure
        /// with that text reopens the card and calls again with 0; a second failure of any kind is
        /// then logged and rethrown. Other errors are logged and rethrown at once.
        /// </summary>
        public Fpxx RetryOpenInvoice(string xml, FPLX fplx, int retryTime = 1)
        {
            try
            {
                return OpenInvoiceA(xml, fplx);
            }
            catch (Exception ee)
            {
                if (ee.Message.Contains("开票和生成密文的明细数据不一致") && retryTime > 0)
                {
                    logger.Info(string.Format("开票时遇到开票和生成密文的明细数据不一致错误，将开始重试：{0}", (retryTime)));
                    YYTC.YYTaxCard.ReOpenTaxCard();
                    return RetryOpenInvoice(xml, fplx, retryTime - 1);
                }
                logger.Error("RetryDoOpenInvoice Message:" + ee.Message +
                             " StackTrace:" + ee.StackTrace +
                             " InnerException:" + (ee.InnerException == null ? string.Empty : ee.InnerException.ToString()));
                throw ee;
            }
        }
        /// <summary>
        /// 开具电票的关键方法,
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="fplx"></param>
        /// <returns></returns>
        public Fpxx OpenInvoiceA(string xml, FPLX fplx)
        {
            YYTC.Fpxx hxfpxx = new YYTC.Fpxx();
            try
            {
                // Each supported type maps to one card call, with PT, ZY and JS passing false as
                // the second argument; an unsupported type throws before any card call is made.
                switch (fplx)
                {
                    case FPLX.DZZP:
                        hxfpxx = yytaxCard.InvoiceDZ(xml);
                        break;
                    case FPLX.PT:
                        hxfpxx = yytaxCard.InvoicePT(xml, false);
                        break;
                    case FPLX.ZY:
                        hxfpxx = yytaxCard.InvoiceZY(xml, false);
                        break;
                    case FPLX.JDC:
                        hxfpxx = yytaxCard.InvoiceJDC(xml);
                        break;
                    case FPLX.CPYDZZP:
                        hxfpxx = yytaxCard.InvoiceCPY_DZ(xml);
                        break;
                    case FPLX.CPYJS:
                        hxfpxx = yytaxCard.InvoiceCPY_JS(xml);
                        break;
                    case FPLX.CPYZY:
                        hxfpxx = yytaxCard.InvoiceCPY_ZY(xml);
                        break;
                    case FPLX.JS:
                        hxfpxx = yytaxCard.InvoiceJS(xml, false);
                        break;
                    case FPLX.CPYPT:
                        hxfpxx = yytaxCard.InvoiceCPY_PT(xml);
                        break;
                    case FPLX.ESC:
                        hxfpxx = yytaxCard.InvoiceESC(xml);
                        break;
                    case FPLX.DZZY:
                        hxfpxx = yytaxCard.InvoiceDZZY(xml);
                        break;
                    default:
                        throw new Exception("暂不支持此票种开票：" + fplx.ToString());
                }
            }
            catch (YYTC.DataBaseException ex)
            {
                // A card database failure is rethrown as the contract DatabaseException. It
                // carries the invoice converted from ex.Fp with its type set, or null when ex.Fp
                // does not convert.
                DatabaseException databaseException = new DatabaseException(ex.Message);
                var fpxx = ConvertToFpxx(ex.Fp);
                if (fpxx != null) fpxx.Fplx = fplx;
                databaseException.Fpxx = fpxx;
                throw databaseException;
            }
            // The result is stamped with the requested type, since ConvertToFpxx does not set
            // Fplx.
            Fpxx fpxx1 = ConvertToFpxx(hxfpxx);
            fpxx1.Fplx = fplx;
            return fpxx1;
        }

        /// <summary>
        /// DZZP, DZZY and CPYDZZP are not among the cases and fall to the default, which throws.
        /// </summary>
        public override void PrintInvioce(FPLX fplx, string fpdm, string fphm)
        {
            switch (fplx)
            {
                case FPLX.PT:
                    yytaxCard.PrintPTFP(fpdm, fphm);
                    break;
                case FPLX.ZY:
                    yytaxCard.PrintZYFP(fpdm, fphm);
                    break;
                case FPLX.JDC:
                    yytaxCard.PrintJDCFP(fpdm, fphm);
                    break;
                case FPLX.CPYJS:
                    yytaxCard.PrintCPY_JSFP(fpdm, fphm);
                    break;
                case FPLX.CPYZY:
                    yytaxCard.PrintCPY_ZYFP(fpdm, fphm);
                    break;
                case FPLX.JS:
                    yytaxCard.PrintJSFP(fpdm, fphm);
                    break;
                case FPLX.CPYPT:
                    yytaxCard.PrintCPY_PTFP(fpdm, fphm);
                    break;
                case FPLX.ESC:
                    yytaxCard.PrintESCFP(fpdm, fphm);
                    break;
                default:
                    throw new Exception("暂不支持此票种开票：" + fplx.ToString());
            }
        }

        /// <summary>
        /// Any exception from the card is logged and not rethrown.
        /// </summary>
        public override void RepairFp(string fpdm, string fphm, DateTime kprq)
        {
            try
            {
                yytaxCard.RepairFp(fpdm, fphm, kprq);
            }
            catch (Exception e)
            {
                logger.Error($"RepairFp{e}");
            }
        }

        public override void StartUpload()
        {
            yytaxCard.StartUpload();
        }

        public override void StopUpload()
        {
            yytaxCard.DisposeAll();
        }

        public override string UploadXXB(string xml)
        {
            return yytaxCard.UploadXXB(xml);
        }

        /// <summary>
        /// Types sharing a card call are grouped: PT and CPYPT void through WastePT, and JS and
        /// CPYJS through WasteJS; CPYZY is refused outright.
        /// </summary>
        public override bool WasteInvioce(FPLX fplx, string fpdm, string fphm)
        {
            try
            {
                switch (fplx)
                {
                    case FPLX.PT:
                    case FPLX.CPYPT:
                        return yytaxCard.WastePT(fpdm, fphm);
                    case FPLX.ZY:
                        return yytaxCard.WasteZY(fpdm, fphm);
                    case FPLX.JDC:
                        return yytaxCard.WasteJDC(fpdm, fphm);
                    case FPLX.CPYJS:
                    case FPLX.JS:
                        return yytaxCard.WasteJS(fpdm, fphm);
                    case FPLX.ESC:
                        return yytaxCard.WasteESC(fpdm, fphm);
                    case FPLX.CPYZY:
                        throw new Exception("成品油专用发票不能作废");
                    default:
                        throw new Exception("暂不支持此票种开票：" + fplx.ToString());
                }
            }
            catch (YYTC.DataBaseException e)
            {
                // A card database error during voiding is logged and reported as true; every other
                // exception propagates to the caller.
                logger.Error("yytcwastedataex:" + e.Message + Environment.NewLine + " stacktrace:" + e.StackTrace);
                return true;
            }
        }

        /// <summary>
        /// Performs no check: always reports success with an empty message.
        /// </summary>
        public override CheckPassword CheckSKPKL(string skpkl, out string retMsg)
        {
            retMsg = string.Empty;
            return CheckPassword.Sussess;
        }

        /// <summary>
        /// Success requires the card to return a non-empty DM; that result is then kept in SwjgInfo
        /// for GetSwjgdm. The skpkl argument is not used.
        /// </summary>
        public override CheckPassword CheckCertPwd(string certpwd, string skpkl, out string retMsg)
        {
            try
            {
                YYTC.Swjg swjg = YYTC.YYTaxCard.CheckPassword(certpwd);
                if (!string.IsNullOrEmpty(swjg.DM))
                {
                    retMsg = string.Empty;
                    this.SwjgInfo = swjg;
                    return CheckPassword.Sussess;
                }
                retMsg = "金税盘口令错误";
                return CheckPassword.Passwrod_error;
            }
            catch (Exception e)
            {
                logger.Error("YYTCCreateInstance checkpwd ex:" + e.Message);
                // One known card message is rewritten to a certificate-password message; any other
                // exception text is passed through unchanged, and every exception yields
                // Passwrod_error.
                if (e.Message.Equals("打开税控盘失败，请检查税控盘是否插好或者证书密码是否正确"))
                {
                    retMsg = "航信盘证书口令错误";
                    return CheckPassword.Passwrod_error;
                }
                retMsg = e.Message;
                return CheckPassword.Passwrod_error;

            }

        }

        public override Fpxx GetFpFromDevice(string fpdm, string fphm, Contract.Models.FPLX fplx)
        {
            // Converts the contract type to the card's numeric type through ConvertFplx before
            // casting to YYTC.FPLX.
            int hx_fplx = this.ConvertFplx((int)fplx);
            YYTC.Fpxx hxfpxx = yytaxCard.GetFpFromDevice(fpdm, fphm, (YYTC.FPLX)hx_fplx);
            var resultFp = ConvertToFpxx(hxfpxx);
            // A result that converts to null is returned as null instead of being stamped with a
            // type.
            if (resultFp == null) return null;
            resultFp.Fplx = fplx;
            return resultFp;
        }

        public override bool IsInited()
        {
            // True once InitSetting has assigned the card; it does not check that the card itself
            // responds.
            return yytaxCard != null;
        }

        public override DateTime GetDeviceTime()
        {
            return yytaxCard.GetDeviceTime();
        }

        public override OfflineInvAmount GetOfflineInvAmout(FPLX fplx)
        {
            // The enum's integer value is passed as text to the converter that picks the card's
            // offline type.
            var invtype = Fplx.ConvertToHXoffilneType(((int)fplx).ToString());
            var amout = yytaxCard.GetOfflineInvAmout(invtype);
            return new OfflineInvAmount { InvAmount = amout.InvAmount, InvTotalAmount = amout.InvTotalAmount };
        }

        /// <summary>
        /// Only PT and ZY can print a list; every other type throws with the type's GetName text.
        /// </summary>
        public override void PrintQD(FPLX fplx, string fpdm, string fphm)
        {
            switch (fplx)
            {
                case FPLX.PT:
                    yytaxCard.PrintPTQD(fpdm, fphm);
                    break;
                case FPLX.ZY:
                    yytaxCard.PrintZYQD(fpdm, fphm);
                    break;
                default:
                    throw new Exception("暂不支持此票种开票：" + fplx.GetName());
            }
        }

        /// <summary>
        /// Any card failure is reported as 0.
        /// </summary>
        public override int GetOffLineTime()
        {
            try
            {
                return yytaxCard.GetOffLineTime();
            }
            catch (Exception ee)
            {
                return 0;
            }
        }

        public override InvSimpleDetail GetFirstOffLineInv()
        {
            var returnSimple = yytaxCard.GetFirstOffLineInv();
            // The raw card result is logged as JSON before being copied into the contract model.
            logger.Info("getinv:"+JsonConvert.SerializeObject(returnSimple) );
            return new InvSimpleDetail { Index = returnSimple.Index, OffTime = returnSimple.OffTime, TypeCode = returnSimple.TypeCode, InvNo = returnSimple.InvNo };
        }

        public override void CancelXXB(string xxbbh)
        {
            yytaxCard.CancelXXB(xxbbh);
        }

        /// <summary>
        /// Uses no device call and ignores capwd: it returns what the last successful CheckCertPwd
        /// stored, so that check must have run first.
        /// </summary>
        public override SwjgInfo GetSwjgdm(string capwd)
        {
            var swjg = this.SwjgInfo;
            logger.Info("获取到主管机关信息：" + JsonConvert.SerializeObject(this.SwjgInfo));
            return new SwjgInfo { SwjgDm = swjg.DM, SwjgName = swjg.MC };

        }
    }

}
