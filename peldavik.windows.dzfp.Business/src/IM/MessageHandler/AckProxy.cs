/*
 * Wraps a socket ack so handler replies go out as JSON text. The first argument is serialized with
 * Json.NET before the inner ack is called. Any exception from serializing or sending is logged and
 * swallowed, so handlers never see a failed reply. With no arguments, the call is forwarded
 * unchanged.
 */
using Newtonsoft.Json;
using Quobject.SocketIoClientDotNet.Client;

namespace peldavik.windows.dzfp.Business.IM.MessageHandler
{
    /// <summary>
    /// 这个类用来对Im返回消息进行异常拦截
    /// </summary>
    public class AckProxy : IAck
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private IAck innerAck;
        public AckProxy(IAck ack)
        {
            innerAck = ack;
        }
        public void Call(params object[] args)
        {
            try
            {
                if (args.Length >= 1)
                {
                    args[0] = JsonConvert.SerializeObject(args[0]);
                }
                innerAck.Call(args);
            }
            catch (System.Exception e)
            {
                logger.Error( "Call失败" + e.Message);
            }
        }
    }
}
