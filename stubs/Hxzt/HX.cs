// Stand-in for the vendor assembly Hxzt: settings of the installed HX tax software (HX.ini in its folder).
namespace Hxzt
{
    public class HX : SoftSetting
    {
        private HX(string softFolder) : base(softFolder, "HX")
        {
        }

        public static HX CreateInstance(string softFolder)
        {
            return new HX(softFolder);
        }

        public string Default_Directory { get { return System.IO.Path.Combine(Home, "HX"); } }
        public string TaxCode { get { return Get("TaxCode"); } }
        public string MachineNumber { get { return Get("MachineNumber"); } }
        public string OrgCode { get { return Get("OrgCode"); } }
        public string CertPassword { get { return Get("CertPassword"); } }
        public string Flbmbbh { get { return Get("Flbmbbh"); } }
        public string PTPrinterName { get { return Get("PTPrinterName"); } }
        public string ZPPrinterName { get { return Get("ZPPrinterName"); } }
        public string JSPrinterName { get { return Get("JSPrinterName"); } }
        public string PTQDPrinterName { get { return Get("PTQDPrinterName"); } }
        public string ZPQDPrinterName { get { return Get("ZPQDPrinterName"); } }
        public string JDCPrinterName { get { return Get("JDCPrinterName"); } }
    }
}
