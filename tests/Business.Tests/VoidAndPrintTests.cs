/*
 * Issues paper invoices through TestEnv, sends void and print requests for them, and checks both
 * the messages returned for each serial and the status stored in the invoice history.
 * TestEnv.Returned(serial, n) is indexed in order, so [1] is the reply that follows the serial's
 * earlier message, and each later request in a test moves to the next index. Static state that
 * these tests change (the print busy flag and the popup callback) is reset in finally blocks,
 * because the tests share one collection.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using peldavik.windows.dzfp.Business.Print;
using peldavik.windows.dzfp.Common;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Enums;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.DB;
using peldavik.windows.dzfp.Net.MQ;
using Xunit;

namespace Business.Tests
{
    /// <summary>
    /// 作废纸质发票；单张打印、销货清单、批量打印
    /// </summary>
    [Collection("Business")]
    public class VoidAndPrintTests
    {
        [Fact]
        public void Void_RevokesOnDeviceAndReports_SecondVoidFails()
        {
            var his = TestEnv.IssuePaper();
            // The same request object is sent twice. Data holds the invoice code and number as a
            // JSON string.
            var request = new { fpqqlsh = his.Fpqqlsh, fpjz = "1", fplx = 3, data = new JObject { ["fpDm"] = his.Fpdm, ["fpHm"] = his.Fphm }.ToString() };

            TestEnv.Send("InvalidInvoice", request);

            var msg = TestEnv.Returned(his.Fpqqlsh, 2)[1];
            Assert.Equal(ContextEnum.InventoryOutHandle.ToString(), (string)msg["Context"]["type"]);
            Assert.Equal("0000", (string)msg["Data"]["Code"]);
            Assert.Equal(InvoiceHisEnum.REVOKED.ToString(), Db.GetInstance().GetInvoiceHisByFpqqlsh(his.Fpqqlsh).Status);

            // 设备上已作废的发票不能再作废
            TestEnv.Send("InvalidInvoice", request);

            // A second void of the same invoice comes back as the third message with code 9001,
            // and the history status moves from REVOKED to REVOKE_FAILED.
            Assert.Equal("9001", (string)TestEnv.Returned(his.Fpqqlsh, 3)[2]["Data"]["Code"]);
            Assert.Equal(InvoiceHisEnum.REVOKE_FAILED.ToString(), Db.GetInstance().GetInvoiceHisByFpqqlsh(his.Fpqqlsh).Status);
        }

        [Fact]
        public void SinglePrint_PrintedAndReported_UnknownInvoiceFails()
        {
            var his = TestEnv.IssuePaper();

            // qdbz "0" requests the invoice alone, without a sales list.
            TestEnv.Send("PrintPreview", new { fpqqlsh = his.Fpqqlsh, fpjz = "1", fplx = 3, data = new JObject { ["fpDm"] = his.Fpdm, ["fpHm"] = his.Fphm, ["qdbz"] = "0" }.ToString() });

            var msg = TestEnv.Returned(his.Fpqqlsh, 2)[1];
            Assert.Equal(ContextEnum.FPDY.ToString(), (string)msg["Context"]["type"]);
            // Status "3" is the reply for a finished print. The failing cases below reply "4".
            Assert.Equal("3", (string)msg["Data"]["status"]);
            Assert.Equal(his.Fphm, (string)msg["Data"]["list"][0]["fpHm"]);
            Assert.Equal(InvoiceHisEnum.PRINTED.ToString(), Db.GetInstance().GetInvoiceHisByFpqqlsh(his.Fpqqlsh).Status);

            // 设备上没有的发票：打印失败
            TestEnv.Send("PrintPreview", new { fpqqlsh = his.Fpqqlsh, fpjz = "1", fplx = 3, data = new JObject { ["fpDm"] = his.Fpdm, ["fpHm"] = "99999999", ["qdbz"] = "0" }.ToString() });

            Assert.Equal("4", (string)TestEnv.Returned(his.Fpqqlsh, 3)[2]["Data"]["status"]);
            Assert.Equal(InvoiceHisEnum.PRINT_FAILED.ToString(), Db.GetInstance().GetInvoiceHisByFpqqlsh(his.Fpqqlsh).Status);

            // 另一打印进行中：本次打印失败，忙标志仍属进行中的打印
            PinvoicePrintProcessor.IsPrintBusy = true;
            // The flag is set before the request is sent, so this print is refused with status
            // "4". The flag must still be true afterwards: the refused request does not clear a
            // flag held by another print.
            try
            {
                TestEnv.Send("PrintPreview", new { fpqqlsh = his.Fpqqlsh, fpjz = "1", fplx = 3, data = new JObject { ["fpDm"] = his.Fpdm, ["fpHm"] = his.Fphm, ["qdbz"] = "0" }.ToString() });

                Assert.Equal("4", (string)TestEnv.Returned(his.Fpqqlsh, 4)[3]["Data"]["status"]);
                Assert.True(PinvoicePrintProcessor.IsPrintBusy);
            }
            finally
            {
                PinvoicePrintProcessor.IsPrintBusy = false;
            }
        }

        /// <summary>
        /// 打印在打印日志中记下结果、发票与登录用户
        /// </summary>
        [Fact]
        public void Print_WritesPrintLogWithItsResult()
        {
            var his = TestEnv.IssuePaper();
            // The saved user code is what the print log records as userName.
            ConfigFileHelper.SaveConfig("userinfo.json", new UserInfo { Usercode = "张三" });

            TestEnv.Send("PrintPreview", new { fpqqlsh = his.Fpqqlsh, fpjz = "1", fplx = 3, data = new JObject { ["fpDm"] = his.Fpdm, ["fpHm"] = his.Fphm, ["qdbz"] = "0" }.ToString() });

            var log = Db.GetInstance().GetAllPrintLogs().Single(l => l.fpqqlsh == his.Fpqqlsh);
            // The log stores the sent-to-print status, not PRINTED.
            Assert.Equal(InvoiceHisEnum.已发送打印.ToString(), log.status);
            Assert.Equal(his.Fphm, log.fphm);
            Assert.Equal("张三", log.userName);
        }

        [Fact]
        public void SalesList_PrintedForListTypesOnly()
        {
            var his = TestEnv.IssuePaper();
            string popup = null;
            // The popup callback is swapped for one that keeps the last message, so the test can
            // read what each request showed.
            NoticeEventClass.ShowPopMsg = (msg, title) => popup = msg;
            try
            {
                TestEnv.Send("PrintPreview", new { fpqqlsh = his.Fpqqlsh, fpjz = "1", fplx = 3, data = new JObject { ["fpDm"] = his.Fpdm, ["fpHm"] = his.Fphm, ["qdbz"] = "1" }.ToString() });
                // With fplx 3 and qdbz "1", the request is taken as a new print preview.
                Assert.StartsWith("收到新的打印预览", popup);

                // 电子发票没有销货清单
                TestEnv.Send("PrintPreview", new { fpqqlsh = his.Fpqqlsh, fpjz = "1", fplx = 1, data = new JObject { ["fpDm"] = his.Fpdm, ["fpHm"] = his.Fphm, ["qdbz"] = "1" }.ToString() });
                // The same request with fplx 1 gives the failure popup that names the serial.
                Assert.Equal("打印销货清单:" + his.Fpqqlsh + "失败，请联系技术人员。", popup);
            }
            finally
            {
                NoticeEventClass.ShowPopMsg = (msg, title) => { };
            }
        }

        [Fact]
        public void BatchPrint_AcceptedThenEachPrinted_FailureReportsTheRest()
        {
            var first = TestEnv.IssuePaper();
            var second = TestEnv.IssuePaper();
            var lsh = TestEnv.NewSerial();
            // The third entry uses a number not on the device and a serial that was never issued,
            // so only this entry can fail.
            var items = new JArray
            {
                new JObject { ["fpDm"] = first.Fpdm, ["fpHm"] = first.Fphm, ["fpqqlsh"] = first.Fpqqlsh },
                new JObject { ["fpDm"] = second.Fpdm, ["fpHm"] = second.Fphm, ["fpqqlsh"] = second.Fpqqlsh },
                new JObject { ["fpDm"] = second.Fpdm, ["fpHm"] = "99999998", ["fpqqlsh"] = "LSH-NONE" }
            };

            TestEnv.Send("PrintBatchList", new { fpqqlsh = lsh, fpjz = "1", fplx = 3, data = new JObject { ["invoiceDatas"] = items, ["qdbz"] = "0" }.ToString() });

            // The batch serial gets one reply with status "1", for acceptance. Each known invoice
            // then gets its own status "3" reply under its own serial.
            Assert.Equal("1", (string)TestEnv.Returned(lsh).Single()["Data"]["status"]);
            Assert.Equal("3", (string)TestEnv.Returned(first.Fpqqlsh, 2)[1]["Data"]["status"]);
            Assert.Equal("3", (string)TestEnv.Returned(second.Fpqqlsh, 2)[1]["Data"]["status"]);
            // The failure message is found by status "4" and by holding 99999998. Single() and
            // Assert.Single show it is one message whose list holds only that entry.
            var failed = TestEnv.Returned(m => (string)m["Data"]?["status"] == "4" && m["Data"]["list"].Any(i => (string)i["fpHm"] == "99999998")).Single();
            Assert.Single(failed["Data"]["list"]);
        }
    }
}
