/*
 * Envelope shared by all realtime channel messages: a context, a top-level messageType and a typed
 * data payload.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace peldavik.windows.dzfp.Net.IM
{
    /// <summary>
    /// 实时通道消息 {"context":{"id","messageType",…},"messageType","data"}
    /// </summary>
    public class MessageObj<T> : IMessageObj
    {
        [JsonProperty("context")]
        public MessageContext Context { get; set; }

        /// <summary>
        /// May be absent, in which case MessageJsonConverter reads Context.MessageType.
        /// </summary>
        [JsonProperty("messageType")]
        public string MessageType { get; set; }

        [JsonProperty("data")]
        public T Data { get; set; }
    }

    /// <summary>
    /// 消息上下文，应答时原样带回；其余字段（type、nsrsbh 等业务上下文）一并保留
    /// </summary>
    public class MessageContext
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("messageType")]
        public string MessageType { get; set; }

        /// <summary>
        /// JsonExtensionData collects every context property other than id and messageType and
        /// writes them back on serialization, so a reply can return the context unchanged.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> Fields { get; set; }
    }
}
