using Newtonsoft.Json;

namespace peldavik.windows.dzfp.Contract.Models
{
    /// <summary>  
    /// GetCurFpInventoryInfo 发票领用存 请求参数
    /// </summary>
    public class GetCurFpInventoryInfo
    {
        /// <summary>
        /// 结存ID
        /// </summary>
        [JsonProperty("inventoryId")]
        public string inventoryId { get; set; }

        /// <summary>
        /// 盘点人
        /// </summary>
        [JsonProperty("pdr")]
        public string pdr { get; set; }
        
        /// <summary>
        /// 开始时间
        /// </summary>
        [JsonProperty("inventoryDateBegin")]
        public string inventoryDateBegin { get; set; }

        /// <summary>
        /// 结束时间
        /// </summary>
        [JsonProperty("inventoryDateEnd")]
        public string inventoryDateEnd { get; set; }

        /// <summary>
        /// 纳税人识别号
        /// </summary>
        [JsonProperty("nsrsbh")]
        public string nsrsbh { get; set; }

        /// <summary>
        /// 税控设备编码
        /// </summary>
        [JsonProperty("taxMechCode")]
        public string taxMechCode { get; set; }
    }

}
