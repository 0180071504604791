/*
 * Serves the VAT authentication handshake over the realtime channel. "client-hello", "client-auth"
 * and "token-notify" each call into TaxMechToken or NoticeEventClass. Each answers with a
 * VatAuthResponse whose Type is the request type plus "-response". Every step catches its own
 * exceptions and replies with null Data and the exception message, so a known type always gets one
 * answer. The reply reuses the request's Context unchanged and goes out as JSON through an
 * AckProxy.
 */
using Newtonsoft.Json;
using Quobject.SocketIoClientDotNet.Client;
using peldavik.windows.dzfp.Common;
using peldavik.windows.dzfp.GatherEinvoice;
using peldavik.windows.dzfp.Net.IM.MessageData;

namespace peldavik.windows.dzfp.Business.IM.MessageHandler
{
    public class VatAuthRequestMsgHandler : Net.IM.MessageHandler<VatAuthRequestMsg>
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public override void Execute(VatAuthRequestMsg message, IAck ack)
        {
            logger.Info("实时管道接收到的信息为" + JsonConvert.SerializeObject(message.Context));
            // Unknown types fall to default and get no reply, so the sender's ack is left
            // unanswered.
            switch (message.MessageType)
            {
                case "client-hello":
                    {
                        this.ClientHelloRequestExcute(message, ack);
                        break;
                    }
                case "client-auth":
                    {
                        this.ClientAuthRequestExcute(message, ack);
                        break;
                    }
                case "token-notify":
                    {
                        this.TokenNotiryRequestExcute(message, ack);
                        break;
                    }
                default:
                    {
                        break;
                    }
            }
        }
        /// <summary>
        /// Success replies here carry a null ErrorMsg, whereas GetTokenRequestMsgHandler marks
        /// success with "0".
        /// </summary>
        private VatAuthResponse BuildVatAuthResponse(string data, string errmsg, string type)
        {
            return new VatAuthResponse
            {
                Data = data,
                ErrorMsg = errmsg,
                Type = type
            };
        }
        /// <summary>
        /// 请求ClientHello
        /// </summary>
        private void ClientHelloRequestExcute(VatAuthRequestMsg message, IAck ack)
        {
            try
            {
                // The string returned by the pipeline call goes back unchanged as Data.
                string result = TaxMechToken.ClientHelloFromPipeLine();
                VatAuthResponse vatAuthResponse = BuildVatAuthResponse(result, null, "client-hello-response");
                RespondInfo(message, vatAuthResponse, ack);
            }
            catch(System.Exception e)
            {
                VatAuthResponse vatAuthResponse = BuildVatAuthResponse(null, e.Message, "client-hello-response");
                RespondInfo(message, vatAuthResponse, ack);
            }
        }
        /// <summary>
        /// 请求clientauth
        /// </summary>
        private void ClientAuthRequestExcute(VatAuthRequestMsg message, IAck ack)
        {
            try
            {
                // The server's payload in message.Data.Data goes to the auth step. A null Data
                // throws inside the try and is answered as an error.
                string result = TaxMechToken.ClientAuthFromPipeLine(message.Data.Data);
                VatAuthResponse vatAuthResponse = BuildVatAuthResponse(result, null, "client-auth-response");
                RespondInfo(message, vatAuthResponse, ack);
            }
            catch(System.Exception e)
            {
                VatAuthResponse vatAuthResponse = BuildVatAuthResponse(null, e.Message, "client-auth-response");
                RespondInfo(message, vatAuthResponse, ack);
            }
        }
        /// <summary>
        /// token 通知家利用新的token重新进行监控
        /// </summary>
        private void TokenNotiryRequestExcute(VatAuthRequestMsg message, IAck ack)
        {
            try
            {
                // Restarts token monitoring. On success the reply carries neither data nor an
                // error.
                NoticeEventClass.RestartTokenMonitor();
                VatAuthResponse vatAuthResponse = BuildVatAuthResponse(null, null, "token-notify-response");
                RespondInfo(message, vatAuthResponse, ack);
            }
            catch(System.Exception e)
            {
                VatAuthResponse vatAuthResponse = BuildVatAuthResponse(null, e.Message, "token-notify-response");
                RespondInfo(message, vatAuthResponse, ack);
            }
        }
        /// <summary>
        ///异步返回tocken
        /// </summary>
        protected void RespondInfo(VatAuthRequestMsg message, VatAuthResponse vatAuthResponse,  IAck ack)
        {
            // Unlike the sign handler, this leaves the Context unchanged, so the envelope keeps
            // the request's MessageType and only Data.Type names the response.
            VatAuthResponseMsg msg = new VatAuthResponseMsg();
            msg.Context = message.Context;
            msg.Data = vatAuthResponse;
            VatAuthResponseMsg responseMsg = msg;
            if (ack != null)
            {
                AckProxy ackProxy = new AckProxy(ack);
                ackProxy.Call(responseMsg);
            }
        }
    }
}
