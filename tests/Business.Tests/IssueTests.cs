using System.Linq;
using System.Xml.Linq;
using peldavik.windows.dzfp.Contract.Enums;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.DB;
using peldavik.windows.dzfp.Net.MQ;
using peldavik.windows.dzfp.TaxDevice;
using Xunit;

namespace Business.Tests
{
    /// <summary>
    /// 开票：指令 -> 开票前检查 -> 设备开具 -> 开票历史 -> 回传结果 -> 库存
    /// </summary>
    [Collection("Business")]
    public class IssueTests
    {
        [Fact]
        public void EInvoice_FromQueue_IssuedRecordedReportedAndStockLowered()
        {
            peldavik.windows.dzfp.FPStock.FPStock.UpdateFPStockDatas();
            var next = AbstractTaxDevice.GetTaxDevice().GetCurFpInfo(FPLX.EinvoiceCommon);
            var before = peldavik.windows.dzfp.FPStock.FPStock.RemainFPItems.Single(v => v.FPDM == next.InvTypeCode).RemainNums;
            var lsh = TestEnv.NewSerial();
            var mq = new RabbitMqService(TestEnv.Receiver.Consumer_Received);
            Assert.True(mq.Start());
            try
            {
                TestEnv.Publish("NewInvoice", new { fpqqlsh = lsh, fpjz = "0", fplx = 1, data = TestEnv.InvoiceXml(1, "购方甲", "100.00", "13.00") });
                var msg = Assert.Single(TestEnv.Returned(lsh));

                Assert.Equal(ContextEnum.InvoiceReturnResult.ToString(), (string)msg["Context"]["type"]);
                Assert.Equal("0000", (string)msg["Data"]["Code"]);
                Assert.Equal(InvoiceReturnResultEnum.EInvoice.ToString(), (string)msg["Data"]["InvoiceType"]);
                var content = XDocument.Parse((string)msg["Data"]["Content"]);
                Assert.Equal(next.InvTypeCode, content.Descendants("FP_DM").Single().Value);
                Assert.Equal(next.InvNum, content.Descendants("FP_HM").Single().Value);

                var his = Db.GetInstance().GetInvoiceHisByFpqqlsh(lsh);
                Assert.Equal(InvoiceHisEnum.正在生成版式文件.ToString(), his.Status);
                Assert.Equal(next.InvNum, his.Fphm);
                Assert.Null(Db.GetInstance().GetInvoiceApplyByFpqqlsh(lsh));
                Assert.Equal(before - 1, peldavik.windows.dzfp.FPStock.FPStock.RemainFPItems.Single(v => v.FPDM == next.InvTypeCode).RemainNums);
            }
            finally
            {
                mq.Stop();
            }
        }

        [Fact]
        public void Paper_IssuedAsResultLine_AndRepeatedRequestResendsStoredResult()
        {
            var next = AbstractTaxDevice.GetTaxDevice().GetCurFpInfo(FPLX.PaperComon);
            var lsh = TestEnv.NewSerial();
            var request = new { fpqqlsh = lsh, fpjz = "1", fplx = 3, data = TestEnv.InvoiceXml(3, "购方乙", "50.00", "6.50") };

            TestEnv.Send("NewInvoice", request);

            var msg = Assert.Single(TestEnv.Returned(lsh));
            Assert.Equal(InvoiceReturnResultEnum.PrintTicket.ToString(), (string)msg["Data"]["InvoiceType"]);
            Assert.EndsWith("单据号:" + lsh + ",开具结果:1,对应发票信息:增值税普通发票," + next.InvTypeCode + "," + next.InvNum, (string)msg["Data"]["Content"]);
            var his = Db.GetInstance().GetInvoiceHisByFpqqlsh(lsh);
            Assert.Equal(InvoiceHisEnum.开票完成.ToString(), his.Status);
            Assert.Equal(next.InvTypeCode, his.Fpdm);

            // 同一流水号再次下发：不再开具，回传已存的结果
            TestEnv.Send("NewInvoice", request);

            var again = TestEnv.Returned(lsh, 2);
            Assert.Equal(2, again.Count);
            Assert.Equal(ContextEnum.InvoiceResult.ToString(), (string)again[1]["Context"]["type"]);
            Assert.Equal(his.Data, (string)again[1]["Data"]["Content"]);
            Assert.Equal(long.Parse(next.InvNum) + 1, long.Parse(AbstractTaxDevice.GetTaxDevice().GetCurFpInfo(FPLX.PaperComon).InvNum));
        }

        [Fact]
        public void Motor_IssuedAndReportedAsMotorInvoice()
        {
            var next = AbstractTaxDevice.GetTaxDevice().GetCurFpInfo(FPLX.PaperMotor);

            var his = TestEnv.Issue("1", 5);

            Assert.Equal(next.InvNum, his.Fphm);
            Assert.Equal(InvoiceReturnResultEnum.MoPrint.ToString(), (string)TestEnv.Returned(his.Fpqqlsh).Single()["Data"]["InvoiceType"]);
        }

        [Fact]
        public void DeviceError_MarksApplyFailedAndReportsFailure()
        {
            var lsh = TestEnv.NewSerial();

            TestEnv.Send("NewInvoice", new { fpqqlsh = lsh, fpjz = "0", fplx = 1, data = "<business><body>" });

            var msg = Assert.Single(TestEnv.Returned(lsh));
            Assert.Equal("9999", (string)msg["Data"]["Code"]);
            var content = XDocument.Parse((string)msg["Data"]["Content"]);
            Assert.Equal("9999", content.Descendants("RETURNCODE").Single().Value);
            Assert.Contains("单据号:" + lsh + ",开具结果:0", content.Descendants("RETURNMSG").Single().Value);
            Assert.Equal(InvoiceApplyEnum.Fail.ToString(), Db.GetInstance().GetInvoiceApplyByFpqqlsh(lsh).Status);
            Assert.Null(Db.GetInstance().GetInvoiceHisByFpqqlsh(lsh));
        }
    }
}
