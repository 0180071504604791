/*
 * Builds and sends invoice-issuing (FPKJ) requests through Skpc for three invoice families:
 * general invoices in Operate, motor-vehicle invoices in OperateJdc and used-car invoices in
 * OperateEsc. Each method first asks GPXXCX for the current invoice code and number, fills request
 * nodes from the Print.Fpxx it is given, and refuses to send without a signature value qmcs. It
 * then calls OperateFPKJ in a retry loop. When a call fails, the method queries FPCX for the
 * invoice at the number it tried, and a found record is taken as the issued invoice. The methods
 * return void, so all results are written back into the passed fpxx.
 */
using System;

namespace EVNOLIO
{
    /// <summary>
    /// Holds only static methods and no fields, so the three calls share no state in this class;
    /// each builds its own Skpc request.
    /// </summary>
    class FPKJ
    {
        /// <summary>
        /// Issues a general invoice, and for kplx "1" first checks the amount against the original
        /// blue invoice. The caller must supply non-null Mxxx, Qtxm and bz, because their members
        /// are used without null checks; Qdxx may be null.
        /// </summary>
        internal static void Operate(Print.Fpxx fpxx)
        {
            // Every node added below goes into this one request object, and after a successful
            // OperateFPKJ the response values are read back from the same object with GetValue.
            Skpc skpc = new Skpc("FPKJ", "发票开具");
            skpc.AddNode("skpbh", fpxx.Skpbh);
            skpc.AddNode("skpkl", fpxx.skpkl);
            skpc.AddNode("fplxdm", fpxx.fplxdm);
            // GPXXCX supplies the default code and number to issue at (dqfpdm, dqfphm) and the
            // segment list fpdxx that is searched below when a preview segment is given.
            GPXXCX gpxxcx = GPXXCX.Operate(fpxx.xfsh, fpxx.Skpbh, fpxx.skpkl, fpxx.fplxdm);
            // Issuing stops if either current value is empty, and this check runs before any
            // preview segment is looked at.
            if (string.IsNullOrEmpty(gpxxcx.dqfpdm) || string.IsNullOrEmpty(gpxxcx.dqfphm))
            {
                throw new Exception("发票已用完");
            }
            string fpdm = gpxxcx.dqfpdm;
            string fphm = gpxxcx.dqfphm;

            // A previewed segment, named by its code and end number, overrides the default code
            // and number. It applies only when both preview fields are non-empty.
            if (!string.IsNullOrEmpty(fpxx.previewFpdm) && !string.IsNullOrEmpty(fpxx.previewFphmEnd))
            {
                // 查找当前预览的票段
                bool ifFindPF = false;
                foreach (var fpd in gpxxcx.fpdxx)
                {
                    if (fpd["fpdm"] == fpxx.previewFpdm && fpd["zzhm"] == fpxx.previewFphmEnd)
                    {
                        fpdm = fpxx.previewFpdm;
                        // The next number in the segment is the start number plus the total count
                        // minus the remaining count. For example, qshm 100, fpfs 50 and syfs 20
                        // give 130, which is formatted to eight digits as "00000130". int.Parse
                        // throws on any non-numeric field.
                        int hm = int.Parse(fpd["qshm"]) + int.Parse(fpd["fpfs"]) - int.Parse(fpd["syfs"]);
                        // With syfs 0 the segment has no numbers left, so fphm is set empty, and
                        // the check below turns that into an error.
                        fphm = int.Parse(fpd["syfs"]) > 0 ? hm.ToString("D8") : "";
                        ifFindPF = true;
                        break;
                    }
                }
                // A preview that matches no segment by both fpdm and zzhm fails here rather than
                // falling back to the default number.
                if (!ifFindPF)
                {
                    throw new Exception(string.Format("不存在预览的发票段（发票代码：{0}， 终止号码：{1}）", 
                        fpxx.previewFpdm, fpxx.previewFphmEnd));
                }
                // fphm is left empty when the matching segment has no numbers remaining, so this
                // check fires for a used-up segment.
                if (string.IsNullOrEmpty(fphm))
                {
                    throw new Exception("选择的发票段已用完");
                }
            }

            skpc.AddNode("fpdm", fpdm);
            skpc.AddNode("fphm", fphm);
            // jqbh is added only for JSFP. It takes fpxx.skpbh, which is a different member from
            // the Skpbh sent in the skpbh node.
            if (fpxx.fplx == Print.FPLX.JSFP)
            {
                skpc.AddNode("jqbh", fpxx.skpbh);
            }
            skpc.AddNode("kplx", fpxx.kplx);
            // kpfs is always sent as "00".
            skpc.AddNode("kpfs", "00");
            // For kplx "1", the blue invoice named by blueFpdm and blueFphm is looked up to
            // compare amounts, with the red amount negative. For example, blue je 1000, ykfsje 300
            // and red je -800 give 1000 + (-800) = 200, which is below 300. Issuing is then
            // refused, and the message reports 700 available against 800 requested.
            if (fpxx.kplx == "1")
            {
                try
                {
                    Print.Fpxx lpxx = FPCX.Operate(fpxx.xfsh, fpxx.Skpbh, fpxx.skpkl, fpxx.fplxdm, fpxx.blueFpdm, fpxx.blueFphm);
                    if (decimal.Parse(lpxx.je) + decimal.Parse(fpxx.je) < decimal.Parse(lpxx.ykfsje))
                    {
                        throw new Exception(string.Format("对应蓝票可开负数金额为{0}，小于当前红票的金额{1}",
                            decimal.Parse(lpxx.je) - decimal.Parse(lpxx.ykfsje), 0 - decimal.Parse(fpxx.je)));
                    }
                }
                catch (Exception ex)
                {
                    // Only the amount error is rethrown. Any other failure, such as a null lookup
                    // result or an amount that cannot be parsed, is swallowed and issuing goes on
                    // without the check.
                    if(ex.Message.StartsWith("对应蓝票可开负数金额为"))
                    {
                        throw ex;
                    }
                }
            }
            // A tspzbz of "00" is sent as an empty tspz; any other value is passed through
            // unchanged.
            if(fpxx.tspzbz == "00")
            {
                skpc.AddNode("tspz", "");
            }
            else
            {
                skpc.AddNode("tspz", fpxx.tspzbz);
            }
            skpc.AddNode("xhdwsbh", fpxx.xfsh);
            skpc.AddNode("xhdwmc", fpxx.xfmc);
            skpc.AddNode("xhdwdzdh", fpxx.xfdzdh);
            skpc.AddNode("xhdwyhzh", fpxx.xfyhzh);
            skpc.AddNode("ghdwsbh", fpxx.gfsh);
            skpc.AddNode("ghdwmc", fpxx.gfmc);
            skpc.AddNode("ghdwdzdh", fpxx.gfdzdh);
            skpc.AddNode("ghdwyhzh", fpxx.gfyhzh);
            skpc.AddNode("sjxhdwsbh", "");
            skpc.AddNode("sjxhdwmc", "");
            skpc.AddNode("bmbbbh", fpxx.bmbbbh);
            skpc.AddNode("hsslbs", fpxx.hsslbs);
            // The ptlx and ptxh pair comes from static YYTaxDevice fields chosen by invoice type.
            // Types with no case, such as JDCFP, HYFP and ESC, send both empty. EXFTY and XJDZFP
            // share values with ZYFP and DZZY, so they take those cases.
            switch (fpxx.fplx)
            {
                case Print.FPLX.DZFP:
                    skpc.AddNode("ptlx", YYTaxDevice.ptlx_dz);
                    skpc.AddNode("ptxh", YYTaxDevice.ptxh_dz);
                    break;
                case Print.FPLX.DZZY:
                    skpc.AddNode("ptlx", YYTaxDevice.ptlx_dzzy);
                    skpc.AddNode("ptxh", YYTaxDevice.ptxh_dzzy);
                    break;
                case Print.FPLX.PTFP:
                    skpc.AddNode("ptlx", YYTaxDevice.ptlx_pt);
                    skpc.AddNode("ptxh", YYTaxDevice.ptxh_pt);
                    break;
                case Print.FPLX.ZYFP:
                    skpc.AddNode("ptlx", YYTaxDevice.ptlx_zy);
                    skpc.AddNode("ptxh", YYTaxDevice.ptxh_zy);
                    break;
                case Print.FPLX.JSFP:
                    skpc.AddNode("ptlx", YYTaxDevice.ptlx_js);
                    skpc.AddNode("ptxh", YYTaxDevice.ptxh_js);
                    break;
                default:
                    skpc.AddNode("ptlx", "");
                    skpc.AddNode("ptxh", "");
                    break;
            }
            // fppy is "01" only for JSFP and "02" for every other type.
            if (fpxx.fplx == Print.FPLX.JSFP)
            {
                skpc.AddNode("fppy", "01");
            }
            else
            {
                skpc.AddNode("fppy", "02");
            }
            // fyxm carries a count attribute equal to Mxxx.Count and one group per detail row.
            // Groups are numbered from 1 in xh, and each child value is read from the row by its
            // SPXX index.
            System.Xml.XmlNode nodeFyxm = skpc.AddNode("fyxm", "");
            skpc.AddAttribute(nodeFyxm, "count", fpxx.Mxxx.Count.ToString());
            for (int i = 0; i < fpxx.Mxxx.Count; i++)
            {
                System.Xml.XmlNode child = skpc.AddChild(nodeFyxm, "group", "");
                skpc.AddAttribute(child, "xh", (i + 1).ToString());
                skpc.AddChild(child, "fphxz", fpxx.Mxxx[i][Print.SPXX.FPHXZ]);
                skpc.AddChild(child, "spmc", fpxx.Mxxx[i][Print.SPXX.SPMC]);
                skpc.AddChild(child, "spsm", fpxx.Mxxx[i][Print.SPXX.SPSM]);
                skpc.AddChild(child, "ggxh", fpxx.Mxxx[i][Print.SPXX.GGXH]);
                skpc.AddChild(child, "dw", fpxx.Mxxx[i][Print.SPXX.JLDW]);
                skpc.AddChild(child, "spsl", fpxx.Mxxx[i][Print.SPXX.SL]);
                skpc.AddChild(child, "dj", fpxx.Mxxx[i][Print.SPXX.DJ]);
                skpc.AddChild(child, "je", fpxx.Mxxx[i][Print.SPXX.JE]);
                // kcje is emitted only when hsslbs is "2"; otherwise the row's KCE entry is not
                // sent.
                if (fpxx.hsslbs == "2")
                {
                    skpc.AddChild(child, "kcje", fpxx.Mxxx[i][Print.SPXX.KCE]);
                }
                skpc.AddChild(child, "sl", fpxx.Mxxx[i][Print.SPXX.SLV]);
                skpc.AddChild(child, "se", fpxx.Mxxx[i][Print.SPXX.SE]);
                skpc.AddChild(child, "hsbz", fpxx.Mxxx[i][Print.SPXX.HSJBZ]);
                skpc.AddChild(child, "hsdj", fpxx.Mxxx[i][Print.SPXX.HSDJ]);
                skpc.AddChild(child, "hsje", fpxx.Mxxx[i][Print.SPXX.HSJE]);
                skpc.AddChild(child, "spbm", fpxx.Mxxx[i][Print.SPXX.FLBM]);
                skpc.AddChild(child, "zxbm", fpxx.Mxxx[i][Print.SPXX.SPBH]);
                skpc.AddChild(child, "yhzcbs", fpxx.Mxxx[i][Print.SPXX.XSYH]);
                skpc.AddChild(child, "slbs", fpxx.Mxxx[i][Print.SPXX.LSLVBS]);
                skpc.AddChild(child, "zzstsgl", fpxx.Mxxx[i][Print.SPXX.YHSM]);
            }
            // When Qdxx is null, count is "0" and no groups are added. Its groups carry the same
            // children as fyxm except hsdj and hsje.
            System.Xml.XmlNode nodeQdxm = skpc.AddNode("qdxm", "");
            skpc.AddAttribute(nodeQdxm, "count", fpxx.Qdxx == null ? "0" : fpxx.Qdxx.Count.ToString());
            if (fpxx.Qdxx != null)
            {
                for (int i = 0; i < fpxx.Qdxx.Count; i++)
                {
                    System.Xml.XmlNode child = skpc.AddChild(nodeQdxm, "group", "");
                    skpc.AddAttribute(child, "xh", (i + 1).ToString());
                    skpc.AddChild(child, "fphxz", fpxx.Qdxx[i][Print.SPXX.FPHXZ]);
                    skpc.AddChild(child, "spmc", fpxx.Qdxx[i][Print.SPXX.SPMC]);
                    skpc.AddChild(child, "spsm", fpxx.Qdxx[i][Print.SPXX.SPSM]);
                    skpc.AddChild(child, "ggxh", fpxx.Qdxx[i][Print.SPXX.GGXH]);
                    skpc.AddChild(child, "dw", fpxx.Qdxx[i][Print.SPXX.JLDW]);
                    skpc.AddChild(child, "spsl", fpxx.Qdxx[i][Print.SPXX.SL]);
                    skpc.AddChild(child, "dj", fpxx.Qdxx[i][Print.SPXX.DJ]);
                    skpc.AddChild(child, "je", fpxx.Qdxx[i][Print.SPXX.JE]);
                    if (fpxx.hsslbs == "2")
                    {
                        skpc.AddChild(child, "kcje", fpxx.Qdxx[i][Print.SPXX.KCE]);
                    }
                    skpc.AddChild(child, "sl", fpxx.Qdxx[i][Print.SPXX.SLV]);
                    skpc.AddChild(child, "se", fpxx.Qdxx[i][Print.SPXX.SE]);
                    skpc.AddChild(child, "hsbz", fpxx.Qdxx[i][Print.SPXX.HSJBZ]);
                    skpc.AddChild(child, "spbm", fpxx.Qdxx[i][Print.SPXX.FLBM]);
                    skpc.AddChild(child, "zxbm", fpxx.Qdxx[i][Print.SPXX.SPBH]);
                    skpc.AddChild(child, "yhzcbs", fpxx.Qdxx[i][Print.SPXX.XSYH]);
                    skpc.AddChild(child, "slbs", fpxx.Qdxx[i][Print.SPXX.LSLVBS]);
                    skpc.AddChild(child, "zzstsgl", fpxx.Qdxx[i][Print.SPXX.YHSM]);
                }
            }
            // Qtxm must not be null, and each of its groups sends only sl, je and se.
            System.Xml.XmlNode nodeQtxm = skpc.AddNode("qtxm", "");
            skpc.AddAttribute(nodeQtxm, "count", fpxx.Qtxm.Count.ToString());
            for (int i = 0; i < fpxx.Qtxm.Count; i++)
            {
                System.Xml.XmlNode child = skpc.AddChild(nodeQtxm, "group", "");
                skpc.AddAttribute(child, "xh", (i + 1).ToString());
                skpc.AddChild(child, "sl", fpxx.Qtxm[i][Print.SPXX.SLV]);
                skpc.AddChild(child, "je", fpxx.Qtxm[i][Print.SPXX.JE]);
                skpc.AddChild(child, "se", fpxx.Qtxm[i][Print.SPXX.SE]);
            }
            skpc.AddNode("zhsl", fpxx.sLv);
            skpc.AddNode("hjje", fpxx.je);
            skpc.AddNode("hjse", fpxx.se);
            skpc.AddNode("jshj", fpxx.jshj);
            // bz may arrive XML-escaped. It is unescaped here so the text is not escaped twice
            // when it goes into the request node. &amp; is replaced after &lt; and &gt;, so
            // "&amp;lt;" becomes "&lt;", not "<".
            fpxx.bz = fpxx.bz.Replace("&lt;", "<")
                .Replace("&gt;", ">")
                .Replace("&amp;", "&")
                .Replace("&quot;", "\"")
                .Replace("&apos;", "'")
                .Replace("&#xd;", "\r");
            // fpxx.bz now holds the unescaped text, so the caller sees the change. A null bz would
            // already have thrown NullReferenceException in the Replace chain above.
            skpc.AddNode("bz", fpxx.bz);
            skpc.AddNode("skr", fpxx.skr);
            skpc.AddNode("fhr", fpxx.fhr);
            skpc.AddNode("kpr", fpxx.kpr);
            skpc.AddNode("jmbbh", fpxx.jmbbh);
            skpc.AddNode("zyspmc", fpxx.zyspmc);
            skpc.AddNode("spsm", fpxx.zyspsm);
            // qdbz is "1" only for a non-red invoice whose Qdxx is non-null, even if that list is
            // empty. Red invoices always send "0".
            if(fpxx.Qdxx != null && !fpxx.isRed)
            {
                skpc.AddNode("qdbz", "1");
            }
            else
            {
                skpc.AddNode("qdbz", "0");
            }
            
            // ssyf gets the current month as yyyyMM, but the ssyf node is sent empty. After a
            // successful call the value is replaced from kprq, or from the queried record on the
            // recovery path.
            fpxx.ssyf = DateTime.Now.ToString("yyyyMM");
            skpc.AddNode("ssyf", "");
            skpc.AddNode("kpjh", fpxx.kpjh);
            skpc.AddNode("tzdbh", fpxx.tzdbh);
            // For a non-red invoice, yfpdm and yfphm are zero strings as long as the code and
            // number being issued; an eight-digit fphm, for example, gives "00000000". This also
            // overwrites blueFpdm and blueFphm on fpxx, while red invoices keep the values the
            // caller supplied.
            if (!fpxx.isRed)
            {
                fpxx.blueFpdm = new string('0', fpdm.Length);
                fpxx.blueFphm = new string('0', fphm.Length);
            }
            skpc.AddNode("yfpdm", fpxx.blueFpdm);   // 对应蓝票发票代码
            skpc.AddNode("yfphm", fpxx.blueFphm);   // 对应蓝票发票号码
            // The signature check runs after all nodes are built but before OperateFPKJ, so a
            // missing qmcs fails without sending anything.
            if (string.IsNullOrWhiteSpace(fpxx.qmcs))
            {
                throw new Exception("开票失败，签名长度为空");
            }
            skpc.AddNode("qmcs", fpxx.qmcs);
            skpc.AddNode("slsm_3", fpxx.slsm);
            skpc.AddNode("xtwplb", "");
            skpc.AddNode("hcyy", fpxx.hcyy);
            skpc.AddNode("lpfplx", fpxx.lpfplx);
            skpc.AddNode("lpkprq", fpxx.lpkprq);

            // retry counts resends for the transient codes. The test retry++ < 10 passes for 0
            // through 9, so OperateFPKJ runs at most 11 times including the first call.
            int retry = 0;
            while (true)
            {
                try
                {
                    // On success, control reaches the break below and the response values are read
                    // from skpc.
                    skpc.OperateFPKJ(true);
                }
                catch (Exception ex)
                {
                    try
                    {
                        // A failure is checked against FPCX at the exact code and number just
                        // sent. A found record is treated as the issued invoice: its fields are
                        // copied into fpxx, and the method returns without reading skpc.
                        Print.Fpxx yjxx = FPCX.Operate(fpxx.xfsh, fpxx.Skpbh, fpxx.skpkl, fpxx.fplxdm, fpdm, fphm);
                        if (yjxx != null)
                        {
                            fpxx.fpdm = yjxx.fpdm;
                            fpxx.fphm = yjxx.fphm;
                            fpxx.kprq = yjxx.kprq;
                            fpxx.ssyf = yjxx.ssyf;
                            fpxx.mw = yjxx.mw;
                            fpxx.jym = yjxx.jym;
                        }
                        else
                        {
                            // Both values are lowercased, so the code match ignores case. If
                            // ex.Data lacks either key, ToString throws, and the catch below
                            // rethrows the original exception instead.
                            string BusinessMsg = ex.Data["BusinessMsg"].ToString().ToLower();
                            string BusinessCode = ex.Data["BusinessCode"].ToString().ToLower();
                            // Codes 09c000 and 096a80 are treated as transient and the same
                            // request is resent, at most 10 times as in Skpc.Operate.
                            if ((BusinessMsg.Contains("09c000") || 
                                BusinessMsg.Contains("096a80") || 
                                BusinessCode.Contains("09c000") || 
                                BusinessCode.Contains("096a80")) && retry++ < 10)
                            {
                                continue;
                            }
                            else
                            {
                                // "092400" 开具发票失败（红票查不到对应蓝票）
                                if (BusinessCode == "092400" && fpxx.isRed)
                                {
                                    // 将错误提示改为自定义的
                                    ex.Data["BusinessMsg"] = "发票开具失败，请检查对应蓝票是否已被红冲";
                                }
                                // This throw, like any exception inside the recovery block, is
                                // caught by the catch below, which rethrows the same ex object.
                                // The changed 092400 message survives because Data was modified on
                                // that object.
                                throw ex;
                            }
                        }
                        // Reached only when the FPCX record was found, since the other branch
                        // either continues or throws.
                        return;
                    }
                    catch
                    {
                        throw ex;
                    }
                }
                break;
            }

            // On the success path, the response supplies the issued code, number and kprq. ssyf is
            // the first six characters of kprq, so a kprq shorter than six characters throws
            // ArgumentOutOfRangeException. mw comes from the skm node.
            fpxx.fpdm = skpc.GetValue("fpdm");
            fpxx.fphm = skpc.GetValue("fphm");
            fpxx.kprq = skpc.GetValue("kprq");
            fpxx.ssyf = fpxx.kprq.Substring(0, 6);
            fpxx.mw = skpc.GetValue("skm");
            // jym is read for every type except ZYFP and JSFP. It is therefore also skipped for
            // EXFTY, which shares ZYFP's value.
            if (fpxx.fplx != Print.FPLX.ZYFP &&
                fpxx.fplx != Print.FPLX.JSFP)
            {
                fpxx.jym = skpc.GetValue("jym");
            }
            // tqm may be absent from the response and is copied only when the node exists.
            if (skpc.GetNode("tqm") != null)
            {
                fpxx.tqm = skpc.GetValue("tqm");
            }
            return;   
        }



