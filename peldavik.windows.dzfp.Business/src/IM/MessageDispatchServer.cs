/*
 * Routes commands arriving on the realtime socket channels to handlers chosen by message type. The
 * constructor fills a HandlerRegistry keyed by message class. Start or StartOutPutIM then
 * subscribes to one RealtimeClient's events and connects it. After that, each received JSON
 * command is deserialized, matched to its handler by runtime type and run with the socket's ack
 * callback. Connect and reconnect events are raised again as this class's own events. The isOutPut
 * flag, set by StartOutPutIM, decides which client IsRunning reports and which one Stop tears
 * down.
 */
using Newtonsoft.Json;
using Quobject.SocketIoClientDotNet.Client;
using peldavik.windows.dzfp.Business.IM.MessageHandler;
using peldavik.windows.dzfp.Business.MessageHandler;
using peldavik.windows.dzfp.Net.IM;
using peldavik.windows.dzfp.Net.IM.Message;
using peldavik.windows.dzfp.Net.IM.MessageData;
using System.Collections.Generic;

namespace peldavik.windows.dzfp.Business.IM
{
    public class MessageDispatchServer
    {
        public delegate void OnServerConnectedEvent();

        /// <summary>
        /// Raised from Client_OnConnected for whichever client Start or StartOutPutIM subscribed
        /// to.
        /// </summary>
        public event OnServerConnectedEvent OnConnected;


        public delegate void OnServerReConnectedEvent();

        public event OnServerReConnectedEvent OnReConnected;
        


        public bool IsRunning
        {
            get
            {
                // Before StartOutPutIM runs, isOutPut is false and the main client is reported.
                // Once it has run, the output client is reported, even after Stop, since the flag
                // is never cleared.
                return isOutPut ? OutpUtclient.IsConnected : client.IsConnected;
            }
        }


        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Both clients come from static members of RealtimeClient rather than being created here.
        /// Start uses the first and StartOutPutIM the second.
        /// </summary>
        private RealtimeClient client = RealtimeClient.Instance;
        private RealtimeClient OutpUtclient = RealtimeClient.OutPutInstance;
        private HandlerRegistry handlerRegistry = new HandlerRegistry();
        /// <summary>
        /// Set only by StartOutPutIM and never reset. It selects the output client in IsRunning and
        /// Stop.
        /// </summary>
        private bool isOutPut;
        /// <summary>
        /// Each registration maps a message class to the handler that runs it. Dispatch looks
        /// handlers up by the runtime type the converter produces, so a new message class needs an
        /// entry here.
        /// </summary>
        public MessageDispatchServer()
        {
            RegisterMsgHandler<HTTPFormRequestMsg>(new HTTPFormRequestMsgHandler());
            RegisterMsgHandler<TaxDeviceOpSignRequestMsg>(new TaxDeviceOpSignRequestMsgHandler());
            RegisterMsgHandler<VatAuthRequestMsg>(new VatAuthRequestMsgHandler());
            RegisterMsgHandler<GetTokenRequestMsg>(new GetTokenRequestMsgHandler());
            //发票开具输出通道 
            RegisterMsgHandler<OutPutRequestMessage>(new OutPutRequestMsgHandler());
            
            RegisterMsgHandler<OutPutExceptionRequestMsg>(new ExceptionMsgHandler());
        }


        public void RegisterMsgHandler<MsgType>(IMessageHandler handler)
        {
            if (handlerRegistry != null)
            {
                handlerRegistry.RegisterInstance<MsgType>(handler);
            }
        }
        /// <summary>
        /// 开辟开票客户端用的实时通道
        /// </summary>
        /// <param name="config">环境参数</param>
        /// <param name="token">身份标识</param>
        /// <param name="nsrsbh">纳税人识别号</param>
        /// <param name="skpbh">税控盘编号</param>
        public void Start(EnvironmentConfig config, string token, string nsrsbh, string skpbh)
        {
            // The subscriptions come before Connect so that events raised during or right after
            // connecting reach this server.
            client.OnCommandReceived += Client_OnCommandReceived;
            client.OnConnected += Client_OnConnected;
            client.OnReConnected += Client_OnReConnected;
            client.Connect(config, token, nsrsbh, skpbh);
        }

        public void StartOutPutIM(EnvironmentConfig config, string token, string nsrsbh, List<string> skpbhList)
        {
            isOutPut = true;
            // The output channel uses the same command callback and registry as the main channel,
            // so both route through one set of handlers.
            OutpUtclient.OnCommandReceived += Client_OnCommandReceived;
            OutpUtclient.OnConnected += Client_OnConnected;
            OutpUtclient.OnReConnected += Client_OnReConnected;

            // One OutPutConnect call per skpbh, all on the same output client. An empty list
            // subscribes the events but opens no connection, and a null list throws here.
            foreach (string skpbh in skpbhList)
            {
                OutpUtclient.OutPutConnect(config, token, nsrsbh, skpbh);
            }
        }



        private void Client_OnReConnected()
        {
            OnReConnected?.Invoke();
        }

        private void Client_OnConnected()
        {
            OnConnected?.Invoke();
        }

        private void Client_OnCommandReceived(string request, IAck ack)
        {
            try
            {
                // IMessageObj is an interface, so the converter decides the concrete class, and
                // msgObj.GetType() is then the key used for the registry lookup.
                var msgObj = JsonConvert.DeserializeObject<IMessageObj>(request, new JsonSerializerSettings() { Converters = { new MessageJsonConverter() } });
                IMessageHandler handler = handlerRegistry.ResolveInstance(msgObj.GetType());
                handler.Execute(msgObj, ack);
            }
            catch(System.Exception ex)
            {
                // Any failure in parsing, lookup or the handler itself is logged here, and the raw
                // request string is sent back through the ack so the server still gets an answer.
                // Exceptions a handler catches itself never reach this point.
                logger.Error(string.Format("Client_OnCommandReceived ex:{0},{1},{2}", ex.Message,ex.StackTrace,ex.InnerException));
                ack.Call(request);

            }
        }

      
        /// <summary>
        /// Handlers are detached from the channel this server started so a later Start does not add
        /// duplicates; the other channel keeps running. The output sockets are stopped last, after
        /// their handlers are removed.
        /// </summary>
        public void Stop()
        {
            // Each call tears down only one channel: the main one when StartOutPutIM was never
            // called, otherwise the output one. On the main path the socket is disconnected before
            // its handlers are removed.
            if (!isOutPut)
            {
                client.Disconnect();
                client.RemoveAllCommandReceivedEvents();
                client.OnConnected -= Client_OnConnected;
                client.OnReConnected -= Client_OnReConnected;
                return;
            }

            OutpUtclient.RemoveAllCommandReceivedEvents();
            OutpUtclient.OnConnected -= Client_OnConnected;
            OutpUtclient.OnReConnected -= Client_OnReConnected;
            OutpUtclient.StopAllSocket();
            
        }

    }
}
