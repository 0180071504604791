/*
 * Adapts the AbstractTaxDevice contract to the EVNOLIO library's YYTaxDevice. Static YYTaxDevice
 * calls handle passwords, the seed, the taxpayer number and the tax office lookup. The yytaxCard
 * instance built in InitSetting handles issuing, printing, voiding, stock, information tables and
 * offline queries, so InitSetting must run before any of those. Library results are copied into
 * Contract.Models types by ConvertToFpxx and the private converters, and each operation routes
 * FPLX values through its own switch, so the set of supported types differs per operation. SKPKL,
 * set by Init, CheckSKPKL and InitSetting, is the password that Nsrsbh later passes to the
 * library.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using peldavik.windows.dzfp.Contract.Models;
using EVNOLIO;

namespace peldavik.windows.dzfp.TaxDevice
{
    public class BWTaxCard : AbstractTaxDevice
    {
        /// <summary>
        /// Builds a new instance on every call: with no folder given through SetSoftFolder it uses
        /// the parameterless factory, otherwise it passes the folder.
        /// </summary>
        private Hxzt.BW GetBW()
        {
            if(string.IsNullOrEmpty(_softfolder))
                return Hxzt.BW.CreateInstance();
            return Hxzt.BW.CreateInstance(_softfolder);
        }
        /// <summary>
        /// Null until InitSetting assigns it; every instance-level operation below calls through
        /// it, so using them earlier throws NullReferenceException.
        /// </summary>
        private YYTaxDevice yytaxCard;
        /// <summary>
        /// 纳税人识别号
        /// </summary>
        public override string Nsrsbh
        {
            get
            {
                // Cached after the first non-empty result; SKPKL must already hold the password,
                // since it is what the lookup is given.
                if (String.IsNullOrEmpty(_nsrsbh))
                {
                    _nsrsbh = YYTaxDevice.GetNsrsbh(SKPKL);
                }
                return _nsrsbh;
            }
        }
        /// <summary>
        /// 税控盘软件目录
        /// </summary>
        public override string TaxSoftFolder
        {
            get
            {
                // Not cached: each read builds a fresh instance through GetBW and takes its
                // Directory.
                return GetBW().Directory;
            }
        }
        /// <summary>
        /// 税控盘设备编号
        /// </summary>
        public override string TaxDeviceID
        {
            get
            {
                // An empty result is not kept as final, so the next read asks again; once filled,
                // later SetSoftFolder calls no longer change it.
                if (String.IsNullOrEmpty(_taxDeviceID))
                {
                    _taxDeviceID = GetBW().Skpbh;
                }
                return _taxDeviceID;
            }
        }

        public override string SKPBH
        {
            get
            {
                // SKPBH and TaxCardSettingId both return TaxDeviceID, so all three share one
                // cached value.
                return TaxDeviceID;
            }
        }

        public override string TaxCardSettingId
        {
            get
            {
                return TaxDeviceID;
            }
        }


        /// <summary>
        /// 下载信息表
        /// </summary>
        /// <param name="xxbbh"></param>
        /// <returns></returns>
        public override string DownloadXXB(DateTime beginDate, DateTime endDate, string xxbbh)
        {
            // The date range is used only when no table number is given; each date is sent as
            // eight digits in yyyyMMdd form.
            if (string.IsNullOrEmpty(xxbbh))
            {
                return yytaxCard.DownloadXXB(beginDate.ToString("yyyyMMdd"), endDate.ToString("yyyyMMdd"),xxbbh);
            }
            else
            {
                // With a table number, both dates go as empty strings, so the lookup is by number
                // alone.
                return yytaxCard.DownloadXXB(string.Empty, string.Empty, xxbbh);
            }
        }


        /// <summary>
        /// 取得当前发票号，发票代码
        /// </summary>
        /// <param name="fplx"></param>
        /// <returns></returns>
        public override CurrentFPDMHM GetCurFpInfo(FPLX fplx)
        {
            InvCodeNum invNo;
            // Each paper or electronic type shares one query with its list variant; vehicle,
            // used-vehicle and electronic special types have their own, and any other type throws.
            if ((Contract.Models.FPLX.DZZP == fplx) || (Contract.Models.FPLX.DZ_QDXX == fplx))
            {
                invNo = yytaxCard.GetCurFpInfoDZ();
            }
            else if (FPLX.PTZP == fplx || FPLX.PT_QDXX == fplx)
            {
                invNo = yytaxCard.GetCurFpInfoPT();
            }
            else if (FPLX.ZYZP == fplx || FPLX.ZY_QDXX == fplx)
            {
                invNo = yytaxCard.GetCurFpInfoZY();
            }
            else if (FPLX.JDCXSFP == fplx)
            {
                invNo = yytaxCard.GetCurFpInfoJDC();
            }
            else if (FPLX.ESCXSFP == fplx)
            {
                invNo = yytaxCard.GetCurFpInfoESC();
            }
            else if (FPLX.DZZYZP == fplx)
            {
                invNo = yytaxCard.GetCurFpInfoDZZY();
            }
            else
            {
                invNo.InvNum = string.Empty;
                invNo.InvTypeCode = string.Empty;
                throw new Exception("不支持该票种的预览");
            }
            logger.Info("预览到代码号号码：" + invNo.InvTypeCode + "," + invNo.InvNum);
            // The library result is copied field by field into the contract type.
            return EVNOLIOInvcodeConvert(invNo);
        }

        private CurrentFPDMHM EVNOLIOInvcodeConvert(InvCodeNum invCode)
        {
            return new CurrentFPDMHM()
            {
                InvTypeCode = invCode.InvTypeCode,
                InvNum = invCode.InvNum
            };
        }

        /// <summary>
        /// 发票库存信息
        /// </summary>
        /// <returns></returns>
        public override List<InvVolumeApp> GetFpStock()
        {
            // Keeps only volumes whose remaining count syfs parses as a positive number; an
            // unparseable syfs leaves v at 0, so that volume is dropped.
            var invStock = yytaxCard.GetFpStock().Where(u=>
                {
                    double v;
                    double.TryParse(u.syfs, out v);
                    return v>0;
                }).ToList();
            return ConvertToInvVolumeApp(invStock);
        }

        /// <summary>
        /// Turns each library stock volume into the contract InvVolumeApp; int.Parse and ParseExact
        /// throw FormatException on any malformed numeric or date field, which aborts the whole
        /// list.
        /// </summary>
        private List<InvVolumeApp> ConvertToInvVolumeApp(List<EVNOLIO.InvVolumeApp> invVolumeAppsBW)
        {
            List<InvVolumeApp> lst = new List<InvVolumeApp>();
            foreach (var item in invVolumeAppsBW)
            {
                InvVolumeApp invVolumeApp = new InvVolumeApp();
                // Start is the next unused number: first number plus issued count minus remaining,
                // e.g. qshm 1000, fpfs 50, syfs 20 gives 1030; leading zeros of qshm are not kept
                // in the string.
                invVolumeApp.FPHMStart = (int.Parse(item.qshm) + int.Parse(item.fpfs) - int.Parse(item.syfs)).ToString();
                invVolumeApp.FPHMEnd = item.zzhm;
                invVolumeApp.RemainNums = int.Parse(item.syfs);
                // lgrq must be exactly yyyyMMdd or ParseExact throws.
                DateTime dt = DateTime.ParseExact(item.lgrq, "yyyyMMdd", System.Globalization.CultureInfo.CurrentCulture);
                invVolumeApp.PurchaseDate =dt;
                invVolumeApp.PurchaseNums = int.Parse(item.fpfs);
                // Maps the library type code to a display name; any code not listed gives an empty
                // name.
                switch (item.fplxdm)
                {
                    case "004":
                        invVolumeApp.FPLX = "增值税专用发票";
                        break;
                    case "007":
                        invVolumeApp.FPLX = "增值税普通发票";
                        break;
                    case "028":
                        invVolumeApp.FPLX = "增值税电子专用发票";
                        break;
                    case "026":
                        invVolumeApp.FPLX = "增值税电子普通发票";
                        break;
                    case "025":
                        invVolumeApp.FPLX = "增值税普通发票(卷式)";
                        break;
                    case "005":
                        invVolumeApp.FPLX = "机动车销售统一发票";
                        break;
                    case "006":
                        invVolumeApp.FPLX = "二手车销售统一发票";
                        break;
                    default:
                        invVolumeApp.FPLX = "";
                        break;
                }
                // An empty limit (JKSJCX failed) counts as 0; double.Parse follows the current culture.
                invVolumeApp.InvLimit = string.IsNullOrEmpty(item.dzkpxe) ? 0 : double.Parse(item.dzkpxe);
                // Sale date and status are always set to empty and zero here, whatever the volume
                // holds.
                invVolumeApp.SaledDate = "";
                invVolumeApp.Status = (char)0;
                invVolumeApp.FPDM = item.fpdm;
                lst.Add(invVolumeApp);
            }
            return lst;
        }

        /// <summary>
        /// 获取税控设备号
        /// </summary>
        /// <returns></returns>
        public override string GetTaxDeviceNum()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// 获取金税盘编号
        /// </summary>
        /// <returns></returns>
        public override string GetJspbh()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// 获取开票机号 ,即金税设备上的KPJH
        /// </summary>
        /// <returns></returns>
        public override int GetKpNo()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// 取得开票种子， 用于校验开票密码
        /// </summary>
        /// <param name="password">开票密钥</param>
        /// <returns></returns>
        public override string GetSeed(string password)
        {
            // An empty password is rejected before calling the library.
            if (string.IsNullOrEmpty(password))
            {
                throw new Exception("密码不能为空");
            }
            return YYTaxDevice.GetSeed(password);
        }

        /// <summary>
        /// 取得税控IC卡编号
        /// </summary>
        /// <returns></returns>
        public override string GetTaxCode()
        {
            throw new NotImplementedException();
        }

        public override bool Init(string data, string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                throw new Exception("密码不能为空");
            }
            // Stored before the library Init call, so SKPKL holds the password even when Init
            // returns false.
            SKPKL = password;
            return YYTaxDevice.Init(data, password);
        }

        /// <summary>
        /// 进程是否运行，判断助手和税控是否同时打开
        /// </summary>
        /// <param name="processName"></param>
        /// <returns></returns>
        public bool CheckProcess(string processName)
        {
            // Compares ProcessName, which has no file extension, with an exact, case-sensitive
            // match.
            return System.Diagnostics.Process.GetProcesses().Any(x => x.ProcessName == processName);
        }

        /// <summary>
        /// 开票操作
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public override Fpxx OpenInvoice(string xml, FPLX fplx)
        {
            // Issuing is refused while a process named newskkp is running.
            if (CheckProcess("newskkp"))
            {
                throw new Exception("检测到助手和税控软件同时打开，存在冲突，请关闭开票软件后 ，重新启动服务");
            }
            EVNOLIO.Print.Fpxx fpxx0 = new EVNOLIO.Print.Fpxx();
            try
            {
                // Each FPLX picks its issuing call; the paper and special calls get false as their
                // second argument, and any type not listed throws.
                switch (fplx)
                {
                    case FPLX.DZZP:
                        fpxx0 = yytaxCard.InvoiceDZ(xml);
                        break;
                    case FPLX.DZZYZP:
                        fpxx0 = yytaxCard.InvoiceDZZY(xml);
                        break;
                    case FPLX.PTZP:
                        fpxx0 = yytaxCard.InvoicePT(xml, false);
                        break;
                    case FPLX.ZYZP:
                        fpxx0 = yytaxCard.InvoiceZY(xml, false);
                        break;
                    case FPLX.JDCXSFP:
                        fpxx0 = yytaxCard.InvoiceJDC(xml);
                        break;
                    case FPLX.DZ_QDXX:
                        fpxx0 = yytaxCard.InvoiceCPY_DZ(xml);
                        break;
                    case Contract.Models.FPLX.JS_QDXX:
                        fpxx0 = yytaxCard.InvoiceCPY_JS(xml);
                        break;
                    case Contract.Models.FPLX.ZY_QDXX:
                        fpxx0 = yytaxCard.InvoiceCPY_ZY(xml);
                        break;
                    case Contract.Models.FPLX.JSFP:
                        fpxx0 = yytaxCard.InvoiceJS(xml);
                        break;
                    case Contract.Models.FPLX.PT_QDXX:
                        fpxx0 = yytaxCard.InvoiceCPY_PT(xml);
                        break;
                    case FPLX.ESCXSFP:
                        fpxx0 = yytaxCard.InvoiceESC(xml);
                        break;
                    default:
                        throw new Exception("暂不支持此票种开票：" + fplx.ToString());
                }
            }
            catch (EVNOLIO.DataBaseException databaseException)
            {
                DatabaseException etah = new DatabaseException(databaseException.Message);
                Fpxx fpxx = ConvertToFpxx<EVNOLIO.Print.Fpxx>(databaseException.Fp);
                if (fpxx != null) fpxx.Fplx = fplx;
                etah.Fpxx = fpxx;
                throw etah;
            }
            Fpxx fpxx1 = ConvertToFpxx<EVNOLIO.Print.Fpxx>(fpxx0);
            // ConvertToFpxx never sets Fplx, so the requested type is written here.
            fpxx1.Fplx = fplx;
            return fpxx1;
        }

        /// <summary>
        /// 打印发票
        /// </summary>
        /// <param name="fplx"></param>
        /// <param name="fpdm"></param>
        /// <param name="fphm"></param>
        public override void PrintInvioce(FPLX fplx, string fpdm, string fphm)
        {
            // Only the listed types can print; the electronic types, with or without list, fall
            // into the default branch and throw.
            switch (fplx)
            {
                case FPLX.PTZP:
                    yytaxCard.PrintPTFP(fpdm, fphm);
                    break;
                case FPLX.ZYZP:
                    yytaxCard.PrintZYFP(fpdm, fphm);
                    break;
                case FPLX.JDCXSFP:
                    yytaxCard.PrintJDCFP(fpdm, fphm);
                    break;
                case Contract.Models.FPLX.JS_QDXX:
                    yytaxCard.PrintCPY_JSFP(fpdm, fphm);
                    break;
                case Contract.Models.FPLX.ZY_QDXX:
                    yytaxCard.PrintCPY_ZYFP(fpdm, fphm);
                    break;
                case Contract.Models.FPLX.JSFP:
                    yytaxCard.PrintJSFP(fpdm, fphm);
                    break;
                case Contract.Models.FPLX.PT_QDXX:
                    yytaxCard.PrintCPY_PTFP(fpdm, fphm);
                    break;
                case FPLX.ESCXSFP:
                    yytaxCard.PrintESCFP(fpdm, fphm);
                    break;
                default:
                    throw new Exception("暂不支持此票种开票：" + fplx.ToString());
            }
        }

        /// <summary>
        /// 修复数据库
        /// </summary>
        /// <param name="fpdm"></param>
        /// <param name="fphm"></param>
        /// <param name="kprq"></param>
        public override void RepairFp(string fpdm, string fphm, DateTime kprq)
        {
            //bw 无需此操作
            logger.Info("百望无需repairdb");
        }

        /// <summary>
        /// 开始异步上传
        /// </summary>
        public override void StartUpload()
        {
            // Starts and stops only delegate to the instance from InitSetting.
            yytaxCard.StartUpload();
        }

        /// <summary>
        /// 结束异步上传
        /// </summary>
        public override void StopUpload()
        {
            yytaxCard.StopUpload();
        }

        /// <summary>
        /// 上传信息表
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public override string UploadXXB(string xml)
        {
            // Passes the XML through and returns the library's reply as is.
            return yytaxCard.UploadXXB(xml);
        }

        /// <summary>
        /// 作废发票
        /// </summary>
        /// <param name="fplx"></param>
        /// <param name="fpdm"></param>
        /// <param name="fphm"></param>
        /// <returns></returns>
        public override bool WasteInvioce(FPLX fplx, string fpdm, string fphm)
        {
            try
            {
                // Ordinary types share WastePT and both JS types share WasteJS; the special list
                // type is rejected with its own message, and unknown types throw.
                switch (fplx)
                {
                    case FPLX.PTZP:
                    case FPLX.PT_QDXX:
                        return yytaxCard.WastePT(fpdm, fphm);
                    case FPLX.ZYZP:
                        return yytaxCard.WasteZY(fpdm, fphm);
                    case FPLX.JDCXSFP:
                        return yytaxCard.WasteJDC(fpdm, fphm);
                    case FPLX.JS_QDXX:
                    case FPLX.JSFP:
                        return yytaxCard.WasteJS(fpdm, fphm);
                    case FPLX.ESCXSFP:
                        return yytaxCard.WasteESC(fpdm, fphm);
                    case FPLX.ZY_QDXX:
                        {
                            throw new Exception("成品油专用发票不能作废");
                        }
                    default:
                        throw new Exception("暂不支持此票种开票：" + fplx.ToString());
                }
            }
            catch (EVNOLIO.DataBaseException dataEx)
            {
                // A library DataBaseException is logged with its stack trace and the void is
                // reported as true; exceptions thrown by the switch itself are not caught here.
                logger.Error("bwwasetedataex:" + dataEx.Message + Environment.NewLine + "stacktrace:" + dataEx.StackTrace);
                return true;
            }
        }

        public override Fpxx ConvertToFpxx<T>(T t)
        {
            // Returns null for anything that is not a EVNOLIO.Print.Fpxx, including null; callers
            // must check for it.
            var fpxx = t as EVNOLIO.Print.Fpxx;
            if (fpxx == null)
            {
                return null;
            }
            else
            {
                // Header fields are copied as they are; KPRQ goes through Convert.ToDateTime,
                // which follows the current culture and gives DateTime.MinValue for null.
                Fpxx fp = new Fpxx();
                fp.FPDM = fpxx.fpdm;
                fp.FPHM = fpxx.fphm;
                fp.FPMW = fpxx.mw;
                fp.BZ = fpxx.bz;
                fp.JQBH = fpxx.Skpbh;
                fp.JYM = fpxx.jym;
                fp.KPRQ = Convert.ToDateTime(fpxx.KPRQ);
                fp.FHR = fpxx.fhr;
                fp.GFDZDH = fpxx.gfdzdh;
                fp.GFMC = fpxx.gfmc;
                fp.GFSH = fpxx.gfsh;
                fp.GFYHZH = fpxx.gfyhzh;
                // Empty amounts count as 0; other text is parsed with the current culture and
                // throws FormatException if it is not a number.
                fp.JE = Convert.ToDouble(string.IsNullOrEmpty(fpxx.je) ? "0" : fpxx.je);
                fp.SE = Convert.ToDouble(string.IsNullOrEmpty(fpxx.se) ? "0" : fpxx.se);
                fp.KPR = fpxx.kpr;
                fp.SKR = fpxx.skr;
                fp.XFDZDH = fpxx.xfdzdh;
                fp.XFMC = fpxx.xfmc;
                fp.XFSH = fpxx.xfsh;
                fp.XFYHZH = fpxx.xfyhzh;
                fp.BLUEFPDM = fpxx.blueFpdm;
                fp.BLUEFPHM = fpxx.blueFphm;
                fp.XFDZ = fpxx.xfdz;
                fp.XFDH = fpxx.xfdh;
                fp.XFYH = fpxx.xfyh;
                fp.XFZH = fpxx.xfzh;
                fp.CLLX = fpxx.cllx;
                fp.CPXH = fpxx.cpxh;
                fp.ZYSPMC = fpxx.zyspmc;
                fp.CD = fpxx.cd;
                fp.CLSBDH = fpxx.clsbdh;
                fp.FDJHM = fpxx.fdjhm;
                fp.JKZMSH = fpxx.jkzmsh;
                fp.SJDH = fpxx.sjdh;
                fp.XCRS = fpxx.xcrs;
                fp.DW = fpxx.dw;
                fp.HGZH = fpxx.hgzh;
                fp.ESC_BZ = fpxx.esc_bz;
                fp.ESC_KPR = fpxx.esc_kpr;
                fp.ESC_GFDM = fpxx.esc_gfdm;
                fp.ESC_GFDZ = fpxx.esc_gfdz;
                fp.ESC_GFDH = fpxx.esc_gfdh;
                fp.ESC_XFMC = fpxx.esc_xfmc;
                fp.ESC_XFDM = fpxx.esc_xfdm;
                fp.ESC_XFDZ = fpxx.esc_xfdz;
                fp.ESC_XFDH = fpxx.esc_xfdh;
                fp.ESC_CPZH = fpxx.esc_cpzh;
                fp.ESC_DJZH = fpxx.esc_djzh;
                fp.ESC_CLLX = fpxx.esc_cllx;
                fp.ESC_CJH = fpxx.esc_cjh;
                fp.ESC_CPXH = fpxx.esc_cpxh;
                fp.ESC_CGSMC = fpxx.esc_cgsmc;
                fp.ESC_JYMC = fpxx.esc_jymc;
                fp.ESC_JYSH = fpxx.esc_jysh;
                fp.ESC_JYDZ = fpxx.esc_jydz;
                fp.ESC_JYYHZH = fpxx.esc_jyyhzh;
                fp.ESC_JYDH = fpxx.esc_jydh;
                fp.ESC_SCMC = fpxx.esc_scmc;
                fp.ESC_SCSH = fpxx.esc_scsh;
                fp.ESC_SCDZ = fpxx.esc_scdz;
                fp.ESC_SCYHZH = fpxx.esc_scyhzh;
                fp.ESC_SCDH = fpxx.esc_scdh;


                List<Dictionary<EVNOLIO.Print.SPXX, string>> itemList;
                // Detail rows come from Qdxx when it has entries, otherwise from Mxxx.
                if (fpxx.Qdxx != null && fpxx.Qdxx.Count > 0)
                {
                    itemList = fpxx.Qdxx;
                }
                else
                {
                    itemList = fpxx.Mxxx;
                }
                // MXXX is always a list, left empty when neither source has rows.
                fp.MXXX = new List<item>();
                if (itemList != null)
                {
                    for (int i = 0; i < itemList.Count; i++)
                    {
                        // Each row must hold every key read here, as the Dictionary indexer throws
                        // KeyNotFoundException for a missing one; only kce goes through
                        // TryGetMXValue. Empty numeric values become 0.
                        item item = new item
                        {
                            dw = itemList[i][EVNOLIO.Print.SPXX.单位],
                            ggxh = itemList[i][EVNOLIO.Print.SPXX.规格型号],
                            se = Convert.ToDouble(string.IsNullOrEmpty(itemList[i][EVNOLIO.Print.SPXX.SE]) ? "0" : itemList[i][EVNOLIO.Print.SPXX.SE]),
                            sl = Convert.ToDouble(string.IsNullOrEmpty(itemList[i][EVNOLIO.Print.SPXX.SLV]) ? "0" : itemList[i][EVNOLIO.Print.SPXX.SLV]),
                            xmsl = Convert.ToDouble(string.IsNullOrEmpty(itemList[i][EVNOLIO.Print.SPXX.XMSL]) ? "0" : itemList[i][EVNOLIO.Print.SPXX.XMSL]),
                            spbm = itemList[i][EVNOLIO.Print.SPXX.编码],
                            xmdj = Convert.ToDouble(string.IsNullOrEmpty(itemList[i][EVNOLIO.Print.SPXX.XMDJ]) ? "0" : itemList[i][EVNOLIO.Print.SPXX.XMDJ]),
                            xmje = Convert.ToDouble(string.IsNullOrEmpty(itemList[i][EVNOLIO.Print.SPXX.XMJE]) ? "0" : itemList[i][EVNOLIO.Print.SPXX.XMJE]),
                            kce = TryGetMXValue(itemList[i], EVNOLIO.Print.SPXX.Kce)
                        };
                        fp.MXXX.Add(item);

                    }
                }
                fp.TQM = fpxx.tqm;
                // IsHasofd is set true only for the library type XJDZFP; other types keep its
                // default.
                if (fpxx.fplx == EVNOLIO.Print.FPLX.XJDZFP)
                {
                    fp.IsHasofd = true;
                }
                return fp;
            }
        }

        public override CheckPassword CheckSKPKL(string skpkl, out string retMsg)
        {
            // Only Success stores the password in SKPKL and registers the device with it; every
            // other result leaves SKPKL unchanged.
            switch (YYTaxDevice.CheckSkpkl(skpkl, out retMsg))
            {
                case EVNOLIO.CheckPasswordResult.skpkl_error:
                    return CheckPassword.Passwrod_error;
                case EVNOLIO.CheckPasswordResult.unknown:
                    return CheckPassword.Error_unknown;
                case EVNOLIO.CheckPasswordResult.Success:
                    SKPKL = skpkl;
                    YYTaxDevice.RegisterDevice(skpkl);
                    return CheckPassword.Sussess;
                default:
                    return CheckPassword.Error_unknown;
            }
        }

        public override CheckPassword CheckCertPwd(string certpwd, string skpkl, out string retMsg)
        {
            // Both a certificate failure and a certificate success with a wrong password map to
            // Passwrod_error; nothing is stored on success.
            var result = YYTaxDevice.CheckCertPassword(skpkl, certpwd, out retMsg);
            switch (result)
            {
                case EVNOLIO.CheckPasswordResult.cert_error:
                    return CheckPassword.Passwrod_error;
                case EVNOLIO.CheckPasswordResult.cert_success_but_skpkl_error:
                    return CheckPassword.Passwrod_error;
                case EVNOLIO.CheckPasswordResult.Success:
                    return CheckPassword.Sussess;
                case EVNOLIO.CheckPasswordResult.unknown:
                    return CheckPassword.Error_unknown;
                default:
                    return CheckPassword.Error_unknown;
            }
        }

        public override Fpxx GetFpFromDevice(string fpdm, string fphm, FPLX fplx)
        {
            // The contract type goes through ConvertFplx as an integer and is cast to the library
            // enum, so the two enums are matched by that number.
            int req = ConvertFplx((int)fplx);
            var fpxx0 = yytaxCard.GetFpFromDevice(fpdm, fphm, (EVNOLIO.Print.FPLX)req);
            Fpxx fp = ConvertToFpxx(fpxx0);
            // Null when the device returns nothing ConvertToFpxx can convert; otherwise the
            // requested type is written in.
            if (fp == null)
                return null;
            fp.Fplx = fplx;
            return fp;
        }

        public override bool IsInited()
        {
            // True only after InitSetting; Init alone does not set yytaxCard.
            return yytaxCard != null;
        }

        /// <summary>
        /// Turns null or empty into string.Empty, so the settings dictionary never carries a null
        /// string.
        /// </summary>
        private static string EnsureIsString(string strContent)
        {
            if(string.IsNullOrEmpty(strContent))
            {
                return string.Empty;
            }
            return strContent;
        }

        /// <summary>
        /// Stores both passwords, builds the setting dictionary the library factory expects, and
        /// replaces any earlier yytaxCard. Every PrinterConfig on setting must be non-null, or
        /// reading its members throws.
        /// </summary>
        public override void InitSetting(TaxCardSetting setting)
        {
            logger.Info(string.Format("uplodaaddr:{0},port:{1}",setting.ipAddress,setting.port));
            CAPassword = setting.certPassword;
            SKPKL = setting.password;
            var dics = new Dictionary<string, object>()
            {
                { "directory", EnsureIsString(setting.directory) },
                { "password", EnsureIsString(setting.password) },
                { "certPassword", EnsureIsString(setting.certPassword)},
                { "czy", EnsureIsString(setting.czy) },
                { "ipAddress", EnsureIsString(setting.ipAddress) },
                { "port", setting.port },
                { "servicePath", EnsureIsString(setting.servicePath) },
                { "printerNamePT",EnsureIsString(setting.PTPrinterConfig.PrinterName) },
                { "printerNameZP",EnsureIsString(setting.ZPPrinterConfig.PrinterName) },
                { "printerNameJDC",EnsureIsString(setting.JDCPrinterConfig.PrinterName) },
                { "printerNameESC",EnsureIsString(setting.ESCPrinterConfig.PrinterName) },
                { "printerLandscape", setting.bVertical},
                { "printerLeftMarginPT", setting.PTPrinterConfig.LeftMargin },
                { "printerTopMarginPT", setting.PTPrinterConfig.TopMargin },
                { "printerLeftMarginZP", setting.ZPPrinterConfig.LeftMargin },
                { "printerTopMarginZP", setting.ZPPrinterConfig.TopMargin },
                { "printerTopMarginJDC", setting.JDCPrinterConfig.TopMargin },
                { "printerLeftMarginJDC", setting.JDCPrinterConfig.LeftMargin },
                { "printerTopMarginESC", setting.ESCPrinterConfig.TopMargin },
                { "printerLeftMarginESC", setting.ESCPrinterConfig.LeftMargin },
                { "printerNameJS",EnsureIsString(setting.JSPrinterConfig.PrinterName) },
                { "printerNameZPQD",EnsureIsString(setting.ZPQDrinterConfig.PrinterName) },
                { "printerNamePTQD",EnsureIsString(setting.PTQDrinterConfig.PrinterName) },
                { "printerLeftMarginPTQD", setting.PTQDrinterConfig.LeftMargin },
                { "printerTopMarginPTQD", setting.PTQDrinterConfig.TopMargin },
                { "printerLeftMarginZPQD", setting.ZPQDrinterConfig.LeftMargin },
                { "printerTopMarginZPQD", setting.ZPQDrinterConfig.TopMargin },
            };
            // The copy is masked for logging, so the dictionary handed to the factory keeps the
            // real passwords.
            var logDics = new Dictionary<string, object>(dics);
            logDics["password"] = "***";
            logDics["certPassword"] = "***";
            logger.Info("dics:" + JsonConvert.SerializeObject(logDics));
            yytaxCard = YYTaxDevice.CreateInstance(dics);
        }

        /// <summary>
        /// 获取离线时长
        /// </summary>
        public override int GetOffLineTime(FPLX fplx)
        {
            // Types with no code map to an empty string, which is still passed to the library.
            string reqString = ConvertToBWInoviceType(fplx);
            return yytaxCard.GetOffLineTime(reqString);
        }

        public override DateTime GetDeviceTime()
        {
            return yytaxCard.GetDeviceTime();
        }

        /// <summary>
        /// Reads a property by name through typeof(T), the static type, so it must be declared
        /// there; an unknown name makes GetProperty return null and the GetValue call throw.
        /// </summary>
        private object GetPropetyVal<T>(T t,string propName)
        {
            var type = typeof(T);
            return  type.GetProperty(propName).GetValue(t, null);
        }

        public override InvSimpleDetail GetFirstOffLineInv(FPLX fplx)
        {
            string reqString = ConvertToBWInoviceType(fplx);
            // The library result is copied field by field into the contract type.
            var hzfpBW = yytaxCard.GetFirstOffLineInv(reqString);
            return new InvSimpleDetail()
            {
                Index = hzfpBW.Index,
                OffTime = hzfpBW.OffTime,
                TypeCode = hzfpBW.TypeCode,
                InvNo = hzfpBW.InvNo
            };
        }

        private OfflineInvAmount ConvertOfflineInvAmount(EVNOLIO.OfflineInvAmount offline)
        {
            return new OfflineInvAmount()
            {
                InvAmount = offline.InvAmount,
                InvTotalAmount = offline.InvTotalAmount
            };
        }

        public override OfflineInvAmount GetOfflineInvAmout(FPLX fplx)
        {
            string reqString = ConvertToBWInoviceType(fplx);
            EVNOLIO.OfflineInvAmount offlineInvAmout = yytaxCard.GetOfflineInvAmout(reqString);
            // Copies only the two amount fields into the contract type.
            return ConvertOfflineInvAmount(offlineInvAmout
            );
        }


        public override void PrintQD(FPLX fplx, string fpdm, string fphm)
        {
            // Lists can be printed only for the ordinary and special paper types; the error
            // message uses FPLXExtern.GetName for the type.
            switch (fplx)
            {
                case FPLX.PTZP:
                    yytaxCard.PrintPTQD(fpdm, fphm);
                    break;
                case FPLX.ZYZP:
                    yytaxCard.PrintZYQD(fpdm, fphm);
                    break;
                default:
                    throw new Exception("暂不支持此票种开票：" + FPLXExtern.GetName(fplx));
            }
        }

        public override int GetOffLineTime()
        {
            throw new NotImplementedException();
        }

        public override InvSimpleDetail GetFirstOffLineInv()
        {
            throw new NotImplementedException();
        }

        public static string ConvertToBWInoviceType(FPLX fplx)
        {
            // Unlike ConvertBWFPLXDM, this returns an empty string for any unmapped type,
            // including the electronic special type, instead of throwing.
            switch (fplx)
            {
                case FPLX.DZZP:
                case FPLX.DZ_QDXX:
                    return "026";
                case FPLX.PT_QDXX:
                case FPLX.PTZP:
                    return "007";
                case FPLX.ZY_QDXX:
                case FPLX.ZYZP:
                    return "004";
                case FPLX.JDCXSFP:
                    return "005";
                default:
                    return string.Empty;
            }
        }

        public override void CancelXXB(string xxbbh)
        {
            // Passes the table number straight to the library.
            yytaxCard.CancelXXB(xxbbh);
        }

        public override SwjgInfo GetSwjgdm(string capwd)
        {
            // A static call that needs only the certificate password, not InitSetting; the
            // library's DM and MC fields are copied into the result.
            var swjg = YYTaxDevice.GetSwjgInfo(capwd);
            return new SwjgInfo()
            {
                SwjgDm = swjg.DM,
                SwjgName = swjg.MC
            };
        }

        public override void SetSoftFolder(string softfolder)
        {
           // Read by GetBW; a TaxDeviceID already cached is not refreshed by this.
           _softfolder = softfolder;
        }

        public static string ConvertBWFPLXDM(FPLX fplx)
        {
            // Same mapping as ConvertToBWInoviceType plus the electronic special type as 028; any
            // other type throws.
            switch (fplx)
            {
                case FPLX.DZZP:
                case Contract.Models.FPLX.DZ_QDXX:
                    return "026";
                case FPLX.DZZYZP:
                    return "028";
                case FPLX.PTZP:
                case Contract.Models.FPLX.PT_QDXX:
                    return "007";
                case FPLX.ZYZP:
                case Contract.Models.FPLX.ZY_QDXX:
                    return "004";
                case FPLX.JDCXSFP:
                    return "005";
                default:
                    throw new Exception(string.Format("不支持此票种：{0}", fplx));
            }
        }

        public override int GetOfflineInvoiceNum()
        {
            throw new NotImplementedException();
        }
    }
}
