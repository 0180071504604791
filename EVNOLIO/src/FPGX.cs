/*
 * Sends one FPGX request to the tax device for an already issued invoice, built from the Fpxx
 * fields including its qmz value.
 */
using EVNOLIO.Print;

namespace EVNOLIO
{
    /// <summary>
    /// 发票更新（FPGX）：对已开发票签名，并把签名值写入税控盘
    /// </summary>
    internal class FPGX
    {
        internal static void Operate(Fpxx fpxx)
        {
            // Called before the request is built, because qmz is only read into the request
            // afterwards.
            Sign.GetFpqmz(fpxx);

            Skpc skpc = new Skpc("FPGX", "发票更新");
            skpc.AddNode("nsrsbh", fpxx.xfsh);
            skpc.AddNode("skpbh", fpxx.Skpbh);
            skpc.AddNode("skpkl", fpxx.skpkl);
            skpc.AddNode("fplxdm", fpxx.fplxdm);
            skpc.AddNode("fpdm", fpxx.fpdm);
            skpc.AddNode("fphm", fpxx.fphm);
            skpc.AddNode("qmz", fpxx.qmz);
            skpc.Operate(true);
        }
    }
}
