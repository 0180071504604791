// Stand-in for the tax bureau's check platform login (POST NSbsqWW/login.do): CLIENT-HELLO answers the server hello
// and random of a new session, CLIENT-AUTH checks the certificate's signature over that hello and issues a token.
// Replies are JSONP on one line with Content-Type text/html;charset=gbk, as the token code parses them.
// An HttpListener on 127.0.0.1 with a free port; BaseUrl is what the platform hands out as the tax address.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using CryptService;
using Newtonsoft.Json;

namespace TaxBureau
{
    public class TaxBureauServer : IDisposable
    {
        public const string LoginPath = "NSbsqWW/login.do";

        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// 会话：serverRandom -> (税号, serverHello)
        /// </summary>
        private readonly Dictionary<string, Tuple<string, string>> sessions = new Dictionary<string, Tuple<string, string>>();

        /// <summary>
        /// 形如 http://127.0.0.1:端口，不带结尾的 "/"
        /// </summary>
        public string BaseUrl { get; }

        /// <summary>
        /// 当前页面版本，登录请求的 ymbb 须与之相同
        /// </summary>
        public string Ymbb { get; set; } = "4.0.1.5";

        /// <summary>
        /// 发出的 token：税号 -> token
        /// </summary>
        public Dictionary<string, string> Tokens { get; } = new Dictionary<string, string>();

        public TaxBureauServer()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            listener.Prefixes.Add(BaseUrl + "/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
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
            try
            {
                string body;
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                if (ctx.Request.Url.AbsolutePath.Trim('/') != LoginPath || ctx.Request.HttpMethod != "POST")
                {
                    ctx.Response.StatusCode = 404;
                    ctx.Response.Close();
                    return;
                }
                var form = HttpUtility.ParseQueryString(body);
                object reply;
                lock (sessions)
                {
                    reply = form["ymbb"] != Ymbb ? new { key1 = "04", key2 = "页面版本号不正确" }
                        : form["type"] == "CLIENT-HELLO" ? Hello(form["clientHello"])
                        : form["type"] == "CLIENT-AUTH" ? Auth(form["clientAuthCode"], form["serverRandom"], form["cert"])
                        : new { key1 = "05", key2 = "请求类型不正确" };
                }
                var bytes = Encoding.GetEncoding("gbk").GetBytes("jQuery" + DateTime.Now.Ticks + "(" + JsonConvert.SerializeObject(reply) + ")");
                ctx.Response.ContentType = "text/html;charset=gbk";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception)
            {
                // 客户端已断开
            }
        }

        private object Hello(string clientHello)
        {
            var nsrsbh = TaxCert.HelloNsrsbh(clientHello);
            if (nsrsbh == null)
            {
                return new { key1 = "02", key2 = "客户端问候不正确" };
            }
            var serverRandom = Guid.NewGuid().ToString("N");
            var serverHello = TaxCert.Hex(Encoding.UTF8.GetBytes(clientHello + serverRandom)).Substring(0, 64);
            sessions[serverRandom] = Tuple.Create(nsrsbh, serverHello);
            return new { key1 = "01", key2 = serverHello, key3 = serverRandom };
        }

        private object Auth(string clientAuthCode, string serverRandom, string cert)
        {
            if (serverRandom == null || !sessions.TryGetValue(serverRandom, out var session))
            {
                return new { key1 = "02", key2 = "会话不存在" };
            }
            if (session.Item1 != cert || TaxCert.Sign(cert, session.Item2) != clientAuthCode)
            {
                return new { key1 = "02", key2 = "证书认证失败" };
            }
            sessions.Remove(serverRandom);
            var token = Guid.NewGuid().ToString("N");
            Tokens[cert] = token;
            return new { key1 = "03", key2 = token, key4 = DateTime.Now.AddMinutes(30).ToString("yyyy-MM-dd HH:mm:ss") };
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
