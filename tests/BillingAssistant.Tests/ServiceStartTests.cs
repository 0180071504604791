using System;
using System.Collections.Generic;
using System.Text;
using Business.Tests;
using peldavik.windows.dzfp.BillingAssistant;
using peldavik.windows.dzfp.Business.Print;
using peldavik.windows.dzfp.Common;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Common.Print;
using RabbitMQ.Client;
using Xunit;

namespace BillingAssistant.Tests
{
    /// <summary>
    /// 登录后启动后台服务：队列上的指令与输出通道的指令都到达同一个分发入口（ReceiveMsgFactory）
    /// </summary>
    [Collection("Business")]
    public class ServiceStartTests : IDisposable
    {
        private readonly string queue = "app-tests-in-" + Guid.NewGuid().ToString("N");
        private readonly IConnection connection;
        private readonly IModel channel;
        private readonly BackgroundServices services = new BackgroundServices();

        public ServiceStartTests()
        {
            TestEnv.Init();
            AppConfigHelper.GetInstance().MqUri = "amqp://guest:guest@127.0.0.1:5672/?queue=" + queue;
            // 两个IM通道连的是配置中的外部地址，本测试不启动它们（没有设备号时不连接）
            AppConfigHelper.GetInstance().Setting.EquipmentCode = null;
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
            AppConfigHelper.GetInstance().Setting.EquipmentCode = TestEnv.EquipmentCode;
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
