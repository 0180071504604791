/*
 * Builds one tax disk shared by all YYTaxDeviceTests. A temp folder holds a SQLite state database
 * named by SKPC_DB, a print spool file named by YYPRINT_SPOOL, and the bw folder of the
 * YYTaxDevice created from Args. The database is seeded with device settings, one stock segment
 * for each of four type codes and one vehicle record. The working directory is moved into the temp
 * folder and is put back by Dispose.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;

namespace EVNOLIO.Tests
{
    /// <summary>
    /// 一块代替税控盘（skpc 代替品，状态库在临时目录）和按 BWTaxCard.InitSetting 的参数创建的 YYTaxDevice。
    /// </summary>
    public class BwDeviceFixture : IDisposable
    {
        /// <summary>
        /// These constants appear both in the seeded rows and in Args or the bills, so they must
        /// stay equal.
        /// </summary>
        public const string Nsrsbh = "91320100MA1TEST99Y";
        public const string Skpbh = "661234567890";
        public const string Skpkl = "88888888";
        public const string CertPassword = "12345678";
        /// <summary>税局车辆库里的一辆车</summary>
        public const string Clsbdh = "LSVAA4182E2123456";

        public readonly string Dir;
        public readonly string Spool;
        /// <summary>
        /// A single instance is shared by every test in the class, so numbering and stock carry
        /// over between tests.
        /// </summary>
        public readonly YYTaxDevice Device;
        private readonly string cwd;

        public BwDeviceFixture()
        {
            Dir = Path.Combine(Path.GetTempPath(), "evnolio_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            Spool = Path.Combine(Dir, "spool.txt");
            string db = Path.Combine(Dir, "skpc.db");
            Environment.SetEnvironmentVariable("SKPC_DB", db);
            Environment.SetEnvironmentVariable("YYPRINT_SPOOL", Spool);
            using (var conn = new SQLiteConnection("Data Source=" + db))
            {
                conn.Open();
                // Segments for types 004, 007 and 026 hold 50 copies each, and type 005 holds 10.
                // The cl row supplies the hgzh and fdjhm the vehicle test expects.
                new SQLiteCommand("create table device(k primary key, v);" +
                    $"insert into device values('nsrsbh','{Nsrsbh}'),('nsrmc','测试销方'),('skpbh','{Skpbh}'),('skpkl','{Skpkl}'),('certpwd','{CertPassword}'),('fplxdm','004007026005');" +
                    "create table stock(fplxdm, fpdm, qshm, zzhm, fpfs, syfs, lgrq, lgry);" +
                    "insert into stock values('004','3200194130','00000001','00000050',50,50,'20240101','张三'),('007','3200194320','00000001','00000050',50,50,'20240101','张三')," +
                    "('026','032001900111','00000001','00000050',50,50,'20240101','张三'),('005','132001920001','00000001','00000010',10,10,'20240101','张三');" +
                    $"create table cl(clsbdh primary key, hgzh, fdjhm, cllx, jmmx);insert into cl values('{Clsbdh}','WCB00012345','FDJ8866','轿车','JM0001')", conn).ExecuteNonQuery();
            }
            // sq.txt 写在工作目录
            cwd = Environment.CurrentDirectory;
            Environment.CurrentDirectory = Dir;
            // 从授权检查（YYTaxDevice.Init）通过之后开始：Init 通过时记下的税号
            SKPXXCX._nsrsbh = Nsrsbh;
            // The device is created only after the tax id is set, since the step above stands in
            // for the Init that runs before it.
            Device = YYTaxDevice.CreateInstance(Args());
        }

        /// <summary>
        /// The printerLeftMarginPT of 25 and printerTopMarginPT of 10 appear in the spool line the
        /// print test checks as 2.5 and 1. There is no JDC printer entry, so vehicle printing
        /// throws.
        /// </summary>
        public Dictionary<string, object> Args()
        {
            return new Dictionary<string, object>
            {
                { "directory", Path.Combine(Dir, "bw") }, { "password", Skpkl }, { "certPassword", CertPassword }, { "czy", "" },
                { "ipAddress", "https://127.0.0.1" }, { "port", 443 }, { "servicePath", "/sbdjfw" },
                { "printerNamePT", "PT打印机" }, { "printerNameZP", "ZP打印机" }, { "printerNameJS", "JS打印机" },
                { "printerLeftMarginPT", 25 }, { "printerTopMarginPT", 10 }, { "printerLeftMarginZP", 0 }, { "printerTopMarginZP", 0 },
                { "printerNamePTQD", "QD打印机" },
            };
        }

        public void Dispose()
        {
            // The working directory is restored before the delete, because until then it lies
            // inside the folder being deleted.
            Environment.CurrentDirectory = cwd;
            Directory.Delete(Dir, true);
        }
    }
}
