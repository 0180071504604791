using Newtonsoft.Json;

namespace peldavik.windows.dzfp.Net.Rest
{
    /// <summary>
    /// 登录返回
    /// </summary>
    public class LoginResult
    {
        [JsonProperty("token")]
        public string Token { get; set; }

        /// <summary>
        /// 是否多个账套，是则需选择
        /// </summary>
        [JsonProperty("bMultiCorps")]
        public bool BMultiCorps { get; set; }
    }
}
