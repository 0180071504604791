/*
 * Manages socket.io connections to the platform: Instance holds one main socket, and
 * OutPutInstance holds one socket per skpbh. Open creates each socket with websocket-only
 * transport, reconnection and the token, nsrsbh and skpbh in the query. Connect and OutPutConnect
 * store the new socket, close the one it replaces, and only then connect it. The connected set
 * feeds IsConnected, and every "command" event is handed to OnCommandReceived on a long-running
 * task together with the server's ack. lockObj guards the shared fields; closing and connecting
 * happen outside it.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NLog;
using Quobject.EngineIoClientDotNet.ComponentEmitter;
using Quobject.SocketIoClientDotNet.Client;

namespace peldavik.windows.dzfp.Net.IM
{
    /// <summary>
    /// socket.io 实时通道
    /// Instance：主通道，一个连接；OutPutInstance：开票输出通道，每个设备号一个连接。
    /// 服务端以 "command" 事件下发指令（JSON），客户端经 ack 应答
    /// </summary>
    public class RealtimeClient
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public const string CommandEvent = "command";

        /// <summary>
        /// The two clients are independent, each with its own sockets, connected set and event
        /// subscribers.
        /// </summary>
        public static RealtimeClient Instance { get; } = new RealtimeClient();

        public static RealtimeClient OutPutInstance { get; } = new RealtimeClient();

        public delegate void OnCommandReceivedEvent(string request, IAck ack);
        /// <summary>
        /// Raised on a worker task, not on the socket's thread.
        /// </summary>
        public event OnCommandReceivedEvent OnCommandReceived;

        public delegate void OnConnectedEvent();
        /// <summary>
        /// OnConnected fires once per socket, on its first connect; socket.io's reconnect event
        /// raises OnReConnected instead.
        /// </summary>
        public event OnConnectedEvent OnConnected;

        public delegate void OnReConnectedEvent();
        public event OnReConnectedEvent OnReConnected;

        private readonly object lockObj = new object();
        private Socket socket;
        private readonly Dictionary<string, Socket> outPutSockets = new Dictionary<string, Socket>();
        /// <summary>
        /// Holds currently connected sockets, main and output alike; IsConnected is true while any
        /// of them is up.
        /// </summary>
        private readonly HashSet<Socket> connected = new HashSet<Socket>();

        public bool IsConnected
        {
            get { lock (lockObj) { return connected.Count > 0; } }
        }

        /// <summary>
        /// 打开主通道
        /// </summary>
        public void Connect(EnvironmentConfig config, string token, string nsrsbh, string skpbh)
        {
            // Any previous main socket is closed first, so only one main socket exists.
            Disconnect();
            var s = Open(config, token, nsrsbh, skpbh);
            lock (lockObj)
            {
                socket = s;
            }
            // AutoConnect is false, so the socket connects here, after it is stored and outside
            // the lock.
            s.Connect();
        }

        /// <summary>
        /// 为一个设备号打开开票输出通道
        /// </summary>
        public void OutPutConnect(EnvironmentConfig config, string token, string nsrsbh, string skpbh)
        {
            Socket old;
            // Created before taking the lock, so socket setup does not hold it.
            var s = Open(config, token, nsrsbh, skpbh);
            lock (lockObj)
            {
                outPutSockets.TryGetValue(skpbh, out old);
                outPutSockets[skpbh] = s;
            }
            // The replaced socket for this skpbh is closed after the new one is stored; for a new
            // skpbh old is null, and Close ignores null.
            Close(old);
            s.Connect();
        }

        public void Disconnect()
        {
            Socket s;
            lock (lockObj)
            {
                s = socket;
                socket = null;
            }
            // Close takes lockObj itself to update connected.
            Close(s);
        }

        /// <summary>
        /// 关闭全部开票输出通道
        /// </summary>
        public void StopAllSocket()
        {
            List<Socket> sockets;
            lock (lockObj)
            {
                // Copied and cleared under the lock, then each socket is closed outside it.
                sockets = outPutSockets.Values.ToList();
                outPutSockets.Clear();
            }
            sockets.ForEach(Close);
        }

        public void RemoveAllCommandReceivedEvents()
        {
            // Clears every subscriber at once, including ones added by other components.
            OnCommandReceived = null;
        }

        private Socket Open(EnvironmentConfig config, string token, string nsrsbh, string skpbh)
        {
            var options = new IO.Options
            {
                ForceNew = true,
                AutoConnect = false,
                Reconnection = true,
                // 只用 websocket：长轮询方式下同时打开的多个连接可能进不了各自的命名空间
                Transports = ImmutableList.Create("websocket"),
                Query = new Dictionary<string, string> { { "token", token }, { "nsrsbh", nsrsbh }, { "skpbh", skpbh } }
            };
            // ForceNew gives each socket its own manager, so the main and output sockets do not
            // share a connection.
            var s = IO.Socket(config.Url, options);
            // Captured per socket by the handlers below.
            bool everConnected = false;
            s.On(Socket.EVENT_CONNECT, () =>
            {
                lock (lockObj)
                {
                    connected.Add(s);
                }
                logger.Info("实时通道已连接 " + config.Url + " " + skpbh);
                if (!everConnected)
                {
                    everConnected = true;
                    OnConnected?.Invoke();
                }
            });
            s.On(Socket.EVENT_RECONNECT, () =>
            {
                logger.Info("实时通道已重连 " + config.Url + " " + skpbh);
                OnReConnected?.Invoke();
            });
            s.On(Socket.EVENT_DISCONNECT, () =>
            {
                lock (lockObj)
                {
                    connected.Remove(s);
                }
                logger.Info("实时通道已断开 " + config.Url + " " + skpbh);
            });
            // One listener per socket, forwarding to this client's OnCommandReceived.
            s.On(CommandEvent, new CommandListener(this));
            return s;
        }

        private void Close(Socket s)
        {
            if (s == null)
            {
                return;
            }
            lock (lockObj)
            {
                connected.Remove(s);
            }
            // Off removes all handlers before closing, so the disconnect handler will not run;
            // that is why connected is updated above.
            s.Off();
            s.Close();
        }

        /// <summary>
        /// 取出指令 JSON 与服务端的 ack 回调
        /// </summary>
        private class CommandListener : IListener
        {
            /// <summary>
            /// Static counter shared by all listeners; Interlocked gives each listener a distinct
            /// id.
            /// </summary>
            private static int ids;
            private readonly int id = Interlocked.Increment(ref ids);
            private readonly RealtimeClient client;

            public CommandListener(RealtimeClient client)
            {
                this.client = client;
            }

            public int GetId()
            {
                return id;
            }

            /// <summary>
            /// Listeners are ordered by id only.
            /// </summary>
            public int CompareTo(IListener other)
            {
                return id.CompareTo(other.GetId());
            }

            /// <summary>
            /// Example: an object payload with an ack arrives as [JObject, IAck] and is passed on
            /// as its JSON text; a string payload is passed as is; args holding only an ack give a
            /// null request.
            /// </summary>
            public void Call(params object[] args)
            {
                var request = args.Length > 0 && !(args[0] is IAck)
                    ? args[0] as string ?? JsonConvert.SerializeObject(args[0])
                    : null;
                // ack is null when the server did not ask for one.
                var ack = args.LastOrDefault() as IAck;
                // 指令在单独的线程里处理，长时间的处理（如代发 HTTP）不阻塞通道的收发与心跳
                Task.Factory.StartNew(() => client.OnCommandReceived?.Invoke(request, ack), TaskCreationOptions.LongRunning);
            }
        }
    }
}
