// Stand-in for the vendor assembly Hxzt: settings of the installed BW tax software (BW.ini in its folder),
// which the UKey uses as well.
namespace Hxzt
{
    public class Ukey : SoftSetting
    {
        protected Ukey(string softFolder) : base(softFolder, "BW")
        {
        }

        public static Ukey CreateInstance(string softFolder)
        {
            return BW.CreateInstance(softFolder);
        }
    }

    public class BW : Ukey
    {
        private BW(string softFolder) : base(softFolder)
        {
        }

        public static BW CreateInstance()
        {
            return new BW(null);
        }

        public static new BW CreateInstance(string softFolder)
        {
            return new BW(softFolder);
        }

        public string Nsrsbh { get { return Get("Nsrsbh"); } }
        public string Skpbh { get { return Get("Skpbh"); } }
        public string Skpkl { get { return Get("Skpkl"); } }
        public string CertPassword { get { return Get("CertPassword"); } }
        public string Flbmbbh { get { return Get("Flbmbbh"); } }
        public string PTPrinterName { get { return Get("PTPrinterName"); } }
        public string ZPPrinterName { get { return Get("ZPPrinterName"); } }
        public string PTQDPrinterName { get { return Get("PTQDPrinterName"); } }
        public string ZPQDPrinterName { get { return Get("ZPQDPrinterName"); } }
        public string JDCPrinterName { get { return Get("JDCPrinterName"); } }
        public string PTTopMargin { get { return Get("PTTopMargin"); } }
        public string PTLeftMargin { get { return Get("PTLeftMargin"); } }
        public string ZPTopMargin { get { return Get("ZPTopMargin"); } }
        public string ZPLeftMargin { get { return Get("ZPLeftMargin"); } }
        public string PTQDTopMargin { get { return Get("PTQDTopMargin"); } }
        public string PTQDLeftMargin { get { return Get("PTQDLeftMargin"); } }
        public string ZPQDTopMargin { get { return Get("ZPQDTopMargin"); } }
        public string ZPQDLeftMargin { get { return Get("ZPQDLeftMargin"); } }
        public string JDCTopMargin { get { return Get("JDCTopMargin"); } }
        public string JDCLeftMargin { get { return Get("JDCLeftMargin"); } }
    }
}
