/*
 * Looks up an issued invoice in the SQLite invoice database by fpqqlsh and copies the first
 * matching row into a DataRepairData. data stays null when the path is empty, the file is missing
 * or no row matches. Query errors are not caught and reach the caller. The fpzl code is mapped to
 * FPLX, and unknown codes give the value 0.
 */
using System;
using System.Data.SQLite;
using System.IO;
using NLog;
using peldavik.windows.dzfp.Contract.Models;

namespace peldavik.windows.dzfp.HXDBReader
{
    /// <summary>
    /// 从航信开票软件的发票数据库（xxfp）中按发票请求流水号查找已开发票
    /// </summary>
    public static class ModelData
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 找到时 data 为已开发票的信息，数据库不存在或未找到时为 null
        /// </summary>
        public static void IsInDB(string dbFile, string fpqqlsh, out DataRepairData data)
        {
            // Set first so every early return leaves data null.
            data = null;
            if (string.IsNullOrEmpty(dbFile) || !File.Exists(dbFile))
            {
                logger.Info("航信数据库不存在：" + dbFile);
                return;
            }
            // Read Only=True opens the file without write access; the using blocks close the
            // connection on every path.
            using (var connection = new SQLiteConnection("Data Source=" + dbFile + ";Version=3;Read Only=True"))
            using (var command = new SQLiteCommand("select fpzl, fpdm, fphm, kprq, MW, jym, jqbh, bz from xxfp where fpqqlsh = @fpqqlsh", connection))
            {
                // Bound as a parameter, so quotes in fpqqlsh do not alter the SQL text.
                command.Parameters.AddWithValue("@fpqqlsh", fpqqlsh);
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    // Only the first row is read if several rows share the same fpqqlsh.
                    if (!reader.Read())
                    {
                        return;
                    }
                    // Convert.ToString turns DBNull into an empty string, so null columns come out
                    // as "" rather than null.
                    data = new DataRepairData
                    {
                        fpqqlsh = fpqqlsh,
                        Fplx = GetFplx(Convert.ToString(reader["fpzl"]).Trim()),
                        fpDm = Convert.ToString(reader["fpdm"]),
                        fpHm = Convert.ToString(reader["fphm"]),
                        kprq = Convert.ToString(reader["kprq"]),
                        fpMw = Convert.ToString(reader["MW"]),
                        jym = Convert.ToString(reader["jym"]),
                        jqbh = Convert.ToString(reader["jqbh"]),
                        bz = Convert.ToString(reader["bz"])
                    };
                }
            }
        }

        /// <summary>
        /// xxfp 的发票种类（fpzl）转为发票类型，对应关系同航信采集
        /// </summary>
        private static FPLX GetFplx(string fpzl)
        {
            // The caller trims fpzl, so padded values such as "p " still match; the match is
            // case-sensitive.
            switch (fpzl)
            {
                case "p":
                    return FPLX.EinvoiceCommon;
                case "d":
                    return FPLX.EinvoiceSpecial;
                case "c":
                    return FPLX.PaperComon;
                case "s":
                    return FPLX.PaperSpecial;
                case "j":
                    return FPLX.PaperMotor;
                default:
                    // Unknown or empty codes give the FPLX value 0.
                    return 0;
            }
        }
    }
}
