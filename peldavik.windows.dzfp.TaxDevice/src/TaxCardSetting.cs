/*
 * Holds the settings that BWTaxCard.InitSetting turns into the device dictionary: passwords,
 * server address and port, operator, software folder and one PrinterConfig per print target, each
 * of which starts as a new instance.
 */
namespace peldavik.windows.dzfp.TaxDevice
{
    public class TaxCardSetting
    {
        private string _directory;
        //开票口令
        public string password;
        public string certPassword;
        private string _czy;
        //税控服务器IP地址
        public string ipAddress;
        //税控服务器端口
        public int port;
        //税控服务器端提供的服务路径
        public string servicePath;
        /// <summary>
        /// Sets only the two passwords; every other setting keeps its default.
        /// </summary>
        public TaxCardSetting(string capwd, string skpkl)
        {
            certPassword = capwd;
            password = skpkl;
        }
        public TaxCardSetting()
        {

        }
        public PrinterConfig PTPrinterConfig { get; set; } = new PrinterConfig();
        public PrinterConfig ZPPrinterConfig { get; set; } = new PrinterConfig();
        public PrinterConfig JDCPrinterConfig { get; set; } = new PrinterConfig();
        public PrinterConfig ESCPrinterConfig { get; set; } = new PrinterConfig();
        public PrinterConfig JSPrinterConfig { get; set; } = new PrinterConfig();
        public PrinterConfig PTQDrinterConfig { get; set; } = new PrinterConfig();

        public PrinterConfig ZPQDrinterConfig { get; set; } = new PrinterConfig();

        private string printerNameJS;

        /// <summary>
        /// The setter turns null into an empty string, but the backing field stays null until
        /// something is assigned.
        /// </summary>
        public string directory
        {
            get { return _directory; }
            set
            {
                if (value == null)
                {
                    _directory = string.Empty;
                    return;
                }
                _directory = value;
            }
        }
        /// <summary>
        /// 税控卡开票员
        /// </summary>
        public string czy
        {
            get { return _czy; }
            set
            {
                if(value==null)
                {
                    _czy = string.Empty;
                    return;
                }
                _czy = value;
            }
        }
        /// <summary>
        /// InitSetting passes this to the library under the printerLandscape key.
        /// </summary>
        public bool bVertical;
        public string kpzdbs;
        public string skyskl;
        public string bwServerIP;
        public int serverPort;
        public string zcm;
        public bool ApplyTaxIncluded { get; set; }
    }
}
