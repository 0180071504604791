// Stand-in for the local crypto service of the tax software (Windows service CHINATAX_CRYPT) that the token code
// reaches at https://127.0.0.1:28000/: api/verifyPin, api/clientHello, api/readCertInfo and api/clientAuth, answered
// from the certificate it holds (TaxCert) and the form it was sent. HTTPS with the self-signed local.pfx.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;

namespace CryptService
{
    public class CryptServer : IDisposable
    {
        /// <summary>
        /// 程序里写定的端口
        /// </summary>
        public const int Port = 28000;

        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, Port);
        private readonly X509Certificate2 certificate;
        private readonly List<string> received = new List<string>();

        public TaxCert Cert { get; }

        public CryptServer(TaxCert cert)
        {
            Cert = cert;
            certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "local.pfx"), "crypt");
        }

        /// <summary>
        /// 收到的请求路径（按到达顺序）
        /// </summary>
        public List<string> Received
        {
            get { lock (received) { return new List<string>(received); } }
        }

        public void Start()
        {
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        private void Listen()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(client));
            }
        }

        private void Handle(TcpClient client)
        {
            try
            {
                using (client)
                using (var ssl = new SslStream(client.GetStream()))
                {
                    ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls, false);
                    var path = ReadLine(ssl).Split(' ')[1].Trim('/');
                    int length = 0;
                    bool expect = false;
                    string line;
                    while ((line = ReadLine(ssl)).Length > 0)
                    {
                        var name = line.Split(':')[0].Trim();
                        if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                        {
                            length = int.Parse(line.Substring(line.IndexOf(':') + 1).Trim());
                        }
                        if (name.Equals("Expect", StringComparison.OrdinalIgnoreCase))
                        {
                            expect = true;
                        }
                    }
                    if (expect)
                    {
                        Write(ssl, "HTTP/1.1 100 Continue\r\n\r\n");
                    }
                    var body = new byte[length];
                    for (int read = 0; read < length;)
                    {
                        read += ssl.Read(body, read, length - read);
                    }
                    lock (received)
                    {
                        received.Add(path);
                    }
                    var reply = JsonConvert.SerializeObject(Answer(path, HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body))));
                    var bytes = Encoding.UTF8.GetBytes(reply);
                    Write(ssl, "HTTP/1.1 200 OK\r\nContent-Type: application/json;charset=UTF-8\r\nContent-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n");
                    ssl.Write(bytes, 0, bytes.Length);
                    ssl.Flush();
                }
            }
            catch (Exception)
            {
                // 客户端已断开
            }
        }

        private object Answer(string path, System.Collections.Specialized.NameValueCollection form)
        {
            if (form["dwProvType"] != TaxCert.SM2ProvType)
            {
                return new { code = "-1", msg = "证书容器不存在" };
            }
            switch (path)
            {
                case "api/verifyPin":
                    return form["password"] == Cert.Password ? new { code = "0", msg = "成功" } : new { code = "60", msg = "验证口令失败" };
                case "api/clientHello":
                    return new { code = "0", msg = "成功", clientHello = Cert.ClientHello() };
                case "api/readCertInfo":
                    return form["certInfoNo"] == "71" ? (object)new { code = "0", msg = "成功", certInfo = Cert.Nsrsbh } : new { code = "-2", msg = "证书信息项不存在" };
                case "api/clientAuth":
                    if (form["password"] != Cert.Password)
                    {
                        return new { code = "60", msg = "验证口令失败" };
                    }
                    return string.IsNullOrEmpty(form["serverHello"]) ? (object)new { code = "-3", msg = "服务端问候为空" }
                        : new { code = "0", msg = "成功", clientAuth = Cert.ClientAuth(form["serverHello"]) };
                default:
                    return new { code = "-4", msg = "接口不存在" };
            }
        }

        private static string ReadLine(Stream stream)
        {
            var line = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
            {
                if (b != '\r')
                {
                    line.Add((byte)b);
                }
            }
            return Encoding.ASCII.GetString(line.ToArray());
        }

        private static void Write(Stream stream, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
