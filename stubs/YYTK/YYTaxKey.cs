// Stand-in for the UKey wrapper YYTK (vendor assembly not in the repo): the key, answering from the state of
// the device "YYTK" (YYTC/DeviceState.cs). Each issued invoice is also kept in the tax software folder
// ("directory"); when that fails the key raises DataBaseException with the issued invoice. The licence (Init)
// is never accepted: the stand-in can't verify one.
using System;
using System.Collections.Generic;
using System.Linq;
using YYTC;

namespace YYTK
{
    public class YYTaxKey
    {
        private static readonly Dictionary<string, string> codes = new Dictionary<string, string>
        {
            { "DZ", "026" }, { "DZZY", "028" }, { "PT", "007" }, { "ZY", "004" }, { "JDC", "005" }, { "JS", "025" }
        };
        private static readonly Dictionary<string, FPLX> kinds = new Dictionary<string, FPLX>
        {
            { "DZ", FPLX.FP_ZZS_DZZP }, { "DZZY", FPLX.FP_DZZY }, { "PT", FPLX.FP_ZZS_PT }, { "ZY", FPLX.FP_ZZS_ZY }, { "JDC", FPLX.FP_JDC }, { "JS", FPLX.FP_JSFP }
        };
        private readonly DeviceState device;
        private readonly string directory;

        private YYTaxKey(DeviceState device, string directory)
        {
            this.device = device;
            this.directory = directory;
        }

        private static DeviceState Open(string skpkl)
        {
            var device = DeviceState.Get("YYTK");
            if (device == null)
                throw new Exception("未检测到税务UKey");
            if (device["skpkl"] != skpkl)
                throw new Exception("UKey口令错误");
            return device;
        }

        private static CheckPasswordResult Check(string key, string value, out string msg)
        {
            var device = DeviceState.Get("YYTK");
            msg = device == null ? "未检测到税务UKey" : device[key] != value ? "口令错误" : string.Empty;
            return device == null ? CheckPasswordResult.Error_unknown : msg.Length > 0 ? CheckPasswordResult.Passwrod_error : CheckPasswordResult.Sussess;
        }

        /// <summary>Opens the key with args["password"]; args["directory"] is the tax software folder.</summary>
        public static YYTaxKey CreateInstance(Dictionary<string, object> args)
        {
            return new YYTaxKey(Open(Convert.ToString(args["password"])), Convert.ToString(args["directory"]));
        }

        public static CheckPasswordResult CheckSkpkl(string skpkl, out string msg)
        {
            return Check("skpkl", skpkl, out msg);
        }

        public static CheckPasswordResult CheckCertPassword(string certPassword, out string msg)
        {
            return Check("certPassword", certPassword, out msg);
        }

        public static string GetNsrsbh(string skpkl)
        {
            return Open(skpkl)["nsrsbh"];
        }

        public static string GetSeed(string skpkl)
        {
            return Open(skpkl).Seed();
        }

        public static Swjg GetSwjgInfo(string certPassword)
        {
            var device = DeviceState.Get("YYTK");
            if (device == null || device["certPassword"] != certPassword)
                throw new Exception("证书口令错误");
            return new Swjg { DM = device["swjgdm"] };
        }

        public static bool Init(string data, string skpkl)
        {
            return false;
        }

        private Fpxx Issue(string channel, string xml)
        {
            var inv = device.Issue(channel, xml);
            var fp = ToFpxx(inv);
            if (!device.Store(inv, directory))
                throw new DataBaseException("发票已开具，税控软件保存失败", fp);
            return fp;
        }

        public Fpxx InvoiceDZ(string xml) { return Issue("DZ", xml); }
        public Fpxx InvoiceDZZY(string xml) { return Issue("DZZY", xml); }
        public Fpxx InvoicePT(string xml) { return Issue("PT", xml); }
        public Fpxx InvoiceZY(string xml) { return Issue("ZY", xml); }
        public Fpxx InvoiceJS(string xml) { return Issue("JS", xml); }
        public Fpxx InvoiceCPY_DZ(string xml) { return Issue("DZ", xml); }
        public Fpxx InvoiceCPY_PT(string xml) { return Issue("PT", xml); }
        public Fpxx InvoiceCPY_ZY(string xml) { return Issue("ZY", xml); }
        public Fpxx InvoiceCPY_JS(string xml) { return Issue("JS", xml); }

        public void PrintPTFP(string fpdm, string fphm) { device.Print("PT", fpdm, fphm); }
        public void PrintZYFP(string fpdm, string fphm) { device.Print("ZY", fpdm, fphm); }
        public void PrintJDCFP(string fpdm, string fphm) { device.Print("JDC", fpdm, fphm); }
        public void PrintJSFP(string fpdm, string fphm) { device.Print("JS", fpdm, fphm); }
        public void PrintCPY_PTFP(string fpdm, string fphm) { device.Print("PT", fpdm, fphm); }
        public void PrintCPY_ZYFP(string fpdm, string fphm) { device.Print("ZY", fpdm, fphm); }
        public void PrintCPY_JSFP(string fpdm, string fphm) { device.Print("JS", fpdm, fphm); }
        public void PrintPTQD(string fpdm, string fphm) { device.Print("PT", fpdm, fphm); }
        public void PrintZYQD(string fpdm, string fphm) { device.Print("ZY", fpdm, fphm); }

