using System.Collections.Generic;
using Newtonsoft.Json;
using peldavik.windows.dzfp.Contract.Models;

namespace peldavik.windows.dzfp.Net.Rest
{
    /// <summary>
    /// 开票点配置返回
    /// </summary>
    public class BillingstationResult
    {
        [JsonProperty("billingstations")]
        public List<Billingstation> Billingstations { get; set; }

        [JsonProperty("corpid")]
        public string Corpid { get; set; }

        [JsonProperty("protocol")]
        public string Protocol { get; set; }

        /// <summary>
        /// 开票输出通道地址
        /// </summary>
        [JsonProperty("socketAddrss")]
        public string SocketAddrss { get; set; }

        /// <summary>
        /// DES 加密后 Base64 的 MQ 地址
        /// </summary>
        [JsonProperty("url")]
        public string Url { get; set; }
    }

    /// <summary>
    /// diwork 版开票点配置返回
    /// </summary>
    public class BillingstationResultDiowrk
    {
        [JsonProperty("taxBodies")]
        public List<TaxBody> TaxBodies { get; set; }
    }
}
