using Newtonsoft.Json.Linq;

namespace peldavik.windows.dzfp.Net.IM.Message
{
    /// <summary>
    /// 平台请求 token（client-token）
    /// </summary>
    public class GetTokenRequestMsg : MessageObj<JToken>
    {
    }
}
