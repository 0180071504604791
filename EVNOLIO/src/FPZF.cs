/*
 * Voids an issued invoice on the tax device with one FPZF request, then copies the returned zfrq
 * value into fpxx.zfsj.
 */
using EVNOLIO.Print;

namespace EVNOLIO
{
    /// <summary>
    /// 发票作废（FPZF）
    /// </summary>
    internal class FPZF
    {
        /// <summary>
        /// 已开发票作废（zflx 1），作废时间写回fpxx.zfsj
        /// </summary>
        internal static void Operate(Fpxx fpxx)
        {
            Skpc skpc = new Skpc("FPZF", "发票作废");
            skpc.AddNode("nsrsbh", fpxx.xfsh);
            skpc.AddNode("skpbh", fpxx.Skpbh);
            skpc.AddNode("skpkl", fpxx.skpkl);
            skpc.AddNode("fplxdm", fpxx.fplxdm);
            // zflx is fixed at 1, and the hjje node is filled from je.
            skpc.AddNode("zflx", "1");
            skpc.AddNode("fpdm", fpxx.fpdm);
            skpc.AddNode("fphm", fpxx.fphm);
            skpc.AddNode("hjje", fpxx.je);
            skpc.AddNode("zfr", fpxx.zfr);
            skpc.OperateFPZF(true);
            // Read only after OperateFPZF returns, so if the call throws, zfsj stays unchanged.
            fpxx.zfsj = skpc.GetValue("zfrq");
        }
    }
}
