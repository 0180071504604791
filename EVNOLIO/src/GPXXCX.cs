/*
 * Runs one GPXXCX query on the tax device and copies the current dqfpdm and dqfphm into a new
 * GPXXCX, together with one dictionary per lgxx group.
 */
using System.Collections.Generic;
using System.Xml;

namespace EVNOLIO
{
    /// <summary>
    /// 发票领购信息查询（GPXXCX）：当前发票代码、号码与各领购票段
    /// </summary>
    internal class GPXXCX
    {
        internal string dqfpdm;
        internal string dqfphm;
        /// <summary>
        /// Holds one entry per group, each keyed by the seven names read below. It stays empty when
        /// lgxx has no group children.
        /// </summary>
        internal List<Dictionary<string, string>> fpdxx = new List<Dictionary<string, string>>();

        internal static GPXXCX Operate(string nsrsbh, string skpbh, string skpkl, string fplxdm)
        {
            Skpc skpc = new Skpc("GPXXCX", "发票领购信息查询");
            skpc.AddNode("nsrsbh", nsrsbh);
            skpc.AddNode("skpbh", skpbh);
            skpc.AddNode("skpkl", skpkl);
            skpc.AddNode("fplxdm", fplxdm);
            skpc.Operate(true);

            GPXXCX gpxxcx = new GPXXCX();
            gpxxcx.dqfpdm = skpc.GetValue("dqfpdm");
            gpxxcx.dqfphm = skpc.GetValue("dqfphm");
            foreach (XmlNode group in skpc.GetNode("lgxx").SelectNodes("group"))
            {
                Dictionary<string, string> fpd = new Dictionary<string, string>();
                foreach (string name in new[] { "fpdm", "qshm", "zzhm", "fpfs", "syfs", "lgrq", "lgry" })
                {
                    // Every group must contain all seven child nodes. A missing one makes
                    // SelectSingleNode return null, and the InnerText read then throws
                    // NullReferenceException.
                    fpd[name] = group.SelectSingleNode(name).InnerText;
                }
                gpxxcx.fpdxx.Add(fpd);
            }
            return gpxxcx;
        }
    }
}
