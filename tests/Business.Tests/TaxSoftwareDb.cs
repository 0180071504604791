using System;
using System.Data.SQLite;
using System.IO;
using peldavik.windows.dzfp.TaxDevice;

namespace Business.Tests
{
    /// <summary>
    /// 航信开票软件的发票库（新版目录：开票软件目录\税号.机器编号\bin\xxfp.db）：开票软件开出的发票记在这里
    /// </summary>
    internal static class TaxSoftwareDb
    {
        private static string File()
        {
            var device = AbstractTaxDevice.GetTaxDevice();
            var file = Path.Combine(TestEnv.SoftFolder, device.Nsrsbh + "." + device.TaxDeviceID, "bin", "xxfp.db");
            if (!System.IO.File.Exists(file))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                const string mx = "(fpzl TEXT, fpdm TEXT, fphm TEXT, fphxz TEXT, ggxh TEXT, se REAL, slv REAL, JLDW TEXT, dj TEXT, spmc TEXT, je REAL, sl TEXT, FLBM TEXT, fpmxxh TEXT, LSLVBS TEXT, YHSM TEXT)";
                Execute(file, "create table xxfp (fpzl TEXT, fpdm TEXT, fphm TEXT, kprq TEXT, zfrq TEXT, qdbz TEXT, fhr TEXT, hjje REAL, hjse REAL, jqbh TEXT, jym TEXT, skr TEXT, MW TEXT, "
                    + "GFDZDH TEXT, GFMC TEXT, GFSH TEXT, GFYHZH TEXT, XFDZDH TEXT, XFMC TEXT, XFSH TEXT, XFYHZH TEXT, KPR TEXT, LZDMHM TEXT, bz TEXT, ZFBZ TEXT, YYSBZ TEXT, fpqqlsh TEXT)");
                Execute(file, "create table xxfp_mx " + mx);
                Execute(file, "create table xxfp_xhqd " + mx);
            }
            return file;
        }

        /// <summary>
        /// 记一张电子普通发票（一行明细）
        /// </summary>
        public static void Add(string fpqqlsh, string fpdm, string fphm, DateTime kprq)
        {
            var file = File();
            Execute(file, "insert into xxfp values ('p', @fpdm, @fphm, @kprq, null, ' 0', '', 100, 13, '499000000001', '12345678901234567890', '', '', "
                + "'', '购方', '91310000MA1FL0001X', '', '', '销方', @xfsh, '', '开票人', '', '', '0', '0000000000000', @fpqqlsh)",
                "@fpdm", fpdm, "@fphm", fphm, "@kprq", kprq.ToString("yyyy-MM-dd HH:mm:ss"), "@xfsh", TestEnv.Nsrsbh, "@fpqqlsh", fpqqlsh);
            Execute(file, "insert into xxfp_mx values ('p', @fpdm, @fphm, '0', '', 13, 0.13, '次', '100', '服务费', 100, '1', '3040201', '1', '', '')",
                "@fpdm", fpdm, "@fphm", fphm);
        }

        private static void Execute(string file, string sql, params object[] args)
        {
            using (var connection = new SQLiteConnection("Data Source=" + file + ";Version=3"))
            using (var command = new SQLiteCommand(sql, connection))
            {
                connection.Open();
                for (int i = 0; i < args.Length; i += 2)
                {
                    command.Parameters.AddWithValue((string)args[i], args[i + 1] ?? DBNull.Value);
                }
                command.ExecuteNonQuery();
            }
        }
    }
}
