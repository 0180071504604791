using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;

namespace BillingAssistant.Tests
{
    /// <summary>
    /// 启动两个实时通道的 socket.io 替身（node stubs/SocketIoServer/server.js），测试结束时停止
    /// </summary>
    public class SocketIoStandIn : IDisposable
    {
        private readonly Process node;

        public string Url { get; }

        public SocketIoStandIn()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "SocketIoServer")))
            {
                dir = dir.Parent;
            }
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://127.0.0.1:" + port;
            node = Process.Start(new ProcessStartInfo("node", "server.js " + port)
            {
                WorkingDirectory = Path.Combine(dir.FullName, "stubs", "SocketIoServer"),
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            node.StandardOutput.ReadLine();
        }

        /// <summary>
        /// 已连上的客户端 {id, nsp, token, nsrsbh, skpbh}
        /// </summary>
        public JArray Clients()
        {
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
            {
                return JArray.Parse(web.DownloadString(Url + "/clients"));
            }
        }

        public void Dispose()
        {
            node.Kill();
            node.WaitForExit(5000);
        }
    }
}
