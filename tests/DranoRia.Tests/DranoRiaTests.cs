/*
 * Drives the EVNOLIO.Print operation classes against a SQLite state database named by
 * NISEC_SKSC_DB. Each test gets a new temp folder and database seeded with a device table holding
 * the tax id and key password, so stock and numbering start the same in every test. CSSZ.Operate
 * must run before issuing, and issuing without it fails. Most tests issue one invoice through
 * issue and then read, void, print, count stock or request a red-letter form for it on the same
 * key.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;
using EVNOLIO.Print;

namespace DranoRia.Tests
{
    /// <summary>
    /// DranoRia（BW 税控服务器钥匙）对 NISEC_SKSC 代替品，每个测试一个临时状态库
    /// </summary>
    public class DranoRiaTests : IDisposable
    {
        /// <summary>
        /// This value goes into the seeded device row and into the seller tax id of bill, so both
        /// sides agree.
        /// </summary>
        private const string Nsrsbh = "91320100MA1KEY099Z";
        /// <summary>
        /// CSSZ.Operate succeeds only with this password. Another password throws.
        /// </summary>
        private const string KeyPwd = "12345678";
        private const string Kpzdbs = "KP01";
        private readonly string dir;

        public DranoRiaTests()
        {
            // A GUID-named folder keeps each test's database apart, and the environment variable
            // points the code under test at it.
            dir = Path.Combine(Path.GetTempPath(), "dranoria_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string db = Path.Combine(dir, "sksc.db");
            Environment.SetEnvironmentVariable("NISEC_SKSC_DB", db);
            using (var conn = new SQLiteConnection("Data Source=" + db))
            {
                conn.Open();
                // Creates the key-value device table and its two rows in one command.
                new SQLiteCommand($"create table device(k primary key, v); insert into device values('nsrsbh','{Nsrsbh}'),('keypwd','{KeyPwd}')", conn).ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            // The environment variable stays set, and the next constructor overwrites it.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Returns one electronic request for a given serial, for 100.00 plus 13.00 tax, totalling
        /// 113.00.
        /// </summary>
        private static string bill(string fpqqlsh)
        {
            return $@"<business><REQUEST_COMMON_FPKJ><COMMON_FPKJ_FPT><FPQQLSH>{fpqqlsh}</FPQQLSH><KPLX>0</KPLX><YFP_DM></YFP_DM><YFP_HM></YFP_HM>
<BMB_BBH>33.0</BMB_BBH><XSF_NSRSBH>{Nsrsbh}</XSF_NSRSBH><XSF_MC>销方公司</XSF_MC><XSF_DZDH></XSF_DZDH><XSF_YHZH></XSF_YHZH>
<GMF_NSRSBH>91110000000000001A</GMF_NSRSBH><GMF_MC>购方公司</GMF_MC><GMF_DZDH></GMF_DZDH><GMF_YHZH></GMF_YHZH><KPR>张三</KPR><SKR></SKR><FHR></FHR><BZ></BZ>
<HJJE>100.00</HJJE><HJSE>13.00</HJSE><JSHJ>113.00</JSHJ></COMMON_FPKJ_FPT><COMMON_FPKJ_XMXXS><COMMON_FPKJ_XMXX><FPHXZ>0</FPHXZ><SPBM>1060201070000000000</SPBM>
<ZXBM></ZXBM><YHZCBS>0</YHZCBS><ZZSTSGL></ZZSTSGL><LSLBS></LSLBS><XMMC>办公用品</XMMC><GGXH></GGXH><DW>箱</DW><XMDJ>100</XMDJ><XMSL>1</XMSL>
<XMJE>100.00</XMJE><SL>0.13</SL><SE>13.00</SE></COMMON_FPKJ_XMXX></COMMON_FPKJ_XMXXS></REQUEST_COMMON_FPKJ></business>";
        }

        private static Fpxx issue(FPLX fplx)
        {
            // Parsing yields a list, and the first entry is the invoice. The bill carries no
            // kpzdbs, so it is set before FPKJ.Operate fills the code, number, date and mw on the
            // same object.
            Fpxx fpxx = Fpxx.ParseDZDjFile(fplx, bill(Guid.NewGuid().ToString("N")), ZYFP_LX.ZYFP)[0];
            fpxx.kpzdbs = Kpzdbs;
            FPKJ.Operate(fpxx);
            return fpxx;
        }

        [Fact]
        public void ServerSettings_AreNeededBeforeIssuing()
        {
            // Issuing before any server settings fails with 未设置服务器参数.
            var ex = Assert.ThrowsAny<Exception>(() => issue(FPLX.DZFP));
            Assert.Contains("未设置服务器参数", ex.Message);
            // Settings with a wrong key password are rejected.
            Assert.ThrowsAny<Exception>(() => CSSZ.Operate("127.0.0.1", "8443", "00000000"));

            CSSZ.Operate("127.0.0.1", "8443", KeyPwd, true);

            Assert.NotEmpty(issue(FPLX.DZFP).fphm);
        }

        [Fact]
        public void Issue_TakesTheNextNumberOfTheKey()
        {
            CSSZ.Operate("127.0.0.1", "8443", KeyPwd);
            SKPXXCX key = SKPXXCX.Operate(KeyPwd);
            // Reads the key's current code and number for type "026" before issuing. The issued
            // electronic invoice must take exactly those.
            GPXXCX before = GPXXCX.Operate(key.nsrsbh, Kpzdbs, "026", "0", "");

            Fpxx fpxx = issue(FPLX.DZFP);

            Assert.Equal(Nsrsbh, key.nsrsbh);
            Assert.Equal(before.dqfpdm, fpxx.fpdm);
            Assert.Equal(before.dqfphm, fpxx.fphm);
            // kprq is a 14-character date-time.
            Assert.Equal(14, fpxx.kprq.Length);
            Assert.False(string.IsNullOrEmpty(fpxx.mw));
        }

        [Fact]
        public void Query_ReadsTheInvoiceFromTheKey()
        {
            CSSZ.Operate("127.0.0.1", "8443", KeyPwd);
            Fpxx fpxx = issue(FPLX.DZFP);

            // The read-back is keyed by terminal, type code, code and number. An unknown number
            // throws instead of returning null.
            Fpxx back = FPCX.Operate(Kpzdbs, "026", fpxx.fpdm, fpxx.fphm);

            Assert.Equal("购方公司", back.gfmc);
            Assert.Equal("113.00", back.jshj);
            Assert.Equal("办公用品", back.Mxxx[0][SPXX.SPMC]);
            Assert.Equal("100.00", back.Qtxm.Single()[SPXX.JE]);
            // A freshly issued invoice reads back status "0". After a void it reads "3".
            Assert.Equal("0", back.fpzt);
            Assert.ThrowsAny<Exception>(() => FPCX.Operate(Kpzdbs, "026", fpxx.fpdm, "99999999"));
        }

        [Fact]
        public void Void_MarksTheInvoiceVoidedOnce()
        {
            CSSZ.Operate("127.0.0.1", "8443", KeyPwd);
            // PTFP is queried with type "007" below.
            Fpxx fpxx = issue(FPLX.PTFP);
            fpxx.zfr = "张三";

            FPZF.Operate(fpxx);

            Assert.Equal(14, fpxx.zfsj.Length);
            Assert.Equal("3", FPCX.Operate(Kpzdbs, "007", fpxx.fpdm, fpxx.fphm).fpzt);
            // Voiding the same invoice again throws with 已作废.
            var ex = Assert.ThrowsAny<Exception>(() => FPZF.Operate(fpxx));
            Assert.Contains("已作废", ex.Message);
        }

        [Fact]
        public void Stock_CountsDownAndTakesDistributedVolumes()
        {
            CSSZ.Operate("127.0.0.1", "8443", KeyPwd);
            // The counts for type "007" are taken before one invoice is issued and a 20-copy
            // volume is distributed.
            GPXXCX before = GPXXCX.Operate(Nsrsbh, Kpzdbs, "007", "0", "");
            issue(FPLX.PTFP);
            FPLGXXFF.Operate(Kpzdbs, "007", "3200194321", "00000001", "20");

            GPXXCX after = GPXXCX.Operate(Nsrsbh, Kpzdbs, "007", "0", "");

            // One issued invoice reduces the remaining count and the distributed volume adds 20,
            // so a count of 50 before would be 69 after.
            Assert.Equal(int.Parse(before.zsyfs) - 1 + 20, int.Parse(after.zsyfs));
            // The current number moves on by one and is padded to eight digits, so "00000001"
            // becomes "00000002".
            Assert.Equal((int.Parse(before.dqfphm) + 1).ToString("D8"), after.dqfphm);
            // The distributed segment appears last in fpdxx.
            Assert.Equal("3200194321", after.fpdxx.Last()["fpdm"]);
        }

        [Fact]
        public void Print_SendsTheInvoiceToThePrinter()
        {
            CSSZ.Operate("127.0.0.1", "8443", KeyPwd);
            Fpxx fpxx = issue(FPLX.DZFP);
            // FPDY writes printer.xml under _SKSClog in the base directory. finally deletes it so
            // the next print starts without it.
            string saved = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "_SKSClog\\printer.xml");
            try
            {
                // Sets the print margins for type "026" before printing.
                YBJSZ.Operate("026", "10", "5");
                FPDY.Operate(Kpzdbs, "026", fpxx.fpdm, fpxx.fphm, "票据打印机");

                // 按文件声明的 gbk 读回打印机名
                Assert.Contains("票据打印机", File.ReadAllText(saved, System.Text.Encoding.GetEncoding("gbk")), StringComparison.Ordinal);
                // 再次打印会按 Windows 路径读回 printer.xml，这里先删掉
                File.Delete(saved);
                // Printing an unknown number throws with 发票不存在.
                var ex = Assert.ThrowsAny<Exception>(() => FPDY.Operate(Kpzdbs, "026", fpxx.fpdm, "99999999", "票据打印机"));
                Assert.Contains("发票不存在", ex.Message);
            }
            finally
            {
                File.Delete(saved);
            }
        }

        [Fact]
        public void RedLetterForm_IsApprovedOnlyForAnIssuedInvoice()
        {
            CSSZ.Operate("127.0.0.1", "8443", KeyPwd);
            Fpxx blue = issue(FPLX.ZYFP);

            var doc = new XmlDocument();
            // A request for an issued special invoice returns CODE 0000, StatusDM TZD0000 and a
            // non-empty ResBillNo.
            doc.LoadXml(HZXXB.OperateRequest(Nsrsbh, blue.fpdm, blue.fphm, Kpzdbs, "张三", "销方公司", "025-1", Nsrsbh, "销方公司", "91110000000000001A", "购方公司"));
            Assert.Equal("0000", doc.SelectSingleNode("FPXT/OUTPUT/CODE").InnerText);
            Assert.Equal("TZD0000", doc.SelectSingleNode("FPXT/OUTPUT/DATA/RedInvReqBill/StatusDM").InnerText);
            Assert.NotEmpty(doc.SelectSingleNode("FPXT/OUTPUT/DATA/RedInvReqBill/ResBillNo").InnerText);

            doc.LoadXml(HZXXB.OperateRequest(Nsrsbh, blue.fpdm, "99999999", Kpzdbs, "张三", "销方公司", "025-1", Nsrsbh, "销方公司", "91110000000000001A", "购方公司"));
            // For a number that was never issued, StatusDM comes back "3".
            Assert.Equal("3", doc.SelectSingleNode("FPXT/OUTPUT/DATA/RedInvReqBill/StatusDM").InnerText);
        }
    }
}
