using Newtonsoft.Json;
using System.Collections.Generic;

namespace peldavik.windows.dzfp.Contract.Models
{
    /// <summary>  
    /// BatchPrintInvoiceParam 发票打印 请求参数
    /// </summary> 

    public class BatchPrintInvoiceParam
    {
        /// <summary>
        /// 发票数据
        /// </summary>
        [JsonProperty("invoiceDatas")]
        public List<BatchFpItem> invoiceDatas { get; set; }

        /// <summary>
        /// 清单标志
        /// </summary>
        [JsonProperty("qdbz")]
        public string QDBZ { get; set; }

        /// <summary>
        /// 用户名
        /// </summary>
        [JsonProperty("userName")]
        public string UserName { get; set; }
    }
    /// <summary>
    /// One invoice in a batch print. It is identified by code, number and request serial number.
    /// </summary>
    public class BatchFpItem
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
        /// 发票唯一标识
        /// </summary>
        [JsonProperty("fpqqlsh")]
        public string Fpqqlsh { get; set; }

        /// <summary>
        /// Kept on the client only. It is never written to or read from the request JSON.
        /// </summary>
        [JsonIgnore]
        public bool IsPrint { get; set; }
    }
}
