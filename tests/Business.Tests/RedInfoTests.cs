using System;
using System.Linq;
using System.Xml.Linq;
using peldavik.windows.dzfp.Contract.Enums;
using peldavik.windows.dzfp.DB;
using peldavik.windows.dzfp.Net.MQ;
using Xunit;

namespace Business.Tests
{
    /// <summary>
    /// 红字信息表：上传、按编号下载、按时间下载、撤销
    /// </summary>
    [Collection("Business")]
    public class RedInfoTests
    {
        [Fact]
        public void RedForm_UploadedDownloadedAndCancelled()
        {
            var lsh = TestEnv.NewSerial();
            var form = "<FPXT><INPUT><RedInvReqBill><ReqBillNo></ReqBillNo><TypeCode>3200201140</TypeCode><InvNo>00002001</InvNo><XxbLsh>" + lsh
                + "</XxbLsh><BuyerName>购方甲</BuyerName><Amount>-100.00</Amount><Tax>-13.00</Tax></RedInvReqBill></INPUT></FPXT>";

            TestEnv.Send("REDINFO", new { fpqqlsh = lsh, fpjz = "1", fplx = 4, data = form });

            var uploaded = TestEnv.Returned(lsh).Single();
            Assert.Equal(InvoiceReturnResultEnum.UPLOADREDINFO.ToString(), (string)uploaded["Data"]["InvoiceType"]);
            Assert.Equal("0000", (string)uploaded["Data"]["Code"]);
            Assert.Equal(lsh, Db.GetInstance().GetInvoiceHisByFpqqlsh(lsh).Fpqqlsh);
            var resBillNo = XDocument.Parse((string)uploaded["Data"]["Content"]).Descendants("ResBillNo").Single().Value;

            TestEnv.Send("DOWNLOADXXB", new { resBillNo, reqBillNo = lsh });

            var byNumber = TestEnv.Returned(resBillNo).Single();
            Assert.Equal(InvoiceReturnResultEnum.DOWNLOADREDINFO.ToString(), (string)byNumber["Data"]["InvoiceType"]);
            Assert.Equal(resBillNo, XDocument.Parse((string)byNumber["Data"]["Content"]).Descendants("ResBillNo").Single().Value);
            Assert.Equal(InvoiceHisEnum.红字信息表下载成功.ToString(), Db.GetInstance().GetInvoiceHisByFpqqlsh(lsh).Status);

            var today = DateTime.Today.ToString("yyyy-MM-dd");
            TestEnv.Send("DOWNLOADXXBBYTime", new { hqrqStart = today, hqrqEnd = today });

            var byTime = TestEnv.Returned(m => (string)m["Data"]["InvoiceType"] == InvoiceReturnResultEnum.DOWNLOADREDINFOBYTIME.ToString()).Last();
            Assert.Contains(resBillNo, (string)byTime["Data"]["Content"]);

            TestEnv.Send("UndoRedinfo", new { resBillNo, fpqqlsh = lsh });

            Assert.Equal("0000", (string)TestEnv.Returned(m => (string)m["Data"]["InvoiceType"] == InvoiceReturnResultEnum.UndoRedInfo.ToString()).Last()["Data"]["Code"]);
            Assert.Equal(InvoiceHisEnum.FinishedUndoRedInfo.ToString(), Db.GetInstance().GetInvoiceHisByFpqqlsh(lsh).Status);

            // 已撤销的信息表再撤销：设备报错，回传失败
            TestEnv.Send("UndoRedinfo", new { resBillNo, fpqqlsh = lsh });

            Assert.Equal(InvoiceHisEnum.UndoRedInfoFailed.ToString(), Db.GetInstance().GetInvoiceHisByFpqqlsh(lsh).Status);
        }
    }
}
