/*
 * Builds a "10009" request for one Fpxx, with zflx fixed at "1" and the invoice's code, number,
 * amount and zfr. It runs the request with Operate(true), then stores the returned zfrq value in
 * fpxx.zfsj.
 */
using EVNOLIO.Print;

namespace DranoRia
{
    /// <summary>
    /// 税控模块发票作废
    /// </summary>
    internal class FPZF
    {
        /// <summary>
        /// 因税控模块与票面模块分离开，所以打印操作从税控模块安全控件中分离出来，所以现在不需要无人值守
        /// </summary>
        /// <param name="fpxx">发票信息</param>
        static internal void Operate(Fpxx fpxx)
        {
            Skpc request = new Skpc("10009", "发票作废");
            request.AddNode("kpzdbs", fpxx.kpzdbs);
            request.AddNode("fplxdm", fpxx.fplxdm);
            request.AddNode("zflx", "1");
            request.AddNode("fpdm", fpxx.fpdm);
            request.AddNode("fphm", fpxx.fphm);
            request.AddNode("hjje", fpxx.je);
            request.AddNode("zfr", fpxx.zfr);

            request.Operate(true);

            fpxx.zfsj = request.GetValue("zfrq");
        }
    }
}
