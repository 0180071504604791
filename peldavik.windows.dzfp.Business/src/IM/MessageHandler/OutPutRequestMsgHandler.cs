/*
 * Passes each output-channel instruction to the rest of the application through
 * NoticeEventClass.ConsumerReceived, as a dictionary with "context" and "data" string entries. It
 * then acknowledges receipt with an empty OutPutResponseMessage. The acknowledgement is sent
 * whether or not forwarding threw, so it confirms delivery, not processing.
 */
using System;
using System.Collections.Generic;
using peldavik.windows.dzfp.Common;
using peldavik.windows.dzfp.Net.IM.Message;
using Quobject.SocketIoClientDotNet.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace peldavik.windows.dzfp.Business.IM.MessageHandler
{
    /// <summary>
    /// 发票开具输出通道消息处理
    /// </summary>
    public class OutPutRequestMsgHandler : Net.IM.MessageHandler<OutPutRequestMessage>
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        
        public override void Execute(OutPutRequestMessage message, IAck ack)
        {
            try
            {
                Dictionary<string, object> dictionary = new Dictionary<string, object>();
                // Context is always serialized to JSON. For data, a string token such as abc is
                // handed over as the bare text abc. An object {"a":1} becomes its JSON text, and a
                // null Data becomes "null".
                dictionary.Add("context", JsonConvert.SerializeObject(message.Context));
                //字符串指令原样交出（与MQ相同）
                dictionary.Add("data", message.Data?.Type == JTokenType.String ? (string)message.Data : JsonConvert.SerializeObject(message.Data));
                NoticeEventClass.ConsumerReceived(dictionary);

                RespondInfo(message, ack);
            }
            catch (Exception ex)
            {
                logger.Error("OutPutMessage error" + ex.Message);
                RespondInfo(message, ack);
            }

        }

        /// <summary>
        ///异步返回收到消息的确认
        /// </summary>
        protected void RespondInfo(OutPutRequestMessage message, IAck ack)
        {
            OutPutResponseMessage msg = new OutPutResponseMessage();
            OutPutResponseMessage responseMsg = msg;
            if (ack != null)
            {
                AckProxy ackProxy = new AckProxy(ack);
                // Context.Id is read for this log line, so this reply path needs a non-null
                // Context.
                logger.Info("Ack回复消息" + message.MessageType + "  流水号" + message.Context.Id);
                ackProxy.Call(responseMsg);
            }
        }
        
    }
}
