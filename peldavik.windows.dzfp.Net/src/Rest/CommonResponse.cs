using Newtonsoft.Json;

namespace peldavik.windows.dzfp.Net.Rest
{
    /// <summary>
    /// 平台统一返回 {"code":"0000","msg":"…","datas":…}，"0000" 为成功
    /// </summary>
    public class CommonResponse<T>
    {
        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("msg")]
        public string Msg { get; set; }

        [JsonProperty("datas")]
        public T Datas { get; set; }
    }
}
