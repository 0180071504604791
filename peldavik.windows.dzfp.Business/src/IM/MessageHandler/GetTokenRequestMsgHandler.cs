/*
 * Answers "client-token" requests by fetching a fresh token through TaxMechToken. It replies with
 * a VatAuthResponse whose Type is "client-token-response". SendToken switches
 * TaxMechToken.IsSendToken off around the fetch and back on after it, and the token is then read
 * from TaxMechToken.token. A handled request ends in exactly one reply through an AckProxy,
 * whether it succeeds or throws.
 */
using System;
using peldavik.windows.dzfp.GatherEinvoice;
using peldavik.windows.dzfp.Net.IM.Message;
using peldavik.windows.dzfp.Net.IM.MessageData;
using Quobject.SocketIoClientDotNet.Client;
using Newtonsoft.Json;

namespace peldavik.windows.dzfp.Business.IM.MessageHandler
{
    /// <summary>
    /// 发票开具，请求token
    /// </summary>
    public class GetTokenRequestMsgHandler : Net.IM.MessageHandler<GetTokenRequestMsg>
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        public override void Execute(GetTokenRequestMsg message, IAck ack)
        {
            logger.Info("实时管道接收到的信息为" + JsonConvert.SerializeObject(message.Context));
            // Only "client-token" is handled. Any other type is logged above and gets no reply at
            // all.
            switch (message.MessageType)
            {
                //还需要请token
                case "client-token":
                    {
                        this.SendTokenRequestExcute(message, ack);
                        break;
                    }
                default:
                    {
                        break;
                    }
            }
        }

        private void SendToken()
        {
            TaxMechToken.IsSendToken = false;
            TaxMechToken.GetTokenFromTax();
            TaxMechToken.IsSendToken = true;
        }
        /// <summary>
        /// 获取Token
        /// </summary>
        private void SendTokenRequestExcute(GetTokenRequestMsg message, IAck ack)
        {
            try
            {
                logger.Info("从平台接到获取token的请求");
                SendToken();
                var token = TaxMechToken.token;
                VatAuthResponse vatAuthResponse = null; 
                // ErrorMsg doubles as a status. "0" with the token as Data means success, while an
                // empty token gives empty Data and an error text.
                if (string.IsNullOrEmpty(token))
                {
                    vatAuthResponse = BuildVatAuthResponse("", "没有获取到Token，税局认证失败", "client-token-response");
                }
                else
                {
                    vatAuthResponse = BuildVatAuthResponse(token, "0", "client-token-response");
                }
                
                // The reply reuses the request's own Context object, so renaming MessageType here
                // also renames the response envelope. The catch path leaves it as it was received.
                message.Context.MessageType = "client-token-response";
                RespondInfo(message, vatAuthResponse, ack);
            }
            catch (Exception ex)
            {
                VatAuthResponse vatAuthResponse = BuildVatAuthResponse("", ex.Message, "client-token-response");
                RespondInfo(message, vatAuthResponse, ack);
            }
        }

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
        ///异步返回Token
        /// </summary>
        protected void RespondInfo(GetTokenRequestMsg message, VatAuthResponse vatAuthResponse, IAck ack)
        {
            // With a null ack nothing is sent. Otherwise AckProxy serializes this envelope to
            // JSON.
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
