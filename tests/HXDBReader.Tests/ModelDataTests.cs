using System;
using System.Data.SQLite;
using System.IO;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.HXDBReader;
using Xunit;

namespace HXDBReader.Tests
{
    /// <summary>
    /// 航信：按发票请求流水号在开票软件的发票库中找已开发票，供开票前和单据修复使用
    /// </summary>
    public class ModelDataTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own folder and database.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "hxdb-" + Guid.NewGuid().ToString("N"));
        private readonly string dbFile;

        public ModelDataTests()
        {
            Directory.CreateDirectory(folder);
            dbFile = Path.Combine(folder, "xxfp.db");
            using (var connection = new SQLiteConnection("Data Source=" + dbFile))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    // fpzl is stored padded as ' s'. The first test expects it read as
                    // FPLX.PaperSpecial.
                    command.CommandText = "create table xxfp (fpzl varchar(2), fpdm varchar(12), fphm varchar(8), kprq datetime, MW text, jym varchar(20), jqbh varchar(20), bz text, fpqqlsh varchar(64));" +
                        "insert into xxfp values (' s', '3200191130', '00012345', '2020-03-05 14:05:06', 'mw-text', '12345678901234567890', '661234567890', '备注', 'LSH-0001');";
                    command.ExecuteNonQuery();
                }
            }
        }

        public void Dispose()
        {
            // Pooled SQLite connections can keep the file open. Clear them first, or deleting the
            // folder fails on the locked file.
            SQLiteConnection.ClearAllPools();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void IsInDB_returns_the_issued_invoice_of_the_serial()
        {
            ModelData.IsInDB(dbFile, "LSH-0001", out DataRepairData data);

            Assert.NotNull(data);
            Assert.Equal("LSH-0001", data.fpqqlsh);
            Assert.Equal(FPLX.PaperSpecial, data.Fplx);
            Assert.Equal("3200191130", data.fpDm);
            Assert.Equal("00012345", data.fpHm);
            Assert.Equal("mw-text", data.fpMw);
            Assert.Equal("12345678901234567890", data.jym);
            Assert.Equal("661234567890", data.jqbh);
            Assert.Equal("备注", data.bz);
            Assert.Equal(new DateTime(2020, 3, 5, 14, 5, 6), Convert.ToDateTime(data.kprq));
        }

        [Fact]
        public void IsInDB_gives_null_for_an_unknown_serial_or_a_missing_database()
        {
            ModelData.IsInDB(dbFile, "LSH-0002", out DataRepairData notIssued);
            // Both an unknown serial and a missing file must give a null result rather than an
            // exception.
            ModelData.IsInDB(Path.Combine(folder, "none.db"), "LSH-0001", out DataRepairData noDb);

            Assert.Null(notIssued);
            Assert.Null(noDb);
        }
    }
}
