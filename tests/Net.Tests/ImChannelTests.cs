using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using peldavik.windows.dzfp.Business.Receive;
using peldavik.windows.dzfp.Common;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Common.Print;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.Monitor.monitor;
using CryptService;
using Platform;
using Quobject.SocketIoClientDotNet.Client;
using Xunit;

namespace Net.Tests
{
    /// <summary>
    /// 主通道与开票输出通道：socket.io 替身下发的指令经 MessageDispatchServer 到达处理器，ack 回到服务端
    /// </summary>
    [Collection("net")]
    public class ImChannelTests : IClassFixture<ImFixture>
    {
        private readonly ImFixture im;

        public ImChannelTests(ImFixture im)
        {
            this.im = im;
        }

        private static object Command(string messageType, object data, string id = "1")
        {
            return new { context = new { id, messageType }, messageType, data };
        }

        [Fact]
        public void HttpFormRelay_PostsFormToTargetAndAcksBase64Response()
        {
            var command = Command("vat-check", new
            {
                url = im.Platform.BaseUrl + "/" + PlatformServer.VatCheckPath,
                Headers = new JObject { { "Content-Type", "application/x-www-form-urlencoded" }, { "User-Agent", "relay-test" }, { "X-Check", "7" }, { "Content-Length", "31" } },
                Body = "fpdm=031001900111&fphm=12345678"
            }, "relay-1");

            // 不能逐个设置的请求头（Content-Length）被跳过，照样转发并 ack
            var ack = JObject.Parse(im.Emit("/", command));

            Assert.Equal("relay-1", (string)ack["context"]["id"]);
            Assert.Equal("vat-check-response", (string)ack["context"]["messageType"]);
            Assert.Equal(200, (int)ack["data"]["statusCode"]);
            Assert.StartsWith("JSESSIONID=", (string)ack["data"]["Headers"]["Set-Cookie"]);
            var body = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String((string)ack["data"]["response"])));
            Assert.Equal("12345678", (string)body["fields"]["fphm"]);
            var sent = im.Platform.ReceivedOn(PlatformServer.VatCheckPath).Last();
            Assert.Equal("POST", sent.Method);
            Assert.Equal("relay-test", sent.Headers["User-Agent"]);
            Assert.Equal("7", sent.Headers["X-Check"]);
        }

        [Fact]
        public void HttpFormRelay_UnreachableTarget_Acks408WithReason()
        {
            var command = Command("vat-check", new { url = "http://127.0.0.1:1/check", Headers = new JObject(), Body = "a=1" });

            var ack = JObject.Parse(im.Emit("/", command));

            Assert.Equal(408, (int)ack["data"]["statusCode"]);
            Assert.False(string.IsNullOrEmpty((string)ack["data"]["response"]));
        }

        [Fact]
        public void TokenNotify_RestartsTokenMonitorAndAcks()
        {
            int restarts = 0;
            NoticeEventClass.RestartTokenMonitor = () => restarts++;

            var ack = JObject.Parse(im.Emit("/", Command("token-notify", null)));

            Assert.Equal(1, restarts);
            Assert.Equal("token-notify-response", (string)ack["data"]["Type"]);
            Assert.Null((string)ack["data"]["ErrorMsg"]);
        }

        [Fact]
        public void SeatTaken_StopsServicesAndEchoesNotice()
        {
            string reason = null;
            NoticeEventClass.StopServices = msg => reason = msg;
            // 另一个助手以同一税号、设备号连上开票输出通道
            var other = IO.Socket(im.SocketUrl + "/output-client", new IO.Options
            {
                ForceNew = true,
                Transports = System.Collections.Immutable.ImmutableList.Create("websocket"),
                Query = new Dictionary<string, string> { { "token", "other" }, { "nsrsbh", ImFixture.Nsrsbh }, { "skpbh", ImFixture.Skpbh } }
            });
            try
            {
                Assert.True(TestEnv.WaitFor(() => reason != null));
                Assert.Equal("当前开票点已被其他助手连接，请检查确认", reason);
                Assert.True(TestEnv.WaitFor(() => im.Acks().Any(a => (string)a["command"]["messageType"] == "client-hand-reponse")));
                var ack = JObject.Parse((string)im.Acks().Last(a => (string)a["command"]["messageType"] == "client-hand-reponse")["ack"]);
                Assert.Equal("client-hand-reponse", (string)ack["context"]["messageType"]);
                Assert.Equal(ImFixture.Skpbh, (string)ack["data"]["skpbh"]);
            }
            finally
            {
                other.Close();
            }
        }

        [Fact]
        public void HelloAuthAndSign_ThroughPipe_AckCertificateAnswers()
        {
            var hello = JObject.Parse(im.Emit("/", Command("client-hello", null)));
            var auth = JObject.Parse(im.Emit("/", Command("client-auth", new { Data = "server-hello" })));
            var sign = JObject.Parse(im.Emit("/", Command("vat-sign", new { dataToBeSigned = "abc", signAlgId = "1", dwFlag = "0" }, "sign-1")));

            // 应答出自管道服务持有的证书（问候中带证书税号）
            var certNsrsbh = TaxCert.HelloNsrsbh((string)hello["data"]["Data"]);
            Assert.NotNull(certNsrsbh);
            Assert.Equal("client-hello-response", (string)hello["data"]["Type"]);
            Assert.Equal("client-auth-response", (string)auth["data"]["Type"]);
            Assert.Equal(TaxCert.Sign(certNsrsbh, "server-hello"), (string)auth["data"]["Data"]);
            Assert.Equal("sign-1", (string)sign["context"]["id"]);
            Assert.Equal("vat-sign-response", (string)sign["context"]["messageType"]);
            Assert.Equal(0, (int)sign["data"]["ErrCode"]);
            Assert.Equal(TaxCert.Sign(certNsrsbh, "abc"), (string)sign["data"]["signedResult"]);
        }

        [Fact]
        public void ClientAuth_WithoutServerPacket_AcksTheError()
        {
            var ack = JObject.Parse(im.Emit("/", Command("client-auth", null)));

            Assert.Equal("client-auth-response", (string)ack["data"]["Type"]);
            Assert.Null((string)ack["data"]["Data"]);
            Assert.False(string.IsNullOrEmpty((string)ack["data"]["ErrorMsg"]));
        }

        [Fact]
        public void ClientToken_WithoutTaxBureauLogin_AcksNoToken()
        {
            var ack = JObject.Parse(im.Emit("/", Command("client-token", null, "tok-1")));

            Assert.Equal("client-token-response", (string)ack["context"]["messageType"]);
            Assert.Equal("client-token-response", (string)ack["data"]["Type"]);
            Assert.Equal("", (string)ack["data"]["Data"]);
            Assert.Equal("没有获取到Token，税局认证失败", (string)ack["data"]["ErrorMsg"]);
        }

        [Fact]
        public void UnknownCommand_IsEchoedBack()
        {
            var command = Command("no-such-type", new { a = 1 });

            var ack = im.Emit("/", command);

            Assert.Equal("no-such-type", (string)JObject.Parse(ack)["messageType"]);
            Assert.Equal(1, (int)JObject.Parse(ack)["data"]["a"]);
        }

        [Fact]
        public void OutputCommand_ReachesConsumerReceivedAsContextAndData()
        {
            var received = new List<Dictionary<string, object>>();
            NoticeEventClass.ConsumerReceived = msg => received.Add(msg);
            var command = new
            {
                context = new { id = "out-1", messageType = "invoice-output", type = "NewInvoice", nsrsbh = ImFixture.Nsrsbh, equipmentCode = ImFixture.Skpbh },
                messageType = "invoice-output",
                data = new { fpqqlsh = "LSH-OUT-1", fpjz = "0", fplx = 1 }
            };

            var ack = im.Emit("/output-client", command);

            var msg = Assert.Single(received);
            var context = JsonConvert.DeserializeObject<Context>((string)msg["context"]);
            Assert.Equal("NewInvoice", context.Type);
            Assert.Equal("out-1", context.Id);
            Assert.Equal(ImFixture.Skpbh, context.EquipmentCode);
            Assert.Equal("LSH-OUT-1", (string)JObject.Parse((string)msg["data"])["fpqqlsh"]);
            Assert.NotNull(JObject.Parse(ack));
        }

        /// <summary>
        /// 输出通道下发 "Y"（单号段预览推送）后，预览推送把设备当前的代码号码发给平台
        /// </summary>
        [Fact]
        public void PreviewPushSwitchedOnOverOutputChannel_PlatformGetsDeviceCurrentCodeAndNumber()
        {
            // 航信金税盘替身，一卷普通发票：下一张为 3200201130 / 00001001
            var home = Path.Combine(ConfigFileHelper.Folder, "device");
            Directory.CreateDirectory(Path.Combine(home, "HX"));
            File.WriteAllText(Path.Combine(home, "HX", "HX.ini"), "TaxCode=" + ImFixture.Nsrsbh);
            File.WriteAllLines(Path.Combine(home, "YYTC.ini"), new[] { "nsrsbh=" + ImFixture.Nsrsbh, "skpbh=" + ImFixture.Skpbh, "certPassword=" + ImFixture.CaPassword, "stock.PT=3200201130,1001,200,20240105" });
            Environment.SetEnvironmentVariable("TAXDEVICE_HOME", home);
            var config = AppConfigHelper.GetInstance();
            config.Setting.SoftFolder = Path.Combine(home, "HX");
            config.TaxcardPwd = new TaxcardPWDSetting { CaPassword = ImFixture.CaPassword };
            config.NetAddr["getFpdmServiceExist"] = new NetAddrItem { Url = im.Platform.BaseUrl + "/" + PlatformServer.PreviewStatusPath };
            config.NetAddr["sendFpdmInfo"] = new NetAddrItem { Url = im.Platform.BaseUrl + "/" + PlatformServer.PreviewInfoPath };
            PreviewGlobalValue.previewType = "";
            var monitor = new PreviewMonitor();
            monitor.Start();
            NoticeEventClass.RestartPreviewMonitor = monitor.Restart;
            NoticeEventClass.ConsumerReceived = new ReceiveMsgFactory().Consumer_Received;
            try
            {
                im.Emit("/output-client", new { context = new { id = "pv-1", messageType = "invoice-output", type = "UpdatePreviewMonitor" }, messageType = "invoice-output", data = "Y" });

                JObject preview = null;
                Assert.True(TestEnv.WaitFor(() => { lock (im.Platform.Previews) { return im.Platform.Previews.TryGetValue(ImFixture.Nsrsbh, out preview); } }));
                Assert.Equal("PreviewHmdmResultPush", (string)preview["type"]);
                var current = preview["previewTransferDtoList"].Single(d => (string)d["fplx"] == "3")["previewTransferItemDto"];
                Assert.Equal("3200201130", (string)current["fpdm"]);
                Assert.Equal("00001001", (string)current["fphm"]);
            }
            finally
            {
                monitor.Stop();
                PreviewGlobalValue.previewType = "";
            }
        }

        [Fact]
        public void StoppingOutputChannel_LeavesMainChannelRunning()
        {
            im.OutPut.Stop();
            try
            {
                Assert.False(im.OutPut.IsRunning);
                Assert.True(im.Main.IsRunning);
                Assert.Equal("token-notify-response", (string)JObject.Parse(im.Emit("/", Command("token-notify", null)))["data"]["Type"]);
            }
            finally
            {
                var ready = new System.Threading.ManualResetEventSlim();
                im.OutPut.OnServiceReady += ready.Set;
                im.OutPut.Start();
                ready.Wait(10000);
                im.OutPut.OnServiceReady -= ready.Set;
            }
        }
    }
}
