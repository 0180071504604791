using Newtonsoft.Json;

namespace peldavik.windows.dzfp.Net.Rest
{
    /// <summary>
    /// 登录加密用的 RSA 公钥（十六进制）
    /// </summary>
    public class PubKeyParam
    {
        [JsonProperty("modules")]
        public string Modules { get; set; }

        [JsonProperty("exponent")]
        public string Exponent { get; set; }
    }
}
