using Newtonsoft.Json;

namespace peldavik.windows.dzfp.Contract.Models
{
    /// <summary>  
    /// DownloadXXBModel 到处销项表数据 请求参数
    /// </summary> 
    public class DownloadXXBModel
    {
        /// <summary>
        /// 截至日期
        /// </summary> 
        [JsonProperty("hqrqEnd")]
        public string EndDate { get; set; }

        /// <summary>
        /// 起始日期
        /// </summary>
        [JsonProperty("hqrqStart")]
        public string StartDate { get; set; }

        /// <summary>
        /// 外部系统下载表编号，下载发票表结果返回方式为JSON才有效(选填)
        /// </summary>
        [JsonProperty("resBillNo")]
        public string XXBBH { get; set; }

        /// <summary>
        /// 外部系统下载表流水号
        /// </summary>
        [JsonProperty("reqBillNo")]
        public string XXBLsh { get; set; }
    }
}
