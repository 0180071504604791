/*
 * Two overloads run the same "20002" request. The Fpxx overload sends skpkl as keypwd, writes
 * keyno and nsrsbh back onto the Fpxx, and rewraps any failure with a suffix added to the message.
 * The string overload sends the password as skpkl, passes its flag to Operate, and returns a new
 * SKPXXCX.
 */
using System;
using EVNOLIO.Print;

namespace DranoRia
{
    /// <summary>
    /// 税控钥匙信息查询
    /// </summary>
    internal class SKPXXCX
    {
        /// <summary>
        /// 纳税人识别号
        /// </summary>
        internal string nsrsbh;
        /// <summary>
        /// 税控钥匙号
        /// </summary>
        internal string skpbh;
        /// <summary>
        /// 不接收回调
        /// </summary>
        /// <param name="fpxx"></param>
        public static void Operate(Fpxx fpxx)
        {
            try
            {
                Skpc request = new Skpc("20002", "税控钥匙信息查询");
                request.AddNode("keypwd", fpxx.skpkl);
                request.Operate(true);
                fpxx.keyno = request.GetValue("keyno");
                fpxx.xfsh = request.GetValue("nsrsbh");
            }
            catch (Exception ex)
            {
                // The new exception keeps only the message, with "(税控钥匙信息查询)" appended; the
                // original exception type and stack trace are dropped.
                throw new Exception(ex.Message + "(税控钥匙信息查询)");
            }
        }
        /// <summary>
        /// 使用税控钥匙口令查询
        /// </summary>
        /// <param name="skpkl">税控盘口令</param>
        /// <param name="triggerOperateFailed">是否不接收回调</param>
        /// <returns></returns>
        public static SKPXXCX Operate(string skpkl, bool triggerOperateFailed = true)
        {
            Skpc request = new Skpc("20002", "税控钥匙信息查询");
            request.AddNode("skpkl", skpkl);
            request.Operate(triggerOperateFailed);
            return new SKPXXCX()
            {
                nsrsbh = request.GetValue("nsrsbh"),
                skpbh = request.GetValue("keyno")
            };
        }
    }
}
