// Stand-in for the HX server-key wrapper YYTCSvr (vendor assembly not in the repo): the server key, answering
// from the state of the device "YYTCSvr" (YYTC/DeviceState.cs); members the code calls only.
using System;
using YYTC;

namespace YYTCSvr
{
    public class Fpxx
    {
        public string fpdm, fphm, mw, bz, jqbh, jym, kprq;
    }

    public class InvCodeNum
    {
        public string InvTypeCode { get; set; }
        public string InvNum { get; set; }
        public string EndNum { get; set; }
    }

    public class DataBaseException : Exception
    {
        public DataBaseException(string message, Fpxx fp) : base(message)
        {
            Fp = fp;
        }

        public Fpxx Fp { get; private set; }
    }

    public class YYTaxCard
    {
        private readonly DeviceState device;

        public YYTaxCard()
        {
            device = DeviceState.Get("YYTCSvr");
            if (device == null)
                throw new Exception("连接税控服务器失败");
        }

        private Fpxx Issue(string channel, string xml)
        {
            var inv = device.Issue(channel, xml);
            return new Fpxx { fpdm = inv.Fpdm, fphm = inv.Fphm, mw = inv.Mw, bz = inv.Bz, jqbh = device["jqbh"], jym = inv.Jym, kprq = inv.Kprq.ToString("yyyy-MM-dd HH:mm:ss") };
        }

        public Fpxx InvoiceDZ(string xml) { return Issue("DZ", xml); }
        public Fpxx InvoicePT(string xml, bool bPrint) { return Issue("PT", xml); }
        public Fpxx InvoiceZY(string xml, bool bPrint) { return Issue("ZY", xml); }

        private InvCodeNum Current(string channel)
        {
            var volume = device.Current(channel);
            if (volume == null)
                return new InvCodeNum { InvTypeCode = string.Empty, InvNum = string.Empty, EndNum = string.Empty };
            return new InvCodeNum { InvTypeCode = volume.Fpdm, InvNum = volume.Next.ToString(), EndNum = (volume.First + volume.Count - 1).ToString() };
        }

        public InvCodeNum GetCurFpInfoDZ() { return Current("DZ"); }
        public InvCodeNum GetCurFpInfoPT() { return Current("PT"); }
        public InvCodeNum GetCurFpInfoZY() { return Current("ZY"); }

        public void PrintPTFP(string fpdm, string fphm) { device.Print("PT", fpdm, fphm); }
        public void PrintZYFP(string fpdm, string fphm) { device.Print("ZY", fpdm, fphm); }
        public bool WastePT(string fpdm, string fphm) { return device.Waste("PT", fpdm, fphm); }
        public bool WasteZY(string fpdm, string fphm) { return device.Waste("ZY", fpdm, fphm); }
        public string UploadXXB(string xml) { return device.UploadXXB(xml); }
    }
}
