/*
 * Extends the partial Fpxx class with the data and helpers used around tax-device issuing. The
 * static parsers turn bill XML into a Fpxx: the business/body readers fill vehicle and
 * used-vehicle fields directly, while ParseDZDjFile and ParseDjFile take the first invoice from
 * their list overloads and derive HSJE and HSDJ for each line. The Get...Sql methods build SQL
 * text from whatever the instance's fields hold at call time, passing every value through q. The
 * FPLX helpers convert between the enum and its three-digit code.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace EVNOLIO.Print
{
    /// <summary>
    /// 税控盘（skpc）开票所需的发票信息：签名、二手车、预览票段及开票软件数据库语句
    /// </summary>
    public partial class Fpxx
    {
        /// <summary>
        /// 签名长度模板，由YYTaxDevice.CreateInstance计算
        /// </summary>
        internal static string _qmcs;

        public string certPassword;
        public string skpbh;
        /// <summary>
        /// Shares its storage with skpbh: FPGX and FPZF read this property, while the SQL builders
        /// read the field.
        /// </summary>
        public string Skpbh { get { return skpbh; } set { skpbh = value; } }
        public string swjgdm;
        public string swjgmc;
        public string tqm;
        public string slsm;
        public string hcyy;
        public string lpfplx;
        public string lpkprq;
        public string jdcpy;
        public string jmmx;
        public string previewFpdm;
        public string previewFphmEnd;

        /// <summary>
        /// Filled by ParseESCDjFile. GetSaveESCSql writes all of these except the fields on the
        /// esc_flbm line.
        /// </summary>
        public string esc_gfdm, esc_gfdz, esc_gfdh, esc_qylx;
        public string esc_xfmc, esc_xfdm, esc_xfdz, esc_xfdh;
        public string esc_cpzh, esc_djzh, esc_cllx, esc_cjh, esc_cpxh, esc_cgsmc;
        public string esc_jymc, esc_jydz, esc_jysh, esc_jyyhzh, esc_jydh;
        public string esc_scmc, esc_scsh, esc_scdz, esc_scyhzh, esc_scdh;
        public string esc_kpr, esc_bz;
        public string esc_flbm, esc_zxbm, esc_xsyh, esc_lslbs, esc_yhsm;

        #region 发票类型代码

        /// <summary>
        /// The two switches must stay inverse to each other, since a type added to only one makes a
        /// round trip throw. Any value not listed throws an Exception naming it.
        /// </summary>
        public static string FPLXToString(FPLX fplx)
        {
            switch (fplx)
            {
                case FPLX.ZYFP: return "004";
                case FPLX.PTFP: return "007";
                case FPLX.DZFP: return "026";
                case FPLX.DZZY: return "028";
                case FPLX.JSFP: return "025";
                case FPLX.JDCFP: return "005";
                case FPLX.ESC: return "006";
                default: throw new Exception("不支持此发票类型：" + fplx.ToString());
            }
        }

        /// <summary>
        /// Matches exact strings only, so "4" or " 004" is rejected.
        /// </summary>
        public static FPLX StringToFPLX(string code)
        {
            switch (code)
            {
                case "004": return FPLX.ZYFP;
                case "007": return FPLX.PTFP;
                case "026": return FPLX.DZFP;
                case "028": return FPLX.DZZY;
                case "025": return FPLX.JSFP;
                case "005": return FPLX.JDCFP;
                case "006": return FPLX.ESC;
                default: throw new Exception("不支持此发票类型代码：" + code);
            }
        }

        #endregion

        #region 单据解析

        /// <summary>
        /// 电子发票单据（business/REQUEST_COMMON_FPKJ），取第一张；含税单价、含税金额由金额和税额算出
        /// </summary>
        public static Fpxx ParseDZDjFile(FPLX fplx, string xml, ZYFP_LX lx, string nsrsbh)
        {
            // nsrsbh is used only when the parsed invoice has no xfsh of its own.
            return first(ParseDZDjFile(fplx, xml, lx), nsrsbh);
        }

        /// <summary>
        /// 纸质发票单据（Kp/Fpxx/Fpsj/Fp），取第一张
        /// </summary>
        public static Fpxx ParseDjFile(FPLX fplx, string xml, ZYFP_LX lx, string nsrsbh)
        {
            return first(ParseDjFile(fplx, xml, lx), nsrsbh);
        }

        /// <summary>
        /// Returns null for an empty list; otherwise only the first invoice is used. An empty xfsh
        /// is filled from nsrsbh. Every line gets HSJE = JE + SE to two decimals and HSDJ = HSJE /
        /// SL to at most six decimals. For example, JE 100.00, SE 13.00 and SL 2 give HSJE 113.00
        /// and HSDJ 56.5.
        /// </summary>
        private static Fpxx first(List<Fpxx> list, string nsrsbh)
        {
            if (list.Count == 0)
            {
                return null;
            }
            Fpxx fpxx = list[0];
            if (string.IsNullOrEmpty(fpxx.xfsh))
            {
                fpxx.xfsh = nsrsbh;
            }
            foreach (var mx in fpxx.Mxxx)
            {
                // JE and SE must be present and numeric: a missing key throws KeyNotFoundException
                // and an empty value throws FormatException.
                mx[SPXX.HSJE] = (double.Parse(mx[SPXX.JE]) + double.Parse(mx[SPXX.SE])).ToString("F2");
                double sl;
                // An SL that is empty, non-numeric or 0 leaves HSDJ empty. SL 1 with HSJE 113.00
                // gives 113.000000, which trims to 113 because the point is stripped after the
                // zeros.
                mx[SPXX.HSDJ] = double.TryParse(mx[SPXX.SL], out sl) && sl != 0
                    ? (double.Parse(mx[SPXX.HSJE]) / sl).ToString("F6").TrimEnd('0').TrimEnd('.') : "";
            }
            return fpxx;
        }

        /// <summary>
        /// Missing elements read as an empty string, never null, which setRed depends on when it
        /// calls StartsWith on jshj.
        /// </summary>
        private static string value(XmlNode body, string name)
        {
            XmlNode node = body.SelectSingleNode(name);
            return node == null ? string.Empty : node.InnerText.Trim();
        }

        private static XmlNode body(string xml)
        {
            XmlDocument doc = new XmlDocument();
            // A null resolver keeps the parser from fetching external DTDs or entities named in
            // the bill.
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            // Both body-based parsers require this element, so any other layout throws.
            XmlNode node = doc.SelectSingleNode("business/body");
            if (node == null)
            {
                throw new Exception("XML文件格式错误，找不到business/body节点！");
            }
            return node;
        }

        /// <summary>
        /// Red is decided only by a leading minus on jshj. For example, -113.00 gives isRed true
        /// and kplx 1, while 113.00 or an empty jshj gives kplx 0. The blue codes are stored either
        /// way.
        /// </summary>
        private static void setRed(Fpxx fpxx, string blueFpdm, string blueFphm)
        {
            fpxx.blueFpdm = blueFpdm;
            fpxx.blueFphm = blueFphm;
            fpxx.isRed = fpxx.jshj.StartsWith("-");
            fpxx.kplx = fpxx.isRed ? "1" : "0";
        }

        /// <summary>
        /// 机动车销售统一发票单据（business/body，字段同jdcbusiness）
        /// </summary>
        public static Fpxx ParseJdcDjFile(string xml)
        {
            XmlNode b = body(xml);
            Fpxx fpxx = new Fpxx(FPLX.JDCFP, "", "");
            fpxx.gfmc = value(b, "gfdwmc");
            fpxx.gfsh = value(b, "gfdwsbh");
            fpxx.sfzhm = value(b, "sfzhm");
            fpxx.kpr = value(b, "kpr");
            fpxx.xfdz = value(b, "dz");
            fpxx.xfdh = value(b, "dh");
            fpxx.xfyh = value(b, "khyh");
            fpxx.xfzh = value(b, "zh");
            fpxx.cllx = value(b, "cllx");
            fpxx.cpxh = value(b, "cpxh");
            fpxx.cd = value(b, "cd");
            fpxx.clsbdh = value(b, "clsbdh");
            fpxx.fdjhm = value(b, "fdjhm");
            fpxx.jkzmsh = value(b, "jkzmsh");
            fpxx.sjdh = value(b, "sjdh");
            fpxx.xcrs = value(b, "xcrs");
            fpxx.dw = value(b, "dw");
            fpxx.hgzh = value(b, "hgzh");
            fpxx.jshj = value(b, "jshj");
            fpxx.je = value(b, "bhsj");
            fpxx.se = value(b, "zzsse");
            fpxx.sLv = value(b, "zzssl");
            fpxx.bz = "一车一票";
            fpxx.bmbbbh = value(b, "bmbbbh");
            setRed(fpxx, value(b, "yfpdm"), value(b, "yfphm"));
            // Adds a single line that holds FLBM from spbm plus fixed SPBH, XSYH, LSLVBS and YHSM
            // values. GetSaveJDCSql later reads that FLBM as scbm.
            fpxx.Mxxx = new List<Dictionary<SPXX, string>>();
            fpxx.Mxxx.Add(new Dictionary<SPXX, string>
            {
                { SPXX.FLBM, value(b, "spbm") }, { SPXX.SPBH, "" }, { SPXX.XSYH, "0" }, { SPXX.LSLVBS, "" }, { SPXX.YHSM, "" }
            });
            return fpxx;
        }

        /// <summary>
        /// 二手车销售统一发票单据（business/body，字段名同税控盘开具接口）
        /// </summary>
        public static Fpxx ParseESCDjFile(string xml)
        {
            XmlNode b = body(xml);
            Fpxx fpxx = new Fpxx(FPLX.ESC, "", "");
            fpxx.gfmc = value(b, "gfmc");
            fpxx.esc_gfdm = value(b, "gfdm");
            fpxx.esc_gfdz = value(b, "gfdz");
            fpxx.esc_gfdh = value(b, "gfdh");
            fpxx.esc_qylx = value(b, "kpflx");
            fpxx.esc_xfmc = value(b, "xfmc");
            fpxx.esc_xfdm = value(b, "xfdm");
            fpxx.esc_xfdz = value(b, "xfdz");
            fpxx.esc_xfdh = value(b, "xfdh");
            fpxx.esc_cpzh = value(b, "cpzh");
            fpxx.esc_djzh = value(b, "djzh");
            fpxx.esc_cllx = value(b, "cllx");
            fpxx.esc_cjh = value(b, "clsbh");
            fpxx.esc_cpxh = value(b, "cpxh");
            fpxx.esc_cgsmc = value(b, "zrdclglsmc");
            fpxx.esc_jymc = value(b, "jypmdwmc");
            fpxx.esc_jydz = value(b, "jypmdwdz");
            fpxx.esc_jysh = value(b, "jypmdwsbh");
            fpxx.esc_jyyhzh = value(b, "jypmdwyhzh");
            fpxx.esc_jydh = value(b, "jypmdwdh");
            fpxx.esc_scmc = value(b, "escscmc");
            fpxx.esc_scsh = value(b, "escscsbh");
            fpxx.esc_scdz = value(b, "escscdz");
            fpxx.esc_scyhzh = value(b, "escscyhzh");
            fpxx.esc_scdh = value(b, "escscdh");
            fpxx.esc_kpr = value(b, "kpr");
            fpxx.esc_bz = value(b, "bz");
            fpxx.esc_flbm = value(b, "spbm");
            fpxx.esc_zxbm = value(b, "zxbm");
            fpxx.esc_xsyh = value(b, "yhzcbs");
            fpxx.esc_lslbs = value(b, "slbs");
            fpxx.esc_yhsm = value(b, "zzstsgl");
            fpxx.je = value(b, "cjhj");
            fpxx.se = value(b, "hjse");
            // jshj is copied from je (cjhj) rather than summed with se, so setRed tests the sign
            // of cjhj.
            fpxx.jshj = fpxx.je;
            // kpr mirrors esc_kpr, so code that reads the common kpr field gets the same value.
            fpxx.kpr = fpxx.esc_kpr;
            fpxx.bmbbbh = value(b, "bmbbbh");
            fpxx.xsdjbh = value(b, "djbh");
            setRed(fpxx, value(b, "yfpdm"), value(b, "yfphm"));
            return fpxx;
        }

        #endregion

        #region 开票软件数据库语句（system库：单据号；税控盘编号库：发票）

        private static string q(string v)
        {
            // Doubles each single quote and wraps the result, so a'b becomes 'a''b'. Null becomes
            // the empty literal ''.
            return v == null ? "''" : "'" + v.Replace("'", "''") + "'";
        }

        /// <summary>
        /// nameValues alternates column name and value. Names are inserted as given, and only
        /// values pass through q. For example, ("t", "a", "x", "b", null) gives insert into t(a,b)
        /// values('x',''). An odd count makes the last nameValues[i + 1] read go out of range.
        /// </summary>
        private static string insert(string table, params string[] nameValues)
        {
            List<string> names = new List<string>();
            List<string> values = new List<string>();
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                names.Add(nameValues[i]);
                values.Add(q(nameValues[i + 1]));
            }
            return string.Format("insert into {0}({1}) values({2})", table, string.Join(",", names), string.Join(",", values));
        }

        /// <summary>
        /// Starts with a space so it can be appended directly to a statement. It limits an update
        /// or delete to the row with this fpdm and fphm.
        /// </summary>
        private string where
        {
            get { return string.Format(" where fpdm={0} and fphm={1}", q(fpdm), q(fphm)); }
        }

        public List<string> GetSaveDjbhSql()
        {
            // zt starts at 0, and GetUpdateDjbhSql later sets it to 1 for the same djbh, fpdm and
            // fphm.
            return new List<string> { insert("djxx", "djbh", xsdjbh, "nsrsbh", xfsh, "fplxdm", fplxdm, "fpdm", fpdm, "fphm", fphm, "zt", "0") };
        }

        public List<string> GetUpdateDjbhSql()
        {
            return new List<string> { string.Format("update djxx set zt='1' where djbh={0} and fpdm={1} and fphm={2}", q(xsdjbh), q(fpdm), q(fphm)) };
        }

        private List<string> getSaveZzsSql(bool deleteExisting)
        {
            List<string> list = new List<string>();
            // With deleteExisting, the zzs_fpkj, _mx and _qd rows for this fpdm and fphm are
            // deleted before the inserts in the same list. Running the list in order therefore
            // replaces a saved invoice instead of duplicating it.
            if (deleteExisting)
            {
                list.Add("delete from zzs_fpkj" + where);
                list.Add("delete from zzs_fpkj_mx" + where);
                list.Add("delete from zzs_fpkj_qd" + where);
            }
            // qdbz is 1 whenever Qdxx is non-null, even for an empty list. zfrq is always written
            // empty here and set later by the statement from GetSavePTZFSql.
            list.Add(insert("zzs_fpkj", "fpzl_dm", fplxdm, "fpdm", fpdm, "fphm", fphm, "kprq", KPRQ, "zfrq", "", "fpzt", fpzt, "qdbz", Qdxx == null ? "0" : "1",
                "bz", bz, "fhr", fhr, "skr", skr, "kpr", kpr, "jym", jym, "skm", mw, "yfpdm", blueFpdm, "yfphm", blueFphm,
                "gf_nsrmc", gfmc, "gf_nsrsbh", gfsh, "gf_dzdh", gfdzdh, "gf_yhzh", gfyhzh, "xf_nsrmc", xfmc, "xf_nsrsbh", xfsh, "xf_dzdh", xfdzdh, "xf_yhzh", xfyhzh,
                "hjje", je, "se", se, "jshj", jshj, "skpbh", skpbh, "ncpbz", tspzbz, "xsdjbh", xsdjbh, "qmz", qmz));
            saveMx(list, "zzs_fpkj_mx", Mxxx);
            saveMx(list, "zzs_fpkj_qd", Qdxx);
            return list;
        }

        /// <summary>
        /// A null list adds nothing. fpmxxh is the 1-based position, so the second line gets 2, and
        /// any SPXX key absent from a line is written as an empty string.
        /// </summary>
        private void saveMx(List<string> list, string table, List<Dictionary<SPXX, string>> mxxx)
        {
            if (mxxx == null)
            {
                return;
            }
            for (int i = 0; i < mxxx.Count; i++)
            {
                Dictionary<SPXX, string> mx = mxxx[i];
                Func<SPXX, string> v = k => mx.ContainsKey(k) ? mx[k] : "";
                list.Add(insert(table, "fpdm", fpdm, "fphm", fphm, "fpmxxh", (i + 1).ToString(), "fphxz", v(SPXX.FPHXZ), "spmc", v(SPXX.SPMC), "ggxh", v(SPXX.GGXH),
                    "jldw", v(SPXX.JLDW), "spsl", v(SPXX.SL), "spdj", v(SPXX.DJ), "je", v(SPXX.JE), "sl", v(SPXX.SLV), "se", v(SPXX.SE),
                    "scbm", v(SPXX.FLBM), "mslx", v(SPXX.LSLVBS), "yhzc", v(SPXX.YHSM)));
            }
        }

        /// <summary>
        /// GetSaveDZSql and GetSavePTSql produce identical statements, both targeting the zzs_fpkj
        /// tables.
        /// </summary>
        public List<string> GetSaveDZSql(bool deleteExisting)
        {
            return getSaveZzsSql(deleteExisting);
        }

        public List<string> GetSavePTSql(bool deleteExisting)
        {
            return getSaveZzsSql(deleteExisting);
        }

        public List<string> GetSaveJDCSql()
        {
            // scbm is the FLBM of the first Mxxx line, or empty when Mxxx is null or empty. A
            // first line without an FLBM key throws KeyNotFoundException.
            return new List<string> { insert("jdc_fpkj", "fpdm", fpdm, "fphm", fphm, "kprq", KPRQ, "zfrq", "", "fpzt", fpzt, "zzssl", sLv, "bhsj", je, "zzsse", se, "jshj", jshj,
                "cllx", cllx, "cpxh", cpxh, "cd", cd, "cjhm", clsbdh, "fdjhm", fdjhm, "jkzmsh", jkzmsh, "sjdh", sjdh, "xcrs", xcrs, "dw", dw, "bz", bz, "skm", mw,
                "ghdw", gfmc, "gfnsrsbh", gfsh, "zjhm", sfzhm, "skpbh", skpbh, "xf_dz", xfdz, "xf_nsrmc", xfmc, "xf_nsrsbh", xfsh, "xf_khyh", xfyh, "xf_zh", xfzh, "xf_dh", xfdh,
                "yfpdm", blueFpdm, "yfphm", blueFphm, "hgzh", hgzh, "scbm", Mxxx == null || Mxxx.Count == 0 ? "" : Mxxx[0][SPXX.FLBM],
                "zgswjg_dm", swjgdm, "zgswjg_mc", swjgmc, "xsdjbh", xsdjbh) };
        }

        public List<string> GetSaveESCSql()
        {
            // ESC_FPKJ rows take skm from jym rather than mw, and yylxdm is fixed at 1.
            return new List<string> { insert("ESC_FPKJ", "fpdm", fpdm, "fphm", fphm, "yylxdm", "1", "skpbh", skpbh, "kprq", KPRQ, "zfrq", "", "fpzt", fpzt, "skm", jym,
                "gf_dw", gfmc, "gf_dm", esc_gfdm, "gf_dz", esc_gfdz, "gf_dh", esc_gfdh, "xf_dw", esc_xfmc, "xf_dm", esc_xfdm, "xf_dz", esc_xfdz, "xf_dh", esc_xfdh,
                "cphm", esc_cpzh, "djzh", esc_djzh, "cllx", esc_cllx, "clsbh", esc_cjh, "cpxh", esc_cpxh, "zrdclgls_mc", esc_cgsmc, "jshj", jshj,
                "jy_pm_mc", esc_jymc, "jy_pm_dz", esc_jydz, "jy_pm_sbh", esc_jysh, "jy_pm_yh_zh", esc_jyyhzh, "jy_pm_dh", esc_jydh,
                "esc_mc", esc_scmc, "esc_sbh", esc_scsh, "esc_dz", esc_scdz, "esc_yh_zh", esc_scyhzh, "esc_dh", esc_scdh, "kpr", esc_kpr, "bz", esc_bz, "xsdjbh", xsdjbh) };
        }

        /// <summary>
        /// Updates fpzt, zfrq and zfr for the one fpdm/fphm row. These values are read when the
        /// statement is built, so the Fpxx must already carry the void values.
        /// </summary>
        private List<string> getZfSql(string table)
        {
            return new List<string> { string.Format("update {0} set fpzt={1}, zfrq={2}, zfr={3}", table, q(fpzt), q(zfrq), q(zfr)) + where };
        }

        public List<string> GetSavePTZFSql()
        {
            return getZfSql("zzs_fpkj");
        }

        public List<string> GetSaveJDCZFSql()
        {
            return getZfSql("jdc_fpkj");
        }

        public List<string> GetSaveESCZFSql()
        {
            return getZfSql("ESC_FPKJ");
        }

        /// <summary>
        /// 发票上传状态
        /// </summary>
        public List<string> GetSaveFpsczt()
        {
            // Written as insert or replace, so a row that conflicts with an existing one on a
            // unique key replaces it instead of failing.
            return new List<string> { string.Format("insert or replace into fpsczt(fpdm, fphm, fplxdm, scbz) values({0},{1},{2},{3})", q(fpdm), q(fphm), q(fplxdm), q(scbz)) };
        }

        #endregion
    }
}
