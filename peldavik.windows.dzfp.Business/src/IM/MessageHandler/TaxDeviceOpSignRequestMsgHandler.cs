/*
 * Signs data on request through TaxMechToken.SignDataromPipeLine and replies with a
 * TaxDeviceOpSignResponseMsg. Its SignResponseData carries the signed result, an error code and an
 * error message. Execute sends a successful result to RespondSignedResult and a thrown exception
 * to RespondError. Both end in RespondInfo, which builds the reply and sends it through an
 * AckProxy.
 */
using Quobject.SocketIoClientDotNet.Client;
using peldavik.windows.dzfp.GatherEinvoice;
using peldavik.windows.dzfp.Net.IM;
using peldavik.windows.dzfp.Net.IM.Message;
using peldavik.windows.dzfp.Net.IM.MessageData;

namespace peldavik.windows.dzfp.Business.IM.MessageHandler
{
    public class TaxDeviceOpSignRequestMsgHandler: MessageHandler<TaxDeviceOpSignRequestMsg>
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The reply shares the request's Context object, so setting MessageType to
        /// "vat-sign-response" changes the request's context as well.
        /// </summary>
        private TaxDeviceOpSignResponseMsg BuildResponseMsg(TaxDeviceOpSignRequestMsg message)
        {
            TaxDeviceOpSignResponseMsg signMsg = new TaxDeviceOpSignResponseMsg();
            signMsg.Context = message.Context;
            signMsg.Context.MessageType = "vat-sign-response";
            SignResponseData data = new SignResponseData();
            signMsg.Data = data;
            return signMsg;
        }

        private void RespondException(TaxDeviceOpSignRequestMsg message, IAck ack, System.Exception e)
        {
            RespondInfo(message, ack, string.Empty, 500, e.Message);
        }

        /// <summary>
        /// Failures are reported as ErrCode 500 with an empty signedResult and the exception text
        /// as ErrMsg.
        /// </summary>
        private void RespondError(TaxDeviceOpSignRequestMsg message, IAck ack,string errMsg)
        {
            RespondInfo(message, ack, string.Empty, 500, errMsg);
        }

        /// <summary>
        /// errCode and errMsg are not forwarded, so a signed result always goes out with ErrCode 0
        /// and an empty ErrMsg.
        /// </summary>
        private void RespondSignedResult(TaxDeviceOpSignRequestMsg message, IAck ack, string responseStr, int errCode=0, string errMsg="")
        {
            RespondInfo(message, ack, responseStr);
        }

        private void RespondInfo(TaxDeviceOpSignRequestMsg message,IAck ack, string responseStr, int errCode = 0, string errMsg = "")
        {
            TaxDeviceOpSignResponseMsg responseMsg = BuildResponseMsg(message);
            SignResponseData data = responseMsg.Data;
            data.ErrCode = errCode;
            data.ErrMsg = errMsg;
            data.signedResult = responseStr;
            if (ack != null)
            {
                AckProxy ackProxy = new AckProxy(ack);
                ackProxy.Call(responseMsg);
            }
        }

        public override void Execute(TaxDeviceOpSignRequestMsg message, IAck ack)
        {
            // These reads sit outside the try. A request without Data therefore throws to the
            // caller instead of getting a 500 reply.
            SignRequestData data = message.Data;
            string dataToBeSigned = data.dataToBeSigned;
            string dwFlag = data.dwFlag;
            string signAlgId = data.signAlgId;
            string responseStr;
            try
            {
                responseStr = TaxMechToken.SignDataromPipeLine(dataToBeSigned, signAlgId, dwFlag);
            }
            catch (System.Exception e)
            {
                RespondError(message, ack, e.Message);
                return;
            }
            RespondSignedResult(message, ack, responseStr);
        }
    }
}
