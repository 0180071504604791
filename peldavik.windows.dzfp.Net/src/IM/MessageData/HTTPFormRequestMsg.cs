/*
 * Data shapes for a forwarded HTTP form request and its reply, both sent over the realtime
 * channel.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace peldavik.windows.dzfp.Net.IM.MessageData
{
    /// <summary>
    /// 代发 HTTP 表单请求（vat-check）
    /// </summary>
    public class HTTPFormRequestMsg : MessageObj<FormRequest>
    {
    }

    /// <summary>
    /// Fields are filled as received from the JSON data; unknown fields are ignored by default
    /// deserialization.
    /// </summary>
    public class FormRequest
    {
        /// <summary>
        /// 完整地址，Execute 以 POST 发送
        /// </summary>
        public string url { get; set; }

        public string baseUrl { get; set; }

        public object Path { get; set; }

        public string Method { get; set; }

        public JObject Headers { get; set; }

        public JObject Query { get; set; }

        public string Body { get; set; }
    }

    /// <summary>
    /// 代发应答（vat-check-response）
    /// </summary>
    public class HTTPTextResponseMsg : MessageObj<HTTPTextResponse>
    {
    }

    public class HTTPTextResponse
    {
        public int statusCode { get; set; }

        public string statusDescription { get; set; }

        /// <summary>
        /// Starts as an empty dictionary, so headers can be added without a null check, and a reply
        /// without headers serializes as an empty object.
        /// </summary>
        public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// 返回内容的 Base64，出错时为错误信息
        /// </summary>
        public string response { get; set; }
    }
}