        public bool WastePT(string fpdm, string fphm) { return device.Waste("PT", fpdm, fphm); }
        public bool WasteZY(string fpdm, string fphm) { return device.Waste("ZY", fpdm, fphm); }
        public bool WasteJDC(string fpdm, string fphm) { return device.Waste("JDC", fpdm, fphm); }
        public bool WasteJS(string fpdm, string fphm) { return device.Waste("JS", fpdm, fphm); }

        private InvCodeNum Current(string channel)
        {
            var volume = device.Current(channel);
            InvCodeNum result;
            result.InvTypeCode = volume == null ? string.Empty : volume.Fpdm;
            result.InvNum = volume == null ? string.Empty : volume.Next.ToString();
            return result;
        }

        public InvCodeNum GetCurFpInfoDZ() { return Current("DZ"); }
        public InvCodeNum GetCurFpInfoDZZY() { return Current("DZZY"); }
        public InvCodeNum GetCurFpInfoPT() { return Current("PT"); }
        public InvCodeNum GetCurFpInfoZY() { return Current("ZY"); }
        public InvCodeNum GetCurFpInfoJDC() { return Current("JDC"); }

        public List<InvVolumeApp> GetFpStock()
        {
            return device.Volumes.Select(v => new InvVolumeApp
            {
                fplxdm = codes[v.Channel],
                fpdm = v.Fpdm,
                qshm = v.First.ToString(),
                zzhm = (v.First + v.Count - 1).ToString(),
                fpfs = v.Count.ToString(),
                syfs = (v.Count - v.Used).ToString(),
                lgrq = v.BuyDate.ToString("yyyyMMdd"),
                dzkpxe = device["invLimit"]
            }).ToList();
        }

        public Fpxx GetFpFromDevice(string fpdm, string fphm, FPLX fplx)
        {
            var inv = device.Find(fpdm, fphm);
            return inv == null || kinds[inv.Channel] != fplx ? null : ToFpxx(inv);
        }

        private static string Channel(string fplxdm)
        {
            return codes.Where(c => c.Value == fplxdm).Select(c => c.Key).FirstOrDefault();
        }

        public DateTime GetDeviceTime() { return DateTime.Now; }
        public int GetOffLineTime(string fplxdm) { return (int)device.Number("offlineHours"); }
        public int GetOfflineFpNum() { return device.Offline(null).Count(); }

        public InvSimpleDetail GetFirstOffLineInv(string fplxdm)
        {
            var inv = device.Offline(Channel(fplxdm)).FirstOrDefault();
            if (inv == null)
                return new InvSimpleDetail();
            return new InvSimpleDetail { TypeCode = inv.Fpdm, InvNo = uint.Parse(inv.Fphm), Index = fplxdm, OffTime = inv.Kprq };
        }

        public OfflineInvAmount GetOfflineInvAmout(string fplxdm)
        {
            return new OfflineInvAmount { InvAmount = device.OfflineAmount(Channel(fplxdm)), InvTotalAmount = device.Number("offlineLimit") };
        }

        public void StartUpload() { device.StartUpload(); }
        public void StopUpload() { device.StopUpload(); }
        public string UploadXXB(string xml) { return device.UploadXXB(xml); }
        public string DownloadXXB(string b, string e, string xxbbh) { return device.DownloadXXB(b, e, xxbbh); }
        public void CancelXXB(string xxbbh) { device.CancelXXB(xxbbh); }

        private Fpxx ToFpxx(DeviceState.Invoice inv)
        {
            var items = DeviceState.Items(inv, SPXX.dw, SPXX.ggxh, SPXX.se, SPXX.sl, SPXX.spsl, SPXX.spbm, SPXX.dj, SPXX.je, SPXX.kce);
            return new Fpxx
            {
                fplx = kinds[inv.Channel],
                fpdm = inv.Fpdm, fphm = inv.Fphm, mw = inv.Mw, bz = inv.Bz, Skpbh = device["skpbh"], jym = inv.Jym,
                KPRQ = inv.Kprq.ToString("yyyy-MM-dd HH:mm:ss"), fhr = inv.Fhr, kpr = inv.Kpr, skr = inv.Skr,
                gfmc = inv.Gfmc, gfsh = inv.Gfsh, gfdzdh = inv.Gfdzdh, gfyhzh = inv.Gfyhzh, je = inv.Je, se = inv.Se,
                xfmc = inv.Xfmc, xfsh = inv.Xfsh, xfdzdh = inv.Xfdzdh, xfyhzh = inv.Xfyhzh, tqm = inv.Jym.Substring(0, 4),
                blueFpdm = inv.Yfpdm, blueFphm = inv.Yfphm, cllx = inv.Car["cllx"], cpxh = inv.Car["cpxh"], cd = inv.Car["cd"],
                clsbdh = inv.Car["clsbdh"], fdjhm = inv.Car["fdjhm"], jkzmsh = inv.Car["jkzmsh"], sjdh = inv.Car["sjdh"], xcrs = inv.Car["xcrs"],
                dw = inv.Car["dw"], hgzh = inv.Car["hgzh"], Mxxx = items
            };
        }
    }
}
