using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using peldavik.windows.dzfp.Business.IM;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Models;
using Platform;

namespace Net.Tests
{
    /// <summary>
    /// 启动 socket.io 替身（node stubs/SocketIoServer/server.js）与平台替身，
    /// 以程序自己的 InstantMessageService / OutPutInstantMessageService 连上两个通道
    /// </summary>
    public class ImFixture : IDisposable
    {
        public const string Nsrsbh = "91310000MA1FL0XX1X";
        public const string Skpbh = "661234567890";
        public const string CaPassword = "12345678";

        private Process node;
        public string SocketUrl { get; private set; }
        public PlatformServer Platform { get; } = new PlatformServer();
        public InstantMessageService Main { get; } = new InstantMessageService();
        public OutPutInstantMessageService OutPut { get; } = new OutPutInstantMessageService(new List<string> { Skpbh });

        public ImFixture()
        {
            try
            {
                Start();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        private void Start()
        {
            // 管道替身持有的证书
            Environment.SetEnvironmentVariable("PIPELINE_CERT_NSRSBH", Nsrsbh);
            Environment.SetEnvironmentVariable("PIPELINE_CERT_PASSWORD", CaPassword);
            Platform.Start();
            var port = FreePort();
            SocketUrl = "http://127.0.0.1:" + port;
            node = Process.Start(new ProcessStartInfo("node", "server.js " + port)
            {
                WorkingDirectory = Path.Combine(TestEnv.RepoRoot(), "stubs", "SocketIoServer"),
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            var line = node.StandardOutput.ReadLine();
            if (line == null || !line.StartsWith("listening"))
            {
                throw new InvalidOperationException("socket.io 替身未启动：" + line);
            }

            var config = AppConfigHelper.GetInstance();
            config.Setting = new InvoiceSetting { Nsrsbh = Nsrsbh, EquipmentCode = Skpbh, EquipmentCodeList = new List<string> { Skpbh }, CaPassword = CaPassword };
            config.Token = "im-token";
            config.NetAddr = new Dictionary<string, NetAddrItem> { { "instantMessageAddress", new NetAddrItem { Domain = SocketUrl } } };
            config.SocketAddress = SocketUrl + "/output-client";

            var ready = new CountdownEvent(2);
            InstantMessageService.OnServiceReadyEvent mainReady = () => ready.Signal();
            OutPutInstantMessageService.OnServiceReadyEvent outReady = () => ready.Signal();
            Main.OnServiceReady += mainReady;
            OutPut.OnServiceReady += outReady;
            if (!Main.Start() || !OutPut.Start() || !ready.Wait(20000))
            {
                throw new InvalidOperationException("实时通道未连上");
            }
            Main.OnServiceReady -= mainReady;
            OutPut.OnServiceReady -= outReady;
        }

        /// <summary>
        /// 由服务端向客户端下发指令，返回客户端的 ack（JSON 文本）
        /// </summary>
        public string Emit(string nsp, object command)
        {
            var body = new JObject { { "nsp", nsp }, { "skpbh", Skpbh }, { "command", JToken.FromObject(command) } };
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
            {
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                return (string)JObject.Parse(web.UploadString(SocketUrl + "/emit", body.ToString()))["ack"];
            }
        }

        /// <summary>
        /// 服务端收到的全部 ack
        /// </summary>
        public JArray Acks()
        {
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
            {
                return JArray.Parse(web.DownloadString(SocketUrl + "/acks"));
            }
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
            Main.Stop();
            OutPut.Stop();
            Platform.Dispose();
            if (node == null)
            {
                return;
            }
            if (!node.HasExited)
            {
                node.Kill();
            }
            node.WaitForExit(5000);
            node.Dispose();
        }
    }
}
