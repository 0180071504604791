/*
 * Prints each TextMsg's ToString() text to the console and sends no reply through the ack.
 */
using Quobject.SocketIoClientDotNet.Client;
using peldavik.windows.dzfp.Net.IM;
using peldavik.windows.dzfp.Net.IM.Message;

namespace peldavik.windows.dzfp.Business.IM
{
    class TextMsgHandler : MessageHandler<TextMsg>
    {
        private RealtimeClient client;

        public TextMsgHandler(RealtimeClient client)
        {
            this.client = client;
        }
        public override void Execute(TextMsg message, IAck ack)
        {
            System.Console.WriteLine(message.ToString());
        }
    }
}
