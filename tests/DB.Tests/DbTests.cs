/*
 * Drives Db against a real SQLite file, covering schema creation and upgrade, a request moving
 * from Invoice_Apply into Invoice_His, red-letter uploads, the in-process sweep, return messages,
 * print logs, low-stock warnings and behaviour when the file cannot be opened. All tests share one
 * fixture folder and the Db singleton, so rows persist from test to test. Each test therefore uses
 * its own Fpqqlsh or key prefix so that its assertions only see its own rows. Tests that point
 * ConfigFileHelper.Folder elsewhere restore it in finally, because later Db calls follow that
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Dapper;
using peldavik.windows.dzfp.Contract.Enums;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.Contract.Models.PrintModel;
using peldavik.windows.dzfp.DB;
using Xunit;

namespace DB.Tests
{
    /// <summary>
    /// The local database through Db, as the program calls it. All tests share one new
    /// clientdb.dll in a temp config folder (Db builds its schema once per process).
    /// </summary>
    public class DbTests : IClassFixture<DbFixture>
    {
        /// <summary>
        /// Ts values are written as text in this form, and the history check reads one back and
        /// compares it to the same string.
        /// </summary>
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
        private readonly DbFixture fixture;
        /// <summary>
        /// This is the same singleton whose schema the fixture constructor created in the fixture
        /// folder.
        /// </summary>
        private readonly Db db = Db.GetInstance();

        public DbTests(DbFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Negative minutes backdate a value. Now(-5) is five minutes ago, old enough for the
        /// in-process sweep, and Now(-8 * 24 * 60) is eight days ago, past the warning expiry.
        /// </summary>
        private static string Now(double minutes = 0)
        {
            return DateTime.Now.AddMinutes(minutes).ToString(TimeFormat);
        }

        /// <summary>
        /// Builds a minimal request. On InvoiceApply, Fplx is numeric, while on InvoiceHis it is a
        /// string.
        /// </summary>
        private static InvoiceApply Apply(string lsh, string status, string ts)
        {
            return new InvoiceApply { Fpqqlsh = lsh, Fpjz = "0", Fplx = 1, Status = status, Data = "<business/>", Ts = ts };
        }

        private static List<string> Columns(SQLiteConnection connection, string table)
        {
            return connection.Query<string>("select name from pragma_table_info('" + table + "')").ToList();
        }

        [Fact]
        public void Schema_IsCreatedOnNewFile()
        {
            // Opens the fixture's main file, which Db created when the fixture first called
            // GetInstance.
            using (var connection = fixture.Open(fixture.Folder))
            {
                var tables = connection.Query<string>("select name from sqlite_master where type = 'table'").ToList();
                // Subset is used so that any further tables or indexes in the file do not fail the
                // check.
                Assert.Subset(new HashSet<string>(tables), new HashSet<string> { "Invoice_Apply", "Invoice_His", "Invoice_ReturnMsg", "Invoice_PrintLog", "Invoice_WarningItem" });
                var indexes = connection.Query<string>("select name from sqlite_master where type = 'index'").ToList();
                Assert.Subset(new HashSet<string>(indexes), new HashSet<string> { "apply_fpqqlsh", "his_fpqqlsh", "his_hm_dm", "his_kprq", "fpqqlsh" });
                // jqbh exists only through the upgrade step, which runs on the new file too
                Assert.Contains("jqbh", Columns(connection, "Invoice_Apply"));
                Assert.Contains("jqbh", Columns(connection, "Invoice_His"));
            }
        }

        [Fact]
        public void OldFile_IsUpgraded_AndRefreshTerIdShowsItsRowsForTheDevice()
        {
            // A separate folder gets a file with the older two-table layout, which lacks PreFPDM,
            // PreFPHM, IsInvoiceRepaired, jqbh and ReqBillNo.
            var old = fixture.NewFolder();
            using (var connection = fixture.Open(old))
            {
                connection.Execute("CREATE TABLE Invoice_Apply(Id INTEGER PRIMARY KEY ASC, Fpqqlsh varchar(64), Fpjz varchar(1),Fplx varchar(1),Status varchar(20), ErrorMsg varchar(512), Data text, ts DATETIME DEFAULT CURRENT_TIMESTAMP)");
                connection.Execute("CREATE TABLE Invoice_His(Id INTEGER PRIMARY KEY ASC, Fpqqlsh varchar(64), Fpjz varchar(1),Fplx varchar(1),Status varchar(20),ErrorMsg varchar(512), Fpdm varchar(12), Fphm varchar(8), Kprq varchar(14), Data text, ts DATETIME DEFAULT CURRENT_TIMESTAMP )");
                connection.Execute("insert into Invoice_Apply(Fpqqlsh, Status) values ('OLD-A', '开票中')");
                // These rows predate the upgrade, so they carry no device id.
                connection.Execute("insert into Invoice_His(Fpqqlsh, Status, Fpdm, Fphm) values ('OLD-H', '开票完成', '011001900111', '00000001')");
            }

            fixture.UseFolder(old);
            try
            {
                // Runs the upgrade on the old file, which ConfigFileHelper.Folder now points at.
                db.ADDInvoice_applyNewColumn();
                using (var connection = fixture.Open(old))
                {
                    Assert.Subset(new HashSet<string>(Columns(connection, "Invoice_Apply")), new HashSet<string> { "PreFPDM", "PreFPHM", "IsInvoiceRepaired", "jqbh" });
                    Assert.Subset(new HashSet<string>(Columns(connection, "Invoice_His")), new HashSet<string> { "jqbh", "ReqBillNo" });
                }
                // The row that existed before the upgrade reads back '0' for IsInvoiceRepaired.
                Assert.Equal('0', db.GetInvoiceApplyByFpqqlsh("OLD-A").IsInvoiceRepaired);
                // OLD-H is in the table, but the history count is 0 until RefreshTerId ties the
                // old rows to this device id.
                Assert.Equal(0, db.GetInvoiceHisPageCount());

                Db.RefreshTerId(fixture.DeviceId);

                Assert.Equal(1, db.GetInvoicePageCount());
                Assert.Equal("OLD-H", db.GetInvoiceHisPageInfo(0, 10).Single().Fpqqlsh);
            }
            finally
            {
                // Points Db back at the shared file even if an assertion failed, since every later
                // test expects it.
                fixture.UseFolder(fixture.Folder);
            }
        }

        [Fact]
        public void Request_IsQueuedUpdatedAndMovedToHistory()
        {
            var apply = Apply("REQ-1", InvoiceApplyEnum.开票中.ToString(), Now());
            // A serial number with no apply or history row is accepted.
            Assert.True(db.ProcessDbBeforeInvoice(apply));
            // 收到申请后写入，取到预览代码号码后再写一次：同一流水号只留一行
            db.InsertInvoiceApply(new[] { apply });
            apply.PreFPDM = "011001900111";
            apply.PreFPHM = "00000123";
            // The second insert with the same serial adds the preview code and number to the
            // existing row, as the Single check shows.
            db.InsertInvoiceApply(new[] { apply });
            Assert.Single(db.GetInvoicePageInfo(0, 10, "1", "REQ-1"));

            // The update carries only status, message and time. The PreFPHM written earlier
            // survives, as the next lines check.
            db.UpdateInvoiceApply(new InvoiceApply { Fpqqlsh = "REQ-1", Status = InvoiceApplyEnum.Fail.ToString(), ErrorMsg = "设备忙", Ts = Now() });
            var stored = db.GetInvoiceApplyByFpqqlsh("REQ-1");
            Assert.Equal("Fail", stored.Status);
            Assert.Equal("设备忙", stored.ErrorMsg);
            Assert.Equal("00000123", stored.PreFPHM);

            var ts = Now();
            var his = new InvoiceHis { Fpqqlsh = "REQ-1", Fpdm = "011001900111", Fphm = "00000123", Kprq = "20201201120000", Fpjz = "0", Fplx = "1", Data = "<fpxx/>", Status = InvoiceHisEnum.正在生成版式文件.ToString(), Ts = ts };
            // Moving deletes the apply row and writes a history row with the Ts given on his.
            db.MoveApplyToHis(stored, his);

            Assert.Null(db.GetInvoiceApplyByFpqqlsh("REQ-1"));
            var moved = db.GetInvoiceHisPageInfo(0, 10, "1", "REQ-1").Single();
            Assert.Equal("00000123", moved.Fphm);
            Assert.Equal(ts, moved.Ts);
            Assert.True(db.IsInvoiceExistInHis("011001900111", "00000123"));
            // A history row with status 正在生成版式文件 counts as in process.
            Assert.Contains(db.GetInprocessHisData(), h => h.Fpqqlsh == "REQ-1");
            // 已有历史的流水号不再开票
            Assert.False(db.ProcessDbBeforeInvoice(apply));

            // Setting REVOKE_FAILED takes the row out of the in-process list.
            Assert.True(db.UpdateInvoiceHisStatus(new InvoiceHis { Fpqqlsh = "REQ-1", Status = InvoiceHisEnum.REVOKE_FAILED.ToString(), ErrorMsg = "已超过作废期限", Ts = Now() }));
            var revoked = db.GetInvoiceHisByFpqqlsh("REQ-1");
            Assert.Equal("REVOKE_FAILED", revoked.Status);
            Assert.DoesNotContain(db.GetInprocessHisData(), h => h.Fpqqlsh == "REQ-1");
        }

        [Fact]
        public void RedInfoUpload_IsRecorded_AndUpdatedInPlace()
        {
            // The first call creates the row with its ReqBillNo.
            db.UpdateRedInfoUpload(new InvoiceHis { Fpqqlsh = "XXB-1", ReqBillNo = "REQBILL-1", Status = InvoiceHisEnum.红字信息表申请中.ToString(), Kprq = "20201201120000", Fpjz = "1", Fplx = "401", Ts = Now() });
            // The second call with the same serial updates status and message in place, and the
            // ReqBillNo from the first call is kept.
            db.UpdateRedInfoUpload(new InvoiceHis { Fpqqlsh = "XXB-1", Status = InvoiceHisEnum.红字信息表申请成功.ToString(), ErrorMsg = "审核通过", Ts = Now() });

            var his = db.GetInvoiceHisByFpqqlsh("XXB-1");
            Assert.Equal("红字信息表申请成功", his.Status);
            Assert.Equal("审核通过", his.ErrorMsg);
            Assert.Equal("REQBILL-1", his.ReqBillNo);
        }

        [Fact]
        public void InProcessSweep_FindsOnlyRequestsLeftInProcessOverAMinute()
        {
            // There are three cases: 开票中 five minutes old, 开票中 just now, and Fail five minutes
            // old.
            db.InsertInvoiceApply(new[]
            {
                Apply("SWEEP-OLD", InvoiceApplyEnum.开票中.ToString(), Now(-5)),
                Apply("SWEEP-NEW", InvoiceApplyEnum.开票中.ToString(), Now()),
                Apply("SWEEP-FAIL", InvoiceApplyEnum.Fail.ToString(), Now(-5)),
            });

            // Only SWEEP-OLD qualifies. SWEEP-NEW is under a minute old, and SWEEP-FAIL is old but
            // not 开票中.
            var found = db.GetAllInvoiceApplysInprocess().Select(a => a.Fpqqlsh).ToList();

            Assert.Contains("SWEEP-OLD", found);
            Assert.DoesNotContain("SWEEP-NEW", found);
            Assert.DoesNotContain("SWEEP-FAIL", found);
            // The per-serial lookup applies the same age limit as the sweep.
            Assert.NotNull(db.GetInvoiceApplyByFpqqlshLimitTime("SWEEP-OLD"));
            Assert.Null(db.GetInvoiceApplyByFpqqlshLimitTime("SWEEP-NEW"));

            // 重新收到同一请求时，开票中的旧申请先清掉
            Assert.True(db.ProcessDbBeforeInvoice(Apply("SWEEP-OLD", null, null)));
            // ProcessDbBeforeInvoice removed the stale apply row before accepting the request
            // again.
            Assert.Null(db.GetInvoiceApplyByFpqqlsh("SWEEP-OLD"));
        }

        [Fact]
        public void ReturnMessages_AreKeptUntilSent()
        {
            var first = new InvoiceReturn { Fpqqlsh = "RET-1", Status = "失败", MqMessage = "{\"a\":1}", Ts = Now() };
            var second = new InvoiceReturn { Fpqqlsh = "RET-2", Status = "失败", MqMessage = "{\"a\":2}", Ts = Now() };
            db.InsertReturnMsg(first);
            db.InsertReturnMsg(second);
            // InsertReturnMsg writes the new row id back onto the object, and later inserts get
            // larger ids.
            Assert.True(second.Id > first.Id);

            // The results come back in insertion order. An exact match works only because no other
            // test stores 失败 messages.
            Assert.Equal(new[] { "RET-1", "RET-2" }, db.GetAllInvoiceReturnMsg("失败").Select(r => r.Fpqqlsh).ToArray());

            first.Status = "成功";
            // Once first is marked 成功, only RET-2 still matches the 失败 filter, with its message
            // intact.
            db.UpdateInvoiceReturnMsg(first);

            var pending = db.GetAllInvoiceReturnMsg("失败").Single();
            Assert.Equal("RET-2", pending.Fpqqlsh);
            Assert.Equal("{\"a\":2}", pending.MqMessage);
        }

        [Fact]
        public void PrintLog_KeepsOneEntryPerRequest()
        {
            db.InsertPrintLog(new PrintLogModel { fpqqlsh = "PRN-1", status = "正在打印", fpdm = "011001900111", fphm = "00000007", userName = "张三", ts = Now() });
            // A second insert for the same fpqqlsh does not add a second entry.
            db.InsertPrintLog(new PrintLogModel { fpqqlsh = "PRN-1", status = "已发送打印", fpdm = "011001900111", fphm = "00000007", userName = "张三", ts = Now() });
            // The update carries only status and errorMsg, and fpdm and fphm from the inserts
            // remain.
            db.UpdatePrintLog(new PrintLogModel { fpqqlsh = "PRN-1", status = "发送打印请求失败", errorMsg = "打印机未连接" });

            var log = db.GetAllPrintLogs().Single(l => l.fpqqlsh == "PRN-1");
            Assert.Equal("发送打印请求失败", log.status);
            Assert.Equal("打印机未连接", log.errorMsg);
            Assert.Equal("011001900111", log.fpdm);
            Assert.Equal("00000007", log.fphm);
        }

        [Fact]
        public void LowStockWarnings_AreFoundByTaxIdAndDevice_AndExpireAfterSevenDays()
        {
            var now = Now();
            // Four warnings are inserted: E1 current, E2 eight days old, E3 on a device the query
            // will not ask for, and a row under another tax id.
            db.InsertFPWarning(new[]
            {
                new FPRemainWarningItem { Nsrsbh = "91440300WARN", EquipmentCode = "E1", WaringItem = "您的[增值税普通发票]发票余量不足", WarningNumber = 10, FPNumber = 3, WarningTime = now },
                new FPRemainWarningItem { Nsrsbh = "91440300WARN", EquipmentCode = "E2", WaringItem = "old", WarningNumber = 10, FPNumber = 2, WarningTime = Now(-8 * 24 * 60) },
                new FPRemainWarningItem { Nsrsbh = "91440300WARN", EquipmentCode = "E3", WaringItem = "other device", WarningNumber = 10, FPNumber = 1, WarningTime = now },
                new FPRemainWarningItem { Nsrsbh = "91440300OTHER", EquipmentCode = "E1", WaringItem = "other tax id", WarningNumber = 10, FPNumber = 1, WarningTime = now },
            });

            // Filters by tax id and device list. E3 and the other tax id drop out, and E1 and E2
            // come back in that order.
            var found = db.GetFPRemainWarningItem("91440300WARN", new List<string> { "E1", "E2" }).ToList();
            Assert.Equal(new[] { "E1", "E2" }, found.Select(w => w.EquipmentCode).ToArray());
            Assert.Equal(now, found[0].WarningTime);
            Assert.Equal(3, found[0].FPNumber);

            // Removes warnings past seven days, which takes out the eight-day-old E2 and leaves
            // E1.
            db.DeleteFPWarningItem();

            Assert.Equal("E1", db.GetFPRemainWarningItem("91440300WARN", new List<string> { "E1", "E2" }).Single().EquipmentCode);
        }

        [Fact]
        public void UnusableDatabase_GivesEmptyResults_AndLaterCallsWork()
        {
            // An empty regular file is created so that the config folder can be set to a path
            // beneath it, where no database file can be made.
            var blocker = Path.Combine(fixture.NewFolder(), "file");
            File.WriteAllText(blocker, "");
            fixture.UseFolder(Path.Combine(blocker, "Config"));
            try
            {
                // On this failure the in-process query returns null, while the print-log query
                // returns an empty list. The insert returns without throwing.
                Assert.Null(db.GetAllInvoiceApplysInprocess());
                Assert.Empty(db.GetAllPrintLogs());
                db.InsertInvoiceApply(new[] { Apply("ERR-1", InvoiceApplyEnum.开票中.ToString(), Now()) });
            }
            finally
            {
                fixture.UseFolder(fixture.Folder);
            }

            // After the folder is restored, calls work again. ERR-1 was never stored in the apply
            // table, as the last line shows.
            db.InsertPrintLog(new PrintLogModel { fpqqlsh = "ERR-1", status = "已发送打印", ts = Now() });
            Assert.Contains(db.GetAllPrintLogs(), l => l.fpqqlsh == "ERR-1");
            Assert.Null(db.GetInvoiceApplyByFpqqlsh("ERR-1"));
        }
    }
}
