/*
 * Handles OutPutExceptionRequestMsg. For the type "client-hand-reponse", it stops the services
 * with a notice that this invoicing point is connected to another assistant. It then echoes the
 * message's Context and Data back through an AckProxy.
 */
using System;
using peldavik.windows.dzfp.Net.IM.Message;
using Quobject.SocketIoClientDotNet.Client;
using peldavik.windows.dzfp.Common;

namespace peldavik.windows.dzfp.Business.IM.MessageHandler
{
    class ExceptionMsgHandler : Net.IM.MessageHandler<OutPutExceptionRequestMsg>
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public override void Execute(OutPutExceptionRequestMsg message, IAck ack)
        {
            try
            {
                // Other types get no reply. Only this type, or a thrown exception, reaches
                // RespondInfo.
                if (message.MessageType== "client-hand-reponse")
                {
                    NoticeEventClass.StopServices("当前开票点已被其他助手连接，请检查确认");
                    RespondInfo(message, ack);
                }
            }
            catch (Exception ex)
            {
                logger.Error("OutPutMessage error" + ex.Message);
                RespondInfo(message, ack);
            }
        }

        protected void RespondInfo(OutPutExceptionRequestMsg message, IAck ack)
        {
            OutPutExceptionResponseMsg msg = new OutPutExceptionResponseMsg();
            msg.Context = message.Context;
            msg.Data = message.Data;
            OutPutExceptionResponseMsg responseMsg = msg;
            if (ack != null)
            {
                AckProxy ackProxy = new AckProxy(ack);
                ackProxy.Call(responseMsg);
            }
        }
    }
}
