/*
 * Reads invoice data from the SQLite invoice database found under DBDir for the given Nsrsbh and
 * Spbh. GetCount, GetInvoiceDataTable and GetDataTable all go through Query. Query resolves the
 * file path, opens a read-only connection, fills a DataTable, and returns null after logging when
 * the file is missing or any error occurs. GetInvoiceDataTable runs whatever the Sql property
 * holds, so Sql has to be set before it is called. GatherHXJDC and GatherHXESC only pass their
 * arguments to the GatherHXNormalInvoice constructor.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using peldavik.windows.dzfp.Helpers;

namespace peldavik.windows.dzfp.GatherEinvoice
{
    /// <summary>
    /// 航信开票软件数据库的采集基类（数据库为开票软件目录下“税号.机器编号”目录中的 SQLite 文件）
    /// </summary>
    public abstract class GatherHX : GatherInoviceData
    {
        protected GatherHX(string dbDir, DateTime gathertime, string nsrsbh, string spbh)
            : base(dbDir, gathertime, nsrsbh, spbh)
        {
        }

        public override int GetCount(DateTime lastGathertime)
        {
            // kprq is compared as text in yyyy-MM-dd HH:mm:ss form, so rows stamped at exactly
            // that second are counted.
            var table = Query("select count(*) from xxfp where kprq <= @kprq", lastGathertime.ToString("yyyy-MM-dd HH:mm:ss"));
            // count(*) comes back as a single row with a single column.
            return Convert.ToInt32(table.Rows[0][0].ToString());
        }

        public override DataTable GetInvoiceDataTable()
        {
            return GetDataTable(Sql);
        }

        public override DataTable GetDataTable(string sql)
        {
            // Passes null for kprq, so no parameter is bound; only GetCount binds @kprq.
            return Query(sql, null);
        }

        private DataTable Query(string sql, string kprq)
        {
            // The path depends on the folder layout that HxConfigHelper.GetHXDBFile detects.
            string dbFile = HxConfigHelper.GetHXDBFile(DBDir, Nsrsbh, Spbh);
            if (!File.Exists(dbFile))
            {
                logger.Error("未找到航信开票软件数据库，目录：" + DBDir);
                return null;
            }
            try
            {
                // Read Only=True opens the software's database without write access; the using
                // blocks dispose the command and connection even when Fill throws.
                using (var conn = new SQLiteConnection("Data Source=" + dbFile + ";Read Only=True"))
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    if (kprq != null)
                    {
                        cmd.Parameters.AddWithValue("@kprq", kprq);
                    }
                    var table = new DataTable();
                    // The adapter opens and closes the connection itself, so no explicit Open is
                    // needed.
                    new SQLiteDataAdapter(cmd).Fill(table);
                    return table;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged with the message only and turned into null, the same as a
                // missing file, so callers must check for null.
                logger.Error("读取航信开票软件数据库失败：" + ex.Message);
                return null;
            }
        }
    }

    /// <summary>
    /// 航信机动车发票采集
    /// </summary>
    public class GatherHXJDC : GatherHXNormalInvoice
    {
        public GatherHXJDC(string dbDir, DateTime start, DateTime end, string nsrsbh, string spbh, int invoiceType)
            : base(dbDir, start, end, nsrsbh, spbh, invoiceType)
        {
        }
    }

    /// <summary>
    /// 航信二手车发票采集
    /// </summary>
    public class GatherHXESC : GatherHXNormalInvoice
    {
        public GatherHXESC(string dbDir, DateTime start, DateTime end, string nsrsbh, string spbh, int invoiceType)
            : base(dbDir, start, end, nsrsbh, spbh, invoiceType)
        {
        }
    }
}
