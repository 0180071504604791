using System;
using System.IO;
using System.Linq;
using System.Text;
using peldavik.windows.dzfp.Business.Service;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Enums;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.DB;
using peldavik.windows.dzfp.Net.MQ;
using Xunit;

namespace Business.Tests
{
    /// <summary>
    /// 开票结果文件监听：文件 -> 本地库 + MQ回传，文件移到 _bak
    /// </summary>
    [Collection("Business")]
    public class FileListenerTests
    {
        [Fact]
        public void EInvoiceResultFile_MovesApplyToHistory_ReportsAndBacksUp()
        {
            var folder = Path.Combine(TestEnv.Root, "output-einvoice");
            AppConfigHelper.GetInstance().ConfigFile["OutputFolder"] = folder;
            var lsh = TestEnv.NewSerial();
            Db.GetInstance().InsertInvoiceApply(new[] { new InvoiceApply { Fpqqlsh = lsh, Fpjz = "0", Fplx = 1, Status = InvoiceApplyEnum.开票中.ToString(), Data = "<business/>", Ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") } });
            var listener = new EinvoiceFileListenerService(null);
            Assert.True(listener.Start());
            try
            {
                var xml = "<?xml version=\"1.0\" encoding=\"gbk\"?><business><RESPONSE_COMMON_FPKJ><FPQQLSH>" + lsh + "</FPQQLSH><FP_DM>032002000111</FP_DM><FP_HM>00000888</FP_HM>"
                    + "<KPRQ>20240105093000</KPRQ><RETURNCODE>0000</RETURNCODE><RETURNMSG>开具成功</RETURNMSG></RESPONSE_COMMON_FPKJ></business>";
                Drop(folder, lsh + ".xml", xml);

                var msg = TestEnv.Returned(lsh).Single();
                Assert.Equal(ContextEnum.Invoice.ToString(), (string)msg["Context"]["type"]);
                Assert.Equal(InvoiceReturnResultEnum.EInvoice.ToString(), (string)msg["Data"]["InvoiceType"]);
                Assert.Equal(xml, (string)msg["Data"]["Content"]);
                var his = Db.GetInstance().GetInvoiceHisByFpqqlsh(lsh);
                Assert.Equal("00000888", his.Fphm);
                Assert.Equal(InvoiceHisEnum.正在生成版式文件.ToString(), his.Status);
                Assert.True(TestEnv.WaitFor(() => File.Exists(Path.Combine(folder + "_bak", lsh + ".xml")) && !File.Exists(Path.Combine(folder, lsh + ".xml"))));
            }
            finally
            {
                Assert.True(listener.Stop());
            }
        }

        [Fact]
        public void PaperFailureLine_MarksApplyFailedAndReports()
        {
            var folder = Path.Combine(TestEnv.Root, "output-paper");
            AppConfigHelper.GetInstance().ConfigFile["PaperOutputFolder"] = folder;
            var lsh = TestEnv.NewSerial();
            Db.GetInstance().InsertInvoiceApply(new[] { new InvoiceApply { Fpqqlsh = lsh, Fpjz = "1", Fplx = 3, Status = InvoiceApplyEnum.开票中.ToString(), Data = "<Kp/>", Ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") } });
            var listener = new PaperFileListenerService(null);
            Assert.True(listener.Start());
            try
            {
                Drop(folder, "result.txt", "[2024-01-05 09:30:00] 单据号:" + lsh + ",开具结果:0,开具失败原因:发票已用完" + Environment.NewLine);

                var msg = TestEnv.Returned(lsh).Single();
                Assert.Equal(InvoiceReturnResultEnum.PrintTicket.ToString(), (string)msg["Data"]["InvoiceType"]);
                Assert.Equal("发票已用完", (string)msg["Data"]["Msg"]);
                Assert.True(TestEnv.WaitFor(() => Db.GetInstance().GetInvoiceApplyByFpqqlsh(lsh).Status == InvoiceApplyEnum.Fail.ToString()));
                Assert.Null(Db.GetInstance().GetInvoiceHisByFpqqlsh(lsh));
            }
            finally
            {
                Assert.True(listener.Stop());
            }
        }

        /// <summary>
        /// 税控软件写好结果文件后放入结果目录（先写在目录外，整个移入）
        /// </summary>
        private static void Drop(string folder, string name, string content)
        {
            var temp = Path.Combine(TestEnv.Root, name);
            File.WriteAllText(temp, content, Encoding.GetEncoding("GBK"));
            File.Move(temp, Path.Combine(folder, name));
        }
    }
}
