using Newtonsoft.Json;

namespace peldavik.windows.dzfp.Contract.Models
{
    /// <summary>  
    /// GetCurFpInfoResult 查询当前票种 结果类
    /// </summary> 

    public class GetCurFpInfoResult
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
        /// 当前票种信息
        /// </summary>
        [JsonProperty("CurFpInfoParam")]
        public GetCurFpInfoParam CurFpInfoParam { get; set; }
    }
}
