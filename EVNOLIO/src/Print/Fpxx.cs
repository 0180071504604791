/*
 * Holds the data of one invoice record in public and internal fields, and builds lists of such
 * records from two XML request layouts. ParseDZDjFile reads /business/REQUEST_COMMON_FPKJ entries,
 * takes the header totals from the XML and checks them against the item rows. ParseDjFile reads
 * /Kp/Fpxx/Fpsj/Fp entries and computes the totals from the rows. Both parsers validate each node,
 * turn numbers into fixed-decimal strings, store each item row in Mxxx as a dictionary keyed by
 * SPXX, and group rows by rate into Qtxm. Any failure aborts the whole batch with one exception
 * carrying a common message prefix; CheckErr, SetDecimals and Subtract supply the decimal
 * tolerance test.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
namespace EVNOLIO.Print
{
    /// <summary>
    /// 通用发票信息
    /// </summary>
    public partial class Fpxx
    {
        internal string kpzdbs;
        internal string skpkl;
        internal string keyno;
        /// <summary>
        /// Both parsers set this from FPQQLSH or Djh, and the same value is copied into xsdjbh at
        /// the end of each parse.
        /// </summary>
        internal string fpqqlsh;
        /// <summary>
        /// Computed on every read from fplx through FPLXToString, so it has no stored value and
        /// always follows the current fplx.
        /// </summary>
        internal string fplxdm { get { return FPLXToString(fplx); } }
        internal string qmz;
        internal string zfr;
        /// <summary>
        /// ParseDjFile sets "0" when it builds the record and "1" for KPLX "1" records.
        /// ParseDZDjFile leaves it null.
        /// </summary>
        internal string fpzt;
        internal bool isWaste;
        internal string scbz;
        /// <summary>
        /// Filled by ParseDjFile from the trimmed Hzxxbbh text. That node is demanded only when
        /// KPLX is "1" and the invoice kind is FPLX.ZYFP; in every other case this stays empty.
        /// </summary>
        internal string tzdbh;
        internal string ykfsje;

        /// <summary>
        /// Both parsers accept only "0" or "1" here. ParseDjFile uses "0" when the KPLX node is
        /// absent.
        /// </summary>
        public string kplx;
        /// <summary>
        /// Neither constructor sets this, so it stays null until a parser stores the two-decimal
        /// total.
        /// </summary>
        public string jshj;
        /// <summary>
        /// Filled from YFP_DM. For KPLX "1", ParseDZDjFile requires exactly 12 digits and
        /// ParseDjFile accepts 10 or 12 digits.
        /// </summary>
        public string blueFpdm;
        public string blueFphm;
        public string bmbbbh;
        /// <summary>
        /// Set from HSBZ or Hsbz. The value "2" switches zyfpLx to ZYFP_LX.CEZS, which changes how
        /// a row's JE is built and limits the invoice to one row. In ParseDjFile the value "1" also
        /// turns on the 0.015 and 0.05 rate rules.
        /// </summary>
        public string hsslbs;
        public bool bsbz;
        public int bsq;
        public int bszt;
        public string bz;
        public string ccdw;
        public string cd;
        public string cllx;
        public string clsbdh;
        public string cpxh;
        public Dictionary<string, object> CustomFields;
        public string cyrmc;
        public string cyrnsrsbh;
        public string czch;
        public object[] data;
        public string dkqymc;
        public string dkqysh;
        public string dw;
        public string dy_mb;
        public bool dybz;
        public string dzsyh;
        public string fdjhm;
        public string fhr;
        public string fhrmc;
        public string fhrnsrsbh;
        /// <summary>
        /// Both parsers build records with empty fpdm and fphm; neither value is read from the XML.
        /// </summary>
        public string fpdm;
        public string fphm;
        public FPLX fplx;
        public string gfbh;
        public string gfdzdh;
        public string gfmc;
        public string gfsh;
        public string gfyhzh;
        public string hgzh;
        public string hxm;
        public bool hzfw;
        public long invQryNo;
        public bool isBlankWaste;
        public bool isNewJdcfp;
        /// <summary>
        /// ParseDZDjFile sets this from the sign of HJJE paired with KPLX. ParseDjFile sets it true
        /// for KPLX "1" and otherwise leaves the default false.
        /// </summary>
        public bool isRed;
        /// <summary>
        /// Header amount as a two-decimal string, e.g. "-100.50". ParseDZDjFile takes it from HJJE;
        /// ParseDjFile sums the rounded row amounts.
        /// </summary>
        public string je;
        public string jkzmsh;
        public string jmbbh;
        public string jqbh;
        public string jym;
        public ulong keyFlagNo;
        public string kpjh;
        public string kpr;
        public string kprq;
        public string kpsxh;
        public string mw;
        /// <summary>
        /// One dictionary per item row, keyed by SPXX. When there are more than eight rows,
        /// ParseDjFile moves the full rows to Qdxx and puts a single summary row here.
        /// </summary>
        public List<Dictionary<SPXX, string>> Mxxx;
        /// <summary>
        /// One entry per distinct two-decimal SLV string. Each entry holds exactly JE, SLV and SE,
        /// with JE and SE summed over the rows at that rate.
        /// </summary>
        public List<Dictionary<SPXX, string>> Qtxm;
        public Dictionary<string, object> OtherFields;
        /// <summary>
        /// Stays null after ParseDZDjFile. ParseDjFile points it at the full row list when an
        /// invoice has more than eight rows.
        /// </summary>
        public List<Dictionary<SPXX, string>> Qdxx;
        public string qyd;
        public byte[] rdmByte;
        public string redNum;
        public string retCode;
        public string sbbz;
        public string sccjmc;
        public string se;
        public string sfzhm;
        public string shrmc;
        public string shrnsrsbh;
        public string sign;
        public string sjdh;
        public string skr;
        /// <summary>
        /// Holds the invoice's two-decimal rate when all rows share one rate and the record is not
        /// CEZS. Otherwise it holds "99.01", the same marker the summary row uses for mixed rates.
        /// </summary>
        public string sLv;
        public string spfmc;
        public string spfnsrsbh;
        public string ssyf;
        /// <summary>
        /// Each constructor assigns a fresh five-entry array, so instances do not share it.
        /// </summary>
        private string[] slvs;
        public string wspzhm;
        public string xcrs;
        public bool xfbz;
        public string xfdh;
        public string xfdz;
        public string xfdzdh;
        public string xfmc;
        public string xfsh;
        public string xfyh;
        public string xfyhzh;
        public string xfzh;
        public string xsdjbh;
        public string yshwxx;
        public string yysbz;
        public bool zfbz;
        public string zfsj;
        public string zgswjgdm;
        public string zgswjgmc;
        /// <summary>
        /// The parsers set this to CEZS, JZ_50_15 or HYSY. ParseDjFile treats ZYFP_LX.NULL as "not
        /// yet set" when it assigns JZ_50_15 or HYSY.
        /// </summary>
        public ZYFP_LX zyfpLx;
        public string zyspmc;
        public string zyspsm;

        /// <summary>
        /// Copied from the static _qmcs when each instance is built, so a later change to _qmcs
        /// does not reach records that already exist.
        /// </summary>
        internal string qmcs = _qmcs;
        /// <summary>
        /// Defaults to "00". ParseDZDjFile overwrites it with the SGBZ integer padded to two
        /// digits, so "3" becomes "03".
        /// </summary>
        internal string tspzbz = "00";

        /// <summary>
        /// 开票日期
        /// </summary>
        public string KPRQ
        {
            // Cuts kprq at fixed offsets: a 14-character value "abcdefghijklmn" gives "abcd-ef-gh
            // ij:kl:mn". Substring throws when kprq is shorter than 14 characters, and that
            // includes the empty string the constructors assign.
            get { return string.Format("{0}-{1}-{2} {3}:{4}:{5}", kprq.Substring(0, 4), kprq.Substring(4, 2), kprq.Substring(6, 2), kprq.Substring(8, 2), kprq.Substring(10, 2), kprq.Substring(12, 2)); }
        }
        /// <summary>
        /// 作废日期
        /// </summary>
        public string zfrq
        {
            // Returns empty for a null or empty zfsj. Otherwise it splits the first eight
            // characters into 4-2-2 groups joined by dashes, so a value shorter than eight
            // characters throws.
            get { return string.IsNullOrEmpty(zfsj) ? string.Empty : string.Format("{0}-{1}-{2}", zfsj.Substring(0, 4), zfsj.Substring(4, 2), zfsj.Substring(6, 2)); }
        }

        /// <summary>
        /// The * quantifier also matches the empty string, so IsNumber("") is true. That is why
        /// every caller tests for "" before calling it.
        /// </summary>
        private static bool IsNumber(string str)       
        {
            System.Text.RegularExpressions.Regex reg1 = new System.Text.RegularExpressions.Regex(@"^[0-9]*$");
            return reg1.IsMatch(str);
        }

        /// <summary>
        /// Accepts only exactly 19 digits whose second and third characters are not both '0'.
        /// Leading or trailing spaces fail the anchored pattern.
        /// </summary>
        private static bool flbmCanUse(string flbm)
        {
            //分类编码19位
            if (!Regex.IsMatch(flbm, @"^\d{19}$"))
            {
                return false;
            }

            // Example: "1090000000000000000" has '0' and '9' at these positions and passes, while
            // "1000000000000000000" is refused.
            if (flbm[1] == '0' && flbm[2] == '0')
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Sets most string fields to empty so reads of them don't meet null. retCode starts as
        /// "0000" and isNewJdcfp as true. Fields not listed, such as kplx, jshj, hsslbs, Mxxx,
        /// Qtxm, Qdxx and CustomFields, stay null or default.
        /// </summary>
        public Fpxx()
        {
           
            retCode = "0000";
            bmbbbh = string.Empty;
            fpdm = string.Empty;
            fphm = string.Empty;
            hxm = string.Empty;
            mw= string.Empty;
            jym= string.Empty;
            kprq= string.Empty;
            zyspmc= string.Empty;
            zyspsm= string.Empty;
            sbbz= string.Empty;
            gfsh= string.Empty;
            gfmc= string.Empty;
            gfbh= string.Empty;
            gfdzdh= string.Empty;
            gfyhzh= string.Empty;
            xfsh= string.Empty;
            xfmc= string.Empty;
            xfdzdh= string.Empty;
            xfyhzh= string.Empty;
            bz= string.Empty;
            sLv= string.Empty;
            je= string.Empty;
            se= string.Empty;
            kpr= string.Empty;
            skr= string.Empty;
            fhr= string.Empty;
            xsdjbh= string.Empty;
            redNum= string.Empty;
            blueFpdm= string.Empty;
            blueFphm= string.Empty;
            zfsj= string.Empty;
            jmbbh= string.Empty;
            yysbz= string.Empty;
            sign= string.Empty;
            jqbh= string.Empty;
            czch= string.Empty;
            ccdw= string.Empty;
            cyrnsrsbh= string.Empty;
            cyrmc= string.Empty;
            spfnsrsbh= string.Empty;
            spfmc= string.Empty;
            shrnsrsbh= string.Empty;
            shrmc= string.Empty;
            fhrnsrsbh= string.Empty;
            fhrmc= string.Empty;
            qyd= string.Empty;
            yshwxx= string.Empty;
            zgswjgdm= string.Empty;
            zgswjgmc= string.Empty;
            sfzhm= string.Empty;
            xfdz= string.Empty;
            xfdh= string.Empty;
            xfyh= string.Empty;
            xfzh= string.Empty;
            cpxh= string.Empty;
            cllx= string.Empty;
            hgzh= string.Empty;
            jkzmsh = string.Empty;
            cd = string.Empty;
            sjdh = string.Empty;
            fdjhm = string.Empty;
            clsbdh = string.Empty;
            dw = string.Empty;
            xcrs = string.Empty;
            sccjmc = string.Empty;
            isNewJdcfp = true;
            dkqysh = string.Empty;
            dkqymc = string.Empty;
            wspzhm = string.Empty;
            dy_mb = string.Empty;
            slvs = new string[] { "0.17", "0.13", "0.06", "0.04", "0.05" };
        }
        /// <summary>
        /// Runs the same initialisation as the parameterless constructor and then stores the three
        /// arguments. fpdm and fphm are first set empty and then replaced by the arguments.
        /// </summary>
        public Fpxx(FPLX fplx, string fpdm, string fphm)
        {
            retCode = "0000";
            bmbbbh = string.Empty;
            this.fpdm = string.Empty;
            this.fphm = string.Empty;
            hxm= string.Empty;
            mw= string.Empty;
            jym= string.Empty;
            kprq= string.Empty;
            zyspmc = string.Empty;
            zyspsm= string.Empty;
            sbbz= string.Empty;
            gfsh= string.Empty;
            gfmc= string.Empty;
            gfbh= string.Empty;
            gfdzdh= string.Empty;
            gfyhzh= string.Empty;
            xfsh= string.Empty;
            xfmc= string.Empty;
            xfdzdh= string.Empty;
            xfyhzh= string.Empty;
            bz= string.Empty;
            sLv= string.Empty;
            je= string.Empty;
            se= string.Empty;
            kpr= string.Empty;
            skr= string.Empty;
            fhr= string.Empty;
            xsdjbh= string.Empty;
            redNum= string.Empty;
            blueFpdm= string.Empty;
            blueFphm= string.Empty;
            zfsj= string.Empty;
            jmbbh= string.Empty;
            yysbz = string.Empty;
            sign = string.Empty;
            jqbh= string.Empty;
            czch= string.Empty;
            ccdw= string.Empty;
            cyrnsrsbh = string.Empty;
            cyrmc = string.Empty;
            spfnsrsbh = string.Empty;
            spfmc= string.Empty;
            shrnsrsbh= string.Empty;
            shrmc= string.Empty;
            fhrnsrsbh= string.Empty;
            fhrmc= string.Empty;
            qyd = string.Empty;
            yshwxx= string.Empty;
            zgswjgdm= string.Empty;
            zgswjgmc= string.Empty;
            sfzhm = string.Empty;
            xfdz = string.Empty;
            xfdh= string.Empty;
            xfyh= string.Empty;
            xfzh= string.Empty;
            cpxh= string.Empty;
            cllx= string.Empty;
            hgzh= string.Empty;
            jkzmsh = string.Empty;
            cd = string.Empty;
            sjdh = string.Empty;
            fdjhm = string.Empty;
            clsbdh = string.Empty;
            dw = string.Empty;
            xcrs = string.Empty;
            sccjmc = string.Empty;
            isNewJdcfp = true;
            dkqysh = string.Empty;
            dkqymc = string.Empty;
            wspzhm = string.Empty;
            dy_mb = string.Empty;
            slvs = new string[] { "0.17", "0.13", "0.06", "0.04", "0.05" };
            this.fplx = fplx;
            this.fpdm = fpdm;
            this.fphm = fphm;
        }

        #region 电子增值增发票

        /// <summary>
        /// Returns "" when the node exists and its trimmed text is empty or parses as a decimal;
        /// otherwise it returns a message naming the bill and the node. Empty text passes, so a
        /// caller that needs a value must test for it separately, as the XMJE handling does.
        /// </summary>
        static string CheckValueDZ(string djh, XmlNode node, string nodeName)
        {
            if (node == null)
            {
                return string.Format("XML文件格式错误，单据{0}中不存在COMMON_FPKJ_XMXXS/COMMON_FPKJ_XMXX/{1}节点！", djh, nodeName);
            }

            decimal v = 0.00M;
            string value = node.InnerXml.Trim();
            // decimal.TryParse uses the current culture, so text with a separator that culture
            // doesn't accept is reported as badly formatted.
            if (value != "" && !decimal.TryParse(value, out v))
            {
                return string.Format("XML文件格式错误，单据{0}中{1}值格式不正确！", djh, nodeName);
            }
            return "";
        }

        /// <summary>
        /// Runs the same test as CheckValueDZ; only the node path in the missing-node message
        /// differs.
        /// </summary>
        static string CheckValuePT(string djh, XmlNode node, string nodeName)
        {
            if (node == null)
            {
                return string.Format("XML文件格式错误，单据{0}中不存在Spxx/Sph/{1}节点！", djh, nodeName);
            }

            decimal v = 0.00M;
            string value = node.InnerXml.Trim();
            if (value != "" && !decimal.TryParse(value, out v))
            {
                return string.Format("XML文件格式错误，单据{0}中{1}值格式不正确！", djh, nodeName);
            }
            return "";
        }

        /// <summary>
        /// Adjusts the three ref strings for a row from its rate text. When slv does not parse,
        /// none of them changes.
        /// </summary>
        private static void lslbz2yhzc(string slv, ref string lslvbz, ref string yhzc, ref string xsyh)
        {
            double slv2 = 1;

            if (double.TryParse(slv, out slv2))
            {
                // Exact zero comparison, so "0", "0.00" and "-0" all reach this branch. Flags "0",
                // "1" and "2" each overwrite yhzc with a fixed description and set xsyh to "1".
                if (slv2 == 0)
                {
                    if (lslvbz == "0")
                    {
                        yhzc = "出口零税";
                        xsyh = "1";
                        return;
                    }
                    else
                        if (lslvbz == "1")
                        {
                            yhzc = "免税";
                            xsyh = "1";
                            return;
                        }
                        else
                            if (lslvbz == "2")
                            {
                                yhzc = "不征税";
                                xsyh = "1";
                                return;
                            }
                            else if (lslvbz == "3")
                            {
                                // Flag "3" at zero rate keeps yhzc and xsyh as passed in. An empty
                                // flag, or any other value, also falls through with nothing
                                // changed.
                                return;
                            }
                }
                else
                {
                    // Any non-zero rate clears the flag, so a row at 0.13 with LSLBS "1" is stored
                    // with an empty LSLVBS.
                    lslvbz = "";
                }
            }
        }

        /// <summary>
        /// Parses every REQUEST_COMMON_FPKJ node into one record. The header fields, totals and
        /// item rows are validated in document order, and the first problem throws. One bad entry
        /// therefore fails the whole list; no partial result is returned.
        /// </summary>
        public static List<Fpxx> ParseDZDjFile(FPLX fplx, string xml, ZYFP_LX zyfplx)
        {
            List<Fpxx> fpxxs = new List<Fpxx>();
            try
            {
                XmlDocument doc = new XmlDocument();
                // LoadXml failures are caught below and rethrown with the common prefix, like
                // every other error in this method.
                doc.LoadXml(xml);

                XmlNodeList nodeList = doc.SelectNodes("/business/REQUEST_COMMON_FPKJ");
                if (nodeList == null || nodeList.Count == 0)
                {
                    throw new Exception("XML文件格式错误，找不到 business/REQUEST_COMMON_FPKJ 节点!");
                }

                // The list is shared across request nodes and cleared at the start of each one, so
                // it only ever holds the distinct rates of the invoice being parsed.
                List<double> slvList = new List<double>();

                foreach (XmlNode node in nodeList)
                {
                    slvList.Clear();

                    // Every header field below is read relative to this node; the item rows are
                    // read from the request node itself.
                    XmlNode FPTNode = node.SelectSingleNode("COMMON_FPKJ_FPT");

                    //FPQQLSH
                    XmlNode fpqqlshNode = FPTNode.SelectSingleNode("FPQQLSH");
                    if (fpqqlshNode == null)
                    {
                        throw new Exception("XML文件格式错误，单据中不存在FPQQLSH节点！");
                    }
                    // The trimmed FPQQLSH becomes the record key. It is stored in fpqqlsh and
                    // xsdjbh and named in most of the error messages below.
                    string fpqqlsh = fpqqlshNode.InnerXml.Trim();
                    if (fpqqlsh == "")
                    {
                        throw new Exception("XML文件格式错误，单据号中FPQQLSH值不能为空!");
                    }

                    //kplx
                    fpqqlshNode = FPTNode.SelectSingleNode("KPLX");
                    if (fpqqlshNode == null)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在KPLX节点！", fpqqlsh));
                    }
                    if (fpqqlshNode.InnerXml.Trim() == "")
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中KPLX值不能为空!", fpqqlsh));
                    }
                    // Only "0" and "1" pass. "1" later requires the original invoice code and
                    // number and a negative HJJE; "0" requires a non-negative HJJE.
                    if (fpqqlshNode.InnerXml.Trim() != "0" && fpqqlshNode.InnerXml.Trim() != "1")
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中KPLX值只能为0或1!", fpqqlsh));
                    }
                    string kplx = fpqqlshNode.InnerXml;

                    //YFP_DM
                    fpqqlshNode = FPTNode.SelectSingleNode("YFP_DM");
                    if (fpqqlshNode == null)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在YFP_DM节点！", fpqqlsh));
                    }
                    string blueFpdm = fpqqlshNode.InnerText.Trim();
                    // For KPLX "0" the YFP_DM text is read but not checked, so any value, even an
                    // empty one, is kept.
                    if (kplx == "1")
                    {
                        if (blueFpdm == "" || !IsNumber(blueFpdm))
                        {
                            throw new Exception(string.Format("XML文件格式错误，单据{0}中YFP_DM值格式不正确！", fpqqlsh));
                        }
                    }
                    // A 13-digit value passes IsNumber but fails this exact-length test.
                    if (kplx == "1" && blueFpdm.Length !=12)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中YFP_DM应为12位电子发票代码！", fpqqlsh));
                    }

                    //YFP_HM
                    fpqqlshNode = FPTNode.SelectSingleNode("YFP_HM");
                    if (fpqqlshNode ==null)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在YFP_HM节点！", fpqqlsh));
                    }
                    string blueFphm = fpqqlshNode.InnerText.Trim();
                    if (kplx == "1")
                    {
                        if (blueFphm == "" || !IsNumber(blueFphm))
                        {
                            throw new Exception(string.Format("XML文件格式错误，单据{0}中YFP_HM值格式不正确！", fpqqlsh));
                        }
                    }
                    // Up to eight digits: "00000001" passes and "123456789" fails.
                    if (kplx == "1" && blueFphm.Length >8)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中YFP_HM节点值最多为8位！", fpqqlsh));
                    }


                    // fpdm and fphm start empty. The parsed KPLX, original code and number, and
                    // request key arrive through the object initializer after the constructor has
                    // run.
                    Fpxx fpxx = new Fpxx(fplx, "", "") 
                    { 
                        kplx = kplx, 
                        blueFpdm = blueFpdm, 
                        blueFphm = blueFphm,                        
                        fpqqlsh = fpqqlsh
                    };

                    //BMB_BBH
                    fpqqlshNode = FPTNode.SelectSingleNode("BMB_BBH");
                    if (fpqqlshNode == null)
                    {
                        throw new Exception("XML文件格式错误，单据中不存在BMB_BBH节点！");
                    }
                    fpxx.bmbbbh = fpqqlshNode.InnerXml;
                    // GBK counts most Chinese characters as two bytes and ASCII as one. The limit
                    // of 20 therefore allows ten Chinese characters or twenty ASCII characters,
                    // and an empty value is refused.
                    if (fpxx.bmbbbh == "" || Encoding.GetEncoding("GBK").GetByteCount(fpxx.bmbbbh) > 20)
                    {
                        throw new Exception("BMB_BBH节点内容错误！");
                    }
                    // A missing HSBZ node defaults to "0"; an HSBZ node that is present but empty
                    // is kept as empty.
                    if (FPTNode.SelectSingleNode("HSBZ") == null)
                    {
                        fpxx.hsslbs = "0";
                    }
                    else
                        fpxx.hsslbs = FPTNode.SelectSingleNode("HSBZ").InnerText.Trim();
                    
                    //XSF_NSRSBH
                    if (FPTNode.SelectSingleNode("XSF_NSRSBH") == null)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在XSF_NSRSBH节点！", fpqqlsh));
                    }
                    // These header fields use InnerXml, so a text written as A&B in the document
                    // is stored in its escaped form A&amp;B.
                    fpxx.xfsh = FPTNode.SelectSingleNode("XSF_NSRSBH").InnerXml;
                    //XSF_MC
                    if (FPTNode.SelectSingleNode("XSF_MC") == null)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在XSF_MC节点！", fpqqlsh));
                    }
                    fpxx.xfmc = FPTNode.SelectSingleNode("XSF_MC").InnerXml;
                    //XSF_DZDH
                    if (FPTNode.SelectSingleNode("XSF_DZDH") == null)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在XSF_DZDH节点！", fpqqlsh));
                    }
                    fpxx.xfdzdh = FPTNode.SelectSingleNode("XSF_DZDH").InnerXml;
                    //XSF_YHZH
                    if (FPTNode.SelectSingleNode("XSF_YHZH") == null)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在XSF_YHZH节点！", fpqqlsh));
                    }
                    fpxx.xfyhzh = FPTNode.SelectSingleNode("XSF_YHZH").InnerXml;
                    //GMF_NSRSBH
                    if (FPTNode.SelectSingleNode("GMF_NSRSBH") == null)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在GMF_NSRSBH节点！", fpqqlsh));
                    }
                    fpxx.gfsh = FPTNode.SelectSingleNode("GMF_NSRSBH").InnerXml;
                    //GMF_MC
                    if (FPTNode.SelectSingleNode("GMF_MC") == null)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在GMF_MC节点！", fpqqlsh));
                    }
                    fpxx.gfmc = FPTNode.SelectSingleNode("GMF_MC").InnerXml;
                    //GMF_DZDH
                    if (FPTNode.SelectSingleNode("GMF_DZDH") == null)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在GMF_DZDH节点！", fpqqlsh));
                    }
                    fpxx.gfdzdh = FPTNode.SelectSingleNode("GMF_DZDH").InnerXml;
                    //GMF_YHZH
                    if (FPTNode.SelectSingleNode("GMF_YHZH") == null)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在GMF_YHZH节点！", fpqqlsh));
                    }
                    fpxx.gfyhzh = FPTNode.SelectSingleNode("GMF_YHZH").InnerXml;
                    //KPR
                    if (FPTNode.SelectSingleNode("KPR") == null)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在KPR节点！", fpqqlsh));
                    }
                    fpxx.kpr = FPTNode.SelectSingleNode("KPR").InnerXml;
                    //SKR
                    if (FPTNode.SelectSingleNode("SKR") == null)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在SKR节点！", fpqqlsh));
                    }
                    fpxx.skr = FPTNode.SelectSingleNode("SKR").InnerXml;
                    //FHR
                    if (FPTNode.SelectSingleNode("FHR") == null)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在FHR节点！", fpqqlsh));
                    }
                    fpxx.fhr = FPTNode.SelectSingleNode("FHR").InnerXml;
                    //BZ
                    if (FPTNode.SelectSingleNode("BZ") == null)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在BZ节点！", fpqqlsh));
                    }
                    // The 230-byte limit is measured on trimmed InnerText, but the raw InnerXml is
                    // stored, so escaped characters can make the stored string longer than the
                    // measured one.
                    if (Encoding.GetEncoding("GBK").GetByteCount(FPTNode.SelectSingleNode("BZ").InnerText.Trim()) > 230)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中BZ长度限制为230！", fpqqlsh));
                    }
                    fpxx.bz = FPTNode.SelectSingleNode("BZ").InnerXml;
                    //SGBZ
                    fpqqlshNode = FPTNode.SelectSingleNode("SGBZ");
                    // SGBZ is optional. A non-empty value must be an integer and is stored
                    // zero-padded: "7" gives "07" and "-1" gives "-01".
                    if (fpqqlshNode != null&& fpqqlshNode.InnerText !=string.Empty)
                    {
                        int zpDz;
                        if(int.TryParse(fpqqlshNode.InnerText,out zpDz))
                        {
                            fpxx.tspzbz = zpDz.ToString("D2");
                        }
                        else
                        {
                            throw new Exception(string.Format("XML文件格式错误，单据{0}中SGBZ字段的值不对：{1}", fpqqlsh, fpqqlshNode.InnerText));
                        }                        
                    }
                        

                    //HJJE
                    decimal HJJE0;
         
                    fpqqlshNode = FPTNode.SelectSingleNode("HJJE");
                    if (fpqqlshNode == null)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在HJJE节点！", fpqqlsh));
                    }
                    // Empty text, or text that is not a decimal, is refused before the value is
                    // formatted.
                    if (fpqqlshNode.InnerText.Trim() == "" || !decimal.TryParse(fpqqlshNode.InnerText.Trim(), out HJJE0))
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中HJJE值格式不正确！", fpqqlsh));
                    }
                    else
                    {
                        // Round-trips through double and keeps two decimals, so "-100.5" becomes
                        // "-100.50".
                        fpxx.je = double.Parse(fpqqlshNode.InnerXml.Trim()).ToString("F2");
                        // The sign and KPLX must agree. Negative with "1" marks the record red,
                        // non-negative with "0" marks it blue, and every other pairing throws. A
                        // zero amount with KPLX "1" therefore fails.
                        if (fpxx.je.Contains("-") && kplx == "1")
                        {
                            fpxx.isRed = true;
                        }
                        else if (!fpxx.je.Contains("-") && kplx == "0")
                        {
                            fpxx.isRed = false;
                        }
                        else
                        {
                            throw new Exception("KPLX与金额的格式不统一！");
                        }
                    }

                    //HJSE
                    decimal HJSE0;
                    fpqqlshNode = FPTNode.SelectSingleNode("HJSE");
                    if (fpqqlshNode == null)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在HJSE节点！", fpqqlsh));
                    }
                    if (fpqqlshNode.InnerText.Trim() == "" || !decimal.TryParse(fpqqlshNode.InnerText.Trim(), out HJSE0))
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中HJSE值格式不正确！", fpqqlsh));
                    }
                    else
                    {
                        // HJSE is validated like HJJE and stored with two decimals; its sign is
                        // not compared with KPLX.
                        fpxx.se = double.Parse(fpqqlshNode.InnerXml.Trim()).ToString("F2");
                    }

                    //JSHJ
                    decimal JSHJ0;
                    fpqqlshNode = FPTNode.SelectSingleNode("JSHJ");
                    if (fpqqlshNode == null)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在JSHJ节点！", fpqqlsh));
                    }
                    if (fpqqlshNode.InnerText.Trim() == "" || !decimal.TryParse(fpqqlshNode.InnerText.Trim(), out JSHJ0))
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中JSHJ值格式不正确！", fpqqlsh));
                    }
                    else
                    {
                        fpxx.jshj = double.Parse(fpqqlshNode.InnerText.Trim()).ToString("F2");
                        // The sum of the two-decimal je and se is compared exactly with the
                        // unrounded JSHJ. HJJE 100, HJSE 13 and JSHJ 113.00 pass; JSHJ 113.001
                        // fails.
                        if (decimal.Compare(decimal.Add(decimal.Parse(fpxx.je), decimal.Parse(fpxx.se)), JSHJ0) != 0)
                        {
                            throw new Exception(string.Format("XML文件格式错误，单据{0}中HJJE与HJSE之和，不等于JSHJ值！", fpqqlsh));
                        }
                    }

                    // An empty row list is not refused here. An invoice without rows instead fails
                    // at the Mxxx[0] read after the loop.
                    XmlNodeList xmxxNodeList = node.SelectNodes("COMMON_FPKJ_XMXXS/COMMON_FPKJ_XMXX");
                    if (xmxxNodeList == null)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在COMMON_FPKJ_XMXXS/COMMON_FPKJ_XMXX节点！", fpqqlsh));
                    }

                    //明细金额求和
                    double jeList = 0;
                    // jeList adds each row amount after rounding it to two decimals, and the total
                    // is compared with HJJE after the loop. jxmxxCount counts the rows for the
                    // 100-row limit.
                    int jxmxxCount = 0;

                    fpxx.Mxxx = new List<Dictionary<SPXX, string>>();
                    fpxx.Qtxm = new List<Dictionary<SPXX, string>>();
                    foreach (XmlNode xmxxNode in xmxxNodeList)
                    {
                        Dictionary<SPXX, string> mxxx = new Dictionary<SPXX, string>();


                        #region FPHXZ
                        if (xmxxNode.SelectSingleNode("FPHXZ") == null)
                        {
                            throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在COMMON_FPKJ_XMXXS/COMMON_FPKJ_XMXX/FPHXZ节点！", fpqqlsh));
                        }
                        #endregion
                        #region KCE
                        var kceNode = xmxxNode.SelectSingleNode("KCE");
                        // A missing or empty KCE is treated as "0".
                        string kce = kceNode == null ? "0" : kceNode.InnerXml.Trim();
                        if (string.IsNullOrEmpty(kce))
                        {
                            kce = "0";
                        }
                        // HSBZ "2" switches the record to CEZS on the first row. The count test
                        // uses the whole node list, so an invoice with two rows throws before its
                        // second row is read.
                        if (fpxx.hsslbs == "2")
                        {
                            if (xmxxNodeList.Count > 1)
                            {
                                throw new Exception("差额征税的项目明细只能有一行数据");
                            }
                            fpxx.zyfpLx = ZYFP_LX.CEZS;
                        }
                        #endregion
                        #region FLBM
                        if (xmxxNode.SelectSingleNode("SPBM") == null)
                        {
                            throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在COMMON_FPKJ_XMXXS/COMMON_FPKJ_XMXX/SPBM节点！", fpqqlsh));
                        }
                        // The raw InnerXml is not trimmed, so a code with surrounding whitespace
                        // fails flbmCanUse.
                        string flbm = xmxxNode.SelectSingleNode("SPBM").InnerXml;
                        if (!flbmCanUse(flbm))
                        {
                            throw new Exception("分类编码不可用！");
                        }
                        #endregion
                        #region ZXBM

                        if (xmxxNode.SelectSingleNode("ZXBM") == null)
                        {
                            throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在COMMON_FPKJ_XMXXS/COMMON_FPKJ_XMXX/ZXBM节点！", fpqqlsh));
                        }
                        string qyspbm = xmxxNode.SelectSingleNode("ZXBM").InnerXml;
                        // Up to 20 GBK bytes; an empty value is allowed.
                        if (Encoding.GetEncoding("GBK").GetByteCount(qyspbm) > 20)
                        {
                            throw new Exception("ZXBM节点内容错误！");
                        }
                        #endregion
                        #region YHZCBS

                        if (xmxxNode.SelectSingleNode("YHZCBS") == null)
                        {
                            throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在COMMON_FPKJ_XMXXS/COMMON_FPKJ_XMXX/YHZCBS节点！", fpqqlsh));
                        }
                        // Accepts "", "0" or "1", and empty becomes "0". lslbz2yhzc can still set
                        // it to "1" for a zero-rate row.
                        string syyhzcbz = xmxxNode.SelectSingleNode("YHZCBS").InnerXml.ToString();
                        if (syyhzcbz != "" && syyhzcbz != "0" && syyhzcbz != "1")
                        {
                            throw new Exception("YHZCBS节点内容不正确！");
                        }
                        if (syyhzcbz == "")
                        {
                            syyhzcbz = "0";
                        }
                        #endregion
                        #region ZZSTSGL

                        if (xmxxNode.SelectSingleNode("ZZSTSGL") == null)
                        {
                            throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在COMMON_FPKJ_XMXXS/COMMON_FPKJ_XMXX/ZZSTSGL节点！", fpqqlsh));
                        }
                        string yhzcsm = xmxxNode.SelectSingleNode("ZZSTSGL").InnerXml;
                        // Up to 50 GBK bytes, which is about 25 Chinese characters. lslbz2yhzc may
                        // replace it for zero-rate rows.
                        if (Encoding.GetEncoding("GBK").GetByteCount(yhzcsm) > 50)
                        {
                            throw new Exception("ZZSTSGL节点内容错误！");
                        }
                        #endregion
                        #region LSLBS

                        if (xmxxNode.SelectSingleNode("LSLBS") == null)
                        {
                            throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在COMMON_FPKJ_XMXXS/COMMON_FPKJ_XMXX/LSLBS节点！",fpqqlsh));
                        }
                        string lslvbz = xmxxNode.SelectSingleNode("LSLBS").InnerXml;
                        // Allowed values are "0" to "3" or empty. The rate handling below can
                        // still force the value to "2" or clear it.
                        if (lslvbz != "0" && lslvbz != "1" && lslvbz != "2" && lslvbz != "3" && lslvbz != "")
                        {
                            throw new Exception("LSLBS节点内容不正确！");
                        }
                        #endregion

                        #region SL
                        var xmslNode = xmxxNode.SelectSingleNode("SL");
                        string ret = CheckValueDZ(fpqqlsh, xmslNode, "SL");
                        if (ret != "")
                        {
                            throw new Exception(ret);
                        }
                        string slv = xmslNode.InnerXml;
                        // A classification code starting with "6" must carry a zero rate. For such
                        // codes the flag is forced to "2" before lslbz2yhzc runs, so the fixed
                        // description for flag "2" is applied.
                        if (flbm.StartsWith("6")&&Convert.ToDouble(slv)!=0)
                        {
                            throw new Exception("税率非法！");
                        }

                        if (flbm.StartsWith("6") && Convert.ToDouble(slv) == 0)
                        {
                            lslvbz = "2";
                        }

                        // Passes the untrimmed SL text. A zero rate may rewrite yhzcsm and
                        // syyhzcbz, and a non-zero rate clears lslvbz.
                        lslbz2yhzc(xmxxNode.SelectSingleNode("SL").InnerXml, ref lslvbz, ref yhzcsm, ref syyhzcbz);
                        #endregion


                        #region xm2SPXX
                        // Dictionary.Add throws on a repeated key, so each SPXX key is added once
                        // per row and any later change goes through the indexer.
                        mxxx.Add(SPXX.FLBM, flbm);
                        mxxx.Add(SPXX.SPBH, qyspbm);
                        mxxx.Add(SPXX.XSYH, syyhzcbz);
                        mxxx.Add(SPXX.YHSM, yhzcsm);
                        mxxx.Add(SPXX.LSLVBS, lslvbz);
                        // KCE is stored with two decimals, so "5" becomes "5.00". It was not
                        // passed through CheckValueDZ, so non-numeric text throws from
                        // double.Parse.
                        mxxx.Add(SPXX.KCE, double.Parse(kce).ToString("F2"));

                        if (xmxxNode.SelectSingleNode("XMMC") == null)
                        {
                            throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在COMMON_FPKJ_XMXXS/COMMON_FPKJ_XMXX/XMMC节点！", fpqqlsh));
                        }
                        mxxx.Add(SPXX.SPMC, xmxxNode.SelectSingleNode("XMMC").InnerXml);
                        if (xmxxNode.SelectSingleNode("GGXH") == null)
                        {
                            throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在COMMON_FPKJ_XMXXS/COMMON_FPKJ_XMXX/GGXH节点！", fpqqlsh));
                        }
                        mxxx.Add(SPXX.GGXH, xmxxNode.SelectSingleNode("GGXH").InnerXml);
                        if (xmxxNode.SelectSingleNode("DW") == null)
                        {
                            throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在COMMON_FPKJ_XMXXS/COMMON_FPKJ_XMXX/DW节点！", fpqqlsh));
                        }
                        mxxx.Add(SPXX.JLDW, xmxxNode.SelectSingleNode("DW").InnerXml);

                        var djNode = xmxxNode.SelectSingleNode("XMDJ");
                        ret = CheckValueDZ(fpqqlsh, djNode, "XMDJ");
                        if (ret != "")
                        {
                            throw new Exception(ret);
                        }
                        string dj = xmxxNode.SelectSingleNode("XMDJ").InnerXml.Trim();
                        // Empty text or the literal "0" stores an empty price. Any other value
                        // gets six decimals and then loses trailing zeros and a trailing point:
                        // "12.500000" gives "12.5", "100" gives "100", and "0.0" gives "0".
                        if (string.IsNullOrEmpty(dj) || dj == "0")
                        {
                            mxxx.Add(SPXX.DJ, "");
                        }
                        else
                        {
                            mxxx.Add(SPXX.DJ, double.Parse(dj).ToString("F6").TrimEnd('0').TrimEnd('.'));
                        }


                        var slNode = xmxxNode.SelectSingleNode("XMSL");
                        ret = CheckValueDZ(fpqqlsh, slNode, "XMSL");
                        if (ret != "")
                        {
                            throw new Exception(ret);
                        }
                        string sl = xmxxNode.SelectSingleNode("XMSL").InnerXml.Trim();
                        // Quantity follows the same rule as the price: empty or "0" is stored as
                        // empty, and "3.000000" shrinks to "3".
                        if (string.IsNullOrEmpty(sl) || sl == "0")
                        {
                            mxxx.Add(SPXX.SL, "");
                        }
                        else
                        {
                            mxxx.Add(SPXX.SL, double.Parse(sl).ToString("F6").TrimEnd('0').TrimEnd('.'));
                        }

                        var jeNode = xmxxNode.SelectSingleNode("XMJE");
                        ret = CheckValueDZ(fpqqlsh, jeNode, "XMJE");
                        if (ret != "")
                        {
                            throw new Exception(ret);
                        }
                        // Unlike the other numeric nodes, an empty XMJE is refused.
                        if (jeNode.InnerXml.Trim() == "")
                        {
                            throw new Exception(string.Format("XML文件格式错误，单据{0}中COMMON_FPKJ_XMXXS/COMMON_FPKJ_XMXX/XMJE值不能为空!", fpqqlsh));
                        }
                        string spje = xmxxNode.SelectSingleNode("XMJE").InnerXml.Trim();
                        jeList += double.Parse(double.Parse(spje).ToString("F2"));

                        var slvNode = xmxxNode.SelectSingleNode("SL");
                        ret = CheckValueDZ(fpqqlsh, slvNode, "SL");
                        if (ret != "")
                        {
                            throw new Exception(ret);
                        }
                        string spslv = xmxxNode.SelectSingleNode("SL").InnerXml.Trim();
                        // Trailing zeros are removed only when a point is present. "0.130" becomes
                        // "0.13" and "10" stays "10", while "0.00" becomes "0.", which
                        // double.TryParse still reads as zero.
                        if (spslv.Contains("."))
                        {
                            spslv = spslv.TrimEnd('0');
                        }

                        double slv0 = -1;
                        if (double.TryParse(spslv, out slv0))
                        {
                            // NCP_SG records accept only zero-rate rows.
                            if (slv0 != 0 && zyfplx == ZYFP_LX.NCP_SG)
                            {
                                throw new Exception("收购发票不能导入非零税明细！");
                            }

                            // slvList keeps each distinct rate once, and its size decides sLv
                            // after the loop.
                            if (!slvList.Contains(slv0))
                            {
                                slvList.Add(slv0);
                            }
                        }
                        else
                        {
                            throw new Exception("税率非法！");
                        }


                        var seNode = xmxxNode.SelectSingleNode("SE");
                        ret = CheckValueDZ(fpqqlsh, seNode, "SE");
                        if (ret != "")
                        {
                            throw new Exception(ret);
                        }
                        string se2 = xmxxNode.SelectSingleNode("SE").InnerXml.Trim();

                        // For CEZS the stored JE is the row amount plus its tax, so XMJE 100 and
                        // SE 6 give "106.00". Otherwise JE is XMJE with two decimals.
                        if (fpxx.zyfpLx == ZYFP_LX.CEZS)
                        {
                            mxxx.Add(SPXX.JE, (double.Parse(spje) + double.Parse(se2)).ToString("F2"));
                        }
                        else
                        {
                            mxxx.Add(SPXX.JE, double.Parse(spje).ToString("F2"));
                        }

                        mxxx.Add(SPXX.FPHXZ, xmxxNode.SelectSingleNode("FPHXZ").InnerXml.Trim());
                        mxxx.Add(SPXX.SLV, double.Parse(spslv).ToString("F2"));
                        mxxx.Add(SPXX.SE, double.Parse(se2).ToString("F2"));
                        // SPSM and HSJBZ start as "0" for every row; rows whose FPHXZ is "1" get
                        // SPSM cleared just below.
                        mxxx.Add(SPXX.SPSM, "0");
                        mxxx.Add(SPXX.HSJBZ, "0");

                        // This applies only to CEZS. The deduction may not exceed the raw XMJE in
                        // absolute value, so XMJE 100 with KCE 120 throws, while an equal
                        // deduction passes.
                        if (fpxx.zyfpLx == ZYFP_LX.CEZS && Math.Abs(double.Parse(spje)) < Math.Abs(double.Parse(kce)))
                        {
                            throw new Exception("扣除额绝对值不能大于金额！");
                        }

                        // Rows with FPHXZ "1" have SPSM, GGXH, JLDW, SL and DJ cleared; their
                        // amount, rate, tax and codes are kept.
                        if (mxxx[SPXX.FPHXZ] == "1")
                        {
                            mxxx[SPXX.SPSM] = "";
                            mxxx[SPXX.GGXH] = "";
                            mxxx[SPXX.JLDW] = "";
                            mxxx[SPXX.SL] = "";
                            mxxx[SPXX.DJ] = "";
                        }
                        #endregion

                        fpxx.Mxxx.Add(mxxx);

                        #region 处理其它项目
                        // Groups by the two-decimal SLV string. Two rows at "0.13" with JE 100.00
                        // and 50.00 end up as one Qtxm entry with JE "150.00", and the first row
                        // at a new rate creates its entry.
                        bool isFind = false;
                        for (int q = 0; q < fpxx.Qtxm.Count; q++)
                        {
                            Dictionary<SPXX, string> qtxm = fpxx.Qtxm[q];
                            if (qtxm[SPXX.SLV] == mxxx[SPXX.SLV])
                            {
                                qtxm[SPXX.JE] = (double.Parse(qtxm[SPXX.JE]) + double.Parse(mxxx[SPXX.JE])).ToString("F2");
                                qtxm[SPXX.SE] = (double.Parse(qtxm[SPXX.SE]) + double.Parse(mxxx[SPXX.SE])).ToString("F2");
                                isFind = true;
                                break;
                            }
                        }

                        if (!isFind)
                        {
                            Dictionary<SPXX, string> qtxm = new Dictionary<SPXX, string>();
                            qtxm[SPXX.JE] = mxxx[SPXX.JE];
                            qtxm[SPXX.SLV] = mxxx[SPXX.SLV];
                            qtxm[SPXX.SE] = mxxx[SPXX.SE];

                            fpxx.Qtxm.Add(qtxm);
                        }
                        #endregion

                        jxmxxCount++;
                    }

                    // The limit is checked after every row has been parsed, so an invoice with 101
                    // valid rows fails only at this point.
                    if (jxmxxCount > 100)
                    {
                        throw new Exception("电子增值税普通发票最大允许100行商品明细！");
                    }

                    // HJJE and the row sum must agree within 0.01 after both are rounded to two
                    // decimals.
                    if (!CheckErr(fpxx.je, jeList.ToString(), 2, "0.01"))
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中商品行明细之和与HJJE的误差超过0.01！", fpqqlsh));
                    }

                    // A single distinct rate on a non-CEZS record becomes the invoice rate, e.g.
                    // "0.13". Rates 0.13 and 0.06 together, or any CEZS record, give "99.01".
                    if (slvList.Count == 1 && fpxx.zyfpLx != ZYFP_LX.CEZS)
                    {
                        fpxx.sLv = slvList[0].ToString("F2");
                    }
                    else
                    {
                        fpxx.sLv = "99.01";
                    }
                    fpxx.xsdjbh = fpqqlsh;

                    // The main item name and SPSM come from the first row, and an empty SPSM
                    // becomes "0". With no rows, Mxxx[0] throws and the catch below wraps the
                    // error.
                    fpxx.zyspmc = fpxx.Mxxx[0][SPXX.SPMC];

                    fpxx.zyspsm = fpxx.Mxxx[0][SPXX.SPSM] == "" ? "0" : fpxx.Mxxx[0][SPXX.SPSM];

                    fpxxs.Add(fpxx);
                }

                return fpxxs;
            }
            catch (Exception ex)
            {
                // Every failure is rethrown as a plain Exception whose message is the prefix plus
                // the original message, including XML load errors and index errors. The new
                // exception carries only that text.
                throw new Exception("单据文件格式错误：" + ex.Message);
            }
        }
        #endregion 

        /// <summary>
        /// Parses every Fp node under /Kp/Fpxx/Fpsj into one record. Unlike ParseDZDjFile, it
        /// computes je, se and jshj from the rows, moves more than eight rows into Qdxx behind a
        /// summary row, and marks discount rows in blue records.
        /// </summary>
        public static List<Fpxx> ParseDjFile(FPLX fplx, string xml, ZYFP_LX zyfplx)
        {
            List<Fpxx> fpxxs = new List<Fpxx>();
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);


                if (doc.SelectSingleNode("Kp/Version") == null)
                {
                    throw new Exception("XML文件格式错误，找不到Kp/Version节点！");
                }

                int zongShu = 0;
                // When Zsl is missing, empty or not an integer, zongShu stays 0. Because at least
                // one Fp node is required, the count comparison below then fails.
                XmlNode zsn = doc.SelectSingleNode("/Kp/Fpxx/Zsl");
                if (zsn != null && zsn.InnerXml != "")
                    Int32.TryParse(zsn.InnerXml, out zongShu);

                XmlNodeList nodeList = doc.SelectNodes("/Kp/Fpxx/Fpsj/Fp");
                if (nodeList == null || nodeList.Count == 0)
                {
                    throw new Exception("XML文件格式错误，找不到Fpsj/Fp节点！");
                }
                // The declared count must equal the number of Fp nodes exactly; Zsl 3 with two Fp
                // nodes throws.
                if (nodeList.Count != zongShu)
                {
                    throw new Exception("XML文件中单据数量不一致！");
                }
                 // Shared across invoices and cleared at the start of each one, so it holds the
                 // distinct rates of the current invoice.
                 List<double> slvList = new List<double>();

                //每张票内循环 
                foreach (XmlNode node in nodeList)
                {
                    slvList.Clear();

                    XmlNode djhNode = node.SelectSingleNode("Djh");
                    if (djhNode == null)
                    {
                        throw new Exception("XML文件格式错误，单据中不存在Djh节点！");
                    }
                    if (djhNode.InnerXml.Trim() == "")
                    {
                        throw new Exception("XML文件格式错误，单据号中Djh值不能为空!");
                    }

                    // Djh is kept untrimmed as the record key. redFlushedDjh holds the same value
                    // and is used in the Slv and Je error messages.
                    string djh = djhNode.InnerXml;
                    string redFlushedDjh = djh;
                    string kplx = "0";
                    string yfp_dm = "";
                    string yfp_hm = "";
                    string tzdbh = "";

                    #region 判断开票类型为负数还是正数
                    //KPLX
                    XmlNode kplxNode = node.SelectSingleNode("KPLX");
                    // KPLX is optional here and defaults to "0". For "1", YFP_DM must be 10 or 12
                    // digits and YFP_HM at most eight digits, and an FPLX.ZYFP invoice also needs
                    // Hzxxbbh.
                    if (kplxNode != null)
                    {
                        kplx = kplxNode.InnerXml.Trim();

                        if (kplx == "")
                        {
                            throw new Exception(string.Format("XML文件格式错误，单据{0}中KPLX值不能为空!", djh));
                        }

                        if (kplx != "0" && kplx != "1")
                        {
                            throw new Exception(string.Format("XML文件格式错误，单据{0}中KPLX值只能为0或1!", djh));
                        }

                        if (kplx == "1")
                        {
                            kplxNode = node.SelectSingleNode("YFP_DM");
                            if (kplxNode == null)
                            {
                                throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在YFP_DM节点！", djh));
                            }
                            yfp_dm = kplxNode.InnerText.Trim();
                            if (yfp_dm == "" || !IsNumber(yfp_dm))
                            {
                                throw new Exception(string.Format("XML文件格式错误，单据{0}中YFP_DM值格式不正确！", djh));
                            }
                            if (yfp_dm.Length != 10 && yfp_dm.Length != 12)
                            {
                                throw new Exception(string.Format("XML文件格式错误，单据{0}中YFP_DM应为10位或12位发票代码！", djh));
                            }

                            kplxNode = node.SelectSingleNode("YFP_HM");
                            if (kplxNode == null)
                            {
                                throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在YFP_HM节点！", djh));
                            }
                            yfp_hm = kplxNode.InnerText.Trim();
                            if (yfp_hm == "" || !IsNumber(yfp_hm))
                            {
                                throw new Exception(string.Format("XML文件格式错误，单据{0}中YFP_HM值格式不正确！", djh));
                            }
                            if (yfp_hm.Length > 8)
                            {
                                throw new Exception(string.Format("XML文件格式错误，单据{0}中YFP_HM节点值最多为8位！", djh));
                            }

                            if (fplx == FPLX.ZYFP)
                            {
                                kplxNode = node.SelectSingleNode("Hzxxbbh");
                                if (kplxNode == null)
                                {
                                    throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在Hzxxbbh节点！", djh));
                                }
                                tzdbh = kplxNode.InnerText.Trim();
                            }
                        }
                    }
                    #endregion

                    // fpzt starts as "0". The second KPLX check further down sets it to "1" for
                    // KPLX "1" records.
                    Fpxx fpxx = new Fpxx(fplx, "", "") { kplx = kplx, blueFpdm = yfp_dm, blueFphm = yfp_hm, tzdbh = tzdbh, fpqqlsh = djh, fpzt = "0" };

                    #region 销方信息设置
                    if (node.SelectSingleNode("Xfmc") == null)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在Xfmc节点！", djh));
                    }
                    // Seller and buyer fields use InnerXml, so characters such as & are stored in
                    // escaped form.
                    fpxx.xfmc = node.SelectSingleNode("Xfmc").InnerXml;

                    if (node.SelectSingleNode("Xfsh") == null)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在Xfsh节点！", djh));
                    }
                    fpxx.xfsh = node.SelectSingleNode("Xfsh").InnerXml;

                    if (node.SelectSingleNode("Xfyhzh") == null)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在Xfyhzh节点！", djh));
                    }
                    fpxx.xfyhzh = node.SelectSingleNode("Xfyhzh").InnerXml;

                    if (node.SelectSingleNode("Xfdzdh") == null)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在Xfdzdh节点！", djh));
                    }
                    fpxx.xfdzdh = node.SelectSingleNode("Xfdzdh").InnerXml;
                    #endregion

                    #region 购方信息设置
                    if (node.SelectSingleNode("Gfmc") == null)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在Gfmc节点！", djh));
                    }
                    fpxx.gfmc = node.SelectSingleNode("Gfmc").InnerXml;

                    if (node.SelectSingleNode("Gfsh") == null)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在Gfsh节点！", djh));
                    }
                    fpxx.gfsh = node.SelectSingleNode("Gfsh").InnerXml;

                    if (node.SelectSingleNode("Gfyhzh") == null)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在Gfyhzh节点！", djh));
                    }
                    fpxx.gfyhzh = node.SelectSingleNode("Gfyhzh").InnerXml;

                    if (node.SelectSingleNode("Gfdzdh") == null)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在Gfdzdh节点！", djh));
                    }
                    fpxx.gfdzdh = node.SelectSingleNode("Gfdzdh").InnerXml;
                    #endregion

                    #region  开票要素设置
                    if (node.SelectSingleNode("Bz") == null)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在Bz节点！", djh));
                    }
                    // The 230-byte limit is measured on trimmed InnerText, while the raw InnerXml
                    // is stored.
                    if (Encoding.GetEncoding("GBK").GetByteCount(node.SelectSingleNode("Bz").InnerText.Trim()) > 230)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中BZ长度限制为230！", djh));
                    }
                    fpxx.bz = node.SelectSingleNode("Bz").InnerXml;

                    if (node.SelectSingleNode("Kpr") == null)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在Kpr节点！", djh));
                    }
                    fpxx.kpr = node.SelectSingleNode("Kpr").InnerXml;

                    if (node.SelectSingleNode("Fhr") == null)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在Fhr节点！", djh));
                    }
                    fpxx.fhr = node.SelectSingleNode("Fhr").InnerXml;

                    if (node.SelectSingleNode("Skr") == null)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在Skr节点！", djh));
                    }
                    fpxx.skr = node.SelectSingleNode("Skr").InnerXml;

                    if (node.SelectSingleNode("Spbmbbh") == null)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在Spbmbbh节点！", djh));
                    }
                    fpxx.bmbbbh = node.SelectSingleNode("Spbmbbh").InnerXml;
                    // Spbmbbh must be non-empty and at most 20 GBK bytes, which is ten Chinese
                    // characters or twenty ASCII characters.
                    if (fpxx.bmbbbh == "" || Encoding.GetEncoding("GBK").GetByteCount(fpxx.bmbbbh) > 20)
                    {
                        throw new Exception(string.Format("Spbmbbh节点内容错误！", djh));
                    }

                    if (node.SelectSingleNode("Hsbz") == null)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在Hsbz节点！", djh));
                    }
                    // Hsbz is required here, unlike HSBZ in ParseDZDjFile. "2" sets CEZS for the
                    // whole invoice before any row is read, and "1" enables the 0.015 and 0.05
                    // rate rules in the row loop.
                    string HsslbsTemp = node.SelectSingleNode("Hsbz").InnerXml;
                    fpxx.hsslbs = HsslbsTemp;
                    if (HsslbsTemp == "2")
                    {
                        fpxx.zyfpLx = ZYFP_LX.CEZS;
                    }

                    // Repeats the KPLX "1" checks and then overwrites blueFpdm and blueFphm with
                    // the raw InnerXml, which keeps any whitespace the first pass trimmed. This
                    // block is what sets isRed and fpzt to "1".
                    XmlNode kplxNode1 = node.SelectSingleNode("KPLX");
                    if (kplxNode1 != null && kplxNode1.InnerXml.Trim() == "1")//（红字发票）
                    {
                        kplxNode1 = node.SelectSingleNode("YFP_DM");
                        if (kplxNode1 == null)
                        {
                            throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在YFP_DM节点！", djh));
                        }
                        if (kplxNode1.InnerText.Trim() == "" || !IsNumber(kplxNode1.InnerText.Trim()))
                        {
                            throw new Exception(string.Format("XML文件格式错误，单据{0}中YFP_DM值格式不正确！", djh));
                        }
                        if (kplxNode1.InnerText.Trim().Length != 10 && kplxNode1.InnerText.Trim().Length != 12)
                        {
                            throw new Exception(string.Format("XML文件格式错误，单据{0}中YFP_DM应为10位或12位发票代码！", djh));
                        }
                        string YFP_dm = node.SelectSingleNode("YFP_DM").InnerXml;
                        kplxNode1 = node.SelectSingleNode("YFP_HM");
                        if (kplxNode1 == null)
                        {
                            throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在YFP_HM节点！", djh));
                        }
                        if (kplxNode1.InnerText.Trim() == "" || !IsNumber(kplxNode1.InnerText.Trim()))
                        {
                            throw new Exception(string.Format("XML文件格式错误，单据{0}中YFP_HM值格式不正确！", djh));
                        }
                        if (kplxNode1.InnerText.Trim().Length > 8)
                        {
                            throw new Exception(string.Format("XML文件格式错误，单据{0}中YFP_HM节点值最多为8位！", djh));
                        }
                        string YFP_hm = node.SelectSingleNode("YFP_HM").InnerXml;
                        fpxx.isRed = true;
                        fpxx.blueFpdm = YFP_dm;
                        fpxx.blueFphm = YFP_hm;

                        fpxx.fpzt = "1";
                    }
                    #endregion

                    #region 处理商品明细

                    // Each Sph node becomes one row. A row is appended to Mxxx only after all of
                    // its checks pass and its rate group in Qtxm has been updated.
                    XmlNodeList Spxx = node.SelectNodes("Spxx/Sph");
                    if (Spxx == null)
                    {
                        throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在Spxx/Sph节点！", djh));
                    }


                    fpxx.Mxxx = new List<Dictionary<SPXX, string>>();
                    fpxx.Qtxm = new List<Dictionary<SPXX, string>>();

                    // spse0 and HSJe0 accumulate the two-decimal tax and amount of each row. No
                    // header total is read in this layout.
                    double spse0 = 0;
                    double HSJe0 = 0;
                    double spjeAll0 = 0;

                    //每行循环
                    foreach (XmlNode node1 in Spxx)
                    {
                        Dictionary<SPXX, string> mxxx = new Dictionary<SPXX, string>();

                        #region xm2SPXX
                        var ele = node1.SelectSingleNode("Xh");
                        if (ele == null)
                        {
                            throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在Spxx/Sph/Xh节点！", djh));
                        }
                        // The sequence number is stored as given, without trimming or a numeric
                        // check.
                        mxxx.Add(SPXX.XH, ele.InnerXml);


                        if (node1.SelectSingleNode("Spmc") == null)
                        {
                            throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在Spxx/Sph/Spmc节点！", djh));
                        }
                        mxxx.Add(SPXX.SPMC, node1.SelectSingleNode("Spmc").InnerXml);
                        if (node1.SelectSingleNode("Ggxh") == null)
                        {
                            throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在Spxx/Sph/Ggxh节点！", djh));
                        }
                        mxxx.Add(SPXX.GGXH, node1.SelectSingleNode("Ggxh").InnerXml);
                        if (node1.SelectSingleNode("Jldw") == null)
                        {
                            throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在Spxx/Sph/Jldw节点！", djh));
                        }
                        mxxx.Add(SPXX.JLDW, node1.SelectSingleNode("Jldw").InnerXml);


                        ele = node1.SelectSingleNode("Spbm");
                        if (ele == null)
                        {
                            throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在Spxx/Sph/Spbm节点！", djh));
                        }
                        string flbm = ele.InnerXml;
                        // Same 19-digit rule as in ParseDZDjFile; the raw InnerXml is not trimmed
                        // first.
                        if (!flbmCanUse(flbm))
                        {
                            throw new Exception(string.Format("分类编码不可用！", djh));
                        }


                        if (node1.SelectSingleNode("Qyspbm") == null)
                        {
                            throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在Spxx/Sph/Qyspbm节点！", djh));
                        }
                        string Spbh = node1.SelectSingleNode("Qyspbm").InnerXml;
                        if (Encoding.GetEncoding("GBK").GetByteCount(Spbh) > 20)
                        {
                            throw new Exception(string.Format("Qyspbm节点内容错误！", djh));
                        }

                        if (node1.SelectSingleNode("Syyhzcbz") == null)
                        {
                            throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在Spxx/Sph/Syyhzcbz节点！", djh));
                        }
                        string Syyhzcbz = node1.SelectSingleNode("Syyhzcbz").InnerXml.ToString();
                        if (Syyhzcbz != "" && Syyhzcbz != "0" && Syyhzcbz != "1")
                        {
                            throw new Exception(string.Format("Syyhzcbz节点内容不正确！", djh));
                        }
                        // An empty flag becomes "0"; lslbz2yhzc may later set it to "1" for a
                        // zero-rate row.
                        if (Syyhzcbz == "")
                        {
                            Syyhzcbz = "0";
                        }
                        if (node1.SelectSingleNode("Yhzcsm") == null)
                        {
                            throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在Spxx/Sph/Yhzcsm节点！", djh));
                        }
                        string Yhzcsm = node1.SelectSingleNode("Yhzcsm").InnerXml;
                        if (Encoding.GetEncoding("GBK").GetByteCount(Yhzcsm) > 50)
                        {
                            throw new Exception(string.Format("Yhzcsm节点内容错误！", djh));
                        }

                        if (node1.SelectSingleNode("Lslbz") == null)
                        {
                            throw new Exception(string.Format("XML文件格式错误，单据{0}中不存在Spxx/Sph/Lslbz节点！", djh));
                        }
                        string lslvbz = node1.SelectSingleNode("Lslbz").InnerXml;
                        if (lslvbz != "0" && lslvbz != "1" && lslvbz != "2" && lslvbz != "3" && lslvbz != "")
                        {
                            throw new Exception(string.Format("Lslbz节点内容不正确！", djh));
                        }



                        var Slv = node1.SelectSingleNode("Slv");
                        // A missing Slv node or non-decimal text throws here. Empty text passes
                        // this check and is refused later by double.TryParse.
                        string ret = CheckValuePT(djh, Slv, "Slv");
                        if (ret != "")
                        {
                            throw new Exception(string.Format("单据号:{0},开具结果:0,开具失败原因:{1}", redFlushedDjh, ret));
                        }
                        string sl = Slv.InnerXml;

                        // For FPLX.ZYFP, a code starting with "6", or equal to "303" once trailing
                        // zeros are removed, is refused whatever its rate; "3030000000000000000"
                        // trims to "303". For other kinds, a "6" code must have a zero rate.
                        if ((flbm.StartsWith("6") || flbm.TrimEnd('0') == "303") && fplx == FPLX.ZYFP)//以6开头或为303的编码不能开具专用发票
                        {
                            throw new Exception(string.Format("税率非法！", djh));
                        }
                        else if (flbm.StartsWith("6") && Convert.ToDouble(sl) != 0)
                        {
                            throw new Exception(string.Format("税率非法！", djh));
                        }

                        // A zero-rate "6" code forces flag "2" before lslbz2yhzc runs, so that
                        // flag's fixed description replaces Yhzcsm.
                        if (flbm.StartsWith("6") && Convert.ToDouble(sl) == 0)
                        {
                            lslvbz = "2";
                        }


                        lslbz2yhzc(node1.SelectSingleNode("Slv").InnerXml, ref lslvbz, ref Yhzcsm, ref Syyhzcbz);
                        mxxx.Add(SPXX.FLBM, flbm);
                        mxxx.Add(SPXX.SPBH, Spbh);
                        mxxx.Add(SPXX.XSYH, Syyhzcbz);
                        mxxx.Add(SPXX.YHSM, Yhzcsm);
                        mxxx.Add(SPXX.LSLVBS, lslvbz);

                        var Kce = node1.SelectSingleNode("Kce");
                        ret = CheckValuePT(djh, Kce, "Kce");
                        if (ret != "")
                        {
                            throw new Exception(string.Format("单据号:{0},开具结果:0,开具失败原因:{1}", djh, ret));
                        }
                        // Kce must exist as a node, because CheckValuePT reports it as missing
                        // otherwise, but its text may be empty, which becomes "0". Any minus sign
                        // is refused, and the value is stored with two decimals.
                        string kce = Kce.InnerXml.Trim();
                        if (kce == "")
                        {
                            kce = "0";
                        }
                        if (kce.Contains("-"))
                        {
                            throw new Exception(string.Format("扣除额格式不正确！", djh));
                        }

                        double kce0 = double.Parse(kce);
                        kce = kce0.ToString("F2");

                        var Dj = node1.SelectSingleNode("Dj");
                        ret = CheckValuePT(djh, Dj, "Dj");
                        if (ret != "")
                        {
                            throw new Exception(string.Format("单据号:{0},开具结果:0,开具失败原因:{1}", djh, ret));
                        }
                        string dj = node1.SelectSingleNode("Dj").InnerXml.Trim();
                        // The price keeps up to ten decimals before trailing zeros are trimmed, so
                        // "3.1400000000" gives "3.14"; the quantity below uses six.
                        if (string.IsNullOrEmpty(dj) || dj == "0")
                        {
                            mxxx.Add(SPXX.DJ, "");
                        }
                        else
                        {
                            mxxx.Add(SPXX.DJ, double.Parse(dj).ToString("F10").TrimEnd('0').TrimEnd('.'));
                        }

                        var qdNode = node1.SelectSingleNode("Sl");
                        ret = CheckValuePT(djh, qdNode, "Sl");
                        if (ret != "")
                        {
                            throw new Exception(string.Format("单据号:{0},开具结果:0,开具失败原因:{1}", djh, ret));
                        }
                        string qd = node1.SelectSingleNode("Sl").InnerXml.Trim();
                        if (string.IsNullOrEmpty(qd) || qd == "0")
                        {
                            mxxx.Add(SPXX.SL, "");
                        }
                        else
                        {
                            mxxx.Add(SPXX.SL, double.Parse(qd).ToString("F6").TrimEnd('0').TrimEnd('.'));
                        }

                        var jeNode = node1.SelectSingleNode("Je");
                        ret = CheckValuePT(djh, jeNode, "Je");
                        if (ret != "")
                        {
                            throw new Exception(string.Format("单据号:{0},开具结果:0,开具失败原因:{1}", redFlushedDjh, ret));
                        }
                        // An empty Je is refused, since the amount feeds the totals and the tax
                        // calculation.
                        if (jeNode.InnerXml.Trim() == "")
                        {
                            throw new Exception(string.Format("XML文件格式错误，单据{0}中Spxx/Sph/Je值不能为空!", djh));
                        }
                        string spje = node1.SelectSingleNode("Je").InnerXml.Trim();

                        var slvNode = node1.SelectSingleNode("Slv");
                        ret = CheckValuePT(djh, slvNode, "Slv");
                        if (ret != "")
                        {
                            throw new Exception(string.Format("单据号:{0},开具结果:0,开具失败原因:{1}", djh, ret));
                        }
                        string spslv = node1.SelectSingleNode("Slv").InnerXml.Trim();

                        double slv0 = -1;
                        if (double.TryParse(spslv, out slv0))
                        {
                            if (slv0 != 0 && zyfplx == ZYFP_LX.NCP_SG)
                            {
                                throw new Exception("收购发票不能导入非零税明细！");
                            }

                            // A rate of 0.015 is allowed only with Hsbz "1", and 0.05 with Hsbz
                            // "1" is refused on FPLX.PTFP.
                            if (slv0 == 0.015 && HsslbsTemp != "1")
                            {
                                throw new Exception(string.Format("单据{0}中含税标志信息与明细税率信息不一致！", djh));
                            }

                            if (slv0 == 0.05 && HsslbsTemp == "1" && fplx == FPLX.PTFP)
                            {
                                throw new Exception("普通发票不允许导入中外合作油气田税率商品！");
                            }

                            // The first 0.015 or 0.05 row under Hsbz "1" fixes zyfpLx to JZ_50_15
                            // or HYSY, and a later row that needs the other kind throws. Rows at
                            // 0.015 and then 0.05 set JZ_50_15 and then fail.
                            if (slv0 == 0.015 && HsslbsTemp == "1")
                            {
                                if (fpxx.zyfpLx == ZYFP_LX.JZ_50_15 || fpxx.zyfpLx == ZYFP_LX.NULL)
                                {
                                    fpxx.zyfpLx = ZYFP_LX.JZ_50_15;
                                }
                                else
                                {
                                    throw new Exception(string.Format("单据{0}中存在税率不能混开的商品明细！", djh));
                                }
                            }

                            if (slv0 == 0.05 && HsslbsTemp == "1")
                            {
                                if (fpxx.zyfpLx == ZYFP_LX.HYSY || fpxx.zyfpLx == ZYFP_LX.NULL)
                                {
                                    fpxx.zyfpLx = ZYFP_LX.HYSY;
                                }
                                else
                                {
                                    throw new Exception(string.Format("单据{0}中存在税率不能混开的商品明细！", djh));
                                }
                            }


                            if (!slvList.Contains(slv0))
                            {
                                slvList.Add(slv0);
                            }
                        }
                        else
                        {
                            throw new Exception("税率非法！");
                        }

                        string spse = string.Empty;
                        // Without an Se node the tax is Je times Slv, converted with the default
                        // ToString, so Je 100 at 0.13 gives about 13. An Se node that is present
                        // but empty throws.
                        if (node1.SelectSingleNode("Se") == null)
                        {
                            spse = (double.Parse(spje) * double.Parse(spslv)).ToString();
                        }
                        else
                        {
                            spse = node1.SelectSingleNode("Se").InnerXml.Trim();

                            if (string.IsNullOrEmpty(spse))
                            {
                                throw new Exception(string.Format("XML文件格式错误，单据{0}中Spxx/Sph/Se节点的值为空！", djh));
                            }
                        }
                        double sce0 = Convert.ToDouble(spse);

                        // For CEZS the stored JE includes the tax, so Je 100 with tax 6 gives
                        // "106.00"; otherwise JE is Je with two decimals.
                        if (fpxx.zyfpLx == ZYFP_LX.CEZS)
                        {
                            mxxx.Add(SPXX.JE, (double.Parse(spje) + sce0).ToString("F2"));
                        }
                        else
                        {
                            mxxx.Add(SPXX.JE, double.Parse(spje).ToString("F2"));
                        }

                        // Red records mark every row "0". In a blue record a row with a negative
                        // Je is marked "4", which the discount pass below may change.
                        if (fpxx.isRed)
                        {
                            mxxx.Add(SPXX.FPHXZ, "0");
                        }
                        else
                        {
                            mxxx.Add(SPXX.FPHXZ, spje.Contains("-") ? "4" : "0");
                        }

                        mxxx.Add(SPXX.SLV, double.Parse(spslv).ToString("F2"));
                        string spse1 = sce0.ToString("F2");
                        mxxx.Add(SPXX.SE, spse1);

                        mxxx.Add(SPXX.SPSM, "");

                        mxxx.Add(SPXX.HSJBZ, "0");
                        mxxx.Add(SPXX.KCE, kce);

                        // Unlike ParseDZDjFile, this test applies to every row and compares Kce
                        // with Je plus tax. Je 100 with tax 6 and Kce 110 throws because 106 is
                        // below 110.
                        if (Math.Abs(double.Parse(spje) + sce0) < Math.Abs(double.Parse(kce)))
                        {
                            throw new Exception(string.Format("扣除额绝对值不能大于金额！", djh));
                        }
                        #endregion

                        // CEZS is set from Hsbz before the loop, so an invoice with two or more
                        // Sph nodes throws while its first row is handled.
                        if (fpxx.zyfpLx == ZYFP_LX.CEZS && Spxx.Count > 1)
                        {
                            throw new Exception("差额征税的项目明细只能有一行数据");
                        }
                        #region 处理其它项目
                        // Rows are grouped by the two-decimal SLV string, and each group sums JE
                        // and SE, just as in ParseDZDjFile.
                        bool isFind = false;
                        for (int q = 0; q < fpxx.Qtxm.Count; q++)
                        {
                            Dictionary<SPXX, string> qtxm = fpxx.Qtxm[q];
                            if (qtxm[SPXX.SLV] == mxxx[SPXX.SLV])
                            {
                                qtxm[SPXX.JE] = (double.Parse(qtxm[SPXX.JE]) + double.Parse(mxxx[SPXX.JE])).ToString("F2");
                                qtxm[SPXX.SE] = (double.Parse(qtxm[SPXX.SE]) + double.Parse(mxxx[SPXX.SE])).ToString("F2");
                                isFind = true;
                                break;
                            }
                        }

                        if (!isFind)
                        {
                            Dictionary<SPXX, string> qtxm = new Dictionary<SPXX, string>();
                            qtxm[SPXX.JE] = mxxx[SPXX.JE];
                            qtxm[SPXX.SLV] = mxxx[SPXX.SLV];
                            qtxm[SPXX.SE] = mxxx[SPXX.SE];

                            fpxx.Qtxm.Add(qtxm);
                        }
                        #endregion

                        fpxx.Mxxx.Add(mxxx);
                        // Each row adds its rounded values, so two rows with Je 10.004 add 10.00
                        // each and je becomes "20.00".
                        spse0 += double.Parse(sce0.ToString("F2"));
                        HSJe0 += double.Parse(double.Parse(spje).ToString("F2"));
                    }

                    #endregion

                    // jshj is derived as amount plus tax from the row sums and is not checked
                    // against any value in the document.
                    spjeAll0 = spse0 + HSJe0;
                    fpxx.se = spse0.ToString("F2");
                    fpxx.je = HSJe0.ToString("F2");

                    fpxx.jshj = spjeAll0.ToString("F2");
                    // A single distinct rate on a non-CEZS record becomes sLv; mixed rates or CEZS
                    // give "99.01".
                    if (slvList.Count == 1 && fpxx.zyfpLx != ZYFP_LX.CEZS)
                    {
                        fpxx.sLv = slvList[0].ToString("F2");
                    }
                    else
                    {
                        fpxx.sLv = "99.01";
                    }
                    fpxx.xsdjbh = djh;

                    // The first row supplies the main item name. With no Sph nodes, Mxxx[0] throws
                    // and the catch wraps the error.
                    fpxx.zyspmc = fpxx.Mxxx[0][SPXX.SPMC];

                    fpxx.zyspsm = fpxx.Mxxx[0][SPXX.SPSM] == "" ? "0" : fpxx.Mxxx[0][SPXX.SPSM];

                    #region 大于8行时生成销货清单信息
                    // With nine or more rows, the full list moves to Qdxx and Mxxx gets one
                    // summary row carrying the invoice totals.
                    if (fpxx.Mxxx.Count > 8)
                    {
                        fpxx.Qdxx = fpxx.Mxxx;

                        fpxx.Mxxx = new List<Dictionary<SPXX, string>>();

                        Dictionary<SPXX, string> mxxx = new Dictionary<SPXX, string>();
                        mxxx.Add(SPXX.XH, "1");
                        mxxx.Add(SPXX.SPMC, "（详见销货清单）");
                        mxxx.Add(SPXX.GGXH, "");
                        mxxx.Add(SPXX.JLDW, "");
                        mxxx.Add(SPXX.FLBM, "");
                        mxxx.Add(SPXX.SPBH, "");
                        mxxx.Add(SPXX.XSYH, "");
                        mxxx.Add(SPXX.YHSM, "");
                        mxxx.Add(SPXX.LSLVBS, "");
                        mxxx.Add(SPXX.DJ, "");
                        mxxx.Add(SPXX.SL, "");
                        mxxx.Add(SPXX.JE, fpxx.je);
                        mxxx.Add(SPXX.FPHXZ, "0");
                        // The summary rate is "99.01" when there is more than one rate group,
                        // otherwise the single group's SLV; nine rows all at 0.13 give "0.13".
                        mxxx.Add(SPXX.SLV, fpxx.Qtxm.Count > 1 ? "99.01" : fpxx.Qtxm[0][SPXX.SLV]);
                        mxxx.Add(SPXX.SE, fpxx.se);
                        mxxx.Add(SPXX.SPSM, "");
                        mxxx.Add(SPXX.HSJBZ, "0");
                        mxxx.Add(SPXX.KCE, "");

                        fpxx.Mxxx.Add(mxxx);
                    }
                    #endregion

                    //折扣行处理
                    if (!fpxx.isRed)
                    {
                        // For blue records the pass runs over Qdxx when the rows were moved there,
                        // otherwise over Mxxx, so the summary row itself is never marked.
                        List<Dictionary<SPXX, string>> listxx = fpxx.Qdxx == null ? fpxx.Mxxx : fpxx.Qdxx;
                        for (int qui = 0; qui < listxx.Count; qui++)
                        {
                            // Each negative row after the first marks the row before it "2" and
                            // itself "1", and clears SPSM, GGXH, JLDW, SL and DJ. JE 100.00
                            // followed by -10.00 gives "2" and "1"; a negative first row keeps its
                            // "4".
                            if (listxx[qui][SPXX.JE].Contains("-") && qui > 0)
                            {
                                listxx[qui - 1][SPXX.FPHXZ] = "2";
                                listxx[qui][SPXX.FPHXZ] = "1";
                                listxx[qui][SPXX.SPSM] = "";
                                listxx[qui][SPXX.GGXH] = "";
                                listxx[qui][SPXX.JLDW] = "";
                                listxx[qui][SPXX.SL] = "";
                                listxx[qui][SPXX.DJ] = "";
                            }
                        }
                    }

                    fpxxs.Add(fpxx);
                }
                return fpxxs;
            }
            catch (Exception ex)
            {
                // Every failure becomes a plain Exception with the common prefix, and the whole
                // batch is abandoned.
                throw new Exception("单据文件格式错误：" + ex.Message);
            }
        }
        /// <summary>
        /// 检查金额和税额误差过大的情况
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <param name="decimals">小数</param>
        /// <param name="err">误差</param>
        /// <returns>误差小于等于Err</returns>
        static bool CheckErr(string a, string b, int decimals, string err)
        {
            // Both values are rounded to the given number of decimals before subtracting. "100.00"
            // against "99.995" rounds to 100.00 on both sides and passes; against "99.98" the gap
            // of 0.02 exceeds "0.01" and fails, while a gap exactly equal to err passes.
            string solA = SetDecimals(a, decimals);
            string solB = SetDecimals(b, decimals);
            decimal e = Math.Abs(decimal.Parse(Subtract(solA, solB)));
            decimal Err = decimal.Parse(err);

            return e.CompareTo(Err) <= 0;
        }


        /// <summary>
        /// 设置小数位数
        /// </summary>
        /// <param name="a"></param>
        /// <param name="decimals"></param>
        /// <returns></returns>
        static string SetDecimals(string a, int decimals)
        {
            // Rounds away from zero, so "2.345" with two decimals gives "2.35" and "-2.345" gives
            // "-2.35". decimal.Parse uses the current culture and throws on text it can't read.
            return decimal.Round(decimal.Parse(a), decimals, MidpointRounding.AwayFromZero).ToString("f" + decimals);
         
        }

        /// <summary>
        /// Parses both strings as decimals and returns their difference in default formatting;
        /// CheckErr parses that string again before taking the absolute value.
        /// </summary>
        static string Subtract(string a, string b)
        {
            decimal c = decimal.Parse(a);
            decimal d = decimal.Parse(b);
            return decimal.Subtract(c, d).ToString();
        }

        /// <summary>
        /// A static field rather than a constant, so one value is shared by all instances and can
        /// be reassigned at run time.
        /// </summary>
        public static string SpecialChar = "\u20AC\uE592\u001F";

    }
}