        /// <summary>
        /// Issues a motor-vehicle invoice at GPXXCX's default code and number. There is no preview
        /// segment, no red-amount check and no bz unescaping. Only the first Mxxx row is read, for
        /// the coding fields, so Mxxx must hold at least one row.
        /// </summary>
        internal static void OperateJdc(Print.Fpxx fpxx)
        {
			Skpc skpc = new Skpc("FPKJ", "发票开具");
			skpc.AddNode("skpbh", fpxx.Skpbh);
            skpc.AddNode("skpkl", fpxx.skpkl);
            skpc.AddNode("fplxdm", fpxx.fplxdm);
            GPXXCX gpxxcx = GPXXCX.Operate(fpxx.xfsh, fpxx.Skpbh, fpxx.skpkl, fpxx.fplxdm);
            if (string.IsNullOrEmpty(gpxxcx.dqfpdm) || string.IsNullOrEmpty(gpxxcx.dqfphm))
            {
                throw new Exception("发票已用完");
            }
            // Unlike Operate, there is no preview override here, so the request uses GPXXCX's
            // current code and number.
            skpc.AddNode("fpdm", gpxxcx.dqfpdm);
            skpc.AddNode("fphm", gpxxcx.dqfphm);
            skpc.AddNode("kplx", fpxx.kplx);
            skpc.AddNode("ghfmc", fpxx.gfmc);
            skpc.AddNode("sfzhm", fpxx.sfzhm);
            skpc.AddNode("ghfsbh", fpxx.gfsh);
			skpc.AddNode("scqymc", fpxx.sccjmc);
			skpc.AddNode("cllx", fpxx.cllx);
			skpc.AddNode("cpxh", fpxx.cpxh);
			skpc.AddNode("cd", fpxx.cd);
			skpc.AddNode("hgzh", fpxx.hgzh);
			skpc.AddNode("jkzmsh", fpxx.jkzmsh);
			skpc.AddNode("sjdh", fpxx.sjdh);
			skpc.AddNode("fdjhm", fpxx.fdjhm);
			skpc.AddNode("cjhm", fpxx.clsbdh);
            skpc.AddNode("jshj", fpxx.jshj);
            skpc.AddNode("xhdwmc", fpxx.xfmc);
            skpc.AddNode("nshsbh", fpxx.xfsh);
            skpc.AddNode("dh", fpxx.xfdh);
            skpc.AddNode("zh", fpxx.xfzh);
            skpc.AddNode("dz", fpxx.xfdz);
            skpc.AddNode("khyh", fpxx.xfyh);
            skpc.AddNode("zzssl", fpxx.sLv);
            skpc.AddNode("zzsse", fpxx.se);
            skpc.AddNode("bhsj", fpxx.je);
            skpc.AddNode("wspzhm", fpxx.wspzhm);
            skpc.AddNode("dw", fpxx.dw);
            skpc.AddNode("xcrs", fpxx.xcrs);
            skpc.AddNode("bmbbbh", fpxx.bmbbbh);
            // Only Mxxx[0] is used: further rows are ignored, and an empty Mxxx throws before
            // anything is sent.
            skpc.AddNode("spbm", fpxx.Mxxx[0][Print.SPXX.FLBM]);
            skpc.AddNode("zxbm", fpxx.Mxxx[0][Print.SPXX.SPBH]);
            skpc.AddNode("yhzcbs", fpxx.Mxxx[0][Print.SPXX.XSYH]);
            skpc.AddNode("slbs",  fpxx.Mxxx[0][Print.SPXX.LSLVBS]);
            skpc.AddNode("zzstsgl", fpxx.Mxxx[0][Print.SPXX.YHSM]);
            skpc.AddNode("bz", fpxx.bz);
            skpc.AddNode("kpr", fpxx.kpr);
            // Same zero filling as in Operate, sized from the GPXXCX code and number that were put
            // in the request.
            if (!fpxx.isRed)
            {
                fpxx.blueFpdm = new string('0', gpxxcx.dqfpdm.Length);
                fpxx.blueFphm = new string('0', gpxxcx.dqfphm.Length);
            }
            skpc.AddNode("yfpdm", fpxx.blueFpdm);   // 对应蓝票发票代码
            skpc.AddNode("yfphm", fpxx.blueFphm);   // 对应蓝票发票号码
            if (string.IsNullOrWhiteSpace(fpxx.qmcs))
            {
                throw new Exception("开票失败，签名长度为空");
            }
            skpc.AddNode("qmcs", fpxx.qmcs);
            skpc.AddNode("pybs", fpxx.jdcpy);
            // slsm_3 is fixed at "0" here, whereas Operate passes fpxx.slsm.
            skpc.AddNode("slsm_3", "0");
            skpc.AddNode("cjhmjyz", fpxx.jmmx);

            int retry = 0;
            while (true)
            {
                try
                {
                    skpc.OperateFPKJ(true);
                }
                catch (Exception ex)
                {
                    try
                    {
                        // Recovery queries FPCX.OperateJdc at the GPXXCX number. Unlike Operate,
                        // it copies no jym and rewrites no message for code 092400.
                        Print.Fpxx yjxx = FPCX.OperateJdc(fpxx.xfsh, fpxx.Skpbh, fpxx.skpkl, gpxxcx.dqfpdm, gpxxcx.dqfphm);
                        if(yjxx != null)
                        {
                            fpxx.fpdm = yjxx.fpdm;
                            fpxx.fphm = yjxx.fphm;
                            fpxx.kprq = yjxx.kprq;
                            fpxx.ssyf = yjxx.ssyf;
                            fpxx.mw = yjxx.mw;
                        }
                        else
                        {
                            string BusinessMsg = ex.Data["BusinessMsg"].ToString().ToLower();
                            string BusinessCode = ex.Data["BusinessCode"].ToString().ToLower();
                            // The transient-code rule is the same as in Operate: at most 10
                            // resends while retry counts from 0 to 9.
                            if ((BusinessMsg.Contains("09c000") ||
                                BusinessMsg.Contains("096a80") ||
                                BusinessCode.Contains("09c000") ||
                                BusinessCode.Contains("096a80")) && retry++ < 10)
                            {
                                continue;
                            }
                            else
                            {
                                throw ex;
                            }
                        }
                        return;
                    }
                    catch
                    {
                        throw ex;
                    }
                }
                break;
            }
            // On the success path, ssyf is taken from the first six characters of kprq and mw from
            // skm; no jym or tqm is read.
            fpxx.fpdm = skpc.GetValue("fpdm");
            fpxx.fphm = skpc.GetValue("fphm");
            fpxx.kprq = skpc.GetValue("kprq");
            fpxx.ssyf = fpxx.kprq.Substring(0, 6);
            fpxx.mw = skpc.GetValue("skm");
        }



