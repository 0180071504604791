/*
 * Runs a "10005" query with the five strings passed in and returns a new GPXXCX filled from the
 * response. The result holds the current code and number, the total remaining count, and one
 * dictionary per lgxx group in fpdxx. A failure whose message contains "税控设备没有数据" yields an empty
 * GPXXCX instead of an exception; any other failure is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace DranoRia
{
    /// <summary>
    /// 发票领购信息查询
    /// </summary>
    internal class GPXXCX
    {
        /// <summary>
        /// 当前发票代码
        /// </summary>
        internal string dqfpdm;
        /// <summary>
        /// 当前发票号码
        /// </summary>
        internal string dqfphm;
        /// <summary>
        /// 总剩余份数
        /// </summary>
        internal string zsyfs;
        #region 操作函数
        /// <summary>
        /// 发票领购信息查询
        /// </summary>
        /// <param name="nsrsbh">纳税人识别号</param>
        /// <param name="kpzdbs">开票终端标识</param>
        /// <param name="fplxdm">发票类型代码</param>
        /// <param name="fpzt">发票状态</param>
        /// <param name="lgqxx">发票领购信息</param>
        /// <returns>当前发票代码、当前发票号码与领购信息</returns>
        internal static GPXXCX Operate(string nsrsbh, string kpzdbs, string fplxdm, string fpzt, string lgqxx)
        {
            Skpc request = new Skpc("10005", "发票领购信息查询");
            request.AddNode("nsrsbh", nsrsbh);
            request.AddNode("kpzdbs", kpzdbs);
            request.AddNode("fplxdm", fplxdm);
            request.AddNode("fpzt", fpzt);
            request.AddNode("lgqxx", lgqxx);
            try
            {
                request.Operate(true);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("税控设备没有数据"))
                {
                    // The empty result has null dqfpdm, dqfphm and zsyfs and an empty fpdxx list.
                    return new GPXXCX();
                }
                // throw ex rethrows the same exception object, but it resets the stack trace to
                // this line.
                throw ex;
            }
            GPXXCX gpxxcx = new GPXXCX();
            gpxxcx.dqfpdm = request.GetValue("dqfpdm");
            gpxxcx.dqfphm = request.GetValue("dqfphm");
            gpxxcx.zsyfs = request.GetValue("zsyfs");
            XmlNode lgxxNode = request.GetNode("lgxx");
            // The loop is bounded by the count attribute rather than list.Count. For that reason
            // count must not exceed the number of group children, and any groups beyond count are
            // ignored.
            int count = int.Parse(lgxxNode.Attributes["count"].Value);
            XmlNodeList list = lgxxNode.SelectNodes("group");
            XmlNode groupNode;
            Dictionary<string, string> fpdxx;
            for (int i = 0; i < count; i++)
            {
                groupNode = list[i];
                fpdxx = new Dictionary<string, string>();
                // Each group must contain all seven child elements; if one is missing,
                // SelectSingleNode returns null and reading InnerText throws.
                fpdxx["fpdm"] = groupNode.SelectSingleNode("fpdm").InnerText;
                fpdxx["qshm"] = groupNode.SelectSingleNode("qshm").InnerText;
                fpdxx["zzhm"] = groupNode.SelectSingleNode("zzhm").InnerText;
                fpdxx["fpfs"] = groupNode.SelectSingleNode("fpfs").InnerText;
                fpdxx["syfs"] = groupNode.SelectSingleNode("syfs").InnerText;
                fpdxx["lgrq"] = groupNode.SelectSingleNode("lgrq").InnerText;
                fpdxx["lgry"] = groupNode.SelectSingleNode("lgry").InnerText;
                gpxxcx.fpdxx.Add(fpdxx);
            }
            return gpxxcx;
        }
        #endregion

        /// <summary>
        /// This list is initialised at declaration, so both the empty result and the filled one
        /// have a list that can be read.
        /// </summary>
        internal List<Dictionary<string, string>> fpdxx = new List<Dictionary<string, string>>();
    }
}
