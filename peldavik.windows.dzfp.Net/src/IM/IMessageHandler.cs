/*
 * Untyped handler contract stored by HandlerRegistry; ack is the socket.io callback used to answer
 * the server.
 */
using Quobject.SocketIoClientDotNet.Client;

namespace peldavik.windows.dzfp.Net.IM
{
    public interface IMessageHandler
    {
        void Execute(object message, IAck ack);
    }
}
