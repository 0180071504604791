/*
 * Deserializes realtime channel JSON declared as IMessageObj into the concrete message class
 * chosen by messageType, falling back to context.messageType. It only reads: CanWrite is false, so
 * serialization uses the default handling. Missing or unknown types raise
 * JsonSerializationException.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using peldavik.windows.dzfp.Net.IM.Message;
using peldavik.windows.dzfp.Net.IM.MessageData;

namespace peldavik.windows.dzfp.Net.IM
{
    /// <summary>
    /// 按 messageType（没有时取 context.messageType）把实时通道消息转为具体的消息类
    /// </summary>
    public class MessageJsonConverter : JsonConverter
    {
        /// <summary>
        /// client-hello, client-auth and token-notify all map to VatAuthRequestMsg, so they differ
        /// only by their MessageType.
        /// </summary>
        private static readonly Dictionary<string, Type> types = new Dictionary<string, Type>
        {
            { "vat-check", typeof(HTTPFormRequestMsg) },
            { "vat-sign", typeof(TaxDeviceOpSignRequestMsg) },
            { "client-hello", typeof(VatAuthRequestMsg) },
            { "client-auth", typeof(VatAuthRequestMsg) },
            { "token-notify", typeof(VatAuthRequestMsg) },
            { "client-token", typeof(GetTokenRequestMsg) },
            { "invoice-output", typeof(OutPutRequestMessage) },
            { "client-hand-reponse", typeof(OutPutExceptionRequestMsg) },
            { "text", typeof(TextMsg) }
        };

        public override bool CanWrite => false;

        /// <summary>
        /// Only the interface type matches, so ToObject on a concrete class below bypasses this
        /// converter and does not recurse.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(IMessageObj);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var obj = JObject.Load(reader);
            // Example: {"context":{"messageType":"vat-sign"},"data":{}} has no top-level
            // messageType, so vat-sign is taken from context and TaxDeviceOpSignRequestMsg is
            // built.
            var messageType = (string)obj["messageType"] ?? (string)obj["context"]?["messageType"];
            if (messageType == null || !types.TryGetValue(messageType, out var type))
            {
                throw new JsonSerializationException("未知的消息类型：" + messageType);
            }
            // Reuses the same serializer, so its settings also apply to the nested data.
            return obj.ToObject(type, serializer);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Not called, because CanWrite is false.
            throw new NotSupportedException();
        }
    }
}
