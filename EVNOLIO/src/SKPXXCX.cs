/*
 * Runs the "SKPXXCX" query through Skpc with a password. The returned values are copied into an
 * existing Fpxx or into a new SKPXXCX, or only nsrsbh is returned. Both Operate overloads take the
 * taxpayer number from the static _nsrsbh, not from the query; only GetNsrsbh reads "nsrsbh" from
 * the query.
 */
using System;
using System.IO;

namespace EVNOLIO
{
    internal class SKPXXCX
    {
        /// <summary>
        /// Shared across all instances. Both Operate overloads copy it as it stands, so it must be
        /// set before they run, or they copy null.
        /// </summary>
        internal static String _nsrsbh;


        internal String nsrsbh;
        internal String skpbh;
        internal String nsrmc;
        internal String swjgdm;
        internal String swjgmc;
        internal String fplxdm;
        internal String kpjh;
        internal String qylx;
        internal String blxx;
        internal DateTime dqsj;

        /// 08 = 小规模抵扣地区，
        /// 05 - 个体，07 - 企业
        internal Boolean isxgm
        {
            get
            {
                // Blank blxx gives false. Otherwise characters 4 and 5 decide the result, so
                // "xxxx08…" gives true, and a non-blank value shorter than 6 characters throws.
                return (!string.IsNullOrWhiteSpace(this.blxx) &&
                       (this.blxx.Substring(4, 2) == "08" || this.blxx.Substring(4, 2) == "05"));
            }
        }

        #region SKPXXCX.Operate(Fpxx fpxx) on Print.cs

        public static void Operate(Print.Fpxx fpxx)
        {
            try
            {
                Skpc skpc = new Skpc("SKPXXCX", "税控盘信息查询");
                skpc.AddNode("skpkl", fpxx.skpkl);
                skpc.Operate(true);

                fpxx.skpbh = skpc.GetValue("skpbh");
                fpxx.xfsh = _nsrsbh;
                fpxx.xfmc = skpc.GetValue("nsrmc");
                fpxx.kpjh = skpc.GetValue("kpjh");
                fpxx.swjgdm = skpc.GetValue("swjgdm");
                fpxx.swjgmc = skpc.GetValue("swjgmc");
            }
            catch (Exception e)
            {
                // Only the message survives, with the query name appended. The original exception
                // is not kept as the inner exception.
                throw new Exception(e.Message + "(税控盘信息查询)");
            }
        }
        #endregion

        public static SKPXXCX Operate(String skpkl, Boolean triggerOperateFailed = true)
        {
            Skpc skpc = new Skpc("SKPXXCX", "税控盘信息查询");
            skpc.AddNode("skpkl", skpkl);
            skpc.Operate(triggerOperateFailed);

            SKPXXCX info = new SKPXXCX();

            // Appends a timestamped line with _nsrsbh to sq.txt, resolved against the current
            // working directory.
            File.AppendAllText("sq.txt", string.Format("{0}----Read nsrsbh:{1}\r\n", DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss"), _nsrsbh));
            info.nsrsbh = _nsrsbh;
            info.skpbh = skpc.GetValue("skpbh");
            info.nsrmc = skpc.GetValue("nsrmc");
            info.swjgdm = skpc.GetValue("swjgdm");
            info.swjgmc = skpc.GetValue("swjgmc");
            info.fplxdm = skpc.GetValue("fplxdm");
            info.kpjh = skpc.GetValue("kpjh");
            info.qylx = skpc.GetValue("qylx");
            info.blxx = skpc.GetValue("blxx");

            string dqsz = skpc.GetValue("dqsz");
            // dqsz must hold at least 14 digits: year, month, day, hour, minute and second, in
            // that order. A shorter or non-numeric value throws.
            info.dqsj = new DateTime(Int32.Parse(dqsz.Substring(0, 4)), Int32.Parse(dqsz.Substring(4, 2)), Int32.Parse(dqsz.Substring(6, 2))
                , Int32.Parse(dqsz.Substring(8, 2)), Int32.Parse(dqsz.Substring(10, 2)), Int32.Parse(dqsz.Substring(12, 2)));

            return info;
        }

        public static String GetNsrsbh(String password)
        {
            Skpc skpc = new Skpc("SKPXXCX", "税控盘信息查询");
            skpc.AddNode("skpkl", password);
            skpc.Operate(true);
            return skpc.GetValue("nsrsbh");
        }
    }
}
