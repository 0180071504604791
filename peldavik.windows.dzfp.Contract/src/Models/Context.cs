using Newtonsoft.Json;

namespace peldavik.windows.dzfp.Contract.Models
{
    /// <summary>  
    /// Context 请求参数Context部分
    /// </summary> 
    public class Context
    {
        /// <summary>
        /// 账套ID
        /// </summary> 
        [JsonProperty("corpid")]
        public string Corpid { get; set; }

        /// <summary>
        /// 税控设备编号
        /// </summary> 
        [JsonProperty("equipmentCode")]
        public string EquipmentCode { get; set; }

        /// <summary>
        /// id
        /// </summary> 
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// 纳税人识别号
        /// </summary> 
        [JsonProperty("nsrsbh")]
        public string Nsrsbh { get; set; }

        /// <summary>
        /// type
        /// </summary> 
        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// 组织机构Id
        /// </summary> 
        [JsonProperty("orgid")]
        public string Orgid { get; set; }

        /// <summary>
        /// 发票类型
        /// </summary> 
        [JsonProperty("fplx")]
        public string Fplx { get; set; }

        /// <summary>
        /// userId
        /// </summary> 
        [JsonProperty("userid")]
        public string UserId { get; set; }
    }
}
