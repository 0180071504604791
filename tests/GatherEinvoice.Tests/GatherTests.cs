/*
 * Builds SQLite invoice databases in the layouts of the HX and BW billing software, runs the
 * matching gatherers over May 2024 and checks both the field mapping and the batched upload to the
 * platform. Each range runs from 1 May to one second before 1 June, so the rows dated in June are
 * always left out. Every database builder deletes and rebuilds its file, so tests do not depend on
 * run order even though the fixture folder is shared. Uploads succeed only for a gather serial
 * that the test has first registered on the platform.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using peldavik.windows.dzfp.BWDBReader;
using Platform;
using Xunit;

namespace peldavik.windows.dzfp.GatherEinvoice.Tests
{
    /// <summary>
    /// 采集一个月的已开发票并分批上传到平台
    /// </summary>
    [Collection("gather")]
    public class GatherTests
    {
        private readonly GatherEnv env;

        public GatherTests(GatherEnv env)
        {
            this.env = env;
        }

        /// <summary>
        /// Encodes the text as GBK bytes and then as Base64; the tests expect the gatherer to
        /// return the decoded text, e.g. fpMw "密文1".
        /// </summary>
        private static string Gbk64(string text)
        {
            return Convert.ToBase64String(Encoding.GetEncoding("gbk").GetBytes(text));
        }

        /// <summary>
        /// 航信开票软件的发票库：5 月 60 张普票（每张一行明细）、1 张作废的专票，6 月 1 张
        /// </summary>
        private string CreateHXDatabase()
        {
            // Layout: SoftFolder/<tax number>.<machine number>/bin/xxfp.db.
            var file = Path.Combine(env.SoftFolder, GatherEnv.Nsrsbh + "." + GatherEnv.Jqbh, "bin", "xxfp.db");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Removed first because the plain create table statements below fail if the tables
            // already exist.
            if (File.Exists(file))
            {
                File.Delete(file);
            }
            using (var conn = new SQLiteConnection("Data Source=" + file))
            {
                conn.Open();
                // One column list serves both detail tables; xxfp_xhqd is created but left empty.
                const string mx = "(fpzl TEXT, fpdm TEXT, fphm TEXT, fphxz TEXT, ggxh TEXT, se REAL, slv REAL, JLDW TEXT, dj TEXT, spmc TEXT, je REAL, sl TEXT, FLBM TEXT, fpmxxh TEXT, LSLVBS TEXT, YHSM TEXT)";
                Execute(conn, "create table xxfp (fpzl TEXT, fpdm TEXT, fphm TEXT, kprq TEXT, zfrq TEXT, qdbz TEXT, fhr TEXT, hjje REAL, hjse REAL, jqbh TEXT, jym TEXT, skr TEXT, MW TEXT, "
                    + "GFDZDH TEXT, GFMC TEXT, GFSH TEXT, GFYHZH TEXT, XFDZDH TEXT, XFMC TEXT, XFSH TEXT, XFYHZH TEXT, KPR TEXT, LZDMHM TEXT, bz TEXT, ZFBZ TEXT, YYSBZ TEXT)");
                Execute(conn, "create table xxfp_mx " + mx);
                Execute(conn, "create table xxfp_xhqd " + mx);
                // Rows 1 to 60 are type "p" in May, row 61 is a voided "s" invoice in May, and row
                // 62 falls in June.
                for (int i = 1; i <= 62; i++)
                {
                    var fpzl = i == 61 ? "s" : "p";
                    // The day is 1 + i % 30, so i = 1 gives 2 May, i = 30 and i = 60 give 1 May,
                    // and every row but the last stays within May.
                    var kprq = i == 62 ? "2024-06-02 09:00:00" : new DateTime(2024, 5, 1 + i % 30, 10, 0, 0).ToString("yyyy-MM-dd HH:mm:ss");
                    // For example, i = 1 gives invoice number "00001001".
                    var fphm = (1000 + i).ToString("00000000");
                    // Totals 100 + 13 are expected back as jshj 113; the all-zero buyer tax number
                    // is expected to come out as an empty gmfNsrsbh, and zfrq is set only for the
                    // voided row.
                    Execute(conn, "insert into xxfp values (@fpzl, '032002000111', @fphm, @kprq, @zfrq, ' 0', '复核人', 100, 13, @jqbh, '12345678901234567890', '收款人', @mw, "
                        + "'南京市 025-1', @gfmc, '000000000000000', '工行 1', '北京市 010-1', '销方公司', @xfsh, '建行 2', '开票人', '', @bz, @zfbz, '0000000000000')",
                        "@fpzl", fpzl, "@fphm", fphm, "@kprq", kprq, "@zfrq", i == 61 ? "2024-05-20 10:00:00" : null, "@jqbh", GatherEnv.Jqbh,
                        "@mw", Gbk64("密文" + i), "@gfmc", "购方" + i, "@xfsh", GatherEnv.Nsrsbh, "@bz", Gbk64("备注" + i), "@zfbz", i == 61 ? "1" : "0");
                    // One detail line per invoice, joined by type, code and number.
                    Execute(conn, "insert into xxfp_mx values (@fpzl, '032002000111', @fphm, '0', 'A', 13, 0.13, '次', '50', '服务费', 100, '2', '3040201', '1', '', '')",
                        "@fpzl", fpzl, "@fphm", fphm);
                }
            }
            return file;
        }

        /// <summary>
        /// Arguments come in name/value pairs; a null value is sent as DBNull.Value, and an odd
        /// count throws on the missing value.
        /// </summary>
        private static void Execute(SQLiteConnection conn, string sql, params object[] args)
        {
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                for (int i = 0; i < args.Length; i += 2)
                {
                    cmd.Parameters.AddWithValue((string)args[i], args[i + 1] ?? DBNull.Value);
                }
                cmd.ExecuteNonQuery();
            }
        }

        [Fact]
        public void HXMonthIsGatheredAndUploadedInBatches()
        {
            CreateHXDatabase();
            var start = new DateTime(2024, 5, 1);
            // Type 1 selects the "p" rows, so the voided "s" row and the June row are both left
            // out.
            IGatherData gather = new GatherHXNormalInvoice(env.SoftFolder, start, start.AddMonths(1).AddSeconds(-1), GatherEnv.Nsrsbh, GatherEnv.Jqbh, 1);

            var datas = gather.GetEinvoiceDatas();

            Assert.Equal(60, datas.Count);
            var first = datas.Single(d => d.fpHm == "00001001");
            Assert.Equal("1", first.fplx);
            // Compare the voided special invoice, which the HX test expects to give fpjz "1".
            Assert.Equal("0", first.fpjz);
            Assert.Equal("N", first.zfbz);
            Assert.Equal("0", first.kplx);
            Assert.Equal(113, first.jshj);
            Assert.Equal("密文1", first.fpMw);
            Assert.Equal("备注1", first.bz);
            Assert.Equal(string.Empty, first.gmfNsrsbh);
            var item = Assert.Single(first.items);
            Assert.Equal("服务费", item.xmmc);
            Assert.Equal(100, item.xmje);
            Assert.Equal(0.13, item.sl);

            // The platform accepts uploads only for a registered serial and drops it once the last
            // batch arrives, as checked at the end.
            env.Platform.GatherSerials.Add("serial-hx");
            Assert.True(PrivateApi.SendEinvoiceDatas(datas, "serial-hx"));

            var batches = env.Platform.EinvoiceBatches.Where(b => (string)b["gatherSerial"] == "serial-hx").ToList();
            // Sixty records are sent in batches of 50 and then 10, with isLast set only on the
            // final one.
            Assert.Equal(new[] { 50, 10 }, batches.Select(b => b["datas"].Count()));
            Assert.Equal(new[] { false, true }, batches.Select(b => (bool)b["isLast"]));
            Assert.All(batches, b => Assert.Equal(GatherEnv.Nsrsbh, (string)b["nsrsbh"]));
            Assert.All(batches, b => Assert.Equal(GatherEnv.Jqbh, (string)b["taxMechCode"]));
            // The batches carry no invoice number twice.
            Assert.Equal(60, batches.SelectMany(b => b["datas"]).Select(d => (string)d["fpHm"]).Distinct().Count());
            Assert.DoesNotContain(env.Platform.GatherSerials, s => s == "serial-hx");
        }

        /// <summary>
        /// 百望开票软件的发票库（日期存为天数）：5 月 55 张电子普票和 1 张没有自己明细的红票，6 月 1 张
        /// </summary>
        private string CreateBWDatabase()
        {
            // Layout: <dir>/<tax number>/<skpbh>.db.
            var dir = Path.Combine(env.Folder, "soft", "BW");
            const string skpbh = "661234567899";
            var file = Path.Combine(dir, GatherEnv.Nsrsbh, skpbh + ".db");
            if (File.Exists(file))
            {
                File.Delete(file);
            }
            // 由开票软件数据库组件建出表结构
            Assert.True(BWDBHelper.QueryTable("select count(*) from zzs_fpkj", dir, GatherEnv.Nsrsbh, skpbh, out _));
            // Dates are stored as days since this base, e.g. 2 May 2024 10:00 is 45414 plus 10/24,
            // about 45414.4167.
            var day0 = new DateTime(1899, 12, 30);
            using (var conn = new SQLiteConnection("Data Source=" + file))
            {
                conn.Open();
                // Rows 1 to 55 are blue invoices in May, row 56 is a red invoice dated 27 May that
                // points back at 00002001, and row 57 falls in June.
                for (int i = 1; i <= 57; i++)
                {
                    var red = i == 56;
                    var kprq = i == 57 ? new DateTime(2024, 6, 3, 9, 0, 0) : new DateTime(2024, 5, 1 + i % 30, 10, 0, 0);
                    var fphm = (2000 + i).ToString("00000000");
                    Execute(conn, "insert into zzs_fpkj (fpzl_dm, fpdm, fphm, kprq, fpzt, qdbz, bz, jym, skm, yfpdm, yfphm, gf_nsrmc, gf_nsrsbh, xf_nsrmc, xf_nsrsbh, hjje, se, jshj, skpbh, kpr, ncpbz) "
                        + "values ('026', '032002000222', @fphm, @kprq, @fpzt, '0', '备注', '11112222333344445555', 'skm', @yfpdm, @yfphm, @gfmc, '91310000MA1FL0001X', '销方公司', @xfsh, @hjje, @se, @jshj, @skpbh, '开票人', '')",
                        "@fphm", fphm, "@kprq", (kprq - day0).TotalDays, "@fpzt", red ? "1" : "0", "@yfpdm", red ? "032002000222" : "", "@yfphm", red ? "00002001" : "",
                        "@gfmc", "购方" + i, "@xfsh", GatherEnv.Nsrsbh, "@hjje", red ? -100.0 : 100.0, "@se", red ? -13.0 : 13.0, "@jshj", red ? -113.0 : 113.0, "@skpbh", skpbh);
                    // The red invoice gets no detail row, so its items must come from the original
                    // blue invoice.
                    if (!red)
                    {
                        Execute(conn, "insert into zzs_fpkj_mx (fpdm, fphm, fpmxxh, fphxz, spmc, ggxh, jldw, spsl, spdj, je, sl, se, scbm, mslx, yhzc) "
                            + "values ('032002000222', @fphm, '1', '0', '咨询费', 'B', '次', '1', '100', 100, 0.13, 13, '3040202', '', '')", "@fphm", fphm);
                    }
                }
            }
            return dir;
        }

        [Fact]
        public void BWMonthIsGatheredAndUploadedInBatches()
        {
            var dir = CreateBWDatabase();
            var start = new DateTime(2024, 5, 1);
            IGatherData gather = new GatherNormalBW(dir, start, start.AddMonths(1).AddSeconds(-1), GatherEnv.Nsrsbh, "661234567899", 1);

            var datas = gather.GetEinvoiceDatas();

            // 55 blue invoices plus the red one; the June invoice is left out.
            Assert.Equal(56, datas.Count);
            var blue = datas.Single(d => d.fpHm == "00002001");
            Assert.Equal("1", blue.fplx);
            Assert.Equal("0", blue.kplx);
            Assert.Equal("N", blue.zfbz);
            // The stored day count converts back to 2 May 2024 10:00 for i = 1.
            Assert.Equal(new DateTime(2024, 5, 2, 10, 0, 0), blue.kprq);
            Assert.Equal("咨询费", Assert.Single(blue.items).xmmc);
            // 红票没有自己的明细，取原蓝票的明细
            var red = datas.Single(d => d.fpHm == "00002056");
            Assert.Equal("1", red.kplx);
            Assert.Equal(-113, red.jshj);
            Assert.Equal("咨询费", Assert.Single(red.items).xmmc);

            env.Platform.GatherSerials.Add("serial-bw");
            Assert.True(PrivateApi.SendEinvoiceDatas(datas, "serial-bw"));

            var batches = env.Platform.EinvoiceBatches.Where(b => (string)b["gatherSerial"] == "serial-bw").ToList();
            // 56 records go up as 50 and then 6.
            Assert.Equal(new[] { 50, 6 }, batches.Select(b => b["datas"].Count()));
            Assert.Equal(new[] { false, true }, batches.Select(b => (bool)b["isLast"]));
            // 类型表里没有的发票类型：一张也不采集
            Assert.Empty(new GatherNormalBW(dir, start, start.AddMonths(1).AddSeconds(-1), GatherEnv.Nsrsbh, "661234567899", 15).GetEinvoiceDatas());
        }

        [Fact]
        public void BWMotorInvoicesOfTheMonthAreGathered()
        {
            // The shared BW builder runs first so the motor-invoice table exists in a fresh
            // database.
            var dir = CreateBWDatabase();
            var file = Path.Combine(dir, GatherEnv.Nsrsbh, "661234567899.db");
            using (var conn = new SQLiteConnection("Data Source=" + file))
            {
                conn.Open();
                // 这个版本的机动车发票表日期存为文本
                foreach (var row in new[] { new[] { "00003001", "2024-05-10 10:00:00", "0" }, new[] { "00003002", "2024-05-11 10:00:00", "3" }, new[] { "00003003", "2024-06-01 10:00:00", "0" } })
                {
                    Execute(conn, "insert into jdc_fpkj (fpdm, fphm, kprq, fpzt, zzssl, bhsj, zzsse, cllx, cpxh, cjhm, ghdw, gfnsrsbh, zjhm, skpbh, xf_nsrmc, xf_nsrsbh, yfpdm, yfphm, scbm) "
                        + "values ('132001920010', @fphm, @kprq, @fpzt, 0.13, 100000, 13000, '轿车', 'XH-1', 'LVIN0001', '购车人', '', '320100199001010011', '661234567899', '销方公司', @xfsh, '', '', '1090305')",
                        "@fphm", row[0], "@kprq", row[1], "@fpzt", row[2], "@xfsh", GatherEnv.Nsrsbh);
                }
            }
            var start = new DateTime(2024, 5, 1);

            // Type 5 selects motor invoices; the June row is left out.
            var datas = new GatherJDCBW(dir, start, start.AddMonths(1).AddSeconds(-1), GatherEnv.Nsrsbh, "661234567899", 5).GetEinvoiceDatas();

            Assert.Equal(new[] { "00003001", "00003002" }, datas.Select(d => d.fpHm).OrderBy(h => h));
            var motor = datas.Single(d => d.fpHm == "00003001");
            Assert.Equal("5", motor.fplx);
            Assert.Equal("N", motor.zfbz);
            // 113000 is the 100000 net price plus 13000 tax.
            Assert.Equal(113000, motor.jshj);
            Assert.Equal("LVIN0001", Assert.Single(motor.items).detailMotor.cjhm);
            // The row stored with fpzt "3" is expected to come out with zfbz "Y".
            Assert.Equal("Y", datas.Single(d => d.fpHm == "00003002").zfbz);
        }

        [Fact]
        public void BWUsedCarInvoicesOfTheMonthAreGathered()
        {
            var dir = CreateBWDatabase();
            var file = Path.Combine(dir, GatherEnv.Nsrsbh, "661234567899.db");
            using (var conn = new SQLiteConnection("Data Source=" + file))
            {
                conn.Open();
                // 二手车发票表由开票软件数据库组件建出（日期存为文本）
                foreach (var row in new[] { new[] { "00004001", "2024-05-12 10:00:00", "0" }, new[] { "00004002", "2024-05-13 10:00:00", "1" }, new[] { "00004003", "2024-06-01 10:00:00", "0" } })
                {
                    // ZFBZ "1" on the second row is expected to come out as zfbz "Y".
                    Execute(conn, "insert into ESC_FPKJ (FPDM, FPHM, KPRQ, SKM, GF_DW, GF_DM, CLLX, CLSBH, CPXH, JSHJ, ESC_MC, ESC_SBH, ESC_DZ, ESC_DH, KPR, ZFBZ, SCBM) "
                        + "values ('032002000155', @fphm, @kprq, 'skm', '买车人', '320100199001010022', '轿车', 'LVIN0002', 'XH-2', 85000, '二手车市场', @xfsh, '南京市', '025-2', '开票人', @zfbz, '1090306')",
                        "@fphm", row[0], "@kprq", row[1], "@zfbz", row[2], "@xfsh", GatherEnv.Nsrsbh);
                }
            }
            var start = new DateTime(2024, 5, 1);

            var datas = new GatherESCBW(dir, start, start.AddMonths(1).AddSeconds(-1), GatherEnv.Nsrsbh, "661234567899", 15).GetEinvoiceDatas();

            Assert.Equal(new[] { "00004001", "00004002" }, datas.Select(d => d.fpHm).OrderBy(h => h));
            var car = datas.Single(d => d.fpHm == "00004001");
            Assert.Equal("15", car.fplx);
            Assert.Equal("N", car.zfbz);
            // hjje is taken from the stored JSHJ of 85000.
            Assert.Equal(85000, car.hjje);
            Assert.Equal("二手车市场", car.xsfMc);
            // The seller's address and phone are joined with one space.
            Assert.Equal("南京市 025-2", car.xsfDzdh);
            Assert.Equal("LVIN0002", Assert.Single(car.items).detailMotor.cjhm);
            Assert.Equal("Y", datas.Single(d => d.fpHm == "00004002").zfbz);
        }

        [Fact]
        public void HXVoidedSpecialInvoiceIsGatheredByItsType()
        {
            CreateHXDatabase();
            var start = new DateTime(2024, 5, 1);

            // Type 4 picks out only the voided "s" row 61 from the same database.
            var datas = new GatherHXNormalInvoice(env.SoftFolder, start, start.AddMonths(1).AddSeconds(-1), GatherEnv.Nsrsbh, GatherEnv.Jqbh, 4).GetEinvoiceDatas();

            var special = Assert.Single(datas);
            Assert.Equal("00001061", special.fpHm);
            Assert.Equal("4", special.fplx);
            Assert.Equal("1", special.fpjz);
            Assert.Equal("Y", special.zfbz);
            // 类型表里没有的发票类型：一张也不采集
            Assert.Empty(new GatherHXNormalInvoice(env.SoftFolder, start, start.AddMonths(1).AddSeconds(-1), GatherEnv.Nsrsbh, GatherEnv.Jqbh, 15).GetEinvoiceDatas());
        }

        [Fact]
        public void RefusedUploadIsReportedAsGatherFail()
        {
            CreateHXDatabase();
            var start = new DateTime(2024, 5, 1);
            var datas = new GatherHXNormalInvoice(env.SoftFolder, start, start.AddMonths(1).AddSeconds(-1), GatherEnv.Nsrsbh, GatherEnv.Jqbh, 1).GetEinvoiceDatas();

            // 平台没有下发这个流水号，拒收
            Assert.False(PrivateApi.SendEinvoiceDatas(datas, "serial-unknown"));
            PrivateApi.GatherFail("serial-unknown");

            // The failure report carries the serial in the query string.
            Assert.Contains(env.Platform.ReceivedOn(PlatformServer.GatherFailPath), r => r.Query["gatherSerial"] == "serial-unknown");
        }

        [Fact]
        public void MissingHXDatabaseGivesNoData()
        {
            var start = new DateTime(2024, 5, 1);

            // The "nosoft" folder is never created, so no database exists there.
            var gather = new GatherHXNormalInvoice(Path.Combine(env.Folder, "nosoft"), start, start.AddMonths(1), GatherEnv.Nsrsbh, GatherEnv.Jqbh, 1);

            // A missing database yields null, not an empty list.
            Assert.Null(gather.GetEinvoiceDatas());
        }
    }
}
