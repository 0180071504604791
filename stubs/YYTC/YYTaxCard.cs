// Stand-in for the HX tax card wrapper YYTC (vendor assembly not in the repo): the card, answering from the
// state of the device "YYTC" (DeviceState.cs). The licence (Init) is never accepted: the stand-in can't verify one.
using System;
using System.Collections.Generic;
using System.Linq;

namespace YYTC
{
    public class YYTaxCard
    {
        private const string OpenFailed = "打开税控盘失败，请检查税控盘是否插好或者证书密码是否正确";
        private static readonly Dictionary<string, FPLX> kinds = new Dictionary<string, FPLX>
        {
            { "DZ", FPLX.DZPP }, { "DZZY", FPLX.DZVAT }, { "PT", FPLX.PT }, { "ZY", FPLX.ZY }, { "JDC", FPLX.JDC }, { "ESC", FPLX.ESC }, { "JS", FPLX.JS }
        };
        private readonly DeviceState device;

        private YYTaxCard(DeviceState device)
        {
            this.device = device;
        }

        private static DeviceState Open(string certPassword)
        {
            var device = DeviceState.Get("YYTC");
            if (device == null || device["certPassword"] != certPassword)
                throw new Exception(OpenFailed);
            return device;
        }

        /// <summary>Opens the card with the certificate password in args["password"].</summary>
        public static YYTaxCard CreateInstance(Dictionary<string, object> args)
        {
            return new YYTaxCard(Open(Convert.ToString(args["password"])));
        }

        public static Swjg CheckPassword(string certPassword)
        {
            var device = Open(certPassword);
            return new Swjg { DM = device["swjgdm"], MC = device["swjgmc"] };
        }

        public static bool Init(string data)
        {
            return false;
        }

        public static string GetSeed()
        {
            var device = DeviceState.Get("YYTC");
            if (device == null)
                throw new Exception(OpenFailed);
            return device.Seed();
        }

        public static void ReOpenTaxCard()
        {
        }

        private Fpxx Issue(string channel, string xml)
        {
            return ToFpxx(device.Issue(channel, xml));
        }

        public Fpxx InvoiceDZ(string xml) { return Issue("DZ", xml); }
        public Fpxx InvoiceDZZY(string xml) { return Issue("DZZY", xml); }
        public Fpxx InvoicePT(string xml, bool bPrint) { return Issue("PT", xml); }
        public Fpxx InvoiceZY(string xml, bool bPrint) { return Issue("ZY", xml); }
        public Fpxx InvoiceJDC(string xml) { return Issue("JDC", xml); }
        public Fpxx InvoiceESC(string xml) { return Issue("ESC", xml); }
        public Fpxx InvoiceJS(string xml, bool bPrint) { return Issue("JS", xml); }
        public Fpxx InvoiceCPY_DZ(string xml) { return Issue("DZ", xml); }
        public Fpxx InvoiceCPY_PT(string xml) { return Issue("PT", xml); }
        public Fpxx InvoiceCPY_ZY(string xml) { return Issue("ZY", xml); }
        public Fpxx InvoiceCPY_JS(string xml) { return Issue("JS", xml); }

        public void PrintPTFP(string fpdm, string fphm) { device.Print("PT", fpdm, fphm); }
        public void PrintZYFP(string fpdm, string fphm) { device.Print("ZY", fpdm, fphm); }
        public void PrintJDCFP(string fpdm, string fphm) { device.Print("JDC", fpdm, fphm); }
        public void PrintESCFP(string fpdm, string fphm) { device.Print("ESC", fpdm, fphm); }
        public void PrintJSFP(string fpdm, string fphm) { device.Print("JS", fpdm, fphm); }
        public void PrintCPY_PTFP(string fpdm, string fphm) { device.Print("PT", fpdm, fphm); }
        public void PrintCPY_ZYFP(string fpdm, string fphm) { device.Print("ZY", fpdm, fphm); }
        public void PrintCPY_JSFP(string fpdm, string fphm) { device.Print("JS", fpdm, fphm); }
        public void PrintPTQD(string fpdm, string fphm) { device.Print("PT", fpdm, fphm); }
        public void PrintZYQD(string fpdm, string fphm) { device.Print("ZY", fpdm, fphm); }

        public bool WastePT(string fpdm, string fphm) { return device.Waste("PT", fpdm, fphm); }
        public bool WasteZY(string fpdm, string fphm) { return device.Waste("ZY", fpdm, fphm); }
        public bool WasteJDC(string fpdm, string fphm) { return device.Waste("JDC", fpdm, fphm); }
        public bool WasteESC(string fpdm, string fphm) { return device.Waste("ESC", fpdm, fphm); }
        public bool WasteJS(string fpdm, string fphm) { return device.Waste("JS", fpdm, fphm); }

        private InvCodeNum Current(string channel)
        {
            var volume = device.Current(channel);
            if (volume == null)
                return new InvCodeNum { InvTypeCode = string.Empty, InvNum = string.Empty, EndNum = string.Empty };
            return new InvCodeNum { InvTypeCode = volume.Fpdm, InvNum = volume.Next.ToString(), EndNum = (volume.First + volume.Count - 1).ToString() };
        }

