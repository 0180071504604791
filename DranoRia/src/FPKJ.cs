/*
 * Turns one Fpxx into a request with code "10008" and runs it with Operate(true). The request is
 * filled in order: header fields, then one fyxm group per line item, then totals and remarks.
 * After the call, values read from the request overwrite fpdm, fphm, kprq, ssyf and mw on the same
 * Fpxx, so the caller's object carries the result. The bz field is also rewritten in place before
 * it is sent.
 */
using System.Collections.Generic;
using System.Xml;
using EVNOLIO.Print;

namespace DranoRia
{
    /// <summary>
    /// 税控模块发票开具
    /// </summary>
    internal class FPKJ
    {
        /// <summary>
        /// 开具发票
        /// </summary>
        /// <param name="fpxx">发票信息</param>
        static internal void Operate(Fpxx fpxx)
        {
            Skpc request = new Skpc("10008", "发票开具");
            request.AddNode("kpzdbs", fpxx.kpzdbs);
            request.AddNode("fplxdm", fpxx.fplxdm);
            request.AddNode("fpqqlsh", fpxx.fpqqlsh);
            request.AddNode("kplx", fpxx.kplx);
            request.AddNode("tspz", fpxx.tspzbz);
            request.AddNode("xhdwsbh", fpxx.xfsh);
            request.AddNode("xhdwmc", fpxx.xfmc);
            request.AddNode("xhdwdzdh", fpxx.xfdzdh);
            request.AddNode("xhdwyhzh", fpxx.xfyhzh);
            request.AddNode("ghdwsbh", fpxx.gfsh);
            request.AddNode("ghdwmc", fpxx.gfmc);
            request.AddNode("ghdwdzdh", fpxx.gfdzdh);
            request.AddNode("ghdwyhzh", fpxx.gfyhzh);
            #region 明细和清单
            // Qdxx takes priority: when it is non-null its rows are used and qdbz is "1";
            // otherwise the Mxxx rows are used with qdbz "0". Whichever list is chosen must not be
            // null, because list.Count is read below.
            List<Dictionary<SPXX, string>> list = null;
            if (fpxx.Qdxx != null)
            {
                //清单项目
                request.AddNode("qdbz", "1");
                list = fpxx.Qdxx;
            }
            else
            {
                request.AddNode("qdbz", "0");
                list = fpxx.Mxxx;
            }
            #endregion
            request.AddNode("zsfs", fpxx.hsslbs);
            XmlNode fyxmNode = request.AddNode("fyxm", "");
            // The count attribute holds the number of rows, and xh numbers the groups from 1, so
            // three rows give xh values 1, 2 and 3.
            request.AddAttribute(fyxmNode, "count", list.Count.ToString());
            XmlNode groupNode;
            for (int i = 0; i < list.Count; i++)
            {
                groupNode = request.AddChild(fyxmNode, "group", "");
                request.AddAttribute(groupNode, "xh", (i + 1).ToString());
                // Each row dictionary must hold every SPXX key read in this loop, or the
                // dictionary indexer throws KeyNotFoundException.
                request.AddChild(groupNode, "fphxz", list[i][SPXX.FPHXZ]);
                request.AddChild(groupNode, "spmc", list[i][SPXX.SPMC]);
                request.AddChild(groupNode, "spsm", list[i][SPXX.SPSM]);
                request.AddChild(groupNode, "ggxh", list[i][SPXX.GGXH]);
                request.AddChild(groupNode, "dw", list[i][SPXX.JLDW]);
                request.AddChild(groupNode, "spsl", list[i][SPXX.SL]);
                request.AddChild(groupNode, "dj", list[i][SPXX.DJ]);
                request.AddChild(groupNode, "je", list[i][SPXX.JE]);
                // When LSLVBS is non-empty, the sl child is forced to "0" and the row's SLV is
                // ignored; only a null or empty LSLVBS sends SLV.
                if (string.IsNullOrEmpty(list[i][SPXX.LSLVBS]))
                {
                    request.AddChild(groupNode, "sl", list[i][SPXX.SLV]);
                }
                else
                {
                    request.AddChild(groupNode, "sl", "0");
                }
                request.AddChild(groupNode, "se", list[i][SPXX.SE]);
                request.AddChild(groupNode, "hsbz", list[i][SPXX.HSJBZ]);
                request.AddChild(groupNode, "spbm", list[i][SPXX.FLBM]);
                request.AddChild(groupNode, "zxbm", list[i][SPXX.SPBH]);
                request.AddChild(groupNode, "yhzcbs", list[i][SPXX.XSYH]);
                request.AddChild(groupNode, "lslbs", list[i][SPXX.LSLVBS]);
                request.AddChild(groupNode, "zzstsgl", list[i][SPXX.YHSM]);
            }

            request.AddNode("hjje", fpxx.je);
            request.AddNode("hjse", fpxx.se);
            request.AddNode("jshj", fpxx.jshj);
            // With hsslbs "2", kce is taken from the first Mxxx row even when Qdxx supplied the
            // rows above, so Mxxx must then hold at least one row.
            if (fpxx.hsslbs == "2")
            {
                request.AddNode("kce", fpxx.Mxxx[0][SPXX.KCE]);
            }
            // Turns XML entity text back into literal characters, e.g. "a&amp;b" becomes "a&b",
            // and writes it back to fpxx.bz; bz must not be null.
            fpxx.bz = fpxx.bz.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&amp;", "&").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&#xd;", "\r");
            request.AddNode("bz", fpxx.bz);
            request.AddNode("skr", fpxx.skr);
            request.AddNode("fhr", fpxx.fhr);
            request.AddNode("kpr", fpxx.kpr);
            request.AddNode("tzdbh", fpxx.tzdbh);
            request.AddNode("yfpdm", fpxx.blueFpdm);
            request.AddNode("yfphm", fpxx.blueFphm);

            // The request has to run before any GetValue call below, since all the values written
            // back to fpxx come from it.
            request.Operate(true);

            fpxx.fpdm = request.GetValue("fpdm");
            fpxx.fphm = request.GetValue("fphm");
            fpxx.kprq = request.GetValue("kprq");
            // ssyf is the first six characters of kprq, so "abcdefgh" gives "abcdef"; a kprq
            // shorter than six characters makes Substring throw.
            fpxx.ssyf = fpxx.kprq.Substring(0, 6);
            fpxx.mw = request.GetValue("skm");
        }
    }
}
