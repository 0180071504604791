using Newtonsoft.Json;

namespace peldavik.windows.dzfp.Contract.Models
{
    /// <summary>  
    /// PrintInvoiceParam 发票打印 请求参数
    /// </summary> 

    public class PrintInvoiceParam
    {
        /// <summary>
        /// 发票号码
        /// </summary>
        [JsonProperty("fpHm")]
        public string FpHm { get; set; }

        /// <summary>
        /// 发票代码
        /// </summary>
        [JsonProperty("fpDm")]
        public string FpDm { get; set; }

        /// <summary>
        /// 清单标志
        /// </summary>
        [JsonProperty("qdbz")]
        public string QDBZ { get; set; }
    }
}
