/*
 * Queries one invoice through Skpc and maps the reply XML onto an Fpxx. One Operate overload
 * updates an existing Fpxx in place with status, date, amount, signature and remark values, and
 * renames its detail lines. The other builds a new Fpxx from scratch: it sets the type from the
 * type code and copies header, seller, buyer and totals, plus up to three line lists. Both send
 * the same request body and run Skpc.Operate before any read. Both read every value by a path
 * under kpxx/group, so a node missing from the reply makes GetValue throw.
 */
using System;
using System.Collections.Generic;
using EVNOLIO.Print;

namespace DranoRia
{
    internal class FPCX
    {
        /// <summary>
        /// 门户发票查询
        /// </summary>
        public static void Operate(Fpxx fpxx)
        {
            // Only the fields assigned below change; every other field of the passed Fpxx keeps
            // its value.
            var skpc = new Skpc("10010", "发票查询");
            skpc.AddNode("kpzdbs", fpxx.kpzdbs);
            skpc.AddNode("fplxdm", fpxx.fplxdm);
            skpc.AddNode("cxfs", "0");
            // The query condition is the invoice code followed by the invoice number written
            // twice; for example, code 123 and number 45 give "1234545".
            skpc.AddNode("cxtj", fpxx.fpdm + fpxx.fphm + fpxx.fphm);
            // Operate must run before any GetValue, because the reply document only exists after
            // it. A nonzero return code throws here, before fpxx is touched.
            skpc.Operate();

            fpxx.bz = skpc.GetValue("kpxx/group/bz");
            fpxx.fpzt = skpc.GetValue("kpxx/group/fpzt");
            fpxx.kprq = skpc.GetValue("kpxx/group/kprq");
            fpxx.je = skpc.GetValue("kpxx/group/hjje");
            fpxx.qmcs = skpc.GetValue("kpxx/group/qmcs");
            fpxx.qmz = skpc.GetValue("kpxx/group/qmz");
            // The check code is read only for types other than ZYFP and JSFP; for those two it is
            // set empty without looking at the reply.
            if (fpxx.fplx != FPLX.ZYFP && fpxx.fplx != FPLX.JSFP)
            {
                fpxx.jym = skpc.GetValue("kpxx/group/jym");
            }
            else
            {
                fpxx.jym = string.Empty;
            }

            fpxx.zyspmc = skpc.GetValue("kpxx/group/zyspmc");
            // Names are copied only when the caller already holds lines. Mxxx must have at least
            // as many entries as fyxm has children, or indexing at i throws. Any extra entries
            // keep their old names.
            if (fpxx.Mxxx != null)
            {
                var nodes = skpc.GetNode("kpxx/group/fyxm").ChildNodes;
                for (int i = 0; i < nodes.Count; i++)
                {
                    fpxx.Mxxx[i][SPXX.SPMC] = nodes[i].SelectSingleNode("spmc").InnerText;
                }
            }
        }

