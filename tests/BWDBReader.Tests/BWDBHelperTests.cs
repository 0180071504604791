using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using Xunit;
using peldavik.windows.dzfp.BWDBReader;

namespace BWDBReader.Tests
{
    /// <summary>
    /// BWDBHelper.QueryTable 经 YYSqlite 读开票软件目录下纳税人、税控盘编号对应的库
    /// </summary>
    public class BWDBHelperTests : IDisposable
    {
        private const string TaxCode = "91320100MA1TEST01X";
        private const string Skpbh = "661000000001";
        private readonly string dir = Path.Combine(Path.GetTempPath(), "bwdb_" + Guid.NewGuid().ToString("N"));

        public BWDBHelperTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, TaxCode));
            using (var conn = new SQLiteConnection("Data Source=" + Path.Combine(dir, TaxCode, Skpbh + ".db")))
            {
                conn.Open();
                new SQLiteCommand("create table zzs_fpkj(fpzl_dm, fpdm, fphm, kprq, hjje);" +
                    "insert into zzs_fpkj values('026','032001900111','00000001','2024-03-01 10:00:00','100.00'),('007','3200194320','00000001','2024-03-02 10:00:00','50.00')", conn).ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            SQLiteConnection.ClearAllPools();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void QueryTable_ReadsTheDiskDatabase()
        {
            DataTable dt;
            Assert.True(BWDBHelper.QueryTable("select fpdm, hjje from zzs_fpkj where fpzl_dm like '026'", dir + "\\", TaxCode, Skpbh, out dt));

            Assert.Equal(1, dt.Rows.Count);
            Assert.Equal("032001900111", dt.Rows[0]["fpdm"]);
        }

        [Fact]
        public void QueryTable_ReportsAFailedQuery()
        {
            DataTable dt;
            Assert.False(BWDBHelper.QueryTable("select * from no_such_table", dir, TaxCode, Skpbh, out dt));
            Assert.Null(dt);
        }
    }
}
