// 代替品：BW开票软件的数据库读写组件 YYSqlite。开票软件目录下每个纳税人一个文件夹，
// 内有 system.db（单据号、操作员）和以税控盘编号命名的发票库，均为 SQLite 文件；缺少时按开票软件的表结构建出。
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace YYSqlite
{
    public static class Sqlite3
    {
        private const string SystemSchema =
            "create table if not exists djxx(djbh, nsrsbh, fplxdm, fpdm, fphm, zt);" +
            "create table if not exists czy(mc, dqbz);" +
            "insert into czy select '管理员', '1' where not exists (select 1 from czy);";

        private const string FpSchema =
            "create table if not exists zzs_fpkj(fpzl_dm, fpdm, fphm, kprq, zfrq, zfr, fpzt, qdbz, bz, fhr, skr, kpr, jym, skm, yfpdm, yfphm, gf_nsrmc, gf_nsrsbh, gf_dzdh, gf_yhzh, " +
            "xf_nsrmc, xf_nsrsbh, xf_dzdh, xf_yhzh, hjje, se, jshj, skpbh, ncpbz, xsdjbh, qmz);" +
            "create table if not exists zzs_fpkj_mx(fpdm, fphm, fpmxxh, fphxz, spmc, ggxh, jldw, spsl, spdj, je, sl, se, scbm, mslx, yhzc);" +
            "create table if not exists zzs_fpkj_qd(fpdm, fphm, fpmxxh, fphxz, spmc, ggxh, jldw, spsl, spdj, je, sl, se, scbm, mslx, yhzc);" +
            "create table if not exists jdc_fpkj(fpdm, fphm, kprq, zfrq, zfr, fpzt, zzssl, bhsj, zzsse, jshj, cllx, cpxh, cd, cjhm, fdjhm, jkzmsh, sjdh, xcrs, dw, bz, skm, ghdw, gfnsrsbh, zjhm, " +
            "skpbh, xf_dz, xf_nsrmc, xf_nsrsbh, xf_khyh, xf_zh, xf_dh, yfpdm, yfphm, hgzh, scbm, zgswjg_dm, zgswjg_mc, xsdjbh);" +
            "create table if not exists ESC_FPKJ(fpdm, fphm, yylxdm, skpbh, kprq, skm, gf_dw, gf_dm, gf_dz, gf_dh, xf_dw, xf_dm, xf_dz, xf_dh, cphm, djzh, cllx, clsbh, cpxh, " +
            "zrdclgls_mc, jshj, jy_pm_mc, jy_pm_dz, jy_pm_sbh, jy_pm_yh_zh, jy_pm_dh, esc_mc, esc_sbh, esc_dz, esc_yh_zh, esc_dh, kpr, bz, mflx, kpbs, cgs_wspzhm, zzsbz, " +
            "yk_fpdm, yk_fphm, yxse, ysl, yse, wszmbs, zzs_wspzhm, wyxse, wysl, wyse, yfpdm, yfphm, zfbz, zfrq, zfsj, zfr, qmz, qmcs, swjg_dm, swjg_mc, ssyf, fpzt, bbh, " +
            "spbm, scbm, mslx, yhzcbz, yhzc, bsq, bsbz, dybz, djbz, wkbz, xfbz, kz1, kz2, kz3, kz4, kz5, kz6, kpfnsrsbh, xsdjbh);" +
            "create table if not exists fpsczt(fpdm, fphm, fplxdm, scbz, primary key(fpdm, fphm));";

        private static SQLiteConnection open(string directory, string nsrsbh, string dbName)
        {
            string dir = Path.Combine(directory.TrimEnd('\\', '/'), nsrsbh);
            Directory.CreateDirectory(dir);
            var conn = new SQLiteConnection("Data Source=" + Path.Combine(dir, dbName + ".db"));
            conn.Open();
            using (var cmd = new SQLiteCommand(dbName == "system" ? SystemSchema : FpSchema, conn))
            {
                cmd.ExecuteNonQuery();
            }
            return conn;
        }

        private static SQLiteCommand command(SQLiteConnection conn, string sql, params object[] nameValues)
        {
            var cmd = new SQLiteCommand(sql, conn);
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                cmd.Parameters.AddWithValue((string)nameValues[i], nameValues[i + 1]);
            }
            return cmd;
        }

        public static bool CheckDjbh(string nsrsbh, string directory, string djbh)
        {
            if (string.IsNullOrEmpty(djbh))
            {
                return false;
            }
            using (var conn = open(directory, nsrsbh, "system"))
            using (var cmd = command(conn, "select count(*) from djxx where djbh=@djbh", "@djbh", djbh))
            {
                return System.Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
        }

        public static void ExecuteTransaction(string nsrsbh, string dbName, string directory, List<string> sqls)
        {
            using (var conn = open(directory, nsrsbh, dbName))
            using (var tran = conn.BeginTransaction())
            {
                foreach (string sql in sqls)
                {
                    using (var cmd = new SQLiteCommand(sql, conn, tran))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
                tran.Commit();
            }
        }

        public static string GetCurrentCzy(string nsrsbh, string directory)
        {
            using (var conn = open(directory, nsrsbh, "system"))
            using (var cmd = command(conn, "select mc from czy where dqbz='1' limit 1"))
            {
                return System.Convert.ToString(cmd.ExecuteScalar());
            }
        }

        public static List<string> GetCzy(string nsrsbh, string directory)
        {
            var list = new List<string>();
            using (var conn = open(directory, nsrsbh, "system"))
            using (var cmd = command(conn, "select mc from czy"))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    list.Add(reader.GetString(0));
                }
            }
            return list;
        }

        public static void GetFpxxByDjbh(string nsrsbh, string djbh, string directory, ref string fplxdm, ref string fpdm, ref string fphm)
        {
            using (var conn = open(directory, nsrsbh, "system"))
            using (var cmd = command(conn, "select fplxdm, fpdm, fphm from djxx where djbh=@djbh", "@djbh", djbh))
            using (var reader = cmd.ExecuteReader())
            {
                if (!reader.Read())
                {
                    throw new System.Exception("不存在单据编号为" + djbh + "的发票");
                }
                fplxdm = reader.GetString(0);
                fpdm = reader.GetString(1);
                fphm = reader.GetString(2);
            }
        }

        /// <summary>
        /// 在税控盘发票库上执行查询
        /// </summary>
        public static DataTable GetJdcData(string directory, string taxCode, string skpbh, string sql)
        {
            var table = new DataTable();
            using (var conn = open(directory, taxCode, skpbh))
            using (var adapter = new SQLiteDataAdapter(sql, conn))
            {
                adapter.Fill(table);
            }
            return table;
        }
    }
}
