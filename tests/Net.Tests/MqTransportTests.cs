using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using peldavik.windows.dzfp.Business.Receive;
using peldavik.windows.dzfp.Common;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Common.Print;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.DB;
using peldavik.windows.dzfp.Net.MQ;
using peldavik.windows.dzfp.Net.MQ.Connector;
using RabbitMQ.Client;
using Xunit;

namespace Net.Tests
{
    /// <summary>
    /// 消息队列的传输：真实的 RabbitMQ（test.sh 启动）上，指令队列 -> 接收方法，回传 -> 回传队列，发送失败 -> Invoice_ReturnMsg
    /// </summary>
    [Collection("net")]
    public class MqTransportTests : IDisposable
    {
        private readonly string queue = "net-tests-in-" + Guid.NewGuid().ToString("N");
        private readonly string returnQueue = "net-tests-out-" + Guid.NewGuid().ToString("N");
        private readonly IConnection connection;
        private readonly IModel channel;

        public MqTransportTests()
        {
            AppConfigHelper.GetInstance().MqUri = "amqp://guest:guest@127.0.0.1:5672/?queue=" + queue + "&returnQueue=" + returnQueue;
            connection = new ConnectionFactory { Uri = new Uri("amqp://guest:guest@127.0.0.1:5672/") }.CreateConnection();
            channel = connection.CreateModel();
        }

        public void Dispose()
        {
            channel.QueueDelete(queue);
            channel.QueueDelete(returnQueue);
            connection.Close();
        }

        [Fact]
        public void QueuedCommand_ReachesReceiveMsgFactory()
        {
            int restarts = 0;
            NoticeEventClass.RestartPreviewMonitor = () => restarts++;
            var service = new RabbitMqService(new ReceiveMsgFactory().Consumer_Received);
            Assert.True(service.Start());
            try
            {
                var body = "{\"context\":{\"id\":\"p1\",\"type\":\"UpdatePreviewMonitor\"},\"data\":\"segment-preview\"}";
                channel.BasicPublish("", queue, null, Encoding.UTF8.GetBytes(body));

                Assert.True(TestEnv.WaitFor(() => restarts == 1));
                Assert.Equal("PreviewHmdmResultV2Push", PreviewGlobalValue.previewType);
            }
            finally
            {
                service.Stop();
            }
        }

        [Fact]
        public void QueuedCommand_ReachesReceiverAsContextAndData()
        {
            var received = new List<Dictionary<string, object>>();
            var service = new RabbitMqService(msg => { lock (received) { received.Add(msg); } });
            Assert.True(service.Start());
            try
            {
                var body = "{\"context\":{\"id\":\"c1\",\"type\":\"NewInvoice\",\"nsrsbh\":\"91310000MA1FL0XX1X\",\"equipmentCode\":\"661234567890\"},"
                    + "\"data\":{\"fpqqlsh\":\"LSH-001\",\"fpjz\":\"0\",\"fplx\":1}}";
                channel.BasicPublish("", queue, null, Encoding.UTF8.GetBytes(body));

                Assert.True(TestEnv.WaitFor(() => { lock (received) { return received.Count == 1; } }));
                var context = JsonConvert.DeserializeObject<Context>((string)received[0]["context"]);
                Assert.Equal("NewInvoice", context.Type);
                Assert.Equal("c1", context.Id);
                Assert.Equal("661234567890", context.EquipmentCode);
                Assert.Equal("LSH-001", (string)JObject.Parse((string)received[0]["data"])["fpqqlsh"]);
                // 已确认，不会重投
                Assert.Equal(0u, channel.MessageCount(queue));
            }
            finally
            {
                service.Stop();
            }
        }

        [Fact]
        public void ReturnMessage_ArrivesOnReturnQueueWithSerialHeader()
        {
            var message = new MqMessage<InvoiceReturnResult>
            {
                Data = new InvoiceReturnResult { Code = "0000", Msg = "", Content = "<business/>", InvoiceType = InvoiceReturnResultEnum.EInvoice.ToString() },
                Context = new Context { Id = "r1", Type = ContextEnum.InvoiceReturnResult.ToString(), Nsrsbh = "91310000MA1FL0XX1X" }
            };
            MqHelper.GetInstance().SendReturnMessage(message, new Dictionary<string, object> { { "fpqqlsh", "LSH-002" } });

            var got = channel.BasicGet(returnQueue, true);
            Assert.NotNull(got);
            Assert.Equal("LSH-002", Encoding.UTF8.GetString((byte[])got.BasicProperties.Headers["fpqqlsh"]));
            var sent = JObject.Parse(Encoding.UTF8.GetString(got.Body.ToArray()));
            Assert.Equal("0000", (string)sent["Data"]["Code"]);
            Assert.Equal("EInvoice", (string)sent["Data"]["InvoiceType"]);
            Assert.Equal("InvoiceReturnResult", (string)sent["Context"]["type"]);
            Assert.DoesNotContain(Db.GetInstance().GetAllInvoiceReturnMsg("失败") ?? Enumerable.Empty<InvoiceReturn>(), r => r.Fpqqlsh == "LSH-002");
        }

        [Fact]
        public void FailedSend_IsKeptInOutboxForHttpResend()
        {
            // 无人监听的端口：连接被拒
            AppConfigHelper.GetInstance().MqUri = "amqp://guest:guest@127.0.0.1:1/?queue=" + queue + "&returnQueue=" + returnQueue;
            var message = new MqMessage<InvoiceReturnResult>
            {
                Data = new InvoiceReturnResult { Code = "9999", Msg = "设备未连接", Content = "", InvoiceType = InvoiceReturnResultEnum.EInvoice.ToString() },
                Context = new Context { Id = "r2", Type = ContextEnum.InvoiceReturnResult.ToString() }
            };
            MqHelper.GetInstance().SendReturnMessage(message, new Dictionary<string, object> { { "fpqqlsh", "LSH-003" } });

            var kept = Db.GetInstance().GetAllInvoiceReturnMsg("失败").Single(r => r.Fpqqlsh == "LSH-003");
            Assert.Equal("9999", (string)JObject.Parse(kept.MqMessage)["Data"]["Code"]);
            Assert.Equal("r2", (string)JObject.Parse(kept.MqMessage)["Context"]["id"]);
        }
    }
}
