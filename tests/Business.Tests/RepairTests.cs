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
    /// 数据修复：开票中超过一分钟的申请，在航信开票软件数据库中找到则按开具成功处理，找不到则按未开出回传失败；
    /// 数据库中没有、税控设备上按预览代码号码查到且与请求报文一致的也按开具成功处理；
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
                new InvoiceApply { Fpqqlsh = found, Fpjz = "0", Fplx = 1, Status = InvoiceApplyEnum.开票中.ToString(), Data = TestEnv.InvoiceXml(1, "购方丁", "10.00", "1.30"), Ts = ts },
                new InvoiceApply { Fpqqlsh = missing, Fpjz = "0", Fplx = 1, Status = InvoiceApplyEnum.开票中.ToString(), Data = TestEnv.InvoiceXml(1, "购方戊", "10.00", "1.30"), Ts = ts }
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
        public void InProcessRequest_IssuedOnDeviceOnly_RepairedFromDevice()
        {
            var lsh = TestEnv.NewSerial();
            var data = TestEnv.InvoiceXml(1, "购方庚", "20.00", "2.60");
            var device = AbstractTaxDevice.GetTaxDevice();
            var pre = device.GetCurFpInfo(FPLX.EinvoiceCommon);
            // 设备已开出而结果未回写：税控软件数据库里没有这张发票
            device.OpenInvoice(data, FPLX.EinvoiceCommon);
            Db.GetInstance().InsertInvoiceApply(new[] { new InvoiceApply { Fpqqlsh = lsh, Fpjz = "0", Fplx = 1, Status = InvoiceApplyEnum.开票中.ToString(), Data = data,
                PreFPDM = pre.InvTypeCode, PreFPHM = pre.InvNum, Ts = DateTime.Now.AddMinutes(-2).ToString("yyyy-MM-dd HH:mm:ss") } });

            DataRepair.DoRepair();

            var content = XDocument.Parse((string)TestEnv.Returned(lsh).Single()["Data"]["Content"]);
            Assert.Equal("0000", content.Descendants("RETURNCODE").Single().Value);
            Assert.Equal(pre.InvNum, content.Descendants("FP_HM").Single().Value);
            Assert.Equal(pre.InvTypeCode, Db.GetInstance().GetInvoiceHisByFpqqlsh(lsh).Fpdm);
        }

        [Fact]
        public void RepeatedRequest_AlreadyInTaxSoftwareDb_ReportedWithoutIssuingAgain()
        {
            var lsh = TestEnv.NewSerial();
            // 修复时按电子发票请求的报文比对已开出的发票
            var data = TestEnv.InvoiceXml(1, "购方己", "10.00", "1.30");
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
