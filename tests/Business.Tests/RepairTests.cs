using System;
using System.Linq;
using System.Xml.Linq;
using peldavik.windows.dzfp.Business;
using peldavik.windows.dzfp.Contract.Enums;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.DB;
using Xunit;

namespace Business.Tests
{
    /// <summary>
    /// C9 数据修复：开票中超过一分钟的申请，在航信开票软件数据库中找到则按开具成功处理，找不到则按未开出回传失败
    /// </summary>
    [Collection("Business")]
    public class RepairTests
    {
        [Fact]
        public void InProcessRequests_RepairedFromTaxSoftwareDb_OrReportedNotIssued()
        {
            var found = TestEnv.NewSerial();
            var missing = TestEnv.NewSerial();
            var ts = DateTime.Now.AddMinutes(-2).ToString("yyyy-MM-dd HH:mm:ss");
            Db.GetInstance().InsertInvoiceApply(new[]
            {
                new InvoiceApply { Fpqqlsh = found, Fpjz = "0", Fplx = 1, Status = InvoiceApplyEnum.开票中.ToString(), Data = TestEnv.InvoiceXml("购方丁", "10.00", "1.30"), Ts = ts },
                new InvoiceApply { Fpqqlsh = missing, Fpjz = "0", Fplx = 1, Status = InvoiceApplyEnum.开票中.ToString(), Data = TestEnv.InvoiceXml("购方戊", "10.00", "1.30"), Ts = ts }
            });
            TaxSoftwareDb.Add(found, "032002000999", "00000077", DateTime.Now);

            DataRepair.DoRepair();

            var content = XDocument.Parse((string)TestEnv.Returned(found).Single()["Data"]["Content"]);
            Assert.Equal("00000077", content.Descendants("FP_HM").Single().Value);
            Assert.Equal("0000", content.Descendants("RETURNCODE").Single().Value);
            var his = Db.GetInstance().GetInvoiceHisByFpqqlsh(found);
            Assert.Equal("032002000999", his.Fpdm);
            Assert.Null(Db.GetInstance().GetInvoiceApplyByFpqqlsh(found));

            var failed = TestEnv.Returned(missing).Single();
            Assert.Equal("9999", (string)failed["Data"]["Code"]);
            Assert.Contains("发票未开出，请重新开票", (string)failed["Data"]["Content"]);
            Assert.Equal(InvoiceApplyEnum.Fail.ToString(), Db.GetInstance().GetInvoiceApplyByFpqqlsh(missing).Status);
        }
    }
}
