using Newtonsoft.Json;
using System.Collections.Generic;

namespace peldavik.windows.dzfp.Contract.Models
{
    /// <summary>  
    /// GetFpHmDmV2Param 查询卷票信息 请求参数
    /// </summary> 

    public class GetFpHmDmV2Param
    {
        /// <summary>
        /// 纳税人识别号
        /// </summary>
        [JsonProperty("nsrsbh")]
        public string nsrsbh { get; set; }

        /// <summary>
        /// 组织ID
        /// </summary>
        [JsonProperty("orgId")]
        public long orgId { get; set; }

        /// <summary>
        /// 发票类型
        /// </summary>
        [JsonProperty("fplx")]
        public string fplx { get; set; }

        /// <summary>
        /// 发票号码（选填）
        /// </summary>
        [JsonProperty("fphm")]
        public string fphm { get; set; }

        /// <summary>
        /// 发票代码（选填）
        /// </summary>
        [JsonProperty("fpdm")]
        public string fpdm { get; set; }

        /// <summary>
        /// 结束发票号码
        /// </summary>
        [JsonProperty("fphmEnd")]
        public string fphmEnd { get; set; }

    }

    /// <summary>  
    /// GetFpHmDmV2Result 查询卷票信息 请求响应参数
    /// </summary> 

    public class GetFpHmDmV2Result
    {
        /// <summary>
        /// 状态编码
        /// </summary>
        [JsonProperty("Code")]
        public string Code { get; set; }

        /// <summary>
        /// 消息
        /// </summary>
        [JsonProperty("Msg")]
        public string Msg { get; set; }

        /// <summary>
        /// 发票类型
        /// </summary>
        [JsonProperty("invoiceType")]
        public string InvoiceType { get; set; }

        /// <summary>
        /// 发票号码
        /// </summary>
        [JsonProperty("content")]
        public List<GetFpHmDmV2Param> FpHmDmV2Params { get; set; }
    }
}
