/*
 * Typed base for message handlers: the explicit IMessageHandler.Execute casts the incoming object
 * to T and forwards it.
 */
using Quobject.SocketIoClientDotNet.Client;

namespace peldavik.windows.dzfp.Net.IM
{
    /// <summary>
    /// 按消息类型处理实时通道指令
    /// </summary>
    public abstract class MessageHandler<T> : IMessageHandler
    {
        public abstract void Execute(T message, IAck ack);

        void IMessageHandler.Execute(object message, IAck ack)
        {
            // A message of any other type throws InvalidCastException here.
            Execute((T)message, ack);
        }
    }
}
