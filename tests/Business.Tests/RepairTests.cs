using System;
using System.Linq;
using System.Xml.Linq;
using peldavik.windows.dzfp.Business;
using peldavik.windows.dzfp.Contract.Enums;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.DB;
using peldavik.windows.dzfp.TaxDevice;
using Xunit;

namespace Business.Tests
{
    /// <summary>
    /// C9 数据修复：开票中超过一分钟的申请，在航信开票软件数据库中找到则按开具成功处理，找不到则按未开出回传失败；
    /// 开票前：同一流水号再次下发时先修复，已开出的不再开具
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

        [Fact]
        public void RepeatedRequest_AlreadyInTaxSoftwareDb_ReportedWithoutIssuingAgain()
        {
            var lsh = TestEnv.NewSerial();
            // 电子发票请求的报文（修复时按它比对已开出的发票）
            var data = "<business><REQUEST_COMMON_FPKJ><COMMON_FPKJ_FPT><GMF_MC>购方己</GMF_MC><HJJE>10.00</HJJE><HJSE>1.30</HJSE></COMMON_FPKJ_FPT>"
                + "<COMMON_FPKJ_XMXXS><COMMON_FPKJ_XMXX><XMMC>服务费</XMMC><XMJE>10.00</XMJE><SE>1.30</SE></COMMON_FPKJ_XMXX></COMMON_FPKJ_XMXXS></REQUEST_COMMON_FPKJ></business>";
            Db.GetInstance().InsertInvoiceApply(new[] { new InvoiceApply { Fpqqlsh = lsh, Fpjz = "0", Fplx = 1, Status = InvoiceApplyEnum.开票中.ToString(), Data = data, Ts = DateTime.Now.AddMinutes(-2).ToString("yyyy-MM-dd HH:mm:ss") } });
            TaxSoftwareDb.Add(lsh, "032002000999", "00000078", DateTime.Now);
            var next = AbstractTaxDevice.GetTaxDevice().GetCurFpInfo(FPLX.EinvoiceCommon);

            TestEnv.Send("NewInvoice", new { fpqqlsh = lsh, fpjz = "0", fplx = 1, data });

            var content = XDocument.Parse((string)TestEnv.Returned(lsh).Single()["Data"]["Content"]);
            Assert.Equal("00000078", content.Descendants("FP_HM").Single().Value);
            Assert.Equal("032002000999", Db.GetInstance().GetInvoiceHisByFpqqlsh(lsh).Fpdm);
            Assert.Equal(next.InvNum, AbstractTaxDevice.GetTaxDevice().GetCurFpInfo(FPLX.EinvoiceCommon).InvNum);
        }
    }
}