        /// <summary>
        /// Issues a used-car invoice from the esc_ fields of fpxx at GPXXCX's current code and
        /// number. The nodes from cgswspzhm through wspzse are always sent empty, and slsm_3 is
        /// fixed at "0".
        /// </summary>
        internal static void OperateEsc(Print.Fpxx fpxx)
        {
            Skpc skpc = new Skpc("FPKJ", "发票开具");
			skpc.AddNode("skpbh", fpxx.Skpbh);
            skpc.AddNode("skpkl", fpxx.skpkl);
            skpc.AddNode("fplxdm", fpxx.fplxdm);
            GPXXCX gpxxcx = GPXXCX.Operate(fpxx.xfsh, fpxx.Skpbh, fpxx.skpkl, fpxx.fplxdm);
            if (string.IsNullOrEmpty(gpxxcx.dqfpdm) || string.IsNullOrEmpty(gpxxcx.dqfphm))
            {
                throw new Exception("发票已用完");
            }
            skpc.AddNode("fpdm", gpxxcx.dqfpdm);
            skpc.AddNode("fphm", gpxxcx.dqfphm);
            skpc.AddNode("kplx", fpxx.kplx);
            skpc.AddNode("gfmc", fpxx.gfmc);
            skpc.AddNode("gfdm", fpxx.esc_gfdm);
            skpc.AddNode("gfdz", fpxx.esc_gfdz);
            skpc.AddNode("gfdh", fpxx.esc_gfdh);
            skpc.AddNode("kpflx", fpxx.esc_qylx);
            skpc.AddNode("xfmc", fpxx.esc_xfmc);
            skpc.AddNode("xfdm", fpxx.esc_xfdm);
            skpc.AddNode("xfdz", fpxx.esc_xfdz);
            skpc.AddNode("xfdh", fpxx.esc_xfdh);
            skpc.AddNode("cpzh", fpxx.esc_cpzh);
            skpc.AddNode("djzh", fpxx.esc_djzh);
            skpc.AddNode("cllx", fpxx.esc_cllx);
            skpc.AddNode("clsbh", fpxx.esc_cjh);
            skpc.AddNode("cpxh", fpxx.esc_cpxh);
            skpc.AddNode("zrdclglsmc", fpxx.esc_cgsmc);
            skpc.AddNode("jypmdwmc", fpxx.esc_jymc);
            skpc.AddNode("jypmdwdz", fpxx.esc_jydz);
            skpc.AddNode("jypmdwsbh", fpxx.esc_jysh);
            skpc.AddNode("jypmdwyhzh", fpxx.esc_jyyhzh);
            skpc.AddNode("jypmdwdh", fpxx.esc_jydh);
            skpc.AddNode("escscmc", fpxx.esc_scmc);
            skpc.AddNode("escscsbh", fpxx.esc_scsh);
            skpc.AddNode("escscdz", fpxx.esc_scdz);
            skpc.AddNode("escscyhzh", fpxx.esc_scyhzh);
            skpc.AddNode("escscdh", fpxx.esc_scdh);
            skpc.AddNode("cjhj", fpxx.je);
            skpc.AddNode("hjse", fpxx.se);
            // kpr and bz come from esc_kpr and esc_bz, not from the general kpr and bz members
            // used by Operate.
            skpc.AddNode("kpr", fpxx.esc_kpr);
            skpc.AddNode("bz", fpxx.esc_bz);
            skpc.AddNode("cgswspzhm", "");
            skpc.AddNode("kpbs", "");
            skpc.AddNode("zzsbz", "");
            skpc.AddNode("ykfpdm", "");
            skpc.AddNode("ykfphm", "");
            skpc.AddNode("ykpxse", "");
            skpc.AddNode("ykpsl", "");
            skpc.AddNode("ykpse", "");
            skpc.AddNode("kjwspzbs", "");
            skpc.AddNode("zzswspzhm", "");
            skpc.AddNode("wspzxse", "");
            skpc.AddNode("wspzsl", "");
            skpc.AddNode("wspzse", "");
            skpc.AddNode("bmbbbh", fpxx.bmbbbh);
            skpc.AddNode("spbm", fpxx.esc_flbm);
            skpc.AddNode("zxbm", fpxx.esc_zxbm);
            skpc.AddNode("yhzcbs", fpxx.esc_xsyh);
            skpc.AddNode("slbs", fpxx.esc_lslbs);
            skpc.AddNode("zzstsgl", fpxx.esc_yhsm);
            // Same zero filling as in the other methods, sized from the GPXXCX code and number.
            if (!fpxx.isRed)
            {
                fpxx.blueFpdm = new string('0', gpxxcx.dqfpdm.Length);
                fpxx.blueFphm = new string('0', gpxxcx.dqfphm.Length);
            }
            skpc.AddNode("yfpdm", fpxx.blueFpdm);   // 对应蓝票发票代码
            skpc.AddNode("yfphm", fpxx.blueFphm);   // 对应蓝票发票号码
            if (string.IsNullOrWhiteSpace(fpxx.qmcs))
            {
                throw new Exception("开票失败，签名长度为空");
            }
            skpc.AddNode("qmcs", fpxx.qmcs);
            skpc.AddNode("slsm_3", "0");

            int retry = 0;
            while (true)
            {
                try
                {
                    skpc.OperateFPKJ(true);
                }
                catch (Exception ex)
                {
                    try
                    {
                        // Recovery uses FPCX.OperateEsc and copies both mw and jym from the found
                        // record.
                        Print.Fpxx yjxx = FPCX.OperateEsc(fpxx.xfsh, fpxx.Skpbh, fpxx.skpkl, gpxxcx.dqfpdm, gpxxcx.dqfphm);
                        if(yjxx != null)
                        {
                            fpxx.fpdm = yjxx.fpdm;
                            fpxx.fphm = yjxx.fphm;
                            fpxx.kprq = yjxx.kprq;
                            fpxx.ssyf = yjxx.ssyf;
                            fpxx.mw = yjxx.mw;
                            fpxx.jym = yjxx.jym;
                        }
                        else
                        {
                            string BusinessMsg = ex.Data["BusinessMsg"].ToString().ToLower();
                            string BusinessCode = ex.Data["BusinessCode"].ToString().ToLower();
                            if ((BusinessMsg.Contains("09c000") ||
                                BusinessMsg.Contains("096a80") ||
                                BusinessCode.Contains("09c000") ||
                                BusinessCode.Contains("096a80")) && retry++ < 10)
                            {
                                continue;
                            }
                            else
                            {
                                throw ex;
                            }
                        }
                        return;
                    }
                    catch
                    {
                        throw ex;
                    }
                }
                break;
            }

            fpxx.fpdm = skpc.GetValue("fpdm");
            fpxx.fphm = skpc.GetValue("fphm");
            fpxx.kprq = skpc.GetValue("kprq");
            fpxx.ssyf = fpxx.kprq.Substring(0, 6);
            // On the success path, the skm value goes into jym, while Operate and OperateJdc put
            // skm into mw; mw is not set here.
            fpxx.jym = skpc.GetValue("skm");
		}
	}
}