        public InvCodeNum GetCurFpInfoDZ() { return Current("DZ"); }
        public InvCodeNum GetCurFpInfoDZZY() { return Current("DZZY"); }
        public InvCodeNum GetCurFpInfoPT() { return Current("PT"); }
        public InvCodeNum GetCurFpInfoZY() { return Current("ZY"); }
        public InvCodeNum GetCurFpInfoJDC() { return Current("JDC"); }
        public InvCodeNum GetCurFpInfoESC() { return Current("ESC"); }

        public List<InvVolumeApp> GetFpStock()
        {
            return device.Volumes.Select(v => new InvVolumeApp
            {
                InvType = (int)kinds[v.Channel],
                TypeCode = v.Fpdm,
                HeadCode = (uint)v.Next,
                Number = v.Count - v.Used,
                BuyNumber = v.Count,
                BuyDate = v.BuyDate,
                SaledDate = v.BuyDate,
                InvLimit = device.Number("invLimit"),
                Status = '0'
            }).ToList();
        }

        public Fpxx GetFpFromDevice(string fpdm, string fphm, FPLX fplx)
        {
            var inv = device.Find(fpdm, fphm);
            return inv == null || kinds[inv.Channel] != fplx ? null : ToFpxx(inv);
        }

        public string GetJspbh() { return device["skpbh"]; }
        public DateTime GetDeviceTime() { return DateTime.Now; }
        public int GetOffLineTime() { return (int)device.Number("offlineHours"); }

        public InvSimpleDetail GetFirstOffLineInv()
        {
            var inv = device.Offline(null).FirstOrDefault();
            if (inv == null)
                return new InvSimpleDetail();
            return new InvSimpleDetail { TypeCode = inv.Fpdm, InvNo = uint.Parse(inv.Fphm), Index = inv.Channel, OffTime = inv.Kprq };
        }

        public OfflineInvAmount GetOfflineInvAmout(InvoiceType t)
        {
            string channel = t == InvoiceType.ElecticInovice ? "DZ" : t == InvoiceType.InvoiceNormal ? "PT" : t == InvoiceType.InvoiceSpecial ? "ZY"
                : t == InvoiceType.InvoiceMotored ? "JDC" : t == InvoiceType.InvoiceOfESC ? "ESC" : null;
            return new OfflineInvAmount { InvAmount = device.OfflineAmount(channel), InvTotalAmount = device.Number("offlineLimit") };
        }

        /// <summary>Repairs the software's record of one invoice: the card then counts it as uploaded.</summary>
        public void RepairFp(string fpdm, string fphm, DateTime kprq)
        {
            var inv = device.Find(fpdm, fphm);
            if (inv == null)
                throw new Exception(string.Format("发票不存在：{0} {1}", fpdm, fphm));
            inv.Uploaded = true;
        }

        public void StartUpload() { device.StartUpload(); }
        public void DisposeAll() { device.StopUpload(); }
        public string UploadXXB(string xml) { return device.UploadXXB(xml); }
        public string DownloadXXB(string b, string e, string xxbbh) { return device.DownloadXXB(b, e, xxbbh); }
        public void CancelXXB(string xxbbh) { device.CancelXXB(xxbbh); }

        private Fpxx ToFpxx(DeviceState.Invoice inv)
        {
            var items = DeviceState.Items(inv, SPXX.ATTR_SPDW, SPXX.ATTR_SPXH, SPXX.ATTR_SPSE, SPXX.ATTR_SPSL, SPXX.ATTR_SPSL1, SPXX.ATTR_SPBM,
                SPXX.ATTR_SPDJ, SPXX.ATTR_SPJE, SPXX.ATTR_SE1);
            return new Fpxx
            {
                fplx = kinds[inv.Channel],
                fpdm = inv.Fpdm, fphm = inv.Fphm, MW_Plain = inv.Mw, BZ_Plain = inv.Bz, jqbh = device["jqbh"], jym = inv.Jym,
                kprq = inv.Kprq.ToString("yyyy-MM-dd HH:mm:ss"), fhr = inv.Fhr, kpr = inv.Kpr, skr = inv.Skr,
                gfmc = inv.Gfmc, gfsh = inv.Gfsh, gfdzdh = inv.Gfdzdh, gfyhzh = inv.Gfyhzh, je = inv.Je, se = inv.Se,
                xfmc = inv.Xfmc, xfsh = inv.Xfsh, xfdzdh = inv.Xfdzdh, xfyhzh = inv.Xfyhzh, randomNum = inv.Jym.Substring(0, 4),
                blueFpdm = inv.Yfpdm, blueFphm = inv.Yfphm, cllx = inv.Car["cllx"], cpxh = inv.Car["cpxh"], cd = inv.Car["cd"],
                clsbdh = inv.Car["clsbdh"], fdjhm = inv.Car["fdjhm"], jkzmsh = inv.Car["jkzmsh"], sjdh = inv.Car["sjdh"], xcrs = inv.Car["xcrs"],
                dw = inv.Car["dw"], hgzh = inv.Car["hgzh"], Mxxx = items
            };
        }
    }
}