        /// <summary>
        /// Builds a new Fpxx for the given terminal, type code, invoice code and number; only four
        /// type codes are accepted.
        /// </summary>
        public static Fpxx Operate(string kpzdbs, string fplxdm, string fpdm, string fphm)
        {
            var skpc = new Skpc("10010", "发票查询");
            skpc.AddNode("kpzdbs", kpzdbs);
            skpc.AddNode("fplxdm", fplxdm);
            skpc.AddNode("cxfs", "0");
            skpc.AddNode("cxtj", fpdm + fphm + fphm);

            skpc.Operate();

            //解析xml
            Fpxx fpxx = new Fpxx();
            // The type code is checked only after Operate has run, so an unsupported code still
            // sends the query before the exception is thrown.
            if (fplxdm == "007")
            {
                fpxx.fplx = FPLX.PTFP;
            }
            else if (fplxdm == "004")
            {
                fpxx.fplx = FPLX.ZYFP;
            }
            else if (fplxdm == "025")
            {
                fpxx.fplx = FPLX.JSFP;
            }
            else if (fplxdm == "026")
            {
                fpxx.fplx = FPLX.DZFP;
            }
            else
            {
                throw new Exception("发票类型错误，目前发票查询仅支持普通发票、专用发票、电子发票和卷式发票");
            }
            fpxx.fpdm = skpc.GetValue("kpxx/group/fpdm");
            fpxx.fphm = skpc.GetValue("kpxx/group/fphm");
            fpxx.fpzt = skpc.GetValue("kpxx/group/fpzt");
            fpxx.scbz = skpc.GetValue("kpxx/group/scbz");
            fpxx.kprq = skpc.GetValue("kpxx/group/kprq");
            fpxx.jqbh = skpc.GetValue("kpxx/group/jqbh");
            fpxx.mw = skpc.GetValue("kpxx/group/skm");
            // In this overload only ZYFP skips the check code; JSFP and the other types read it
            // from the reply.
            if (fpxx.fplx != FPLX.ZYFP)
            {
                fpxx.jym = skpc.GetValue("kpxx/group/jym");
            }
            else
            {
                fpxx.jym = string.Empty;
            }

            fpxx.xfsh = skpc.GetValue("kpxx/group/xhdwsbh");
            fpxx.xfmc = skpc.GetValue("kpxx/group/xhdwmc");
            fpxx.xfdzdh = skpc.GetValue("kpxx/group/xhdwdzdh");
            fpxx.xfyhzh = skpc.GetValue("kpxx/group/xhdwyhzh");

            fpxx.gfsh = skpc.GetValue("kpxx/group/ghdwsbh");
            // A buyer tax number of twenty zeros is stored as an empty string.
            if (fpxx.gfsh == "00000000000000000000")
            {
                fpxx.gfsh = string.Empty;
            }
            fpxx.gfmc = skpc.GetValue("kpxx/group/ghdwmc");
            fpxx.gfdzdh = skpc.GetValue("kpxx/group/ghdwdzdh");
            fpxx.gfyhzh = skpc.GetValue("kpxx/group/ghdwyhzh");

            fpxx.bmbbbh = skpc.GetValue("kpxx/group/bmbbbh");
            fpxx.hsslbs = skpc.GetValue("kpxx/group/zsfs");

            fpxx.Mxxx = new List<Dictionary<SPXX, string>>();
            var mxNode = skpc.GetNode("kpxx/group/fyxm");
            // The loop bound comes from the count attribute, not from ChildNodes.Count. If count
            // exceeds the number of children, ChildNodes[i] is null and the read throws.
            int count = int.Parse(mxNode.Attributes["count"].Value);
            for (int i = 0; i < count; i++)
            {
                var dict = new Dictionary<SPXX, string>();
                // XH is a one-based sequence number taken from the loop index, not read from the
                // reply.
                dict[SPXX.XH] = (i + 1).ToString();
                dict[SPXX.FPHXZ] = mxNode.ChildNodes[i].SelectSingleNode("fphxz").InnerText;
                dict[SPXX.SPMC] = mxNode.ChildNodes[i].SelectSingleNode("spmc").InnerText;
                dict[SPXX.SPSM] = mxNode.ChildNodes[i].SelectSingleNode("spsm").InnerText;
                dict[SPXX.GGXH] = mxNode.ChildNodes[i].SelectSingleNode("ggxh").InnerText;
                dict[SPXX.JLDW] = mxNode.ChildNodes[i].SelectSingleNode("dw").InnerText;
                dict[SPXX.SL] = mxNode.ChildNodes[i].SelectSingleNode("spsl").InnerText;
                dict[SPXX.DJ] = mxNode.ChildNodes[i].SelectSingleNode("dj").InnerText;
                dict[SPXX.JE] = mxNode.ChildNodes[i].SelectSingleNode("je").InnerText;
                dict[SPXX.SLV] = mxNode.ChildNodes[i].SelectSingleNode("sl").InnerText;
                // Percentage rates become fractions; for example, "13%" is trimmed to "13",
                // divided by 100, and stored as "0.13". Rates without % are kept as sent.
                if (dict[SPXX.SLV].EndsWith("%"))
                {
                    dict[SPXX.SLV] = (double.Parse(dict[SPXX.SLV].TrimEnd('%')) / 100).ToString();
                }
                dict[SPXX.SE] = mxNode.ChildNodes[i].SelectSingleNode("se").InnerText;
                dict[SPXX.HSJBZ] = mxNode.ChildNodes[i].SelectSingleNode("hsbz").InnerText;
                dict[SPXX.FLBM] = mxNode.ChildNodes[i].SelectSingleNode("spbm").InnerText;
                dict[SPXX.SPBH] = mxNode.ChildNodes[i].SelectSingleNode("zxbm").InnerText;
                dict[SPXX.XSYH] = mxNode.ChildNodes[i].SelectSingleNode("yhzcbs").InnerText;
                dict[SPXX.LSLVBS] = mxNode.ChildNodes[i].SelectSingleNode("lslbs").InnerText;
                dict[SPXX.YHSM] = mxNode.ChildNodes[i].SelectSingleNode("zzstsgl").InnerText;

                fpxx.Mxxx.Add(dict);
            }

            // Other items carry only amount, rate and tax, with the same percent-to-fraction
            // conversion as the detail lines.
            fpxx.Qtxm = new List<Dictionary<SPXX, string>>();
            var qtxmNode = skpc.GetNode("kpxx/group/qtxm");
            count = int.Parse(qtxmNode.Attributes["count"].Value);
            for (int i = 0; i < count; i++)
            {
                var dict = new Dictionary<SPXX, string>();
                dict[SPXX.JE] = qtxmNode.ChildNodes[i].SelectSingleNode("je").InnerText;
                dict[SPXX.SLV] = qtxmNode.ChildNodes[i].SelectSingleNode("sl").InnerText;
                if (dict[SPXX.SLV].EndsWith("%"))
                {
                    dict[SPXX.SLV] = (double.Parse(dict[SPXX.SLV].TrimEnd('%')) / 100).ToString();
                }
                dict[SPXX.SE] = qtxmNode.ChildNodes[i].SelectSingleNode("se").InnerText;

                fpxx.Qtxm.Add(dict);
            }

            // The overall rate gets the same conversion; for example, "6%" becomes "0.06".
            fpxx.sLv = skpc.GetValue("kpxx/group/zhsl");
            if (fpxx.sLv.EndsWith("%"))
            {
                fpxx.sLv = (double.Parse(fpxx.sLv.TrimEnd('%')) / 100).ToString();
            }
            fpxx.je = skpc.GetValue("kpxx/group/hjje");
            fpxx.se = skpc.GetValue("kpxx/group/hjse");
            fpxx.jshj = skpc.GetValue("kpxx/group/jshj");
            fpxx.bz = skpc.GetValue("kpxx/group/bz");
            fpxx.skr = skpc.GetValue("kpxx/group/skr");
            fpxx.fhr = skpc.GetValue("kpxx/group/fhr");
            fpxx.kpr = skpc.GetValue("kpxx/group/kpr");
            fpxx.jmbbh = skpc.GetValue("kpxx/group/jmbbh");
            fpxx.zyspmc = skpc.GetValue("kpxx/group/zyspmc");
            fpxx.zyspsm = skpc.GetValue("kpxx/group/spsm");
            // List lines are read only when qdbz is exactly "1"; otherwise Qdxx is left as the new
            // Fpxx holds it.
            if (skpc.GetValue("kpxx/group/qdbz") == "1")
            {
                fpxx.Qdxx = new List<Dictionary<SPXX, string>>();
                var qdNode = skpc.GetNode("kpxx/group/qdxm");
                count = int.Parse(qdNode.Attributes["count"].Value);
                for (int i = 0; i < count; i++)
                {
                    var dict = new Dictionary<SPXX, string>();
                    dict[SPXX.XH] = (i + 1).ToString();
                    dict[SPXX.FPHXZ] = qdNode.ChildNodes[i].SelectSingleNode("fphxz").InnerText;
                    dict[SPXX.SPMC] = qdNode.ChildNodes[i].SelectSingleNode("spmc").InnerText;
                    dict[SPXX.SPSM] = qdNode.ChildNodes[i].SelectSingleNode("spsm").InnerText;
                    dict[SPXX.GGXH] = qdNode.ChildNodes[i].SelectSingleNode("ggxh").InnerText;
                    dict[SPXX.JLDW] = qdNode.ChildNodes[i].SelectSingleNode("dw").InnerText;
                    dict[SPXX.SL] = qdNode.ChildNodes[i].SelectSingleNode("spsl").InnerText;
                    dict[SPXX.DJ] = qdNode.ChildNodes[i].SelectSingleNode("dj").InnerText;
                    dict[SPXX.JE] = qdNode.ChildNodes[i].SelectSingleNode("je").InnerText;
                    dict[SPXX.SLV] = qdNode.ChildNodes[i].SelectSingleNode("sl").InnerText;
                    if (dict[SPXX.SLV].EndsWith("%"))
                    {
                        dict[SPXX.SLV] = (double.Parse(dict[SPXX.SLV].TrimEnd('%')) / 100).ToString();
                    }
                    dict[SPXX.SE] = qdNode.ChildNodes[i].SelectSingleNode("se").InnerText;
                    dict[SPXX.HSJBZ] = qdNode.ChildNodes[i].SelectSingleNode("hsbz").InnerText;
                    dict[SPXX.FLBM] = qdNode.ChildNodes[i].SelectSingleNode("spbm").InnerText;
                    dict[SPXX.SPBH] = qdNode.ChildNodes[i].SelectSingleNode("zxbm").InnerText;
                    dict[SPXX.XSYH] = qdNode.ChildNodes[i].SelectSingleNode("yhzcbs").InnerText;
                    dict[SPXX.LSLVBS] = qdNode.ChildNodes[i].SelectSingleNode("slbs").InnerText;
                    dict[SPXX.YHSM] = qdNode.ChildNodes[i].SelectSingleNode("zzstsgl").InnerText;

                    fpxx.Qdxx.Add(dict);
                }
            }

            fpxx.ssyf = skpc.GetValue("kpxx/group/ssyf");
            fpxx.kpjh = skpc.GetValue("kpxx/group/kpjh");
            fpxx.blueFpdm = skpc.GetValue("kpxx/group/yfpdm");
            fpxx.blueFphm = skpc.GetValue("kpxx/group/yfphm");
            fpxx.zfsj = skpc.GetValue("kpxx/group/zfrq");
            fpxx.zfr = skpc.GetValue("kpxx/group/zfr");

            fpxx.qmcs = skpc.GetValue("kpxx/group/qmcs");
            fpxx.qmz = skpc.GetValue("kpxx/group/qmz");

            fpxx.ykfsje = skpc.GetValue("kpxx/group/ykfsje");

            return fpxx;
        }
    }
}
