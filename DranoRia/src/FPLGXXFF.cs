/*
 * Sends one Skpc request that distributes purchased-invoice information. The terminal, type code,
 * invoice code, start number and distribution mode become body nodes, and a failure surfaces as
 * the exception from Skpc.Operate.
 */
namespace DranoRia
{
    internal class FPLGXXFF
    {
        /// <summary>
        /// 发票领购信息分发
        /// </summary>
        /// <param name="kpzdbs">开票终端标识</param>
        /// <param name="fplxdm">发票类型代码</param>
        /// <param name="fpdm">发票代码</param>
        /// <param name="qshm">起始号码</param>
        /// <param name="fpfs">分发方式</param>
        internal static void Operate(string kpzdbs, string fplxdm, string fpdm, string qshm, string fpfs)
        {
            var skpc = new Skpc("10006", "发票领购信息分发");
            skpc.AddNode("kpzdbs", kpzdbs);
            skpc.AddNode("fplxdm", fplxdm);
            skpc.AddNode("fpdm", fpdm);
            skpc.AddNode("qshm", qshm);
            skpc.AddNode("fpfs", fpfs);
            // Nothing is read back from the reply; success means only that no exception was
            // thrown.
            skpc.Operate();
        }
    }
}
