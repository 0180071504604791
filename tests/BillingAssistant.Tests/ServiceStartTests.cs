using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Business.Tests;
using peldavik.windows.dzfp.BillingAssistant;
using peldavik.windows.dzfp.BillingAssistant.ViewModel;
using peldavik.windows.dzfp.Business.Print;
using peldavik.windows.dzfp.Common;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Common.Print;
using peldavik.windows.dzfp.Contract.Models;
using RabbitMQ.Client;
using Xunit;

namespace BillingAssistant.Tests
{
    /// <summary>
    /// 登录后启动后台服务：队列上的指令与输出通道的指令都到达同一个分发入口（ReceiveMsgFactory）
    /// </summary>
    [Collection("Business")]
    public class ServiceStartTests : IDisposable, IClassFixture<SocketIoStandIn>
    {
        private readonly SocketIoStandIn socketIo;
        private readonly string queue = "app-tests-in-" + Guid.NewGuid().ToString("N");
        private readonly IConnection connection;
        private readonly IModel channel;
        private readonly BackgroundServices services = new BackgroundServices();

        public ServiceStartTests(SocketIoStandIn socketIo)
        {
            TestEnv.Init();
            this.socketIo = socketIo;
            var config = AppConfigHelper.GetInstance();
            config.MqUri = "amqp://guest:guest@127.0.0.1:5672/?queue=" + queue;
            // 两个IM通道连 socket.io 替身，结果文件监听临时目录
            config.NetAddr = NetConfigHelper.GetMapFile("NetConfig.txt");
            config.NetAddr["instantMessageAddress"].Domain = socketIo.Url;
            config.SocketAddress = socketIo.Url + "/output-client";
            config.Token = "app-token";
            config.ConfigFile["OutputFolder"] = Path.Combine(TestEnv.Root, "output", "einvoice");
            config.ConfigFile["PaperOutputFolder"] = Path.Combine(TestEnv.Root, "output", "paper");
            connection = new ConnectionFactory { Uri = new Uri("amqp://guest:guest@127.0.0.1:5672/") }.CreateConnection();
            channel = connection.CreateModel();
        }

        public void Dispose()
        {
            services.Stop();
            channel.QueueDelete(queue);
            connection.Close();
            NoticeEventClass.RestartPreviewMonitor = () => { };
            PreviewGlobalValue.previewType = "";
        }

        [Fact]
        public void AfterStart_QueuedCommandReachesDispatcher()
        {
            var restarted = 0;

            services.Start();
            // 启动时预览推送的重启指向 PreviewMonitor，这里换成计数
            NoticeEventClass.RestartPreviewMonitor = () => restarted++;

            Assert.True(services.IsRunning);
            var body = "{\"context\":{\"id\":\"c1\",\"type\":\"UpdatePreviewMonitor\",\"nsrsbh\":\"" + TestEnv.Nsrsbh + "\"},\"data\":\"Y\"}";
            channel.BasicPublish("", queue, null, Encoding.UTF8.GetBytes(body));
            Assert.True(TestEnv.WaitFor(() => restarted == 1));
            Assert.Equal("PreviewHmdmResultPush", PreviewGlobalValue.previewType);

            // 输出通道收到的指令走同一入口
            NoticeEventClass.ConsumerReceived(new Dictionary<string, object>
            {
                { "context", "{\"id\":\"c2\",\"type\":\"UpdatePreviewMonitor\"}" },
                { "data", "segment-preview" }
            });
            Assert.Equal(2, restarted);
            Assert.Equal("PreviewHmdmResultV2Push", PreviewGlobalValue.previewType);

            services.Stop();
            Assert.False(services.IsRunning);
            channel.BasicPublish("", queue, null, Encoding.UTF8.GetBytes(body));
            System.Threading.Thread.Sleep(500);
            Assert.Equal(2, restarted);
        }

        [Fact]
        public void SavedStation_WritesSettingFile_AndOutputChannelConnectsAfterStart()
        {
            var config = AppConfigHelper.GetInstance();
            var before = new InvoiceSetting();
            config.Setting.CopyAttributeTo(before);
            var stations = config.Billingstations;
            config.Billingstations = new List<Billingstation>
            {
                new Billingstation { Stationcode = "KPD09", Name = "九号开票点", Taxmeches = new List<Taxmech> { new Taxmech { Mechcode = "661000000009", Nsrsbh = "91320100TD0000009A" } } }
            };
            try
            {
                Assert.False(ConfigFileHelper.ExistConfig());
                // 税控设置卡片：选择开票点后保存
                var card = new SettingCardViewModel { SelectedStation = config.Billingstations[0] };
                Assert.True(card.Save());
                Assert.True(ConfigFileHelper.ExistConfig());
                Assert.Equal("KPD09", ConfigFileHelper.ReadConfig<InvoiceSetting>(ConfigFileHelper.SettingFile).BillstationCode);

                // 之后启动的输出通道为开票点的设备连上
                Assert.True(services.Start());
                Assert.True(TestEnv.WaitFor(() => socketIo.Clients().Any(c => (string)c["nsp"] == "/output-client" && (string)c["skpbh"] == "661000000009")));
            }
            finally
            {
                services.Stop();
                File.Delete(ConfigFileHelper.ConfigFolder() + ConfigFileHelper.SettingFile);
                before.CopyAttributeTo(config.Setting);
                config.Billingstations = stations;
            }
        }

        /// <summary>
        /// 队列已连上而后面的IM因没有设备号启动失败：启动返回失败，队列上不留接收者
        /// </summary>
        [Fact]
        public void NoDeviceCode_StartFails_AndLeavesNoQueueConsumer()
        {
            var setting = AppConfigHelper.GetInstance().Setting;
            var equipmentCode = setting.EquipmentCode;
            var equipmentCodeList = setting.EquipmentCodeList;
            setting.EquipmentCode = "";
            setting.EquipmentCodeList = null;
            try
            {
                Assert.False(services.Start());

                Assert.False(services.IsRunning);
                Assert.Equal(0u, channel.ConsumerCount(queue));
            }
            finally
            {
                setting.EquipmentCode = equipmentCode;
                setting.EquipmentCodeList = equipmentCodeList;
            }
        }

        /// <summary>
        /// 开票后自动打印失败时，接收入口停止服务并说明原因
        /// </summary>
        [Fact]
        public void FailedAutoPrint_StopsServicesWithTheReason()
        {
            string reason = null;
            NoticeEventClass.StopServices = msg => reason = msg;
            AppConfigHelper.GetInstance().Setting.PrintSetting.bPrint = true;
            // 打印机忙，开票后的打印失败
            PinvoicePrintProcessor.IsPrintBusy = true;
            try
            {
                NoticeEventClass.ConsumerReceived(TestEnv.Message("NewInvoice", new { fpqqlsh = TestEnv.NewSerial(), fpjz = "1", fplx = 3, data = TestEnv.InvoiceXml(3, "购方丙", "80.00", "10.40") }));

                Assert.StartsWith("发票打印失败", reason);
                Assert.False(NoticeEventClass.ShouldStopService);
            }
            finally
            {
                PinvoicePrintProcessor.IsPrintBusy = false;
                AppConfigHelper.GetInstance().Setting.PrintSetting.bPrint = false;
                NoticeEventClass.StopServices = msg => { };
            }
        }
    }
}
