/*
 * Queries invoices through Skpc requests of type "FPCX" and maps the returned XML onto Fpxx
 * objects, or onto a string or a summed amount. Each method builds its own Skpc, adds nodsrsbh,
 * skpbh, skpkl, fplxdm, cxfs, cxtj and cxlx in that order, calls Operate(true), and only then
 * reads values with GetValue or GetNode under "fpxx/group". The overloads that take an Fpxx read
 * their query keys from it and write the results back into that same object. The overloads that
 * take strings build and return a new Fpxx. Most of the string overloads catch a failure whose
 * message or "BusinessCode" data contains "09d106" and return null, or 0 for the amount query;
 * every other failure is rethrown. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using EVNOLIO.Print;

namespace EVNOLIO
{
	/// <summary>
	/// 发票查询
	/// </summary>
	class FPCX
	{
		/// <summary>
		/// 获得发票服务器返回的发票明文
		/// </summary>
		public static string GetFpqmsj(Fpxx fpxx)
		{
            // Returns only the "fpqmsj" value of the response. Any failure from Operate reaches
            // the caller, because unlike the string overloads this method catches nothing.
            Skpc skpc = new Skpc("FPCX", "发票查询");
            skpc.AddNode("nsrsbh", fpxx.xfsh);
			skpc.AddNode("skpbh", fpxx.Skpbh);
			skpc.AddNode("skpkl", fpxx.skpkl);
			skpc.AddNode("fplxdm", fpxx.fplxdm);
			skpc.AddNode("cxfs", "0");
			// The query condition joins fpdm and fphm, then fphm a second time, with no separator.
			// For example, fpdm "A" and fphm "B" give "ABB". The same form is used by every
			// single-invoice query in this class.
			skpc.AddNode("cxtj", fpxx.fpdm + fpxx.fphm + fpxx.fphm);
			skpc.AddNode("cxlx", "2");//返回发票密文
			// Operate must run after all AddNode calls and before any GetValue, since the values
			// are read from the response it produces.
			skpc.Operate(true);
			return skpc.GetValue("fpqmsj");
		}

        /// <summary>
        /// 与税控盘服务程序交互查询发票信息
        /// </summary>
		public static void Operate(Fpxx fpxx)
		{
		    // Fills the caller's fpxx in place. fpdm and fphm are only sent, never read back, so
		    // they keep the values the caller passed in. Only the fields assigned below change,
		    // and the optional ones further down change only when their branch assigns them.
		    Skpc skpc = new Skpc("FPCX", "发票查询");
			skpc.AddNode("nsrsbh", fpxx.xfsh);
			skpc.AddNode("skpbh", fpxx.Skpbh);
			skpc.AddNode("skpkl", fpxx.skpkl);
			skpc.AddNode("fplxdm", fpxx.fplxdm);
			skpc.AddNode("cxfs", "0");
			skpc.AddNode("cxtj", fpxx.fpdm + fpxx.fphm + fpxx.fphm);
			skpc.AddNode("cxlx", "0");//返回发票的基本信息及明细数据
			skpc.Operate(true);
			fpxx.bz = skpc.GetValue("fpxx/group/bz");
			fpxx.fpzt = skpc.GetValue("fpxx/group/fpzt");
			// kprq is the server's kprq text with kpsj appended directly after it, with nothing
			// between them.
			fpxx.kprq = skpc.GetValue("fpxx/group/kprq") + skpc.GetValue("fpxx/group/kpsj");
            fpxx.je = skpc.GetValue("fpxx/group/hjje");
            // The leading minus on hjje is dropped only when all three conditions hold: the
            // invoice isWaste, fpzt is "1", and the text starts with "-". For example, "-100.00"
            // becomes "100.00". In every other case the amount is kept exactly as returned.
            if (fpxx.isWaste && fpxx.fpzt == "1" && fpxx.je.StartsWith("-"))
            {
                fpxx.je = fpxx.je.Remove(0, 1);
            }
			fpxx.qmz = skpc.GetValue("fpxx/group/qmz");
			// For EXFTY and JSFP invoices jym is forced to empty; for every other type it comes
			// from the response.
			if (fpxx.fplx != FPLX.EXFTY && fpxx.fplx != FPLX.JSFP)
			{
				fpxx.jym = skpc.GetValue("fpxx/group/jym");
			}
			else
			{
				fpxx.jym = string.Empty;
			}

			fpxx.zyspmc = skpc.GetValue("fpxx/group/zyspmc");
			// Only the SPMC entry of each existing detail row is replaced, matched by position
			// with the children of fyxm; all other keys in the rows are left as they were. Mxxx
			// must hold at least as many rows as fyxm has children, or the indexer throws. When
			// Mxxx is null, the detail rows are skipped entirely.
			if (fpxx.Mxxx != null)
			{
				XmlNodeList xnl = skpc.GetNode("fpxx/group/fyxm").ChildNodes;
				for (int i = 0; i < xnl.Count; i++)
				{
					fpxx.Mxxx[i][SPXX.SPMC] = xnl[i].SelectSingleNode("spmc").InnerText;
				}
			}
			fpxx.zfsj = skpc.GetValue("fpxx/group/zfrq");			//作废时间
			fpxx.zfr = skpc.GetValue("fpxx/group/zfr");				//作废人员
			fpxx.tspzbz = skpc.GetValue("fpxx/group/tspz");		//特殊票种标志 0 正常票种，1 大宗机打发票，2 废旧物品收购发票
			fpxx.ykfsje = skpc.GetValue("fpxx/group/ykfsje");      //已开发生金额
			// When the response has no tqm node, the value already in fpxx.tqm is kept rather than
			// cleared.
			if (skpc.GetNode("fpxx/group/tqm")!=null)
			{
				fpxx.tqm = skpc.GetValue("fpxx/group/tqm");//提取码
			}
			// slsm falls back to "0" when slsm_3 is absent, whereas hcyy, lpfplx and lpkprq below
			// fall back to an empty string.
			if (skpc.GetNode("fpxx/group/slsm_3") != null)
			{
				fpxx.slsm = skpc.GetValue("fpxx/group/slsm_3");
			}
			else
			{
				fpxx.slsm = "0";
			}
            if (skpc.GetNode("fpxx/group/hcyy") != null)
            {
                fpxx.hcyy = skpc.GetValue("fpxx/group/hcyy");                
            }
            else
            {
                fpxx.hcyy = "";
            }
            if (skpc.GetNode("fpxx/group/lpfplx") != null)
            {
                fpxx.lpfplx = skpc.GetValue("fpxx/group/lpfplx");                
            }
            else
            {
                fpxx.lpfplx = "";
            }
            if (skpc.GetNode("fpxx/group/lpkprq") != null)
            {
                fpxx.lpkprq = skpc.GetValue("fpxx/group/lpkprq");                
            }
            else
            {
                fpxx.lpkprq = "";
            }
		}

		/// <summary>
		/// Builds a new Fpxx from explicit query keys. It returns null when the server answers with
		/// "09d106", and otherwise fills in the header, the detail rows (fyxm), and the list rows
		/// (qdxm) when qdbz is "1".
		/// </summary>
		public static Fpxx Operate(string nsrsbh, string skpbh, string skpkl, string fplxdm, string fpdm, string fphm)
		{
            Skpc skpc = new Skpc("FPCX", "发票查询");
			skpc.AddNode("nsrsbh", nsrsbh);
			skpc.AddNode("skpbh", skpbh);
			skpc.AddNode("skpkl", skpkl);
			skpc.AddNode("fplxdm", fplxdm);
			skpc.AddNode("cxfs", "0");
			skpc.AddNode("cxtj", fpdm + fphm + fphm);
			skpc.AddNode("cxlx", "0");//返回发票的基本信息及明细数据
            try
            {
                skpc.Operate(true);
            }
            catch (Exception e)
            {
                // The code is searched case-insensitively, first in the exception message and then
                // in Data["BusinessCode"] when that entry exists. A match on either one turns the
                // failure into a null result.
                if (e.Message.ToLower().Contains("09d106") || (e.Data["BusinessCode"] != null && e.Data["BusinessCode"].ToString().ToLower().Contains("09d106")))
                {
                    return null;
                }
                else
                {
                    throw e;
                }
            }
            
			Fpxx fpxx = new Fpxx();
			// fplx has to be set from fplxdm before the jym check further down, because that check
			// compares against fplx.
			fpxx.fplx = Fpxx.StringToFPLX(fplxdm);
			fpxx.fpdm = skpc.GetValue("fpxx/group/fpdm");
			fpxx.fphm = skpc.GetValue("fpxx/group/fphm");
			fpxx.fpzt = skpc.GetValue("fpxx/group/fpzt");
			fpxx.scbz = skpc.GetValue("fpxx/group/scbz");
			fpxx.kprq = skpc.GetValue("fpxx/group/kprq") + skpc.GetValue("fpxx/group/kpsj");
            fpxx.tspzbz = skpc.GetValue("fpxx/group/tspz");
            fpxx.skpbh = skpc.GetValue("fpxx/group/skpbh");
			fpxx.mw = skpc.GetValue("fpxx/group/skm");//得到 防伪码
			if (fpxx.fplx != FPLX.EXFTY && fpxx.fplx != FPLX.JSFP)
			{
				fpxx.jym = skpc.GetValue("fpxx/group/jym");
			}
			else
			{
				fpxx.jym = string.Empty;
			}

            fpxx.xfsh = skpc.GetValue("fpxx/group/xhdwsbh");
            fpxx.xfmc = skpc.GetValue("fpxx/group/xhdwmc");
			fpxx.xfdzdh = skpc.GetValue("fpxx/group/xhdwdzdh");
			fpxx.xfyhzh = skpc.GetValue("fpxx/group/xhdwyhzh");
			fpxx.gfsh = skpc.GetValue("fpxx/group/ghdwsbh");
			// A purchaser id of twenty zeros is stored as empty, so callers see an absent id
			// rather than the zero string.
			if (fpxx.gfsh == "00000000000000000000")
			{
				fpxx.gfsh = string.Empty;
			}
			fpxx.gfmc = skpc.GetValue("fpxx/group/ghdwmc");
			fpxx.gfdzdh = skpc.GetValue("fpxx/group/ghdwdzdh");
			fpxx.gfyhzh = skpc.GetValue("fpxx/group/ghdwyhzh");
			fpxx.bmbbbh = skpc.GetValue("fpxx/group/bmbbbh");
			fpxx.hsslbs = skpc.GetValue("fpxx/group/hsslbs");
			// Mxxx always becomes a new list, even when the count is zero.
			fpxx.Mxxx = new List<Dictionary<SPXX, string>>();
			XmlNode mx = skpc.GetNode("fpxx/group/fyxm");
			// The loop trusts the count attribute rather than the number of child nodes. If count
			// is larger than the children, ChildNodes[i] goes out of range. If any listed child
			// element is missing, SelectSingleNode returns null and reading InnerText throws.
			int count = int.Parse(mx.Attributes["count"].Value);
			for (int i = 0; i < count; i++)
			{
				Dictionary<SPXX, string> item = new Dictionary<SPXX, string>();
				// XH is a 1-based position. The first row gets "1", whatever order the server
				// uses.
				item[SPXX.XH] = (i + 1).ToString();
				item[SPXX.FPHXZ] = mx.ChildNodes[i].SelectSingleNode("fphxz").InnerText;
				item[SPXX.SPMC] = mx.ChildNodes[i].SelectSingleNode("spmc").InnerText;
				item[SPXX.SPSM] = mx.ChildNodes[i].SelectSingleNode("spsm").InnerText;
				item[SPXX.GGXH] = mx.ChildNodes[i].SelectSingleNode("ggxh").InnerText;
				item[SPXX.JLDW] = mx.ChildNodes[i].SelectSingleNode("dw").InnerText;
				item[SPXX.SL] = mx.ChildNodes[i].SelectSingleNode("spsl").InnerText;
				item[SPXX.DJ] = mx.ChildNodes[i].SelectSingleNode("dj").InnerText;
				item[SPXX.JE] = mx.ChildNodes[i].SelectSingleNode("je").InnerText;
				item[SPXX.SLV] = mx.ChildNodes[i].SelectSingleNode("sl").InnerText;
				// A rate given as a percentage becomes a fraction. For example, "13%" becomes 13 /
				// 100 = 0.13 and is stored as "0.13". A value without "%" is kept unchanged.
				if (item[SPXX.SLV].EndsWith("%"))
				{
					item[SPXX.SLV] = (double.Parse(item[SPXX.SLV].TrimEnd('%')) / 100).ToString();
				}
				item[SPXX.SE] = mx.ChildNodes[i].SelectSingleNode("se").InnerText;
				item[SPXX.HSJBZ] = mx.ChildNodes[i].SelectSingleNode("hsbz").InnerText;
				item[SPXX.FLBM] = mx.ChildNodes[i].SelectSingleNode("spbm").InnerText;
				item[SPXX.SPBH] = mx.ChildNodes[i].SelectSingleNode("zxbm").InnerText;
				item[SPXX.XSYH] = mx.ChildNodes[i].SelectSingleNode("yhzcbs").InnerText;
				item[SPXX.LSLVBS] = mx.ChildNodes[i].SelectSingleNode("slbs").InnerText;
				item[SPXX.YHSM] = mx.ChildNodes[i].SelectSingleNode("zzstsgl").InnerText;
				fpxx.Mxxx.Add(item);
			}
			// Qtxm is always reset to an empty list; nothing from the response is put into it.
			fpxx.Qtxm = new List<Dictionary<SPXX, string>>();
			fpxx.sLv = skpc.GetValue("fpxx/group/zhsl");
			if (fpxx.sLv.EndsWith("%"))
			{
				fpxx.sLv = (double.Parse(fpxx.sLv.TrimEnd('%')) / 100).ToString();
			}
            fpxx.je = skpc.GetValue("fpxx/group/hjje");
            fpxx.se = skpc.GetValue("fpxx/group/hjse");
			fpxx.jshj = skpc.GetValue("fpxx/group/jshj");
            fpxx.bz = skpc.GetValue("fpxx/group/bz");
			fpxx.skr = skpc.GetValue("fpxx/group/skr");
			fpxx.fhr = skpc.GetValue("fpxx/group/fhr");
			fpxx.kpr = skpc.GetValue("fpxx/group/kpr");
			fpxx.jmbbh = skpc.GetValue("fpxx/group/jmbbh");
			fpxx.zyspmc = skpc.GetValue("fpxx/group/zyspmc");
			fpxx.zyspsm = skpc.GetValue("fpxx/group/spsm");
			// List rows are read only when qdbz is exactly "1". Otherwise Qdxx is not assigned
			// here and keeps whatever value the new Fpxx starts with. Each row is mapped field by
			// field exactly as the fyxm rows are, including the percentage conversion.
			if (skpc.GetValue("fpxx/group/qdbz") == "1")
			{
				fpxx.Qdxx = new List<Dictionary<SPXX, string>>();
				XmlNode qd = skpc.GetNode("fpxx/group/qdxm");
				count = int.Parse(qd.Attributes["count"].Value);
				for (int i = 0; i < count; i++)
				{
					Dictionary<SPXX, string> item = new Dictionary<SPXX, string>();
					item[SPXX.XH] = (i + 1).ToString();
					item[SPXX.FPHXZ] = qd.ChildNodes[i].SelectSingleNode("fphxz").InnerText;
					item[SPXX.SPMC] = qd.ChildNodes[i].SelectSingleNode("spmc").InnerText;
					item[SPXX.SPSM] = qd.ChildNodes[i].SelectSingleNode("spsm").InnerText;
					item[SPXX.GGXH] = qd.ChildNodes[i].SelectSingleNode("ggxh").InnerText;
					item[SPXX.JLDW] = qd.ChildNodes[i].SelectSingleNode("dw").InnerText;
					item[SPXX.SL] = qd.ChildNodes[i].SelectSingleNode("spsl").InnerText;
					item[SPXX.DJ] = qd.ChildNodes[i].SelectSingleNode("dj").InnerText;
					item[SPXX.JE] = qd.ChildNodes[i].SelectSingleNode("je").InnerText;
					item[SPXX.SLV] = qd.ChildNodes[i].SelectSingleNode("sl").InnerText;
					if (item[SPXX.SLV].EndsWith("%"))
					{
						item[SPXX.SLV] = (double.Parse(item[SPXX.SLV].TrimEnd('%')) / 100).ToString();
					}
					item[SPXX.SE] = qd.ChildNodes[i].SelectSingleNode("se").InnerText;
					item[SPXX.HSJBZ] = qd.ChildNodes[i].SelectSingleNode("hsbz").InnerText;
					item[SPXX.FLBM] = qd.ChildNodes[i].SelectSingleNode("spbm").InnerText;
					item[SPXX.SPBH] = qd.ChildNodes[i].SelectSingleNode("zxbm").InnerText;
					item[SPXX.XSYH] = qd.ChildNodes[i].SelectSingleNode("yhzcbs").InnerText;
					item[SPXX.LSLVBS] = qd.ChildNodes[i].SelectSingleNode("slbs").InnerText;
					item[SPXX.YHSM] = qd.ChildNodes[i].SelectSingleNode("zzstsgl").InnerText;
					fpxx.Qdxx.Add(item);
				}
			}
			fpxx.ssyf = skpc.GetValue("fpxx/group/ssyf");
			fpxx.kpjh = skpc.GetValue("fpxx/group/kpjh");
			fpxx.blueFpdm = skpc.GetValue("fpxx/group/yfpdm");//原发票代码
			fpxx.blueFphm = skpc.GetValue("fpxx/group/yfphm");//原发票号码
			fpxx.zfsj = skpc.GetValue("fpxx/group/zfrq");			//作废时间
			fpxx.zfr = skpc.GetValue("fpxx/group/zfr");				//作废人员
            fpxx.qmz = skpc.GetValue("fpxx/group/qmz");
            fpxx.ykfsje = skpc.GetValue("fpxx/group/ykfsje");
            if (skpc.GetNode("fpxx/group/tqm") != null)
            {
                fpxx.tqm = skpc.GetValue("fpxx/group/tqm");//提取码
            }
            // The optional nodes are handled the same way as in the in-place overload: slsm
            // defaults to "0", and the others default to an empty string.
            if (skpc.GetNode("fpxx/group/slsm_3") != null)
            {
                fpxx.slsm = skpc.GetValue("fpxx/group/slsm_3");
            }
            else
            {
                fpxx.slsm = "0";
            }
            if (skpc.GetNode("fpxx/group/hcyy") != null)
            {
                fpxx.hcyy = skpc.GetValue("fpxx/group/hcyy");
            }
            else
            {
                fpxx.hcyy = "";
            }
            if (skpc.GetNode("fpxx/group/lpfplx") != null)
            {
                fpxx.lpfplx = skpc.GetValue("fpxx/group/lpfplx");
            }
            else
            {
                fpxx.lpfplx = "";
            }
            if (skpc.GetNode("fpxx/group/lpkprq") != null)
            {
                fpxx.lpkprq = skpc.GetValue("fpxx/group/lpkprq");
            }
            else
            {
                fpxx.lpkprq = "";
            }
            return fpxx;
		}


        /// <summary>
        /// Fills the caller's fpxx in place from a response that uses element names different from
        /// the general query: ghfmc, ghfsbh, nsrsbh, zzssl, zzsse and bhsj. Unlike Operate(Fpxx),
        /// it overwrites fpdm and fphm with the returned values.
        /// </summary>
        public static void OperateJdc(Fpxx fpxx)
        {
            Skpc skpc = new Skpc("FPCX", "发票查询");
            skpc.AddNode("nsrsbh", fpxx.xfsh);
            skpc.AddNode("skpbh", fpxx.Skpbh);
            skpc.AddNode("skpkl", fpxx.skpkl);
            skpc.AddNode("fplxdm", fpxx.fplxdm);
            skpc.AddNode("cxfs", "0");
            skpc.AddNode("cxtj", fpxx.fpdm + fpxx.fphm + fpxx.fphm);
            skpc.AddNode("cxlx", "0");//返回发票的基本信息及明细数据
            skpc.Operate(true);

            fpxx.fpdm = skpc.GetValue("fpxx/group/fpdm");
            fpxx.fphm = skpc.GetValue("fpxx/group/fphm");
            fpxx.fpzt = skpc.GetValue("fpxx/group/fpzt");
            fpxx.scbz = skpc.GetValue("fpxx/group/scbz");
            fpxx.kprq = skpc.GetValue("fpxx/group/kprq") + skpc.GetValue("fpxx/group/kpsj");
            // ssyf is the first six characters of the combined kprq and kpsj text. If that text is
            // shorter than six characters, Substring throws.
            fpxx.ssyf = fpxx.kprq.Substring(0,6);
            
            fpxx.mw = skpc.GetValue("fpxx/group/skm");//得到 防伪码

            fpxx.gfmc = skpc.GetValue("fpxx/group/ghfmc");
            fpxx.sfzhm = skpc.GetValue("fpxx/group/sfzhm");
            fpxx.gfsh = skpc.GetValue("fpxx/group/ghfsbh");
            fpxx.sccjmc = skpc.GetValue("fpxx/group/scqymc");
            fpxx.cllx = skpc.GetValue("fpxx/group/cllx");
            fpxx.cpxh = skpc.GetValue("fpxx/group/cpxh");
            fpxx.cd = skpc.GetValue("fpxx/group/cd");
            fpxx.hgzh = skpc.GetValue("fpxx/group/hgzh");
            fpxx.jkzmsh = skpc.GetValue("fpxx/group/jkzmsh");
            fpxx.sjdh = skpc.GetValue("fpxx/group/sjdh");
            fpxx.fdjhm = skpc.GetValue("fpxx/group/fdjhm");
            fpxx.clsbdh = skpc.GetValue("fpxx/group/cjhm");
            fpxx.jshj = skpc.GetValue("fpxx/group/jshj");

            fpxx.xfmc = skpc.GetValue("fpxx/group/xhdwmc");
            // The seller id is taken from the response's nsrsbh element, so it replaces the value
            // that was sent as the request's nsrsbh.
            fpxx.xfsh = skpc.GetValue("fpxx/group/nsrsbh");
            fpxx.xfdh = skpc.GetValue("fpxx/group/dh");
            fpxx.xfzh = skpc.GetValue("fpxx/group/zh");
            fpxx.xfdz = skpc.GetValue("fpxx/group/dz");
            fpxx.xfyh = skpc.GetValue("fpxx/group/khyh");

            // A rate such as "17%" is converted to "0.17", using the same rule as the general
            // query.
            fpxx.sLv = skpc.GetValue("fpxx/group/zzssl");
            if (fpxx.sLv.EndsWith("%"))
            {
                fpxx.sLv = (double.Parse(fpxx.sLv.TrimEnd('%')) / 100).ToString();
            }
            fpxx.se = skpc.GetValue("fpxx/group/zzsse");

            fpxx.swjgdm = skpc.GetValue("fpxx/group/swjgdm");
            fpxx.swjgmc = skpc.GetValue("fpxx/group/swjgmc");

            fpxx.je = skpc.GetValue("fpxx/group/bhsj");

            fpxx.wspzhm = skpc.GetValue("fpxx/group/wspzhm");
            fpxx.dw = skpc.GetValue("fpxx/group/dw");
            fpxx.xcrs = skpc.GetValue("fpxx/group/xcrs");
            // bz is always set to this fixed text, whatever the server returns.
            fpxx.bz = "一车一票";
            fpxx.kpr = skpc.GetValue("fpxx/group/kpr");
            fpxx.blueFpdm = skpc.GetValue("fpxx/group/yfpdm");//原发票代码
            fpxx.blueFphm = skpc.GetValue("fpxx/group/yfphm");//原发票号码
            fpxx.zfsj = skpc.GetValue("fpxx/group/zfrq");			//作废时间
            fpxx.zfr = skpc.GetValue("fpxx/group/zfr");				//作废人员
            fpxx.qmz = skpc.GetValue("fpxx/group/qmz");
            fpxx.ykfsje = skpc.GetValue("fpxx/group/ykfsje");
            fpxx.jdcpy = skpc.GetValue("fpxx/group/pybs");
        }


        /// <summary>
        /// Returns a new Fpxx, or null on "09d106". The invoice type code is fixed from FPLX.JDCFP
        /// rather than passed in. Unlike the in-place overload, this one derives no ssyf and does
        /// not set fplx on the result.
        /// </summary>
        public static Fpxx OperateJdc(string nsrsbh, string skpbh, string skpkl, string fpdm, string fphm)
        {
            Skpc skpc = new Skpc("FPCX", "发票查询");
            skpc.AddNode("nsrsbh", nsrsbh);
            skpc.AddNode("skpbh", skpbh);
            skpc.AddNode("skpkl", skpkl);
            // The type code sent is produced by FPLXToString, so it always matches what the server
            // expects for JDCFP.
            skpc.AddNode("fplxdm", Fpxx.FPLXToString(FPLX.JDCFP));
            skpc.AddNode("cxfs", "0");
            skpc.AddNode("cxtj", fpdm + fphm + fphm);
            skpc.AddNode("cxlx", "0");//返回发票的基本信息及明细数据
            try
            {
                skpc.Operate(true);
            }
            catch (Exception e)
            {
                if (e.Message.ToLower().Contains("09d106") || (e.Data["BusinessCode"] != null && e.Data["BusinessCode"].ToString().ToLower().Contains("09d106")))
                {
                    return null;
                }
                else
                {
                    throw e;
                }
            }

            Fpxx fpxx = new Fpxx();
            fpxx.fpdm = skpc.GetValue("fpxx/group/fpdm");
            fpxx.fphm = skpc.GetValue("fpxx/group/fphm");
            fpxx.fpzt = skpc.GetValue("fpxx/group/fpzt");
            fpxx.scbz = skpc.GetValue("fpxx/group/scbz");
            fpxx.kprq = skpc.GetValue("fpxx/group/kprq") + skpc.GetValue("fpxx/group/kpsj");

            fpxx.mw = skpc.GetValue("fpxx/group/skm");//得到 防伪码

            fpxx.gfmc = skpc.GetValue("fpxx/group/ghfmc");
            fpxx.sfzhm = skpc.GetValue("fpxx/group/sfzhm");
            fpxx.gfsh = skpc.GetValue("fpxx/group/ghfsbh");
            fpxx.sccjmc = skpc.GetValue("fpxx/group/scqymc");
            fpxx.cllx = skpc.GetValue("fpxx/group/cllx");
            fpxx.cpxh = skpc.GetValue("fpxx/group/cpxh");
            fpxx.cd = skpc.GetValue("fpxx/group/cd");
            fpxx.hgzh = skpc.GetValue("fpxx/group/hgzh");
            fpxx.jkzmsh = skpc.GetValue("fpxx/group/jkzmsh");
            fpxx.sjdh = skpc.GetValue("fpxx/group/sjdh");
            fpxx.fdjhm = skpc.GetValue("fpxx/group/fdjhm");
            fpxx.clsbdh = skpc.GetValue("fpxx/group/cjhm");
            fpxx.jshj = skpc.GetValue("fpxx/group/jshj");

            fpxx.xfmc = skpc.GetValue("fpxx/group/xhdwmc");
            fpxx.xfsh = skpc.GetValue("fpxx/group/nsrsbh");
            fpxx.xfdh = skpc.GetValue("fpxx/group/dh");
            fpxx.xfzh = skpc.GetValue("fpxx/group/zh");
            fpxx.xfdz = skpc.GetValue("fpxx/group/dz");
            fpxx.xfyh = skpc.GetValue("fpxx/group/khyh");

            fpxx.sLv = skpc.GetValue("fpxx/group/zzssl");
            if (fpxx.sLv.EndsWith("%"))
            {
                fpxx.sLv = (double.Parse(fpxx.sLv.TrimEnd('%')) / 100).ToString();
            }
            fpxx.se = skpc.GetValue("fpxx/group/zzsse");

            fpxx.swjgdm = skpc.GetValue("fpxx/group/swjgdm");
            fpxx.swjgmc = skpc.GetValue("fpxx/group/swjgmc");

            fpxx.je = skpc.GetValue("fpxx/group/bhsj");

            fpxx.wspzhm = skpc.GetValue("fpxx/group/wspzhm");
            fpxx.dw = skpc.GetValue("fpxx/group/dw");
            fpxx.xcrs = skpc.GetValue("fpxx/group/xcrs");
            fpxx.bz = "一车一票";
            fpxx.kpr = skpc.GetValue("fpxx/group/kpr");
            fpxx.blueFpdm = skpc.GetValue("fpxx/group/yfpdm");//原发票代码
            fpxx.blueFphm = skpc.GetValue("fpxx/group/yfphm");//原发票号码
            fpxx.zfsj = skpc.GetValue("fpxx/group/zfrq");			//作废时间
            fpxx.zfr = skpc.GetValue("fpxx/group/zfr");				//作废人员
            fpxx.qmz = skpc.GetValue("fpxx/group/qmz");
            fpxx.ykfsje = skpc.GetValue("fpxx/group/ykfsje");
            fpxx.jdcpy = skpc.GetValue("fpxx/group/pybs");
            return fpxx;
        }

        /// <summary>
        /// Fills the caller's fpxx in place for ESC invoices. It derives zfbz, isBlankWaste and
        /// ssyf from the response, and maps a set of esc_ fields whose names differ from those in
        /// the other queries.
        /// </summary>
        public static void OperateEsc(Fpxx fpxx)
        {
            Skpc skpc = new Skpc("FPCX", "发票查询");
            skpc.AddNode("nsrsbh", fpxx.xfsh);
            skpc.AddNode("skpbh", fpxx.Skpbh);
            skpc.AddNode("skpkl", fpxx.skpkl);
            skpc.AddNode("fplxdm", fpxx.fplxdm);
            skpc.AddNode("cxfs", "0");
            skpc.AddNode("cxtj", fpxx.fpdm + fpxx.fphm + fpxx.fphm);
            skpc.AddNode("cxlx", "0");//返回发票的基本信息及明细数据
            skpc.Operate(true);
            fpxx.fpdm = skpc.GetValue("fpxx/group/fpdm");
            fpxx.fphm = skpc.GetValue("fpxx/group/fphm");
            fpxx.fpzt = skpc.GetValue("fpxx/group/fpzt");
            // zfbz is true for fpzt "2", "3" or "4", and false for any other value, including an
            // empty one.
            fpxx.zfbz = fpxx.fpzt == "2" || fpxx.fpzt == "3" || fpxx.fpzt == "4";
            // isBlankWaste is true only for fpzt "2", which makes it a subset of the zfbz cases.
            fpxx.isBlankWaste = fpxx.fpzt == "2";
            
            fpxx.scbz = skpc.GetValue("fpxx/group/scbz");
            fpxx.kprq = skpc.GetValue("fpxx/group/kprq") + skpc.GetValue("fpxx/group/kpsj");
            fpxx.ssyf = fpxx.kprq.Substring(0, 6);
            // In this query jym comes from skm, whereas the other queries store skm in mw.
            fpxx.jym = skpc.GetValue("fpxx/group/skm");//得到 校验码
            fpxx.gfmc = skpc.GetValue("fpxx/group/gfmc");
            fpxx.esc_gfdm = skpc.GetValue("fpxx/group/gfdm");
            fpxx.esc_gfdz = skpc.GetValue("fpxx/group/gfdz");
            fpxx.esc_gfdh = skpc.GetValue("fpxx/group/gfdh");
            fpxx.esc_qylx = skpc.GetValue("fpxx/group/kpflx");
            fpxx.esc_xfmc = skpc.GetValue("fpxx/group/xfmc");
            fpxx.esc_xfdm = skpc.GetValue("fpxx/group/xfdm");
            fpxx.esc_xfdz = skpc.GetValue("fpxx/group/xfdz");
            fpxx.esc_xfdh = skpc.GetValue("fpxx/group/xfdh");
            fpxx.esc_cpzh = skpc.GetValue("fpxx/group/cpzh");
            fpxx.esc_djzh = skpc.GetValue("fpxx/group/djzh");
            fpxx.esc_cllx = skpc.GetValue("fpxx/group/cllx");
            fpxx.esc_cjh = skpc.GetValue("fpxx/group/clsbh");
            fpxx.esc_cpxh = skpc.GetValue("fpxx/group/cpxh");
            fpxx.esc_cgsmc = skpc.GetValue("fpxx/group/zrdclglsmc");
			fpxx.esc_jymc = skpc.GetValue("fpxx/group/jypmdwmc");
			fpxx.esc_jydz = skpc.GetValue("fpxx/group/jypmdwdz");
			fpxx.esc_jysh = skpc.GetValue("fpxx/group/jypmdwsbh");
			fpxx.esc_jyyhzh = skpc.GetValue("fpxx/group/jypmdwyhzh");
            fpxx.esc_jydh = skpc.GetValue("fpxx/group/jypmdwdh");
			fpxx.esc_scmc = skpc.GetValue("fpxx/group/escscmc");
			fpxx.esc_scsh = skpc.GetValue("fpxx/group/escscsbh");
			fpxx.esc_scdz = skpc.GetValue("fpxx/group/escscdz");
			fpxx.esc_scyhzh = skpc.GetValue("fpxx/group/escscyhzh");
			fpxx.esc_scdh = skpc.GetValue("fpxx/group/escscdh");
            // je is taken from cjhj rather than hjje.
            fpxx.je = skpc.GetValue("fpxx/group/cjhj");
            fpxx.se = skpc.GetValue("fpxx/group/hjse");
            // jshj copies je, so it equals cjhj, and the separately read se is not added to it.
            fpxx.jshj = fpxx.je;

            fpxx.esc_kpr = skpc.GetValue("fpxx/group/kpr");
            fpxx.esc_bz = skpc.GetValue("fpxx/group/bz");
            fpxx.wspzhm = skpc.GetValue("fpxx/group/cgswspzhm");
            fpxx.bmbbbh = skpc.GetValue("fpxx/group/bmbbbh");
			fpxx.esc_flbm = skpc.GetValue("fpxx/group/spbm");
			fpxx.esc_zxbm = skpc.GetValue("fpxx/group/zxbm");
			fpxx.esc_xsyh = skpc.GetValue("fpxx/group/yhzcbs");
			fpxx.esc_lslbs = skpc.GetValue("fpxx/group/slbs");
			fpxx.esc_yhsm = skpc.GetValue("fpxx/group/zzstsgl");

            fpxx.blueFpdm = skpc.GetValue("fpxx/group/yfpdm");//原发票代码
            fpxx.blueFphm = skpc.GetValue("fpxx/group/yfphm");//原发票号码
            fpxx.zfsj = skpc.GetValue("fpxx/group/zfrq");			//作废时间
            fpxx.zfr = skpc.GetValue("fpxx/group/zfr");				//作废人员
            fpxx.ykfsje = skpc.GetValue("fpxx/group/ykfsje");
            fpxx.qmz = skpc.GetValue("fpxx/group/qmz");
		}

		/// <summary>
		/// Returns a new Fpxx for ESC invoices, or null on "09d106". The field mapping is the same
		/// as in the in-place OperateEsc, and the type code is fixed from FPLX.ESC.
		/// </summary>
		public static Fpxx OperateEsc(string nsrsbh, string skpbh, string skpkl, string fpdm, string fphm)
		{
            Skpc skpc = new Skpc("FPCX", "发票查询");
			skpc.AddNode("nsrsbh", nsrsbh);
			skpc.AddNode("skpbh", skpbh);
			skpc.AddNode("skpkl", skpkl);
			skpc.AddNode("fplxdm", Fpxx.FPLXToString(FPLX.ESC));
			skpc.AddNode("cxfs", "0");
			skpc.AddNode("cxtj", fpdm + fphm + fphm);
			skpc.AddNode("cxlx", "0");//返回发票的基本信息及明细数据
            try
            {
                skpc.Operate(true);
            }
            catch (Exception e)
            {
                if (e.Message.ToLower().Contains("09d106") || (e.Data["BusinessCode"] != null && e.Data["BusinessCode"].ToString().ToLower().Contains("09d106")))
                {
                    return null;
                }
                else
                {
                    throw e;
                }
            }
            
			Fpxx fpxx = new Fpxx();
			fpxx.fpdm = skpc.GetValue("fpxx/group/fpdm");
			fpxx.fphm = skpc.GetValue("fpxx/group/fphm");
			fpxx.fpzt = skpc.GetValue("fpxx/group/fpzt");
	        // The same rule as the in-place overload: "2", "3" and "4" set zfbz, and only "2" sets
	        // isBlankWaste.
	        fpxx.zfbz = fpxx.fpzt == "2" || fpxx.fpzt == "3"|| fpxx.fpzt == "4";
            fpxx.isBlankWaste = fpxx.fpzt == "2";
			fpxx.scbz = skpc.GetValue("fpxx/group/scbz");
			fpxx.kprq = skpc.GetValue("fpxx/group/kprq") + skpc.GetValue("fpxx/group/kpsj");
            // The first six characters of kprq followed by kpsj; this throws if that text is
            // shorter than six characters.
            fpxx.ssyf = fpxx.kprq.Substring(0, 6);
			fpxx.jym = skpc.GetValue("fpxx/group/skm");//得到 校验码
			fpxx.gfmc = skpc.GetValue("fpxx/group/gfmc");
			fpxx.esc_gfdm = skpc.GetValue("fpxx/group/gfdm");
			fpxx.esc_gfdz = skpc.GetValue("fpxx/group/gfdz");
			fpxx.esc_gfdh = skpc.GetValue("fpxx/group/gfdh");
			fpxx.esc_qylx = skpc.GetValue("fpxx/group/kpflx");
			fpxx.esc_xfmc = skpc.GetValue("fpxx/group/xfmc");
			fpxx.esc_xfdm = skpc.GetValue("fpxx/group/xfdm");
			fpxx.esc_xfdz = skpc.GetValue("fpxx/group/xfdz");
			fpxx.esc_xfdh = skpc.GetValue("fpxx/group/xfdh");
			fpxx.esc_cpzh = skpc.GetValue("fpxx/group/cpzh");
			fpxx.esc_djzh = skpc.GetValue("fpxx/group/djzh");
			fpxx.esc_cllx = skpc.GetValue("fpxx/group/cllx");
			fpxx.esc_cjh = skpc.GetValue("fpxx/group/clsbh");
			fpxx.esc_cpxh = skpc.GetValue("fpxx/group/cpxh");
			fpxx.esc_cgsmc = skpc.GetValue("fpxx/group/zrdclglsmc");
            fpxx.esc_jymc = skpc.GetValue("fpxx/group/jypmdwmc");
            fpxx.esc_jydz = skpc.GetValue("fpxx/group/jypmdwdz");
            fpxx.esc_jysh = skpc.GetValue("fpxx/group/jypmdwsbh");
            fpxx.esc_jyyhzh = skpc.GetValue("fpxx/group/jypmdwyhzh");
            fpxx.esc_jydh = skpc.GetValue("fpxx/group/jypmdwdh");
            fpxx.esc_scmc = skpc.GetValue("fpxx/group/escscmc");
            fpxx.esc_scsh = skpc.GetValue("fpxx/group/escscsbh");
            fpxx.esc_scdz = skpc.GetValue("fpxx/group/escscdz");
            fpxx.esc_scyhzh = skpc.GetValue("fpxx/group/escscyhzh");
            fpxx.esc_scdh = skpc.GetValue("fpxx/group/escscdh");
            fpxx.je = skpc.GetValue("fpxx/group/cjhj");
            fpxx.se = skpc.GetValue("fpxx/group/hjse");
            fpxx.jshj = fpxx.je;
			fpxx.esc_kpr = skpc.GetValue("fpxx/group/kpr");
            fpxx.esc_bz = skpc.GetValue("fpxx/group/bz");
			fpxx.wspzhm = skpc.GetValue("fpxx/group/cgswspzhm");
			fpxx.bmbbbh = skpc.GetValue("fpxx/group/bmbbbh");
			fpxx.esc_flbm = skpc.GetValue("fpxx/group/spbm");
			fpxx.esc_zxbm = skpc.GetValue("fpxx/group/zxbm");
			fpxx.esc_xsyh = skpc.GetValue("fpxx/group/yhzcbs");
			fpxx.esc_lslbs = skpc.GetValue("fpxx/group/slbs");
			fpxx.esc_yhsm = skpc.GetValue("fpxx/group/zzstsgl");

            fpxx.blueFpdm = skpc.GetValue("fpxx/group/yfpdm");//原发票代码
            fpxx.blueFphm = skpc.GetValue("fpxx/group/yfphm");//原发票号码
            fpxx.zfsj = skpc.GetValue("fpxx/group/zfrq");			//作废时间
            fpxx.zfr = skpc.GetValue("fpxx/group/zfr");				//作废人员
            fpxx.ykfsje = skpc.GetValue("fpxx/group/ykfsje");
            fpxx.qmz = skpc.GetValue("fpxx/group/qmz");
            return fpxx;
		}


        /// <summary>
        /// Sends cxfs "1" and cxlx "1" with a fixed cxtj, rather than an invoice code and number.
        /// From the response it fills only fpdm, fphm, kprq and qmz, and it returns null on
        /// "09d106".
        /// </summary>
        public static Fpxx OperateWSC(string nsrsbh, string skpbh, string skpkl, string fplxdm)
        {
            Skpc skpc = new Skpc("FPCX", "发票查询");
            skpc.AddNode("nsrsbh", nsrsbh);
            skpc.AddNode("skpbh", skpbh);
            skpc.AddNode("skpkl", skpkl);
            skpc.AddNode("fplxdm", fplxdm);
            skpc.AddNode("cxfs", "1");
            // The fixed condition string is sent exactly as written; nothing in the method builds
            // or changes it.
            skpc.AddNode("cxtj", "2014010120991231");
            skpc.AddNode("cxlx", "1");
            try
            {
                skpc.Operate(true);
            }
            catch (Exception e)
            {
                if (e.Message.ToLower().Contains("09d106") || (e.Data["BusinessCode"] != null && e.Data["BusinessCode"].ToString().ToLower().Contains("09d106")))
                {
                    return null;
                }
                else
                {
                    throw e;
                }
            }

            Fpxx fpxx = new Fpxx();
            // Each value is read through the same "fpxx/group" path, so only one group is mapped
            // here, even if the response holds several.
            fpxx.fpdm = skpc.GetValue("fpxx/group/fpdm");
            fpxx.fphm = skpc.GetValue("fpxx/group/fphm");
            fpxx.kprq = skpc.GetValue("fpxx/group/kprq") + skpc.GetValue("fpxx/group/kpsj");
            fpxx.qmz = skpc.GetValue("fpxx/group/qmz");
            return fpxx;
        }

        /// <summary>
        /// 脱机可开具的总金额查询(清卡专用)
        /// </summary>
        /// <param name="nsrsbh"></param>
        /// <param name="skpbh"></param>
        /// <param name="skpkl"></param>
        /// <param name="fplxdm"></param>
        /// <returns></returns>
        public static double OperateOfflineAmount(string nsrsbh, string skpbh, string skpkl, string fplxdm)
        {
            // Sends the same request as OperateWSC. Instead of returning an object, it sums hjje
            // across all returned groups.
            Skpc skpc = new Skpc("FPCX", "发票查询");
            skpc.AddNode("nsrsbh", nsrsbh);
            skpc.AddNode("skpbh", skpbh);
            skpc.AddNode("skpkl", skpkl);
            skpc.AddNode("fplxdm", fplxdm);
            skpc.AddNode("cxfs", "1");
            skpc.AddNode("cxtj", "2014010120991231");
            skpc.AddNode("cxlx", "1");
            try
            {
                skpc.Operate(true);
            }
            catch (Exception e)
            {
                if (e.Message.ToLower().Contains("09d106") || (e.Data["BusinessCode"] != null && e.Data["BusinessCode"].ToString().ToLower().Contains("09d106")))
                {
                    // "09d106" is treated as a zero amount rather than as a failure.
                    return 0;
                }
                else
                {
                    throw e;
                }
            }

            // GetNode("fpxx") must find the node, or the call to SelectNodes throws.
            System.Xml.XmlNodeList xnl = skpc.GetNode("fpxx").SelectNodes("group");
            //空的时候 xnl  不为null  而是count = 0
            if (xnl == null || xnl.Count <= 0)
            {
                return 0;
            }
            // Only positive amounts are added. For example, hjje values "100", "-30" and "abc"
            // give 100: the negative value is skipped, and the text that fails TryParse leaves a
            // at 0.
            double amount = 0;
            foreach (System.Xml.XmlNode xn in xnl)
            {
                double a = 0;
                // If a group has no hjje child, SelectSingleNode returns null and reading
                // InnerText throws.
                double.TryParse(xn.SelectSingleNode("hjje").InnerText, out a);
                if (a > 0)
                {
                    amount += a;
                }
            }
            return amount;
        }
	}
}
