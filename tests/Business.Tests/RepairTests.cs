using System;
using System.Data.SQLite;
using System.IO;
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
            WriteTaxSoftwareInvoice(found, "032002000999", "00000077");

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

        /// <summary>
        /// 航信开票软件的发票库（新版目录：开票软件目录\税号.机器编号\bin\xxfp.db）中记一张已开发票
        /// </summary>
        private static void WriteTaxSoftwareInvoice(string fpqqlsh, string fpdm, string fphm)
        {
            var device = AbstractTaxDevice.GetTaxDevice();
            var folder = Path.Combine(TestEnv.SoftFolder, device.Nsrsbh + "." + device.TaxDeviceID, "bin");
            Directory.CreateDirectory(folder);
            using (var connection = new SQLiteConnection("Data Source=" + Path.Combine(folder, "xxfp.db") + ";Version=3"))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "create table if not exists xxfp(fpzl text, fpdm text, fphm text, kprq text, MW text, jym text, jqbh text, bz text, fpqqlsh text);"
                        + "insert into xxfp values('p', @fpdm, @fphm, @kprq, 'mw', '12345678901234567890', '499000000001', '', @fpqqlsh)";
                    command.Parameters.AddWithValue("@fpdm", fpdm);
                    command.Parameters.AddWithValue("@fphm", fphm);
                    command.Parameters.AddWithValue("@kprq", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    command.Parameters.AddWithValue("@fpqqlsh", fpqqlsh);
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
