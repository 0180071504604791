using Newtonsoft.Json;

namespace peldavik.windows.dzfp.Contract.Models
{
    /// <summary>  
    /// UndoRedInfoEntity 撤销红字发票 请求参数
    /// </summary> 

    public class UndoRedInfoEntity
    {
        /// <summary>
        /// 外部系统下载表编号
        /// </summary>
        [JsonProperty("resBillNo")]
        public string resBillNo { get; set; }

        /// <summary>
        /// 发票流水号
        /// </summary>
        [JsonProperty("fpqqlsh")]
        public string Fpqqlsh { get; set; }
    }
}
