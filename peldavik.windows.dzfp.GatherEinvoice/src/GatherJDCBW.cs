/*
 * Reads vehicle invoice rows from jdc_fpkj and maps each to a GatherEinvoiceData with a single
 * item that carries vehicle details in DetailMotor. The constructors only set gathering parameters
 * and call the base GetSQL. Unlike GatherESCBW, the column list JDCFpxx is rebuilt inside
 * GetAutoSql and GetMonthSql, so nothing has to be prepared before the SQL is built. BWHX, BWCE,
 * BW and SD select kprq and zfrq as stored; other versions convert them with a fixed offset and
 * datetime(), and both forms are aliased to KPRQ and zfrq. DatarowToEinvoiceData derives the
 * totals, the kplx flag and the void flag from each row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using peldavik.windows.dzfp.Common;
using peldavik.windows.dzfp.Contract.Models;
namespace peldavik.windows.dzfp.GatherEinvoice
{
    public class GatherJDCBW : GatherBW
    {

        /// <summary>
        /// Select list for jdc_fpkj, reassigned on every SQL build. The two variants differ only in
        /// the KPRQ and zfrq entries.
        /// </summary>
        private string[] JDCFpxx;
        //构造函数，auto 自动模块
        public GatherJDCBW(string dbDir, DateTime gathertime, string nsrsbh, string spbh) : base(dbDir, gathertime, nsrsbh, spbh)
        {
            // Auto mode can call GetSQL at once, because GetAutoSql and GetMonthSql each assign
            // JDCFpxx before joining it.
            GetSQL();
        }
        /// <summary>
        /// 手动构造函数
        /// </summary>
        /// <param name="dbDir">数据库地址</param>
        //构造函数，手动导入模式
        public GatherJDCBW(string dbDir, DateTime start, DateTime end, string nsrsbh, string spbh, int invoiceType) : base(dbDir, start, nsrsbh, spbh)
        {
            // Manual mode also hands start to the base as its gather time. The range end and
            // invoice type are set before GetSQL because GetMonthSql reads StartGatherTime and
            // EndGatherTime.
            StartGatherTime = start;
            EndGatherTime = end;
            InvoiceType = invoiceType;
            GetSQL();
        }

        /// <summary>
        /// Incremental query for rows issued at or after GatherTime, or voided on or after its
        /// date. The zfrq bound is only the date text, so any void on that day matches. In this
        /// branch, kprq and zfrq are aliased unchanged, so the row columns are named KPRQ and zfrq
        /// in both branches.
        /// </summary>
        protected override void GetAutoSql() {
            if (this.BWSoftVersion == BWVersion.BWHX || this.BWSoftVersion == BWVersion.BWCE || this.BWSoftVersion == BWVersion.BW || this.BWSoftVersion == BWVersion.SD) {
                JDCFpxx = new string[]{
                               "FPDM",
                    "FPHM",
                    "ZZSSL",
                    "BHSJ",
                    "CLLX",
                    "CPXH",
                    "CD",
                    "CJHM",
                    "FDJHM",
                    "JKZMSH",
                    "SJDH",
                    "XCRS",
                    "DW",
                    "BZ",
                    "SKM",
                    "GHDW",
                    "GFNSRSBH",
                    "ZZSSE",
                    "SKPBH",
                    "kprq as KPRQ",
                    "zfrq as zfrq",
                    "XF_DZ",
                    "XF_NSRMC",
                    "XF_NSRSBH",
                    "XF_KHYH",
                    "YFPDM",
                    "YFPHM",
                    "ZJHM",
                    "XF_ZH",
                    "XF_DH",
                    "HGZH",
                    "FPZT",
                    "SCBM",
                    "zgswjg_dm",
                    "zgswjg_mc"
                   };
                Sql = String.Format("select {0} from jdc_fpkj  where kprq >= '{1}' or zfrq >= '{2}' ", string.Join(",", this.JDCFpxx), this.GatherTime.ToString("yyy-MM-dd HH:mm:ss"), this.GatherTime.ToString("yyy-MM-dd"));

            } else {
                JDCFpxx = new string[]{
                                "FPDM",
                    "FPHM",
                    "ZZSSL",
                    "BHSJ",
                    "CLLX",
                    "CPXH",
                    "CD",
                    "CJHM",
                    "FDJHM",
                    "JKZMSH",
                    "SJDH",
                    "XCRS",
                    "DW",
                    "BZ",
                    "SKM",
                    "GHDW",
                    "GFNSRSBH",
                    "ZZSSE",
                    "SKPBH",
                    "datetime(kprq+2415018.5) as KPRQ",
                    "datetime(zfrq+2415018.5) as zfrq",
                    "XF_DZ",
                    "XF_NSRMC",
                    "XF_NSRSBH",
                    "XF_KHYH",
                    "YFPDM",
                    "YFPHM",
                    "ZJHM",
                    "XF_ZH",
                    "XF_DH",
                    "HGZH",
                    "FPZT",
                    "SCBM",
                    "zgswjg_dm",
                    "zgswjg_mc"
                   };
                // Other versions add the fixed offset to both stored values and pass them through
                // datetime(), in the select list and in the where clause. Filtering therefore
                // compares text timestamps shaped like the formatted GatherTime.
                Sql = String.Format("select {0} from jdc_fpkj as t where datetime(kprq+2415018.5) >= '{1}' or datetime(zfrq+2415018.5) >= '{2}' ", string.Join(",", this.JDCFpxx), this.GatherTime.ToString("yyy-MM-dd HH:mm:ss"), this.GatherTime.ToString("yyy-MM-dd"));
            }
        }

        /// <summary>
        /// Range query for manual gathering. A row matches if it was issued or voided between
        /// StartGatherTime and EndGatherTime, both ends included, at second precision. Each branch
        /// rebuilds the column list with the same content as in GetAutoSql.
        /// </summary>
        protected override void GetMonthSql()
        {
            var StartDate = StartGatherTime;
            var EndDate = EndGatherTime;
            string where;
            if (this.BWSoftVersion == BWVersion.BWHX || this.BWSoftVersion == BWVersion.BWCE || this.BWSoftVersion == BWVersion.BW || this.BWSoftVersion == BWVersion.SD)
            {
                // Same list as the listed-version branch of GetAutoSql. Keep the two in step so
                // that both query modes return identical columns to DatarowToEinvoiceData.
                JDCFpxx = new string[]{
                                "FPDM",
                    "FPHM",
                    "ZZSSL",
                    "BHSJ",
                    "CLLX",
                    "CPXH",
                    "CD",
                    "CJHM",
                    "FDJHM",
                    "JKZMSH",
                    "SJDH",
                    "XCRS",
                    "DW",
                    "BZ",
                    "SKM",
                    "GHDW",
                    "GFNSRSBH",
                    "ZZSSE",
                    "SKPBH",
                    "kprq as KPRQ",
                    "zfrq as zfrq",
                    "XF_DZ",
                    "XF_NSRMC",
                    "XF_NSRSBH",
                    "XF_KHYH",
                    "YFPDM",
                    "YFPHM",
                    "ZJHM",
                    "XF_ZH",
                    "XF_DH",
                    "HGZH",
                    "FPZT",
                    "SCBM",
                    "zgswjg_dm",
                    "zgswjg_mc"
                   };
                where = string.Format("  ((t.kprq >= '{0}' and  t.kprq <= '{1}') or (t.zfrq >= '{0}' and  t.zfrq <= '{1}')) ", StartDate.ToString("yyyy-MM-dd HH:mm:ss"), EndDate.ToString("yyyy-MM-dd HH:mm:ss"));
                Sql = string.Format("select {0} from jdc_fpkj as t where {1} ", string.Join(",", this.JDCFpxx), where);
            }
            else
            {
                // Same list as the other-version branch of GetAutoSql, including the datetime()
                // conversions aliased to KPRQ and zfrq.
                JDCFpxx = new string[]{
                                "FPDM",
                    "FPHM",
                    "ZZSSL",
                    "BHSJ",
                    "CLLX",
                    "CPXH",
                    "CD",
                    "CJHM",
                    "FDJHM",
                    "JKZMSH",
                    "SJDH",
                    "XCRS",
                    "DW",
                    "BZ",
                    "SKM",
                    "GHDW",
                    "GFNSRSBH",
                    "ZZSSE",
                    "SKPBH",
                    "datetime(kprq+2415018.5) as KPRQ",
                    "datetime(zfrq+2415018.5) as zfrq",
                    "XF_DZ",
                    "XF_NSRMC",
                    "XF_NSRSBH",
                    "XF_KHYH",
                    "YFPDM",
                    "YFPHM",
                    "ZJHM",
                    "XF_ZH",
                    "XF_DH",
                    "HGZH",
                    "FPZT",
                    "SCBM",
                    "zgswjg_dm",
                    "zgswjg_mc"
                   };

                where = string.Format("  ((datetime(t.kprq+2415018.5) >= '{0}' and  datetime(t.kprq+2415018.5) <= '{1}') or (datetime(t.zfrq+2415018.5) >= '{0}' and  datetime(t.zfrq+2415018.5) <= '{1}')) ", StartDate.ToString("yyyy-MM-dd HH:mm:ss"), EndDate.ToString("yyyy-MM-dd HH:mm:ss"));
                // The where clause repeats the offset conversion used in the select list, so both
                // range bounds are compared as text timestamps.
                Sql = string.Format("select {0} from jdc_fpkj as t  where {1} ", string.Join(",", this.JDCFpxx), where);
            }

        }



        public override GatherEinvoiceData DatarowToEinvoiceData(DataRow row)
        {
            // Builds the single item from the row. BHSJ gives both the amount and the unit price
            // (as text), quantity is 1 and fphxz is 0. The tax rate and tax fall back to NaN
            // rather than 0, so a missing value stays distinguishable from a zero rate.
            Gatheritem item = new Gatheritem()
            {
                fpDm = TryGetValue<string>(row, "FPDM", ""),
                fpHm = TryGetValue<string>(row, "FPHM", ""),
                sl = TryGetValue<double>(row, "ZZSSL", double.NaN),
                xmje = TryGetValue<double>(row, "BHSJ", 0),
                xmmc = TryGetValue<string>(row, "CLLX", ""),
                se = TryGetValue<double>(row, "ZZSSE", double.NaN),
                ggxh = TryGetValue<string>(row, "CPXH", ""),
                xmsl = "1",
                xmdj = TryGetValue<string>(row, "BHSJ", ""),
                fphxz = "0",
                spbm = TryGetValue<string>(row, "SCBM", ""),
                detailMotor = new DetailMotor()
                {
                    cd = TryGetValue<string>(row, "CD", ""),
                    cjhm = TryGetValue<string>(row, "CJHM", ""),
                    fdjhm = TryGetValue<string>(row, "FDJHM", ""),
                    jkzmsh = TryGetValue<string>(row, "JKZMSH", ""),
                    sjdh = TryGetValue<string>(row, "SJDH", ""),
                    xcrs = TryGetValue<string>(row, "XCRS", ""),
                    dunwei = TryGetValue<string>(row, "DW", ""),
                    hgzh = TryGetValue<string>(row, "HGZH", ""),
                }
            };

            // hjje and hjse are the untaxed price and the tax, with 0 fallbacks. jshj adds the
            // same two columns with NaN fallbacks, so if either read falls back the total is NaN
            // rather than a partial sum. For example, BHSJ 100000 and ZZSSE 13000 give jshj
            // 113000. Seller address and phone are joined with one space, and so are bank and
            // account. zfbz starts as the raw FPZT status.
            GatherEinvoiceData einvoice = new GatherEinvoiceData()
            {
                bz = TryGetValue<string>(row, "BZ", ""),
                fpDm = TryGetValue<string>(row, "FPDM", ""),
                fpHm = TryGetValue<string>(row, "FPHM", ""),
                fpMw = TryGetValue<string>(row, "SKM", ""),
                fplx = "5",
                gmfMc = TryGetValue<string>(row, "GHDW", ""),
                gmfNsrsbh = TryGetValue<string>(row, "GFNSRSBH", ""),
                hjje = TryGetValue<double>(row, "BHSJ", 0),
                hjse = TryGetValue<double>(row, "ZZSSE", 0),
                jqbh = TryGetValue<string>(row, "SKPBH", ""),
                jshj = TryGetValue<double>(row, "BHSJ", double.NaN) + TryGetValue<double>(row, "ZZSSE", double.NaN),
                kprq = Convert.ToDateTime(TryGetValue<DateTime>(row, "KPRQ", DateTime.MinValue)),
                zfrq = Convert.ToDateTime(TryGetValue<DateTime>(row, "zfrq", DateTime.MinValue)),
                xsfDzdh = TryGetValue<string>(row, "XF_DZ", "") + " " + TryGetValue<string>(row, "XF_DH", ""),
                xsfMc = TryGetValue<string>(row, "XF_NSRMC", ""),
                xsfNsrsbh = TryGetValue<string>(row, "XF_NSRSBH", ""),
                xsfYhzh = TryGetValue<string>(row, "XF_KHYH", "") + " " + TryGetValue<string>(row, "XF_ZH", ""),
                yfpDm = TryGetValue<string>(row, "YFPDM", ""),
                yfpHm = TryGetValue<string>(row, "YFPHM", ""),
                zfbz = TryGetValue<string>(row, "FPZT", ""),
                swjgdm = TryGetValue<string>(row, "zgswjg_dm", ""),        //主管税务机关代码
                swjgmc = TryGetValue<string>(row, "zgswjg_mc", ""),        //主管税务机关名称
                items = new List<Gatheritem>()
            };
            // kplx is 1 only when both YFPDM and YFPHM are non-blank; otherwise it is 0. For
            // example, a row with YFPDM set but YFPHM empty gets 0.
            if (!string.IsNullOrWhiteSpace(einvoice.yfpDm) && !string.IsNullOrWhiteSpace(einvoice.yfpHm))
            {
                if (einvoice.yfpDm.Length > 0 || einvoice.yfpHm.Length > 0)
                {
                    einvoice.kplx = "1";

                }
                else
                {
                    einvoice.kplx = "0";
                }
            }
            else
            {
                einvoice.kplx = "0";
            }
            // Maps the FPZT status to the void flag. 2, 3 or 4 give Y, and any other non-blank
            // status, such as 1, gives N. A blank or null status is left as read, so zfbz can stay
            // empty here.
            if (!string.IsNullOrWhiteSpace(einvoice.zfbz))
            {
                if (einvoice.zfbz == "3" || einvoice.zfbz == "2")
                {
                    einvoice.zfbz = "Y";
                }
                else if (einvoice.zfbz == "4")
                {
                    einvoice.zfbz = "Y";
                }
                else
                {
                    einvoice.zfbz = "N";
                }
            }
            if (!string.IsNullOrWhiteSpace(einvoice.yfpHm) && !string.IsNullOrWhiteSpace(einvoice.yfpDm))
            {
                if (einvoice.yfpDm.Length > 0 || einvoice.yfpHm.Length > 0)
                {
                    einvoice.kplx = "1";

                }
                else
                {
                    einvoice.kplx = "0";
                }
            }
            else
            {
                einvoice.kplx = "0";
            }
            logger.Info("fpDm:" + einvoice.fpDm + ",fpHm:" + einvoice.fpHm + ",zfbz:" + einvoice.zfbz + ",kplx:" + einvoice.kplx + ",spbm SCBM:" + item.spbm);
            // Appends ZJHM to the buyer name after one space. For example, GHDW "X" and ZJHM "123"
            // give "X 123", and an empty ZJHM leaves a trailing space.
            einvoice.gmfMc = string.Format("{0} {1}", einvoice.gmfMc, TryGetValue<string>(row, "ZJHM", ""));
            // The item is attached last. Its fpDm and fpHm come from the same row as the header's.
            einvoice.items.Add(item);

            return einvoice;
        }
    }
}
