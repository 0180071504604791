using System;
using System.Linq;
using Business.Tests;
using Platform;
using peldavik.windows.dzfp.BillingAssistant;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.DB;
using Xunit;

namespace BillingAssistant.Tests
{
    /// <summary>
    /// 回传失败的结果消息经 HTTP 重发，平台接受后标记为成功；平台拒收的仍为失败
    /// </summary>
    [Collection("Business")]
    public class ResendTests
    {
        public ResendTests()
        {
            TestEnv.Init();
        }

        [Fact]
        public void FailedResultInOutbox_IsResentOverHttpAndMarkedSent()
        {
            var message = "{\"context\":{\"id\":\"r-a6\",\"type\":\"InvoiceReturnResult\"},\"data\":{\"code\":\"0000\",\"fpqqlsh\":\"LSH-A6\"}}";
            Db.GetInstance().InsertReturnMsg(new InvoiceReturn { Fpqqlsh = "LSH-A6", Status = "失败", MqMessage = message, Ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
            Db.GetInstance().InsertReturnMsg(new InvoiceReturn { Fpqqlsh = "LSH-A6-EMPTY", Status = "失败", MqMessage = "", Ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
            var sender = new SendReturnMsgByHttp();

            sender.Do();
            try
            {
                Assert.True(TestEnv.WaitFor(() => Db.GetInstance().GetAllInvoiceReturnMsg("成功").Any(r => r.Fpqqlsh == "LSH-A6")));
                var sent = TestEnv.Platform.ReceivedOn(PlatformServer.ReturnMsgPath).Single(r => r.Body == message);
                Assert.False(string.IsNullOrEmpty(sent.Headers["sign"]));
                // 平台拒收（空消息）的一条留在失败中，下一轮再发
                Assert.True(TestEnv.WaitFor(() => TestEnv.Platform.ReceivedOn(PlatformServer.ReturnMsgPath).Any(r => r.Body == "")));
                Assert.Equal("LSH-A6-EMPTY", Assert.Single(Db.GetInstance().GetAllInvoiceReturnMsg("失败")).Fpqqlsh);
            }
            finally
            {
                sender.Stop();
            }
        }
    }
}
