using Newtonsoft.Json;

namespace peldavik.windows.dzfp.Contract.Models
{
    /// <summary>  
    /// InvalidInvoiceResult 作废发票 响应参数
    /// </summary> 
    public class InvalidInvoiceResult
    {
        /// <summary>
        /// 发票代码
        /// </summary>
        [JsonProperty("fpDm")]
        public string FpDm { get; set; }

        /// <summary>
        /// 发票号码
        /// </summary>
        [JsonProperty("fpHm")]
        public string FpHm { get; set; }

        /// <summary>
        /// 发票唯一订单号
        /// </summary>
        [JsonProperty("fpqqlsh")]
        public string Fpqqlsh { get; set; }

        /// <summary>
        /// 发票状态码
        /// </summary>
        [JsonProperty("code")]
        public string Code { get; set; }

        /// <summary>
        /// 发票状态消息
        /// </summary>
        [JsonProperty("msg")]
        public string Msg { get; set; }
    }
}
