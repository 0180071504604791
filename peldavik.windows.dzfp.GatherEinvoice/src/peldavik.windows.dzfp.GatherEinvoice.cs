/*
 * Turns invoice rows read from two kinds of local invoicing databases into GatherEinvoiceData
 * objects with item lists. GatherHXNormalInvoice builds a single SQL string that joins invoice
 * headers to their detail or list rows and puts it in Sql. It maps each returned row and collects
 * that invoice's items from the same result table by code and number. GatherBW runs every query
 * through BWDBHelper and counts invoices. GatherNormalBW, built on it, queries headers with a time
 * filter, loads the detail and list tables whole, and matches items to each header in memory,
 * falling back to the original invoice's items when a header has none. GetAutoSql filters from one
 * gather time and GetMonthSql from a start/end range plus an invoice type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Models;
using System.Data;
using peldavik.windows.dzfp.Common;
using peldavik.windows.dzfp.BWDBReader;
using System.Text.RegularExpressions;

namespace peldavik.windows.dzfp.GatherEinvoice
{
    /// <summary>
    /// Maps HX rows: each query row carries the header columns (t.*) plus one item's columns
    /// aliased with an mx_ prefix, so an invoice with several items spans several rows.
    /// </summary>
    public class GatherHXNormalInvoice : GatherHX
    {
        /// <summary>
        /// Header joined to xxfp_mx for qdbz ' 0'; rebuilt by GetAutoSql and reused by GetMonthSql,
        /// which appends its own filter.
        /// </summary>
        string selectMXSQL;
        /// <summary>
        /// Header joined to xxfp_xhqd for qdbz ' 1', built the same way as selectMXSQL so the two
        /// can be UNIONed.
        /// </summary>
        string selectQDSQL;

        /// <summary>
        /// Requested InvoiceType to the fpzl letter matched in GetMonthSql; DatarowToEinvoiceData
        /// maps the letters back to fplx, so 1 → p → 1, 5 → j → 5 and 6 → f → 6. Any other
        /// InvoiceType yields an empty query.
        /// </summary>
        Dictionary<int, string> HXInvoiceType = new Dictionary<int, string>() { { 1, "p" },
                            { 2, "d" },
                            { 3, "c" },
                            { 4, "s" },
                            { 5, "j" },
                            { 6, "f"} };

        /// <summary>
        /// Item property name to the mx_ alias the query gives its column, e.g. sl → mx_slv; passed
        /// to RowToEntity for each item row.
        /// </summary>
        Dictionary<string, string> _hxMXdic = new Dictionary<string, string>();

        /// <summary>
        /// Sets the comparer and both property-to-column maps before GetSQL, because GetAutoSql
        /// builds its column list from MXFileds.
        /// </summary>
        public GatherHXNormalInvoice(string dbDir, DateTime gathertime, string nsrsbh, string spbh) : base(dbDir, gathertime, nsrsbh, spbh)
        {
            Compare = new HXCompare();
            // Keys are GatherEinvoiceData property names and values are xxfp header column names,
            // as passed to RowToEntity.
            FpxxFileds = new Dictionary<string, string>() { { "fhr", "fhr" } ,
            { "fpDm","fpdm" },{ "fpHm",  "fphm" } ,{ "hjje", "hjje"} ,{ "hjse","hjse" } , { "jqbh",  "jqbh" } ,
            { "jym", "jym" } , { "kprq", "kprq" } , { "zfrq", "zfrq" }, { "skr","skr"} ,

            { "fpMw", "MW" },{ "gmfDzdh", "GFDZDH" } ,{ "gmfMc",  "GFMC" } ,{ "gmfNsrsbh", "GFSH" } ,{ "gmfYhzh", "GFYHZH" } ,
            { "xsfDzdh", "XFDZDH" } , { "xsfMc","XFMC" } , { "xsfNsrsbh", "XFSH" } , { "xsfYhzh", "XFYHZH" } , { "kpr", "KPR" } ,

            { "p1",  "LZDMHM" } , { "p2", "fpzl" } ,{ "bz", "bz" }
            };

            // Item property to detail column; several names differ between the two sides, e.g.
            // xmdj reads dj, spbm reads FLBM and sl reads slv.
            MXFileds = new Dictionary<string, string>() { { "fpDm", "fpdm" },
            { "fpHm",  "fphm" } , { "fphxz",  "fphxz" },{ "ggxh", "ggxh" } , { "se", "se" } , { "sl", "slv" },
            { "dw", "JLDW" } , { "xmdj",  "dj" } , { "xmmc",  "spmc" }, { "xmje",  "je" } , { "xmsl",  "sl" } , { "spbm",  "FLBM" } , {"fpmxxh","fpmxxh"},
            {"lslbz","LSLVBS"}, {"zzstsgl","YHSM"}
            };


            GetSQL();
        }
        /// <summary>
        /// Runs the first constructor, which already calls GetSQL before the range and type are
        /// set, then calls GetSQL again once StartGatherTime, EndGatherTime and InvoiceType hold
        /// the requested values.
        /// </summary>
        public GatherHXNormalInvoice(string dbDir, DateTime start, DateTime end, string nsrsbh, string spbh, int invoiceType) :
            this(dbDir, start, nsrsbh, spbh)
        {
            this.StartGatherTime = start;
            this.EndGatherTime = end;
            this.InvoiceType = invoiceType;
            GetSQL();

        }

        /// <summary>
        /// Builds the shared select parts and the since-GatherTime union. _hxMXdic is recreated on
        /// each call, so the Add loop never meets a key from an earlier call; GetMonthSql calls
        /// this too.
        /// </summary>
        protected override void GetAutoSql()
        {
            _hxMXdic = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> item in MXFileds)
            {
                _hxMXdic.Add(item.Key, "mx_" + item.Value);
            }
            // ToArray gives a separate array, so rewriting each entry into the 'mx.slv as mx_slv'
            // form leaves MXFileds unchanged.
            var value = MXFileds.Values.ToArray<string>();
            for (int i = 0; i < value.Length; i++)
            {
                value[i] = "mx." + value[i] + " as mx_" + value[i];
            }
            var mx = string.Join(",", value);



            // Joining on fpzl, fpdm and fphm gives one row per item; qdbz is compared with ' 0'
            // exactly as written, leading space included.
            selectMXSQL = @"select t.*, " + mx + @" from xxfp t inner join xxfp_mx  mx on  t.fpzl like mx.fpzl and t.fpdm like mx.fpdm and t.fphm=mx.fphm  where qdbz = ' 0' ";
            selectQDSQL = @"select t.*, " + mx + @" from xxfp t inner join xxfp_xhqd  mx on  t.fpzl like mx.fpzl and t.fpdm like mx.fpdm and t.fphm=mx.fphm  where qdbz = ' 1' ";



            // An invoice qualifies when issued or voided at or after GatherTime, so one issued
            // earlier but voided since is still picked up.
            var timesql = " and (t.kprq >= datetime('" + GatherTime.ToString("yyyy-MM-dd HH:mm:ss") + "') or t.zfrq >= datetime('" + GatherTime.ToString("yyyy-MM-dd HH:mm:ss") + "'))";
            // UNION also drops rows that are identical across both parts.
            Sql = selectMXSQL + timesql + " UNION " + selectQDSQL + timesql;
        }

        /// <summary>
        /// Builds the range query for one invoice type: both bounds are inclusive, and either kprq
        /// or zfrq falling in range qualifies.
        /// </summary>
        protected override void GetMonthSql()
        {
            // Builds selectMXSQL and selectQDSQL. A rejected type below gets a query that returns
            // no rows.
            GetAutoSql();
            if (!HXInvoiceType.Keys.Contains(this.InvoiceType))
            {
                // Overwrites the union query GetAutoSql just left in Sql.
                Sql = selectMXSQL + " and 1 = 0";
                GatherInoviceData.logger.Info("暂无请求的发票类型，采集到0条数据");
                return;
            }
            // e.g. InvoiceType 3 gives 'c', so the filter ends with t.fpzl like 'c'.
            var InvoiceTypevalue = HXInvoiceType[InvoiceType];
            var start = this.StartGatherTime;
            var end = this.EndGatherTime;

            var specalsql = " and ((t.kprq >= datetime('" + start.ToString("yyyy-MM-dd HH:mm:ss") + "') and t.kprq <= datetime('" + end.ToString("yyyy-MM-dd HH:mm:ss") + "')) or (t.zfrq >= datetime('" + start.ToString("yyyy-MM-dd HH:mm:ss") + "') and t.zfrq <= datetime('" + end.ToString("yyyy-MM-dd HH:mm:ss") + "')))  and t.fpzl like '" + InvoiceTypevalue + "'";
            Sql = selectMXSQL + specalsql
            + " UNION " + selectQDSQL + specalsql;
            GatherInoviceData.logger.Info(Sql);
        }

        /// <summary>
        /// Builds one invoice from a joined row. Items come from every row of row.Table with the
        /// same fpdm and fphm, so each row of that invoice yields the same item list. Returns null
        /// for an fpzl letter outside p, d, c, s, f and j.
        /// </summary>
        public override GatherEinvoiceData DatarowToEinvoiceData(DataRow row)
        {


            GatherEinvoiceData data = new GatherEinvoiceData();
            data.items = new List<Gatheritem>();
            this.RowToEntity(row, data, FpxxFileds);
            // fpdm and fphm are quoted inside a DataTable filter expression, evaluated in memory,
            // not by the database.
            var filter = string.Format(" FPDM='{0}' and  FPHM='{1}'", row["fpdm"], row["fphm"]);
            var table = row.Table;
            var itemrows = table.Select(filter);
            string value = "";
            foreach (var item in itemrows)
            {
                var gatheritem = new Gatheritem();
                this.RowToEntity(item, gatheritem, _hxMXdic);
                // Numeric item fields are parsed from text; an empty value becomes 0.0, other
                // non-numeric text makes double.Parse throw.
                if (table.Columns.Contains("mx_se"))
                {
                    value = item["mx_se"].ToString();
                    gatheritem.se = double.Parse(value.Length == 0 ? "0.0" : value);
                }
                if (table.Columns.Contains("mx_slv"))
                {
                    value = item["mx_slv"].ToString();
                    gatheritem.sl = double.Parse(value.Length == 0 ? "0.0" : value);
                }
                if (table.Columns.Contains("mx_je"))
                {
                    value = item["mx_je"].ToString();
                    gatheritem.xmje = double.Parse(value.Length == 0 ? "0.0" : value);
                }
                data.items.Add(gatheritem);
            }

            // A LZDMHM longer than one character marks a red invoice and holds the original code
            // and number joined by '_', e.g. 'A_B' gives yfpDm 'A' and yfpHm 'B'. With any other
            // part count only an error is logged and yfpDm/yfpHm stay unset here. Shorter values
            // mean blue.
            if (table.Columns.Contains("LZDMHM"))
            {
                value = row["LZDMHM"].ToString();
                if (value.Length > 1)
                {
                    data.kplx = "1";
                    var hmmincode = value.Split('_');
                    if (hmmincode.Length != 2)
                    {
                        GatherInoviceData.logger.Error("航信红字发票原发票代码号码不合法" + value);
                    }
                    else
                    {
                        data.yfpDm = hmmincode[0];
                        data.yfpHm = hmmincode[1];
                    }
                }
                else
                {
                    data.kplx = "0";
                }
            }
            // ZFBZ may arrive as a boolean or a digit; values other than False, 0, True or 1 leave
            // zfbz unchanged.
            if (table.Columns.Contains("ZFBZ"))
            {
                value = row["ZFBZ"].ToString();
                if (value.Equals("False", StringComparison.CurrentCultureIgnoreCase) || value.Trim() == "0")
                {
                    data.zfbz = "N";
                }
                else if (value.Equals("True", StringComparison.CurrentCultureIgnoreCase) || value.Trim() == "1")
                {

                    data.zfbz = "Y";
                }

            }
            #region 发票种类


            // Without an fpzl column, fplx and fpjz stay unset and the row is not rejected.
            if (table.Columns.Contains("fpzl"))
            {
                value = row["fpzl"].ToString();

                if (value.Equals("p", StringComparison.CurrentCultureIgnoreCase))
                {
                    data.fplx = "1";
                    data.fpjz = "0";
                }
                else if (value.Equals("d", StringComparison.CurrentCultureIgnoreCase))
                {
                    data.fplx = "2";
                    data.fpjz = "0";
                }
                else
                {
                    // Every letter past p and d sets fpjz to 1 first; the unknown-letter branch
                    // clears it again before returning null.
                    data.fpjz = "1";
                    if (value.Equals("c", StringComparison.CurrentCultureIgnoreCase))
                    {
                        data.fplx = "3";
                    }
                    else if (value.Equals("s", StringComparison.CurrentCultureIgnoreCase))
                    {
                        data.fplx = "4";
                    }
                    else if (value.Equals("f", StringComparison.CurrentCultureIgnoreCase))
                    {
                        data.fplx = "6";
                    }
                    else if (value.Equals("j", StringComparison.CurrentCultureIgnoreCase))
                    {
                        data.fplx = "5";
                    }
                    else
                    {
                        data.fpjz = string.Empty;
                        return null;
                    }
                }
            }

            #endregion
            // YYSBZ is read by position: the character at index 5 becomes sgbz and picks tspz 01
            // or 02; otherwise a '1' at index 10 gives 08, and failing that a '1' at index 12
            // gives 12. E.g. '000002' sets sgbz '2' and tspz '02'. Length checks keep Substring in
            // range; under six characters both stay unset.
            if (table.Columns.Contains("YYSBZ"))
            {

                value = row["YYSBZ"].ToString();
                if (value.Length >= 6)
                {
                    var sg = value.Substring(5, 1);
                    data.sgbz = sg;

                    if (sg == "1")
                    {
                        data.tspz = "01";
                    }
                    else if (sg == "2")
                    {
                        data.tspz = "02";
                    }
                    else
                    {
                        if (value.Length >= 11 && value.Substring(10, 1) == "1")
                        {
                            data.tspz = "08";
                        }
                        else if (value.Length >= 13 && value.Substring(12, 1) == "1")
                        {
                            data.tspz = "12";
                        }
                    }
                }
            }
            // HX rows give amount and tax separately, so the total is summed here; the BW path
            // reads jshj from its table.
            data.jshj = data.hjje + data.hjse;
            // MW and bz go through Decrypt only when non-empty; a null or empty MW becomes
            // string.Empty.
            data.fpMw = string.IsNullOrEmpty(data.fpMw) ? string.Empty : Decrypt.MW(data.fpMw);
            if (!string.IsNullOrEmpty(data.bz))
            {
                data.bz = Decrypt.BZ(data.bz);
            }
            data.kprq = Convert.ToDateTime(data.kprq);
            // Items are put in fpmxxh order regardless of the order the result table returned
            // them.
            data.items = data.items.OrderBy(u => u.fpmxxh).ToList();

            // A buyer tax number made only of zeros, e.g. '000000', is treated as absent.
            if (!string.IsNullOrEmpty(data.gmfNsrsbh) && Regex.Match(data.gmfNsrsbh, @"^0*$").Success)
            {
                data.gmfNsrsbh = string.Empty;
            }
           
            return data;
        }
    }

    /// <summary>
    /// Shared base for BW databases: reads the software version from the database folder once and
    /// runs every query through BWDBHelper.
    /// </summary>
    public abstract class GatherBW : GatherInoviceData
    {
        /// <summary>
        /// Returns the sum of four counts: for each of zzs_fpkj and jdc_fpkj, all rows with kprq at
        /// or before lastGathertime, plus a second count of those among them whose fpzt is 2, 3 or
        /// 4. E.g. 10 rows with 3 in state 3 give 13 for that table.
        /// </summary>
        public override int GetCount(DateTime lastGathertime)
        {
            string sql;
            Func<string, string, string> format = (string tablename, string timesql) =>
              {
                  return "(select count(*) from " + tablename + " where " + timesql + "<= '" +
                       lastGathertime.ToString("yyyy-MM-dd HH:mm:ss") + "') " + "+(select count(*) from " + tablename
                       + " where (fpzt like '2' or fpzt like '3' or fpzt like '4') and "
                       + timesql + "<= '" +
                       lastGathertime.ToString("yyyy-MM-dd HH:mm:ss") + "')";
              };
            // For V52032, kprq is wrapped in datetime(kprq+2415018.5) before the text comparison;
            // other versions compare kprq as stored.
            if (BWSoftVersion == BWVersion.V52032)
            {
                sql = "select " + format("zzs_fpkj", "datetime(kprq+2415018.5)") + " + " + format("jdc_fpkj", "datetime(kprq+2415018.5)");
            }
            else
            {
                sql = "select " + format("zzs_fpkj", "kprq") + " + " + format("jdc_fpkj", "kprq");
            }
            // Takes the single cell of the one-row result as text and converts it to int.
            return Convert.ToInt32(this.GetDataTable(sql).Rows[0][0].ToString());
        }
        /// <summary>
        /// Set once in the constructor; decides how kprq and zfrq are compared in every query built
        /// below.
        /// </summary>
        protected BWVersion BWSoftVersion;
        protected GatherBW(string dbDir, DateTime gathertime, string nsrsbh, string spbh)
            : base(dbDir, gathertime, nsrsbh, spbh)
        {
            string dbfilename;
            // The database file name comes back through dbfilename but is not kept.
            BWSoftVersion = AppConfigHelper.GetInstance().GetBWSoftVersionAndDBfilename(dbDir, out dbfilename);

        }
        public override DataTable GetInvoiceDataTable()
        {
            return GetDataTable(Sql);
        }

        /// <summary>
        /// Returns null instead of a table when BWDBHelper.QueryTable reports failure.
        /// </summary>
        public override DataTable GetDataTable(string sql)
        {
            DataTable _datatable;
            if (!BWDBHelper.QueryTable(sql, DBDir, Nsrsbh, Spbh, out _datatable))
            {
                return null;
            }
            return _datatable;
        }
    }
    /// <summary>
    /// Reads BW invoices: one filtered header query plus the whole detail and list tables, matched
    /// to each invoice in memory.
    /// </summary>
    public class GatherNormalBW : GatherBW
    {
        /// <summary>
        /// Header query on zzs_fpkj; GetCommonSql builds it without a where clause and GetAutoSql
        /// or GetMonthSql appends one.
        /// </summary>
        protected string FPKJSQL;
        /// <summary>
        /// Selects every row of zzs_fpkj_mx, with no filter.
        /// </summary>
        protected string MXSQL;
        protected string QDSQL;
        /// <summary>
        /// GetEinvoiceDatas fills both tables before mapping rows; GetFPMXDatarow reads them, so
        /// DatarowToEinvoiceData depends on that load having happened.
        /// </summary>
        private DataTable _allFPMXDatable;
        private DataTable _allFPQDDatable;
        /// <summary>
        /// Item property to mx_-prefixed alias, filled by GetCommonSql; e.g. xmsl → mx_spsl.
        /// </summary>
        Dictionary<string, string> MXreflect = new Dictionary<string, string>();



        /// <summary>
        /// InvoiceType to fpzl_dm code; DatarowToEinvoiceData maps codes back to the same numbers,
        /// so 1 → 026 → 1. Types 5 and 6 are absent and give an empty query.
        /// </summary>
        Dictionary<int, string> BWinvoiceType = new Dictionary<int, string>() { { 1, "026" },
                            { 3, "007" },
                            { 4, "004" },

                            { 2, "028" }
                        };


        public GatherNormalBW(string dbDir, DateTime gathertime, string nsrsbh, string spbh) :
            base(dbDir, gathertime, nsrsbh, spbh)
        {
            GetSQL();
        }

        /// <summary>
        /// Passes start to the base as the single gather time, then sets the range and type before
        /// calling GetSQL.
        /// </summary>
        public GatherNormalBW(string dbDir, DateTime start, DateTime end, string nsrsbh, string spbh, int invoiceType) :
            base(dbDir, start, nsrsbh, spbh)
        {
            this.StartGatherTime = start;
            this.EndGatherTime = end;
            this.InvoiceType = invoiceType;
            GetSQL();

        }



        /// <summary>
        /// Appends the since-GatherTime filter to the header select. The listed versions compare
        /// columns as stored; others wrap them in datetime(x+2415018.5), matching the expressions
        /// GetCommonSql selects.
        /// </summary>
        protected override void GetAutoSql()
        {
            GetCommonSql();
            string timesql = string.Empty;
            if (BWSoftVersion == BWVersion.RealV51604 || BWSoftVersion == BWVersion.V51610 || BWSoftVersion == BWVersion.V51801 || BWSoftVersion == BWVersion.V61604)
            {
                // kprq is compared against a full timestamp but zfrq against the date alone, so
                // any zfrq on the gather day passes: text 'D 10:00:00' sorts after 'D'.
                timesql = " where (t.kprq >= '" + GatherTime.ToString("yyyy-MM-dd HH:mm:ss") + "' or t.zfrq >= '"
               + GatherTime.ToString("yyyy-MM-dd") + "')";
            }
            else
            {
                timesql = " where (datetime(t.kprq+2415018.5) >= '" + GatherTime.ToString("yyyy-MM-dd HH:mm:ss") +
              "' or datetime(t.zfrq+2415018.5) >= '" + GatherTime.ToString("yyyy-MM-dd") + "')";
            }

            FPKJSQL = FPKJSQL + timesql;
            GatherInoviceData.logger.Info(FPKJSQL + Environment.NewLine + MXSQL);

        }

        /// <summary>
        /// Builds the header query for one invoice type with an inclusive start/end range on kprq
        /// or zfrq; unlike GetAutoSql, both columns use full timestamps.
        /// </summary>
        protected override void GetMonthSql()
        {
            GetCommonSql();

            // An invoice type missing from the table gives FPKJSQL a where clause that matches no
            // invoice.
            if (!BWinvoiceType.Keys.Contains(this.InvoiceType))
            {
                FPKJSQL = FPKJSQL + " where 1 = 0";
                GatherInoviceData.logger.Info("暂无请求的发票类型，采集到0条数据");
                return;
            }
            // e.g. InvoiceType 4 gives '004', so the clause ends with t.fpzl_dm like '004'.
            var InvoiceTypevalue = BWinvoiceType[InvoiceType];
            string timeandtypesql;
            var start = this.StartGatherTime;
            var end = this.EndGatherTime;

            if (BWSoftVersion == BWVersion.RealV51604 || BWSoftVersion == BWVersion.V51610 || BWSoftVersion == BWVersion.V51801 || BWSoftVersion == BWVersion.V61604)
            {
                timeandtypesql = string.Format(" where ((t.kprq >= '{0}' and  t.kprq <= '{1}') or (t.zfrq >= '{0}' and  t.zfrq <= '{1}')) and t.fpzl_dm like  '{2}'",
                     start.ToString("yyyy-MM-dd HH:mm:ss"), end.ToString("yyyy-MM-dd HH:mm:ss"), InvoiceTypevalue);
            }
            else
            {
                timeandtypesql = string.Format(" where ((datetime(t.kprq+2415018.5) >= '{0}' and  datetime(t.kprq+2415018.5) <= '{1}') or (datetime(t.zfrq+2415018.5) >= '{0}' and  datetime(t.zfrq+2415018.5) <= '{1}')) and t.fpzl_dm like  '{2}'",
                     start.ToString("yyyy-MM-dd HH:mm:ss"), end.ToString("yyyy-MM-dd HH:mm:ss"), InvoiceTypevalue);
            }


            FPKJSQL = FPKJSQL + timeandtypesql;
            GatherInoviceData.logger.Info(FPKJSQL + Environment.NewLine + MXSQL);
        }

        /// <summary>
        /// Sets Compare and both field maps, fills MXreflect, and builds the header select plus the
        /// unfiltered MXSQL and QDSQL. FPKJSQL ends without a where clause so callers can append
        /// theirs.
        /// </summary>
        void GetCommonSql()
        {

            Compare = new BWCompare();
            // Header column names match the aliases of the select below, e.g. gmfMc reads gf_nsrmc
            // and fpMw reads skm.
            FpxxFileds = new Dictionary<string, string>() { { "qdbz", "qdbz" } ,{   "bz",   "bz" },                 { "fhr" ,"fhr" },
            {  "fpDm", "fpdm" },                 {  "fpHm", "fphm"}  ,                 {  "jym" , "jym" },                 {  "skr"  , "skr" },
            {  "yfpDm"  , "yfpDm" },                 {  "yfpHm" , "yfpHm" },                 {  "gmfDzdh" , "gf_dzdh"  },                 {  "gmfMc" , "gf_nsrmc"  },
            {  "gmfNsrsbh" , "gf_nsrsbh"  },                 {  "gmfYhzh"   , "gf_yhzh" },                 {  "xsfDzdh"  , "xf_dzdh" },                 {  "xsfMc" , "xf_nsrmc"},
            {  "xsfNsrsbh" , "xf_nsrsbh"},                 {  "xsfYhzh" , "xf_yhzh"},                 {  "fpMw"  , "skm" },                 {  "tspz" , "ncpbz" },
            {  "hjje" , "hjje"},                 {  "jshj" , "jshj"},                 {  "kprq" , "kprq"},                 {  "zfrq" , "zfrq"},
            {  "jqbh" , "skpbh"},                 {  "kpr" , "kpr"},                 { "p1" , "fpzt"},                 {  "p2" , "fpzl_dm"}};



            // fpDm and fpHm yield aliases mx_fpDm and mx_fpHm, which GetFPMXDatarow filters on;
            // se, sl and je yield mx_se, mx_sl and mx_je, parsed in DatarowToEinvoiceData.
            MXFileds = new Dictionary<string, string>() { { "dw", "jldw" } ,{  "fpDm", "fpDm" },
                {  "fpHm", "fpHm" }              ,  {  "fphxz", "fphxz" },
            {  "ggxh",  "ggxh" } , {  "se",   "se" } , {  "sl", "sl" } , {  "xmdj", "spdj" } , {  "xmje",   "je" } , {  "xmmc" , "spmc" } ,
            {  "xmsl" , "spsl" } , {  "spbm" , "scbm" }, {"fpmxxh","fpmxxh"},{ "lslbz","mslx" },{"zzstsgl","yhzc"}};

            List<string> list = new List<string>();
            foreach (KeyValuePair<string, string> item in MXFileds)
            {
                // Dictionary.Add throws on a key already present, so this loop needs MXreflect
                // empty when it starts.
                MXreflect.Add(item.Key, "mx_" + item.Value);
                list.Add("mx." + item.Value + " as mx_" + item.Value);
            }
            var mx = string.Join(",", list.ToArray());
            var format = new Func<string, string, string>(
             (kprq, zfrq) =>

             {
                 // The kprq and zfrq arguments are SQL expressions aliased back to kprq and zfrq,
                 // so for older versions the rows carry converted dates; only zzs_fpkj is read.
                 return @" select t.qdbz as qdbz, " + kprq + @" as kprq," + zfrq + @" as zfrq, t.bz  as bz ,t.fhr  as fhr ,t.fpDm  as fpDm ,"
+ "t.fpHm as fpHm ,t.jym  as jym ,t.skr  as skr ,t.yfpDm  as yfpDm ,t.yfpHm  as yfpHm ,t.gf_dzdh  as gf_dzdh ,t.gf_nsrmc as gf_nsrmc ,"
+ "t.gf_nsrsbh  as gf_nsrsbh ,t.gf_yhzh as gf_yhzh ,t.xf_dzdh  as xf_dzdh ,t.xf_nsrmc as xf_nsrmc ,t.xf_nsrsbh as xf_nsrsbh ,"
+ "t.xf_yhzh  as xf_yhzh ,t.skm  as skm ,t.hjje as hjje ,t.jshj as jshj ,t.skpbh as skpbh ,t.kpr  as kpr ,t.fpzt as fpzt ,"
+ "t.fpzl_dm  as fpzl_dm ,t.se as se,t.ncpbz as ncpbz  from zzs_fpkj as t  ";
             });
            if (BWSoftVersion == BWVersion.RealV51604 || BWSoftVersion == BWVersion.V51610 || BWSoftVersion == BWVersion.V51801 || BWSoftVersion == BWVersion.V61604)
            {
                FPKJSQL = format.Invoke("t.kprq", "t.zfrq");
            }
            else
            {
                FPKJSQL = format.Invoke("datetime(t.kprq+2415018.5)", "datetime(t.zfrq+2415018.5)");
            }
            // No where clause: every item and list row is fetched once and matched per invoice in
            // memory.
            MXSQL = @"select " + mx + " from zzs_fpkj_mx as mx ";
            QDSQL = @"select " + mx + " from zzs_fpkj_qd as mx";
        }

        /// <summary>
        /// Runs the three queries, maps each header row, then adjusts kplx, fplx and sgbz from the
        /// amount and tspz. Rows mapped to null are skipped.
        /// </summary>
        public override List<GatherEinvoiceData> GetEinvoiceDatas()
        {
            List<GatherEinvoiceData> list = new List<GatherEinvoiceData>();
            GatherInoviceData.logger.Info("获取所有发票datatable前");
            var fpkjDatatable = GetDataTable(FPKJSQL);
            GatherInoviceData.logger.Info("获取所有发票datatable后");
            GatherInoviceData.logger.Info("获取所有mx前");
            _allFPMXDatable = GetDataTable(MXSQL);
            _allFPQDDatable = GetDataTable(QDSQL);

            GatherInoviceData.logger.Info("获取所有mx完成");

            GatherInoviceData.logger.Info(string.Format("fpkjDatatable.Rows.Count:{0}", fpkjDatatable.Rows.Count));
            foreach (DataRow item in fpkjDatatable.Rows)
            {

                var obj = DatarowToEinvoiceData(item);
                if (obj != null)
                {
                    //kplx 1:红字；0:非红字',
                    var hj = Convert.ToDouble(obj.hjje);
                    if (hj < 0)
                    {
                        obj.kplx = "1";//红字“”
                    }

                    // tspz (read from ncpbz) 08 moves fplx 1, 3 and 4 to 8, 10 and 11; fplx 2 is
                    // kept.
                    if (obj.tspz == "08")
                    {
                        if (obj.fplx == "1")
                        {
                            obj.fplx = "8";
                        }
                        if (obj.fplx == "3")
                        {
                            obj.fplx = "10";
                        }
                        if (obj.fplx == "4")
                        {
                            obj.fplx = "11";
                        }
                    }
                    else if (obj.tspz == "02")
                    {
                        obj.sgbz = "2";
                    }
                    ISFphxzVoild(obj);
                    list.Add(obj);
                }
            }

            // ToList copies the matches, so removing them from list inside the loop does not
            // disturb the enumeration.
            var itemnulls = list.Where(e => e.items == null);
            var exceptionobjs = itemnulls == null ? null : itemnulls.ToList<GatherEinvoiceData>();
            GatherInoviceData.logger.Info(string.Format( "itemnulls is null:{0}",exceptionobjs==null));
            if (exceptionobjs != null && exceptionobjs.Count > 0)
            {
                GatherInoviceData.logger.Error("发票明细采集数据异常，总条数为：" + exceptionobjs.Count);
                foreach (var item in exceptionobjs)
                {
                    GatherInoviceData.logger.Info("发票代码：" + item.fpDm + "，发票号码" + item.fpHm + "采集明细时出错");
                    list.Remove(item);
                }
            }
            return list;
        }

        /// <summary>
        /// qdbz '1' searches the list table; anything else, null and empty included, searches the
        /// detail table. Select returns an empty array, not null, when nothing matches.
        /// </summary>
        DataRow[] GetFPMXDatarow(GatherEinvoiceData einvoiceData)
        {
            DataRow[] rows;
            if (!string.IsNullOrEmpty(einvoiceData.qdbz) && einvoiceData.qdbz.Equals("1")) //清单
            {
                rows = _allFPQDDatable.Select(string.Format("mx_fpDm = '{0}' and mx_fpHm ='{1}' ", einvoiceData.fpDm,
                    einvoiceData.fpHm));
            }
            else //明细
            {
                rows = _allFPMXDatable.Select(string.Format("mx_fpDm = '{0}' and mx_fpHm ='{1}' ", einvoiceData.fpDm, einvoiceData.fpHm));
            }
            return rows;

        }
        /// <summary>
        /// Maps one header row. When no items match, the original invoice's code and number are
        /// tried; if those are empty the invoice keeps an empty item list. Returns null for fpzl_dm
        /// outside 026, 028, 007 and 004.
        /// </summary>
        public override GatherEinvoiceData DatarowToEinvoiceData(DataRow row)
        {
            GatherEinvoiceData data = new GatherEinvoiceData();
            data.items = new List<Gatheritem>();
            string value;

            RowToEntity(row, data, this.FpxxFileds);
            var gatherrows = GetFPMXDatarow(data);
            if (gatherrows == null || gatherrows.Length < 1)
            {
                GatherInoviceData.logger.Info("尝试从应蓝票信息中去取明细信息,fpdm" + data.fpDm + ",fphm" + data.fpHm);
                if (!string.IsNullOrEmpty(data.yfpDm) && !string.IsNullOrEmpty(data.yfpHm))
                {
                    //原发票代码、号码有值才视为蓝票。
                    var yfpinfo = new GatherEinvoiceData() { fpDm = data.yfpDm, fpHm = data.yfpHm, qdbz = data.qdbz == null ? string.Empty : data.qdbz };
                    // The lookup keeps this invoice's qdbz, so it searches the same table kind for
                    // the original invoice's items.
                    gatherrows = GetFPMXDatarow(yfpinfo);
                    if (gatherrows == null || gatherrows.Length < 1)
                    {
                        GatherInoviceData.logger.Warn("未取到发票的明细信息。发票代码：" + data.fpDm + "发票号：" + data.fpHm + "原发票代码：" + data.yfpDm + "原发票号码：" + data.yfpHm);
                    }
                }
                else
                {
                    GatherInoviceData.logger.Info(string.Format("未能获取到明细信息，原发票代码号码为空,发票代码{0}，发票号码{1},开票日期：{2}发票作废标志为：{3}",
                        data.fpDm, data.fpHm, data.kprq, data.zfbz));
                }
            }

            // Each item's numeric fields are parsed from text, with an empty value read as 0.0.
            foreach (var item in gatherrows)
            {
                Gatheritem gatheritem = new Gatheritem();
                RowToEntity(item, gatheritem, MXreflect);
                gatheritem.se = double.Parse(item["mx_se"].ToString() == "" ? "0.0" : item["mx_se"].ToString());
                gatheritem.sl = double.Parse(item["mx_sl"].ToString() == "" ? "0.0" : item["mx_sl"].ToString());
                gatheritem.xmje = double.Parse(item["mx_je"].ToString() == "" ? "0.0" : item["mx_je"].ToString());
                data.items.Add(gatheritem);
            }


            #region  basicinfo
            // Amounts are re-read from the row after RowToEntity; hjse comes from the header se
            // column.
            data.hjje = double.Parse(row["hjje"].ToString() == "" ? "0.0" : row["hjje"].ToString());
            data.jshj = double.Parse(row["jshj"].ToString() == "" ? "0.0" : row["jshj"].ToString());
            data.hjse = double.Parse(row["se"].ToString() == "" ? "0.0" : row["se"].ToString());

            data.jqbh = row["skpbh"].ToString();
            #region 发票状态
            // fpzt 0, 1, 3 and 4 give kplx 0/1/0/1 with zfbz N/N/Y/Y; any other value, such as 2,
            // leaves kplx and zfbz as they were.
            value = row["fpzt"].ToString();
            if (value.Equals("0", StringComparison.CurrentCultureIgnoreCase))
            {
                data.kplx = "0";
                data.zfbz = "N";
            }
            else if (value.Equals("1", StringComparison.CurrentCultureIgnoreCase))
            {
                data.kplx = "1";
                data.zfbz = "N";
            }
            else if (value.Equals("3", StringComparison.CurrentCultureIgnoreCase))
            {
                data.kplx = "0";
                data.zfbz = "Y";
            }
            else if (value.Equals("4", StringComparison.CurrentCultureIgnoreCase))
            {
                data.kplx = "1";
                data.zfbz = "Y";
            }
            #endregion 发票状态

            #region 发票种类
            value = row["fpzl_dm"].ToString();
            // fplx starts at 0, but every accepted code overwrites it.
            data.fplx = "0";
            if (value.Equals("026", StringComparison.CurrentCultureIgnoreCase))
            {
                data.fplx = "1";
                data.fpjz = "0";
            }
            else if (value.Equals("028", StringComparison.CurrentCultureIgnoreCase))
            {
                data.fplx = "2";
                data.fpjz = "0";
            }
            else
            {
                data.fpjz = "1";
                if (value.Equals("007", StringComparison.CurrentCultureIgnoreCase))
                {
                    data.fplx = "3";
                }
                else if (value.Equals("004", StringComparison.CurrentCultureIgnoreCase))
                {
                    data.fplx = "4";
                }
                else
                {
                    data.fpjz = string.Empty;
                    GatherInoviceData.logger.Info("fpDm:" + data.fpDm + ",fpHm:" + data.fpHm + ",发票种类异常，fpzl_dm:" + value);
                    return null;
                }
            }

            #endregion 发票种类

            // skm is taken as stored; unlike the HX path, no decryption is applied.
            data.fpMw = row["skm"].ToString();
            data.items = data.items.OrderBy(u => u.fpmxxh).ToList();

            if (!string.IsNullOrEmpty(data.gmfNsrsbh) && Regex.Match(data.gmfNsrsbh, @"^0*$").Success)
            {
                data.gmfNsrsbh = string.Empty;
            }

            #endregion

            return data;

        }

    }

}
