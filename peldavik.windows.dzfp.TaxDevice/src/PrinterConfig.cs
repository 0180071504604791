/*
 * Holds one printer's name and its top and left margins; a null name is stored as an empty string,
 * so reads never return null.
 */
namespace peldavik.windows.dzfp.TaxDevice
{
    /// <summary>
    /// 打印机配置（目前只有航信接口需要这份配置）
    /// </summary>
    public class PrinterConfig
    {
        private string _printerName;

        public string PrinterName
        {
            get
            {
                return _printerName;
            }
            set { if (value == null) _printerName = string.Empty; else _printerName = value; }
        }

        //打印机名称，如有默认，传空或空字符穿

        public float TopMargin { get; set; }//上边距cm，最多精确到2字符
        public float LeftMargin { get; set; }//左边距cm，最多精确到2字符

    }
}
