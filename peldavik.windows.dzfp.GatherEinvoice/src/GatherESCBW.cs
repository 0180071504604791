/*
 * Reads second-hand vehicle invoice rows from the ESC_FPKJ table of a local invoicing database and
 * turns each row into a GatherEinvoiceData with one line item. Both constructors first fill the
 * ESCFpxx column list and then call the base GetSQL. GetAutoSql and GetMonthSql join that list
 * into their select clause, so the list has to exist before any SQL is built. Every SQL and column
 * choice branches on BWSoftVersion. BWHX, BWCE, BW and SD compare kprq and zfrq as stored, while
 * any other version adds a fixed offset and passes the values through datetime().
 * DatarowToEinvoiceData then maps the returned columns, whose names the select list fixes, onto
 * invoice, item and DetailMotor fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using peldavik.windows.dzfp.Common;
using peldavik.windows.dzfp.Contract.Models;
using System.Data;
namespace peldavik.windows.dzfp.GatherEinvoice
{
    //二手车开票数据
    public class GatherESCBW : GatherBW
    {
        /// <summary>
        /// Select-list entries for ESC_FPKJ, set by GetESCFpxx according to BWSoftVersion. For the
        /// non-listed versions, two entries are SQL expressions aliased back to KPRQ and zfrq, so
        /// the row column names stay the same whichever version is in use.
        /// </summary>
        private string[] ESCFpxx;
        /// <summary>
        /// 自动采集 构造函数
        /// </summary>
        public GatherESCBW(string dbDir, DateTime gathertime, string nsrsbh, string spbh):base(dbDir, gathertime, nsrsbh, spbh)
        {
            // Auto mode fills the column list first because GetAutoSql and GetMonthSql pass
            // ESCFpxx to string.Join, which throws on a null array. These two calls must stay in
            // this order.
            GetESCFpxx();
            GetSQL();
        }
        /// <summary>
        /// 手动采集 构造函数
        /// </summary>
        public GatherESCBW(string dbDir, DateTime start, DateTime end, string nsrsbh, string spbh, int invoiceType) : base(dbDir, start, nsrsbh, spbh)
        {
            // Manual mode passes start to the base as its gather time. The range end and invoice
            // type are set here, before GetSQL, because GetMonthSql reads StartGatherTime and
            // EndGatherTime when it builds the where clause.
            StartGatherTime = start;
            EndGatherTime = end;
            InvoiceType = invoiceType;
            GetESCFpxx();
            GetSQL();
        }
        /// <summary>
        /// DataRow转税控规范数据
        /// </summary>
        /// <param name="row"></param>
        /// <returns></returns>
        public override GatherEinvoiceData DatarowToEinvoiceData(DataRow row)
        {
            // Every read below supplies its own fallback: an empty string for text, 0 for JSHJ and
            // DateTime.MinValue for dates. The date fallback is what kprq and zfrq receive when
            // TryGetValue uses it.
            GatherEinvoiceData einvoicedata = new GatherEinvoiceData();
            einvoicedata.fpDm = TryGetValue<string>(row, "FPDM", "");
            einvoicedata.fpHm = TryGetValue<string>(row, "FPHM", "");
            einvoicedata.kprq = Convert.ToDateTime(TryGetValue<DateTime>(row, "KPRQ", DateTime.MinValue));
            einvoicedata.jym = TryGetValue<string>(row, "SKM", "");
            einvoicedata.jshj = TryGetValue<double>(row, "JSHJ", 0);

            // A second-hand invoice gets one item here. It is added to the list before its fields
            // are set, which works because the list holds the same object that the following lines
            // fill.
            Gatheritem item = new Gatheritem();
            einvoicedata.items = new List<Gatheritem>();
            einvoicedata.items.Add(item);
            item.spbm = TryGetValue<string>(row, "SCBM", "");
            
            // Buyer, seller, registration, vehicle, JY_PM_* and ESC_* columns are copied onto the
            // ESC_ fields of DetailMotor. The invoice-level seller chosen further down is derived
            // from these fields.
            DetailMotor detailMotor = item.detailMotor = new DetailMotor();   //二手车专用发票类型
            detailMotor.ESC_gfdm = TryGetValue<string>(row, "GF_DM", "");
            detailMotor.ESC_gfdm = TryGetValue<string>(row, "GF_DM", "");
            detailMotor.ESC_gfdz = TryGetValue<string>(row, "GF_DZ", "");
            detailMotor.ESC_gfdh = TryGetValue<string>(row, "GF_DH", "");
            detailMotor.ESC_xfmc = TryGetValue<string>(row, "XF_DW", "");
            detailMotor.ESC_xfdm = TryGetValue<string>(row, "XF_DM", "");
            detailMotor.ESC_xfdz = TryGetValue<string>(row, "XF_DZ", "");
            detailMotor.ESC_xfdh = TryGetValue<string>(row, "XF_DH", "");
            detailMotor.ESC_cpzh = TryGetValue<string>(row, "CPHM", "");
            detailMotor.ESC_djzh = TryGetValue<string>(row, "DJZH", "");
            detailMotor.ESC_cllx = TryGetValue<string>(row, "CLLX", "");
            detailMotor.ESC_cjh = TryGetValue<string>(row, "CLSBH", "");
            detailMotor.ESC_cpxh = TryGetValue<string>(row, "CPXH", "");
            detailMotor.ESC_cgsmc = TryGetValue<string>(row, "ZRDCLGLS_MC", "");
            detailMotor.ESC_jydwmc = TryGetValue<string>(row, "JY_PM_MC", "");
            detailMotor.ESC_jydz = TryGetValue<string>(row, "JY_PM_DZ", "");
            detailMotor.ESC_jysbh = TryGetValue<string>(row, "JY_PM_SBH", "");
            detailMotor.ESC_jyyhzh = TryGetValue<string>(row, "JY_PM_YH_ZH", "");
            detailMotor.ESC_jydh = TryGetValue<string>(row, "JY_PM_DH", "");
            detailMotor.ESC_scmc = TryGetValue<string>(row, "ESC_MC", "");
            detailMotor.ESC_scsbh = TryGetValue<string>(row, "ESC_SBH", "");
            detailMotor.ESC_scdz = TryGetValue<string>(row, "ESC_DZ", "");
            detailMotor.ESC_scyhzh = TryGetValue<string>(row, "ESC_YH_ZH", "");
            detailMotor.ESC_scdh = TryGetValue<string>(row, "ESC_DH", "");
			einvoicedata.kpr = TryGetValue<string>(row, "KPR", "");
            einvoicedata.bz = TryGetValue<string>(row, "BZ", "");
            einvoicedata.yfpDm = TryGetValue<string>(row, "YFPDM", "");
            einvoicedata.yfpHm = TryGetValue<string>(row, "YFPHM", "");
            einvoicedata.zfbz = TryGetValue<string>(row, "ZFBZ", "");
            einvoicedata.zfrq = TryGetValue<DateTime>(row, "ZFRQ", DateTime.MinValue);
            einvoicedata.swjgdm = TryGetValue<string>(row, "SWJG_DM", "");
            einvoicedata.swjgmc = TryGetValue<string>(row, "SWJG_MC", "");

            // ESC_xfdm is read again, this time from KPFNsrsbh, which replaces the XF_DM value
            // taken above. The DetailMotor therefore keeps the KPFNsrsbh value.
            detailMotor.ESC_xfdm = TryGetValue<string>(row, "KPFNsrsbh", "");
            // Normalises the void flag to Y or N. "true" in any letter case, or "1", gives Y. Any
            // other value, and an empty or null one, gives N. For example, "True" becomes Y and
            // "0" becomes N.
            if (!string.IsNullOrEmpty(einvoicedata.zfbz)) {
                if (einvoicedata.zfbz.ToLower() == "true" || einvoicedata.zfbz == "1") {
                    einvoicedata.zfbz = "Y";
                } else {
                    einvoicedata.zfbz = "N";
                }
            } else {
                einvoicedata.zfbz = "N";
            }

            // cjhm is the field that GatherJDCBW fills from CJHM. Copying ESC_cjh (read from
            // CLSBH) into it means both invoice kinds carry that value in the same field.
            detailMotor.cjhm = detailMotor.ESC_cjh;
            // The seller is the ESC_* party when ESC_MC is non-blank; otherwise it is the JY_PM_*
            // party. Address and phone are joined with one space, so two empty parts give a single
            // space.
            if (!string.IsNullOrWhiteSpace(detailMotor.ESC_scmc)) {
                einvoicedata.xsfMc = detailMotor.ESC_scmc;
                einvoicedata.xsfNsrsbh = detailMotor.ESC_scsbh;
                einvoicedata.xsfYhzh = detailMotor.ESC_scyhzh;
                einvoicedata.xsfDzdh = detailMotor.ESC_scdz + " " + detailMotor.ESC_scdh;
            } else {
                einvoicedata.xsfMc = detailMotor.ESC_jydwmc;
                einvoicedata.xsfNsrsbh = detailMotor.ESC_jysbh;
                einvoicedata.xsfYhzh = detailMotor.ESC_jyyhzh;
                einvoicedata.xsfDzdh = detailMotor.ESC_jydz + " " + detailMotor.ESC_jydh;
            }
            // The buyer name comes from GF_DW. The buyer tax number comes from GF_DM by way of
            // ESC_gfdm.
            einvoicedata.gmfMc = TryGetValue<string>(row, "GF_DW", "");
            einvoicedata.gmfNsrsbh = detailMotor.ESC_gfdm;
            // Type code 15 is fixed for this table. hjje takes the full JSHJ amount with no tax
            // split out. The one item uses that amount as both value and unit price, with quantity
            // 1. For example, JSHJ 50000 gives xmje 50000 and xmdj "50000".
            einvoicedata.fplx = "15";
            einvoicedata.hjje = einvoicedata.jshj;
            // The item name is the CLLX vehicle type, because the row has no separate goods name
            // that is read here.
            item.xmmc = detailMotor.ESC_cllx;
            item.xmje = einvoicedata.jshj;
            item.xmsl = "1";
            item.xmdj = einvoicedata.jshj.ToString();

            // Logs CPXH through the single item added above. FirstOrDefault finds that item
            // because the list already holds it.
            logger.Info("厂牌型号为"+einvoicedata.items.FirstOrDefault().detailMotor.ESC_cpxh);

            return einvoicedata;
        }

        /// <summary>
        /// Incremental query for rows issued at or after GatherTime, or voided on or after its
        /// date. kprq is compared with a full timestamp but zfrq only with the date text. A longer
        /// string that starts with the date sorts after it, so any void on the gather day matches.
        /// Non-listed versions wrap both columns in datetime() after adding the fixed offset, so
        /// the comparison is between text timestamps.
        /// </summary>
        protected override void GetAutoSql() {
            if (this.BWSoftVersion == BWVersion.BWHX || this.BWSoftVersion == BWVersion.BWCE || this.BWSoftVersion == BWVersion.BW || this.BWSoftVersion == BWVersion.SD) {
                Sql = String.Format("select {0} from ESC_FPKJ  where kprq >= '{1}' or zfrq >= '{2}' ", string.Join(",", this.ESCFpxx), this.GatherTime.ToString("yyy-MM-dd HH:mm:ss"), this.GatherTime.ToString("yyy-MM-dd"));

            } else {
                Sql = String.Format("select {0} from ESC_FPKJ as t where datetime(kprq+2415018.5) >= '{1}' or datetime(zfrq+2415018.5) >= '{2}' ", string.Join(",", this.ESCFpxx), this.GatherTime.ToString("yyy-MM-dd HH:mm:ss"), this.GatherTime.ToString("yyy-MM-dd"));
            }
        }

        /// <summary>
        /// Range query for manual gathering. A row matches if its issue time or its void time lies
        /// between StartGatherTime and EndGatherTime. Both ends are included, and both are compared
        /// at second precision.
        /// </summary>
        protected override void GetMonthSql()
        {
            // Local copies of the range. Both bounds are formatted with four-digit years and
            // seconds, the same text shape the stored or converted dates are compared against.
            var StartDate = StartGatherTime;
            var EndDate = EndGatherTime;
            string where;
            if (this.BWSoftVersion == BWVersion.BWHX || this.BWSoftVersion == BWVersion.BWCE || this.BWSoftVersion == BWVersion.BW || this.BWSoftVersion == BWVersion.SD)
            {
                where = string.Format("  ((t.kprq >= '{0}' and  t.kprq <= '{1}') or (t.zfrq >= '{0}' and  t.zfrq <= '{1}')) ", StartDate.ToString("yyyy-MM-dd HH:mm:ss"), EndDate.ToString("yyyy-MM-dd HH:mm:ss"));
                // Listed versions compare the raw t.kprq and t.zfrq columns against the formatted
                // text directly.
                Sql = string.Format("select {0} from ESC_FPKJ as t where {1} ", string.Join(",", this.ESCFpxx), where);
            }
            else
            {
                where = string.Format("  ((datetime(t.kprq+2415018.5) >= '{0}' and  datetime(t.kprq+2415018.5) <= '{1}') or (datetime(t.zfrq+2415018.5) >= '{0}' and  datetime(t.zfrq+2415018.5) <= '{1}')) ", StartDate.ToString("yyyy-MM-dd HH:mm:ss"), EndDate.ToString("yyyy-MM-dd HH:mm:ss"));
                // The where clause applies the same offset and datetime() conversion that the
                // select list applies to KPRQ and zfrq. Filtering and returned values therefore
                // use one conversion.
                Sql = string.Format("select {0} from ESC_FPKJ as t  where {1} ", string.Join(",", this.ESCFpxx), where);
            }
        }

        /// <summary>
        /// Fills ESCFpxx. The two lists match entry for entry except KPRQ and zfrq. For non-listed
        /// versions, those two become datetime(...+offset) expressions aliased to the original
        /// names, so DatarowToEinvoiceData reads the same keys in both cases.
        /// </summary>
        private void GetESCFpxx() {
            if (this.BWSoftVersion == BWVersion.BWHX || this.BWSoftVersion == BWVersion.BWCE || this.BWSoftVersion == BWVersion.BW || this.BWSoftVersion == BWVersion.SD) {
                // Each name here must exist as a column in ESC_FPKJ for the query to run.
                // KPFNsrsbh, the last entry, is the column later read into ESC_xfdm.
                ESCFpxx = new string[]{
                    "FPDM"             ,
                    "FPHM"             ,
                    "YYLXDM"           ,
                    "SKPBH"            ,
                    "KPRQ"             ,
                    "SKM"              ,
                    "GF_DW"            ,
                    "GF_DM"            ,
                    "GF_DZ"            ,
                    "GF_DH"            ,
                    "XF_DW"            ,
                    "XF_DM"            ,
                    "XF_DZ"            ,
                    "XF_DH"            ,
                    "CPHM"             ,
                    "DJZH"             ,
                    "CLLX"             ,
                    "CLSBH"            ,
                    "CPXH"             ,
                    "ZRDCLGLS_MC"      ,
                    "JSHJ"             ,
                    "JY_PM_MC"         ,
                    "JY_PM_DZ"         ,
                    "JY_PM_SBH"        ,
                    "JY_PM_YH_ZH"      ,
                    "JY_PM_DH"         ,
                    "ESC_MC"           ,
                    "ESC_SBH"          ,
                    "ESC_DZ"           ,
                    "ESC_YH_ZH"        ,
                    "ESC_DH"           ,
                    "KPR"              ,
                    "BZ"               ,
                    "MFLX"             ,
                    "KPBS"             ,
                    "CGS_WSPZHM"       ,
                    "ZZSBZ"            ,
                    "YK_FPDM"          ,
                    "YK_FPHM"          ,
                    "YXSE"             ,
                    "YSL"              ,
                    "YSE"              ,
                    "WSZMBS"           ,
                    "ZZS_WSPZHM"       ,
                    "WYXSE"            ,
                    "WYSL"             ,
                    "WYSE"             ,
                    "YFPDM"            ,
                    "YFPHM"            ,
                    "ZFBZ"             ,
                    "zfrq"             ,
                    "ZFSJ"             ,
                    "ZFR"              ,
                    "QMZ"              ,
                    "QMCS"             ,
                    "SWJG_DM"          ,
                    "SWJG_MC"          ,
                    "SSYF"             ,
                    "FPZT"             ,
                    "BBH"              ,
                    "SPBM"             ,
                    "SCBM"             ,
                    "MSLX"             ,
                    "YHZCBZ"           ,
                    "YHZC"             ,
                    "BSQ"              ,
                    "BSBZ"             ,
                    "DYBZ"             ,
                    "DJBZ"             ,
                    "WKBZ"             ,
                    "XFBZ"             ,
                    "KZ1"              ,
                    "KZ2"              ,
                    "KZ3"              ,
                    "KZ4"              ,
                    "KZ5"              ,
                    "KZ6"              ,
                    "KPFNsrsbh"
                };
            } else {
                // For the non-listed versions, KPRQ and zfrq are converted to text timestamps in
                // the query itself. The row therefore arrives with date text under the same column
                // names the mapping reads.
                ESCFpxx = new string[]{
                    "FPDM"             ,
                    "FPHM"             ,
                    "YYLXDM"           ,
                    "SKPBH"            ,
                    "datetime(kprq+2415018.5) as KPRQ"             ,
                    "SKM"              ,
                    "GF_DW"            ,
                    "GF_DM"            ,
                    "GF_DZ"            ,
                    "GF_DH"            ,
                    "XF_DW"            ,
                    "XF_DM"            ,
                    "XF_DZ"            ,
                    "XF_DH"            ,
                    "CPHM"             ,
                    "DJZH"             ,
                    "CLLX"             ,
                    "CLSBH"            ,
                    "CPXH"             ,
                    "ZRDCLGLS_MC"      ,
                    "JSHJ"             ,
                    "JY_PM_MC"         ,
                    "JY_PM_DZ"         ,
                    "JY_PM_SBH"        ,
                    "JY_PM_YH_ZH"      ,
                    "JY_PM_DH"         ,
                    "ESC_MC"           ,
                    "ESC_SBH"          ,
                    "ESC_DZ"           ,
                    "ESC_YH_ZH"        ,
                    "ESC_DH"           ,
                    "KPR"              ,
                    "BZ"               ,
                    "MFLX"             ,
                    "KPBS"             ,
                    "CGS_WSPZHM"       ,
                    "ZZSBZ"            ,
                    "YK_FPDM"          ,
                    "YK_FPHM"          ,
                    "YXSE"             ,
                    "YSL"              ,
                    "YSE"              ,
                    "WSZMBS"           ,
                    "ZZS_WSPZHM"       ,
                    "WYXSE"            ,
                    "WYSL"             ,
                    "WYSE"             ,
                    "YFPDM"            ,
                    "YFPHM"            ,
                    "ZFBZ"             ,
                    "datetime(zfrq+2415018.5) as zfrq"             ,
                    "ZFSJ"             ,
                    "ZFR"              ,
                    "QMZ"              ,
                    "QMCS"             ,
                    "SWJG_DM"          ,
                    "SWJG_MC"          ,
                    "SSYF"             ,
                    "FPZT"             ,
                    "BBH"              ,
                    "SPBM"             ,
                    "SCBM"             ,
                    "MSLX"             ,
                    "YHZCBZ"           ,
                    "YHZC"             ,
                    "BSQ"              ,
                    "BSBZ"             ,
                    "DYBZ"             ,
                    "DJBZ"             ,
                    "WKBZ"             ,
                    "XFBZ"             ,
                    "KZ1"              ,
                    "KZ2"              ,
                    "KZ3"              ,
                    "KZ4"              ,
                    "KZ5"              ,
                    "KZ6",
                    "KPFNsrsbh"
                };
            }
        }
    }
}
