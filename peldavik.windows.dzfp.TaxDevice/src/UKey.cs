/*
 * Implements AbstractTaxDevice for a key-type device by handing nearly every operation to a
 * YYTK.YYTaxKey instance and converting the results into contract models. InitSetting must run
 * before any instance operation. It stores the key password and certificate password, packs
 * folder, server and printer settings into a dictionary and creates yytaxCard; until then IsInited
 * is false and methods that use yytaxCard throw NullReferenceException. Init, GetSeed, CheckSKPKL,
 * CheckCertPwd, GetSwjgdm and the Nsrsbh lookup call static library methods instead. The device ID
 * is read once through native TaxUkeyBase.dll under a named system mutex and then cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Hxzt;
using peldavik.windows.dzfp.Contract.Models;
using System.Runtime.InteropServices;

namespace peldavik.windows.dzfp.TaxDevice
{
    public class UKey : AbstractTaxDevice
    {
        static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created only by InitSetting and null before that; IsInited reports exactly whether it is
        /// set.
        /// </summary>
        private YYTK.YYTaxKey yytaxCard;

        /// <summary>
        /// Win32 named-mutex calls that TaxDeviceID uses so that only one process at a time calls
        /// into the key's native library.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern IntPtr CreateMutex(IntPtr lpMutexAttributes, bool bInitialOwner, string lpName);

        [DllImport("kernel32.dll")]
        static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        [DllImport("kernel32.dll")]
        static extern bool ReleaseMutex(IntPtr hMutex);

        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// TaxDeviceID calls this with 0 and a 20-byte buffer, and treats a return of 0 as success.
        /// </summary>
        [DllImport("TaxUkeyBase.dll", EntryPoint = "UK_OpenApp", CallingConvention = CallingConvention.Cdecl)]
        static extern int UK_OpenApp(Byte n, byte[] result);

        /// <summary>
        /// Creates a new Ukey with an empty folder on every call; nothing is cached.
        /// </summary>
        private Ukey GetBW()
        {
            return Ukey.CreateInstance(string.Empty);
        }

        /// <summary>
        /// The result is cached in _nsrsbh only once it is non-empty; an empty lookup is retried on
        /// the next read. The lookup uses SKPKL, so it depends on InitSetting, Init or a successful
        /// CheckSKPKL having set that password first.
        /// </summary>
        public override string Nsrsbh
        {
            get
            {
                if (string.IsNullOrEmpty(_nsrsbh))
                {
                    _nsrsbh = YYTK.YYTaxKey.GetNsrsbh(this.SKPKL);
                }
                return _nsrsbh;
            }
        }

        /// <summary>
        /// Casts the fresh Ukey to BW; if CreateInstance returns some other subtype, the cast
        /// throws InvalidCastException.
        /// </summary>
        public override string TaxSoftFolder
        {
            get
            {
                return ((BW)GetBW()).Directory;

            }
        }

        public override void CancelXXB(string xxbbh)
        {

            yytaxCard.CancelXXB(xxbbh);
        }

        /// <summary>
        /// Always true for this device, so callers take the offline-time paths such as
        /// GetOffLineTime(FPLX).
        /// </summary>
        public override bool IsHasOfflineTime
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Read once and cached in _taxDeviceID. Later reads return the cache without taking the
        /// mutex.
        /// </summary>
        public override string TaxDeviceID
        {
            get
            {
                if (string.IsNullOrEmpty(_taxDeviceID))
                {
                    // CreateMutex opens the mutex if another process already created one with this
                    // name, so all holders share one lock.
                    IntPtr handle = CreateMutex(IntPtr.Zero, false, "mutex_fenvovelv3_bw_operate");
                    if (handle == IntPtr.Zero)
                    {
                        throw new Exception("CreateMutex failed");
                    }
                    // uint.MaxValue is INFINITE, so this blocks until the mutex is free. An
                    // abandoned mutex (128) still grants ownership, which is why it is handled
                    // like success.
                    uint result = WaitForSingleObject(handle, uint.MaxValue);
                    switch (result)
                    {
                        case 0: //success
                        case 128://abandoned
                            try
                            {
                                byte[] bytes = new byte[20];
                                if (UK_OpenApp(0, bytes) == 0)
                                {
                                    // Only the first 12 of the 20 bytes become the ID. Any NUL
                                    // bytes inside those 12 stay in the string as '\0' characters.
                                    string sid = Encoding.ASCII.GetString(bytes, 0, 12);

                                    _taxDeviceID = sid;
                                    return sid;
                                }
                            }
                            finally
                            {
                                // The mutex is released and its handle closed even if UK_OpenApp
                                // throws.
                                ReleaseMutex(handle);
                                CloseHandle(handle);
                            }
                            // Reached when UK_OpenApp returns non-zero: nothing is cached, the
                            // getter returns whatever _taxDeviceID already held, and the next read
                            // tries the device again.
                            break;
                        // Any other wait result means ownership was never obtained, so the handle
                        // is closed without ReleaseMutex before throwing.
                        default:
                            CloseHandle(handle);
                            throw new Exception("WaitForSingleObject returns " + result);
                    }


                }
                return _taxDeviceID;
            }
        }

        /// <summary>
        /// Same value and cache as TaxDeviceID, so the first read here also takes the mutex.
        /// </summary>
        public override string SKPBH
        {
            get
            {
                return TaxDeviceID;
            }
        }

        public override string UpLoadTaxAddressConfig
        {
            get
            {
                return "AQJRUkey.ini";
            }
        }

        /// <summary>
        /// Every printer config on setting must be non-null, or a NullReferenceException is thrown
        /// while the dictionary is built. By then SKPKL is already set, but yytaxCard is still
        /// unchanged. The dictionary keys are the names YYTaxKey.CreateInstance reads, so renaming
        /// one changes what the library receives.
        /// </summary>
        public override void InitSetting(TaxCardSetting setting)
        {
            SKPKL = setting.password;
            Dictionary<string, object> dic = new Dictionary<string, object>
            {
                { "directory",setting.directory },
                { "password",setting.password },
                { "certPassword",setting.certPassword },
				{ "czy",setting.czy},
				{ "zcm",setting.zcm },
				{ "ipAddress",setting.ipAddress },
				{ "port",setting.port },
				{ "servicePath",setting.servicePath },
				{ "printerNamePT",setting.PTPrinterConfig.PrinterName},
				{ "printerNameZP",setting.ZPPrinterConfig.PrinterName},
				{ "printerNameJDC",setting.JDCPrinterConfig.PrinterName},
				{ "printerNameESC",setting.ESCPrinterConfig.PrinterName},
				{ "printerLandscape",setting.bVertical},
				{ "printerLeftMarginPT",setting.PTPrinterConfig.LeftMargin},
				{ "printerTopMarginPT",setting.PTPrinterConfig.TopMargin},
				{ "printerLeftMarginZP",setting.ZPPrinterConfig.LeftMargin},
				{ "printerTopMarginZP",setting.ZPPrinterConfig.TopMargin},
				{ "printerTopMarginJDC",setting.JDCPrinterConfig.TopMargin},
				{ "printerLeftMarginJDC",setting.JDCPrinterConfig.LeftMargin},
				{ "printerTopMarginESC",setting.ESCPrinterConfig.TopMargin},
				{ "printerLeftMarginESC",setting.ESCPrinterConfig.LeftMargin},
                { "printerNameJS",setting.JSPrinterConfig.PrinterName},
                { "printerNameZPQD",setting.ZPQDrinterConfig.PrinterName},
                { "printerNamePTQD",setting.PTQDrinterConfig.PrinterName},
                { "printerLeftMarginPTQD",setting.PTQDrinterConfig.LeftMargin},
                { "printerTopMarginPTQD",setting.PTQDrinterConfig.TopMargin},
                { "printerLeftMarginZPQD",setting.ZPQDrinterConfig.LeftMargin},
                { "printerTopMarginZPQD",setting.ZPQDrinterConfig.TopMargin}
            };
            // CAPassword is stored before the key object is created, so if CreateInstance throws,
            // both passwords stay set while IsInited remains false.
            CAPassword = setting.certPassword;
            yytaxCard = YYTK.YYTaxKey.CreateInstance(dic);
        }

        /// <summary>
        /// When xxbbh is given, both dates are replaced by empty strings and only the number is
        /// sent; otherwise each date is sent as eight digits in yyyyMMdd form. The log line records
        /// the dates either way.
        /// </summary>
        public override string DownloadXXB(DateTime beginDate, DateTime endDate, string xxbbh)
        {
            logger.Info(string.Format("下载红字信息表起始日期：{0}，终止日期：{1}", beginDate, endDate));
            string bDate = string.Empty;
            string eDate = string.Empty;
            if (string.IsNullOrEmpty(xxbbh))
            {
                bDate = beginDate.ToString("yyyyMMdd");
                eDate = endDate.ToString("yyyyMMdd");
            }
            string result = yytaxCard.DownloadXXB(bDate, eDate, xxbbh);
            logger.Info("下载红字信息表结果：" + result);
            return result;
        }

        /// <summary>
        /// ZZS and CPY variants of the electronic, general and special types share one query each;
        /// motor-vehicle and DZZY have their own. Any other type, such as FP_JSFP, gets empty code
        /// and number. InvCodeNum must be a value type for the field assignments on an unassigned
        /// local to compile, so that path returns empty strings rather than null.
        /// </summary>
        public override CurrentFPDMHM GetCurFpInfo(FPLX fplx)
        {
            YYTK.InvCodeNum result;
            if (FPLX.FP_ZZS_DZZP == fplx || FPLX.FP_CPY_DZ == fplx)
            {
                result = yytaxCard.GetCurFpInfoDZ();
            }
            else if (FPLX.FP_ZZS_PT == fplx || FPLX.FP_CPY_PT == fplx)
            {
                result = yytaxCard.GetCurFpInfoPT();
            }
            else if (FPLX.FP_ZZS_ZY == fplx || FPLX.FP_CPY_ZY == fplx)
            {
                result = yytaxCard.GetCurFpInfoZY();
            }
            else if (FPLX.FP_JDC == fplx)
            {
                result = yytaxCard.GetCurFpInfoJDC();
            }
            else if (FPLX.FP_DZZY == fplx)
            {
                result = yytaxCard.GetCurFpInfoDZZY();
            }
            else
            {
                result.InvNum = string.Empty;
                result.InvTypeCode = string.Empty;
            }
            return YYTKInvcodeConvert(result);
        }

        /// <summary>
        /// Copies only the type code and number; the library struct may hold more.
        /// </summary>
        private CurrentFPDMHM YYTKInvcodeConvert(YYTK.InvCodeNum invCode)
        {
            return new CurrentFPDMHM { InvTypeCode = invCode.InvTypeCode, InvNum = invCode.InvNum };
        }

        /// <summary>
        /// Drops volumes with no remaining invoices. A syfs that does not parse as a number counts
        /// as 0 and is dropped too.
        /// </summary>
        public override List<InvVolumeApp> GetFpStock()
        {
            List<YYTK.InvVolumeApp> InvVolumeAppsBW = yytaxCard.GetFpStock().Where(u => 
            {
                double syfs;
                double.TryParse(u.syfs, out syfs);
                return syfs > 0;
            }).ToList();

            return ConvertToInvVolumeApp(InvVolumeAppsBW);

        }

        private List<InvVolumeApp> ConvertToInvVolumeApp(List<YYTK.InvVolumeApp> invVolumeAppsBW)
        {
            List<InvVolumeApp> result = new List<InvVolumeApp>();
            foreach (var item in invVolumeAppsBW)
            {
                InvVolumeApp fp = new InvVolumeApp();
                // Start is the first unused number: qshm 00001000, fpfs 50 and syfs 20 give 1000 +
                // 50 − 20 = 1030. int.Parse drops the leading zeros, so the result is "1030", not
                // zero-padded. A non-numeric field throws FormatException.
                fp.FPHMStart = (int.Parse(item.qshm) + int.Parse(item.fpfs) - int.Parse(item.syfs)).ToString();//起始
                fp.FPHMEnd = item.zzhm;
                fp.RemainNums = int.Parse(item.syfs);
                // lgrq must be exactly eight digits in yyyyMMdd order, or ParseExact throws.
                DateTime purdate = DateTime.ParseExact(item.lgrq, "yyyyMMdd", System.Globalization.CultureInfo.CurrentCulture);
                fp.PurchaseDate = purdate;
                fp.PurchaseNums = int.Parse(item.fpfs);
                switch (item.fplxdm)
                {
                    case "004":
                        fp.FPLX = "增值税专用发票";
                        break;
                    case "007":
                        fp.FPLX = "增值税普通发票";
                        break;
                    case "028":
                        fp.FPLX = "增值税电子专用发票";
                        break;
                    case "026":
                        fp.FPLX = "增值税电子普通发票";
                        break;
                    case "025":
                        fp.FPLX = "增值税普通发票(卷式)";
                        break;
                    case "005":
                        fp.FPLX = "机动车销售统一发票";
                        break;
                    case "006":
                        fp.FPLX = "二手车销售统一发票";
                        break;
                    // An unlisted type code leaves FPLX empty rather than failing.
                    default:
                        fp.FPLX = "";
                        break;
                }
                fp.InvLimit = double.Parse(item.dzkpxe);
                fp.SaledDate = "";
                fp.Status = '\0';
                fp.FPDM = item.fpdm;
                result.Add(fp);
            }
            return result;
        }

        /// <summary>
        /// Throws on every call on this device, as do GetJspbh, GetKpNo, GetTaxCode and the
        /// parameterless GetFirstOffLineInv and GetOffLineTime.
        /// </summary>
        public override string GetTaxDeviceNum()
        {
            throw new NotSupportedException();
        }

        public override string GetJspbh()
        {
            throw new NotSupportedException();
        }

        public override int GetKpNo()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Rejects a null or empty password before calling the library; it does not need
        /// InitSetting.
        /// </summary>
        public override string GetSeed(string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                throw new Exception("密码不能为空");
            }

            return YYTK.YYTaxKey.GetSeed(password);
        }

        public override string GetTaxCode()
        {
            throw new NotSupportedException();
        }

        public override bool Init(string data, string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                throw new Exception("密码不能为空");
            }

            // SKPKL is stored before the library call, so it stays set even when Init returns
            // false.
            SKPKL = password;
            return YYTK.YYTaxKey.Init(data, password);
        }

        /// <summary>
        /// The starting Fpxx is replaced in every supported case; unsupported types, which include
        /// FP_JDC, throw before any library call. Only YYTK.DataBaseException is translated, and
        /// other exceptions pass through unchanged.
        /// </summary>
        public override Fpxx OpenInvoice(string xml, FPLX fplx)
        {

            YYTK.Fpxx fp = new YYTK.Fpxx();
            try
            {
                switch (fplx)
                {
                    case FPLX.FP_ZZS_DZZP:
                        fp = yytaxCard.InvoiceDZ(xml);
                        break;
                    case FPLX.FP_DZZY:
                        fp = yytaxCard.InvoiceDZZY(xml);
                        break;
                    case FPLX.FP_ZZS_PT:
                        fp = yytaxCard.InvoicePT(xml);
                        break;
                    case FPLX.FP_ZZS_ZY:
                        fp = yytaxCard.InvoiceZY(xml);
                        break;
                    case FPLX.FP_CPY_DZ:
                        fp = yytaxCard.InvoiceCPY_DZ(xml);
                        break;
                    case FPLX.FP_CPY_JS:
                        fp = yytaxCard.InvoiceCPY_JS(xml);
                        break;
                    case FPLX.FP_CPY_ZY:
                        fp = yytaxCard.InvoiceCPY_ZY(xml);
                        break;
                    case FPLX.FP_JSFP:
                        fp = yytaxCard.InvoiceJS(xml);
                        break;
                    case FPLX.FP_CPY_PT:
                        fp = yytaxCard.InvoiceCPY_PT(xml);
                        break;
                    default:
                        throw new Exception("暂不支持此票种开票：" + fplx);
                }
            }
            catch (YYTK.DataBaseException dbex)
            {
                // Turns the library error into DatabaseException, attaching the converted invoice
                // from dbex.Fp when there is one, so callers still learn the code and number that
                // were issued.
                DatabaseException ex = new DatabaseException(dbex.Message);
                var fpxx = ConvertToFpxx(dbex.Fp);
                ex.Fpxx = fpxx;
                if (fpxx != null) fpxx.Fplx = fplx;
                throw ex;
            }

            var ret = ConvertToFpxx(fp);
            ret.Fplx = fplx;
            return ret;
        }

        /// <summary>
        /// FP_ZZS_DZZP, FP_DZZY and FP_CPY_DZ have no case here and throw.
        /// </summary>
        public override void PrintInvioce(FPLX fplx, string fpdm, string fphm)
        {
            switch (fplx)
            {
                case FPLX.FP_ZZS_PT:
                    yytaxCard.PrintPTFP(fpdm, fphm);
                    break;
                case FPLX.FP_ZZS_ZY:
                    yytaxCard.PrintZYFP(fpdm, fphm);
                    break;
                case FPLX.FP_JDC:
                    yytaxCard.PrintJDCFP(fpdm, fphm);
                    break;
                case FPLX.FP_CPY_JS:
                    yytaxCard.PrintCPY_JSFP(fpdm, fphm);
                    break;
                case FPLX.FP_CPY_ZY:
                    yytaxCard.PrintCPY_ZYFP(fpdm, fphm);
                    break;
                case FPLX.FP_JSFP:
                    yytaxCard.PrintJSFP(fpdm, fphm);
                    break;
                case FPLX.FP_CPY_PT:
                    yytaxCard.PrintCPY_PTFP(fpdm, fphm);
                    break;
                default:
                    throw new Exception("暂不支持此票种开票：" + fplx);
            }
        }

        /// <summary>
        /// Does nothing on this device except log.
        /// </summary>
        public override void RepairFp(string fpdm, string fphm, DateTime kprq)
        {
            logger.Info("百望无需repairdb");
        }

        public override void StartUpload()
        {
            yytaxCard.StartUpload();
        }

        public override void StopUpload()
        {
            yytaxCard.StopUpload();
        }

        public override string UploadXXB(string xml)
        {
            return yytaxCard.UploadXXB(xml);
        }

        /// <summary>
        /// FP_ZZS_PT and FP_CPY_PT share WastePT, and FP_CPY_JS and FP_JSFP share WasteJS. The
        /// plain exceptions thrown for FP_CPY_ZY and unknown types are not DataBaseException, so
        /// they escape the catch below.
        /// </summary>
        public override bool WasteInvioce(FPLX fplx, string fpdm, string fphm)
        {
            try
            {
                switch (fplx)
                {
                    case FPLX.FP_ZZS_PT:
                    case FPLX.FP_CPY_PT:
                        return yytaxCard.WastePT(fpdm, fphm);
                    case FPLX.FP_ZZS_ZY:
                        return yytaxCard.WasteZY(fpdm, fphm);
                    case FPLX.FP_JDC:
                        return yytaxCard.WasteJDC(fpdm, fphm);
                    case FPLX.FP_CPY_JS:
                    case FPLX.FP_JSFP:
                        return yytaxCard.WasteJS(fpdm, fphm);
                    case FPLX.FP_CPY_ZY:
                        throw new Exception("成品油专用发票不能作废");
                    default:
                        throw new Exception("暂不支持此票种开票：" + fplx);
                }
            }
            catch (YYTK.DataBaseException dbex)
            {
                logger.Info("发票作废databaseex:" + dbex.Message);
                return true;
            }
        }

        public override Fpxx ConvertToFpxx<T>(T t)
        {
            var fp = t as YYTK.Fpxx;
            if (fp == null)
                return null;
            if (fp == null)
                return null;
            Fpxx rtnFp = new Fpxx();
            rtnFp.FPDM = fp.fpdm;
            rtnFp.FPHM = fp.fphm;
            rtnFp.FPMW = fp.mw;
            rtnFp.BZ = fp.bz;
            rtnFp.JQBH = fp.Skpbh;
            rtnFp.JYM = fp.jym;
            rtnFp.KPRQ = Convert.ToDateTime(fp.KPRQ);
            rtnFp.FHR = fp.fhr;
            rtnFp.GFDZDH = fp.gfdzdh;
            rtnFp.GFMC = fp.gfmc;
            rtnFp.GFSH = fp.gfsh;
            rtnFp.GFYHZH = fp.gfyhzh;
            rtnFp.JE = Convert.ToDouble(string.IsNullOrEmpty(fp.je) ? "0" : fp.je);
            rtnFp.SE = Convert.ToDouble(string.IsNullOrEmpty(fp.se) ? "0" : fp.se);
            rtnFp.KPR = fp.kpr;
            rtnFp.SKR = fp.skr;
            rtnFp.XFDZDH = fp.xfdzdh;
            rtnFp.XFMC = fp.xfmc;
            rtnFp.XFSH = fp.xfsh;
            rtnFp.XFYHZH = fp.xfyhzh;
            rtnFp.BLUEFPDM = fp.blueFpdm;
            rtnFp.BLUEFPHM = fp.blueFphm;
            rtnFp.XFDZ = fp.xfdz;
            rtnFp.XFDH = fp.xfdh;
            rtnFp.XFYH = fp.xfyh;
            rtnFp.XFZH = fp.xfzh;

            rtnFp.CLLX = fp.cllx;
            rtnFp.CPXH = fp.cpxh;
            rtnFp.ZYSPMC = fp.zyspmc;
            rtnFp.CD = fp.cd;
            rtnFp.CLSBDH = fp.clsbdh;
            rtnFp.FDJHM = fp.fdjhm;
            rtnFp.JKZMSH = fp.jkzmsh;
            rtnFp.SJDH = fp.sjdh;
            rtnFp.XCRS = fp.xcrs;
            rtnFp.DW = fp.dw;
            rtnFp.HGZH = fp.hgzh;
            // Qdxx lines are used when present and non-empty, otherwise Mxxx, which must then be
            // non-null.
            List<Dictionary<YYTK.SPXX, string>> fpxx;
            if (fp.Qdxx != null && fp.Qdxx.Count > 0)
            {
                fpxx = fp.Qdxx;
            }
            else
            {
                fpxx = fp.Mxxx;
            }
            rtnFp.MXXX = new List<peldavik.windows.dzfp.Contract.Models.item>();
            for (int i = 0; i < fpxx.Count; i++)
            {
                peldavik.windows.dzfp.Contract.Models.item rtnItem = new peldavik.windows.dzfp.Contract.Models.item();
                // Each line dictionary must hold dw, ggxh, se, sl, spsl, spbm, dj and je, or the
                // indexer throws KeyNotFoundException. kce alone goes through TryGetMXValue. spsl
                // and dj feed xmsl and xmdj, and empty values become 0.
                rtnItem.dw = fpxx[i][YYTK.SPXX.dw];
                rtnItem.ggxh = fpxx[i][YYTK.SPXX.ggxh];
                rtnItem.se = Convert.ToDouble(string.IsNullOrEmpty(fpxx[i][YYTK.SPXX.se]) ? "0" : fpxx[i][YYTK.SPXX.se]);
                rtnItem.sl = Convert.ToDouble(string.IsNullOrEmpty(fpxx[i][YYTK.SPXX.sl]) ? "0" : fpxx[i][YYTK.SPXX.sl]);
                rtnItem.xmsl = Convert.ToDouble(string.IsNullOrEmpty(fpxx[i][YYTK.SPXX.spsl]) ? "0" : fpxx[i][YYTK.SPXX.spsl]);
                rtnItem.spbm = fpxx[i][YYTK.SPXX.spbm];
                rtnItem.xmdj = Convert.ToDouble(string.IsNullOrEmpty(fpxx[i][YYTK.SPXX.dj]) ? "0" : fpxx[i][YYTK.SPXX.dj]);
                rtnItem.xmje = Convert.ToDouble(string.IsNullOrEmpty(fpxx[i][YYTK.SPXX.je]) ? "0" : fpxx[i][YYTK.SPXX.je]);
                rtnItem.kce = TryGetMXValue(fpxx[i], YYTK.SPXX.kce);

                rtnFp.MXXX.Add(rtnItem);

            }
            rtnFp.TQM = fp.tqm;
            // IsHasofd is set only for these two library types; for every other type it keeps its
            // default.
            if (fp.fplx == YYTK.FPLX.FP_QDXX_ZZS_DZZP || fp.fplx == YYTK.FPLX.FP_ZZS_DZZP)
            {
                rtnFp.IsHasofd = true;
            }
            return rtnFp;
        }

        /// <summary>
        /// Only on success does this store skpkl and register the device. There is no case for an
        /// empty-password result, so the default maps it to Error_unknown and
        /// CheckPassword.Empty_error is never returned.
        /// </summary>
        public override CheckPassword CheckSKPKL(string skpkl, out string retMsg)
        {
            YYTK.CheckPasswordResult result = YYTK.YYTaxKey.CheckSkpkl(skpkl, out retMsg);
            switch (result)
            {
                case YYTK.CheckPasswordResult.Passwrod_error:
                    return CheckPassword.Passwrod_error;
                case YYTK.CheckPasswordResult.Error_unknown:
                    return CheckPassword.Error_unknown;
                case YYTK.CheckPasswordResult.Sussess:
                    this.SKPKL = skpkl;
                    EVNOLIO.YYTaxDevice.RegisterDevice(skpkl);
                    return CheckPassword.Sussess;
                default:
                    return CheckPassword.Error_unknown;
            }
        }

        /// <summary>
        /// Skpkl_error and Passwrod_error both become Passwrod_error, so only retMsg tells which
        /// password failed. A successful check does not update CAPassword.
        /// </summary>
        public override CheckPassword CheckCertPwd(string certpwd, string skpkl, out string retMsg)
        {
            var result = YYTK.YYTaxKey.CheckCertPassword(certpwd, out retMsg);
            switch (result)
            {
                case YYTK.CheckPasswordResult.Passwrod_error:
                    return CheckPassword.Passwrod_error;
                case YYTK.CheckPasswordResult.Skpkl_error:
                    return CheckPassword.Passwrod_error;

                case YYTK.CheckPasswordResult.Sussess:
                    return CheckPassword.Sussess;
                case YYTK.CheckPasswordResult.Error_unknown:
                    return CheckPassword.Error_unknown;

                default:
                    return CheckPassword.Error_unknown;
            }
        }

        public override Fpxx GetFpFromDevice(string fpdm, string fphm, FPLX fplx)
        {
            // The contract FPLX is translated numerically before being cast to the library's FPLX.
            int lx = ConvertFplx((int)fplx);

            YYTK.Fpxx fp = yytaxCard.GetFpFromDevice(fpdm, fphm, (YYTK.FPLX)lx);

            var ret = ConvertToFpxx(fp);
            // Null when the library returns no invoice, because ConvertToFpxx maps null to null.
            if (ret == null)
                return null;
            ret.Fplx = fplx;
            return ret;
        }

        /// <summary>
        /// True only after InitSetting created the key object; Init or CheckSKPKL alone do not make
        /// this true.
        /// </summary>
        public override bool IsInited()
        {
            return (null != this.yytaxCard);
        }

        public override DateTime GetDeviceTime()
        {
            return yytaxCard.GetDeviceTime();
        }

        public override InvSimpleDetail GetFirstOffLineInv(FPLX fplx)
        {
            // Translates the invoice type to the library's type code with ConvertToBWInoviceType,
            // as GetOfflineInvAmout also does.
            string fplxdm = BWTaxCard.ConvertToBWInoviceType(fplx);
            YYTK.InvSimpleDetail detail = yytaxCard.GetFirstOffLineInv(fplxdm);
            return new InvSimpleDetail { Index = detail.Index, OffTime = detail.OffTime, TypeCode = detail.TypeCode, InvNo = detail.InvNo };
        }

        public override OfflineInvAmount GetOfflineInvAmout(FPLX fplx)
        {
            string fplxdm = BWTaxCard.ConvertToBWInoviceType(fplx);
            YYTK.OfflineInvAmount offline = yytaxCard.GetOfflineInvAmout(fplxdm);
            return ConvertOfflineInvAmount(offline);
        }

        private OfflineInvAmount ConvertOfflineInvAmount(YYTK.OfflineInvAmount offline)
        {
            return new OfflineInvAmount { InvAmount = offline.InvAmount, InvTotalAmount = offline.InvTotalAmount };
        }

        /// <summary>
        /// Lists are printed only for the general and special paper types; all others throw, with
        /// the message naming the type through GetName.
        /// </summary>
        public override void PrintQD(FPLX fplx, string fpdm, string fphm)
        {
            switch (fplx)
            {
                case FPLX.FP_ZZS_PT:

                    yytaxCard.PrintPTQD(fpdm, fphm);
                    break;
                case FPLX.FP_ZZS_ZY:
                    yytaxCard.PrintZYQD(fpdm, fphm);
                    break;
                default:
                    throw new Exception("暂不支持此票种开票：" + fplx.GetName());
            }
        }

        public override int GetOffLineTime(FPLX fplx)
        {
            // Uses ConvertBWFPLXDM, a different converter from the one GetFirstOffLineInv and
            // GetOfflineInvAmout use.
            string fplxdm = BWTaxCard.ConvertBWFPLXDM(fplx);
            return yytaxCard.GetOffLineTime(fplxdm);
        }

        public override int GetOfflineInvoiceNum()
        {
            return yytaxCard.GetOfflineFpNum();
        }

        public override InvSimpleDetail GetFirstOffLineInv()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Only the code comes from the library; the name is always empty.
        /// </summary>
        public override SwjgInfo GetSwjgdm(string capwd)
        {
            YYTK.Swjg info = YYTK.YYTaxKey.GetSwjgInfo(capwd);
            return new SwjgInfo { SwjgDm = info.DM, SwjgName = string.Empty };
        }

        public override void SetSoftFolder(string softfolder)
        {
            _softfolder = softfolder;
        }

        public override int GetOffLineTime()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Same value as TaxDeviceID, so the first read triggers the mutex-guarded native read.
        /// </summary>
        public override string TaxCardSettingId
        {
            get { return this.TaxDeviceID; }
        }
    }
}
