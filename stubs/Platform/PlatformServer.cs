// Stand-in for the company platform (the HTTP server the program signs in to and reports to): an HttpListener on
// 127.0.0.1 that routes by path, keeps every request it was sent and the state it holds, and computes its replies
// from them. Endpoints of each area are added by the partial methods in PlatformServer.*.cs.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace Platform
{
    /// <summary>
    /// 平台收到的一次请求
    /// </summary>
    public class PlatformRequest
    {
        public string Method { get; set; }
        /// <summary>
        /// 路径，不带开头的 "/"
        /// </summary>
        public string Path { get; set; }
        public NameValueCollection Query { get; set; }
        public NameValueCollection Headers { get; set; }
        public string Body { get; set; }
    }

    /// <summary>
    /// 平台的一次回复
    /// </summary>
    public class PlatformResponse
    {
        public int StatusCode { get; set; } = 200;
        public string ContentType { get; set; } = "application/json;charset=UTF-8";
        public string Body { get; set; } = "";
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();
    }

    public partial class PlatformServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, Func<PlatformRequest, PlatformResponse>> routes =
            new Dictionary<string, Func<PlatformRequest, PlatformResponse>>(StringComparer.OrdinalIgnoreCase);
        private readonly List<PlatformRequest> received = new List<PlatformRequest>();
        private Thread loop;

        /// <summary>
        /// 形如 http://127.0.0.1:端口，不带结尾的 "/"
        /// </summary>
        public string BaseUrl { get; }

        public PlatformServer()
        {
            BaseUrl = "http://127.0.0.1:" + FreePort();
            listener.Prefixes.Add(BaseUrl + "/");
            RegisterNet();
            RegisterGather();
            RegisterStock();
            RegisterApp();
            RegisterBusiness();
        }

        partial void RegisterGather();
        partial void RegisterStock();
        partial void RegisterApp();
        partial void RegisterBusiness();

        /// <summary>
        /// 登记一个路径（不带开头的 "/"，不含查询串）的处理
        /// </summary>
        public void Route(string path, Func<PlatformRequest, PlatformResponse> handler)
        {
            routes[path.Trim('/')] = handler;
        }

        /// <summary>
        /// 收到的全部请求（按到达顺序）
        /// </summary>
        public List<PlatformRequest> Received
        {
            get { lock (received) { return received.ToList(); } }
        }

        /// <summary>
        /// 某路径收到的请求
        /// </summary>
        public List<PlatformRequest> ReceivedOn(string path)
        {
            return Received.Where(r => string.Equals(r.Path, path.Trim('/'), StringComparison.OrdinalIgnoreCase)).ToList();
        }

        public void Start()
        {
            listener.Start();
            loop = new Thread(Listen) { IsBackground = true };
            loop.Start();
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            PlatformResponse reply;
            try
            {
                string body;
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                var req = new PlatformRequest
                {
                    Method = ctx.Request.HttpMethod,
                    Path = ctx.Request.Url.AbsolutePath.Trim('/'),
                    Query = ctx.Request.QueryString,
                    Headers = ctx.Request.Headers,
                    Body = body
                };
                lock (received)
                {
                    received.Add(req);
                }
                reply = routes.TryGetValue(req.Path, out var handler)
                    ? handler(req)
                    : new PlatformResponse { StatusCode = 404, ContentType = "text/plain", Body = "no route " + req.Path };
            }
            catch (Exception ex)
            {
                reply = new PlatformResponse { StatusCode = 500, ContentType = "text/plain", Body = ex.Message };
            }
            try
            {
                var bytes = Encoding.UTF8.GetBytes(reply.Body ?? "");
                ctx.Response.StatusCode = reply.StatusCode;
                ctx.Response.ContentType = reply.ContentType;
                foreach (var h in reply.Headers)
                {
                    ctx.Response.AddHeader(h.Key, h.Value);
                }
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception)
            {
                // 客户端已断开
            }
        }

        /// <summary>
        /// 任意对象序列化为 JSON 回复
        /// </summary>
        public static PlatformResponse Json(object value, int statusCode = 200)
        {
            return new PlatformResponse { StatusCode = statusCode, Body = JsonConvert.SerializeObject(value) };
        }

        /// <summary>
        /// 平台信封 {"code":"0000","msg":"成功","datas":...}
        /// </summary>
        public static PlatformResponse Ok(object datas)
        {
            return Json(new { code = "0000", msg = "成功", datas });
        }

        /// <summary>
        /// 平台信封，失败码与原因
        /// </summary>
        public static PlatformResponse Fail(string code, string msg)
        {
            return Json(new { code, msg, datas = (object)null });
        }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            try
            {
                listener.Stop();
                listener.Close();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
