/*
 * Sends an FPSC request with the taxpayer, disk, password, invoice type, count and operation type,
 * then returns the reply's fpzs as an integer and its fpmx text. When czlx is "0" and fpmx ends in
 * ten spaces, it fetches an Fpxx through FPCX.OperateWSC. If that Fpxx's qmz is blank, it fills
 * the Fpxx, hands it to FPGX.Operate and resends the same request. On any failure only the message
 * survives, with a suffix appended.
 */
using System;
using EVNOLIO.Print;

namespace EVNOLIO
{
    internal class FPSC
    {
        internal int fpzs;
        internal string fpmx;

        internal static FPSC Operate(
            string nsrsbh,
            string skpbh,
            string skpkl,
            string fplxdm,
            string fpzs,
            string czlx,
            string certPassword)
        {
            try
            {
                Skpc skpc = new Skpc("FPSC", "发票上传");

                skpc.AddNode("nsrsbh", nsrsbh);
                skpc.AddNode("skpbh", skpbh);
                skpc.AddNode("skpkl", skpkl);
                skpc.AddNode("fplxdm", fplxdm);
                skpc.AddNode("fpzs", fpzs);
                skpc.AddNode("czlx", czlx);
                skpc.Operate();

                FPSC fpsc = new FPSC();
                // int.Parse throws on an empty or non-numeric fpzs, and the catch below rewraps
                // that error like any other.
                fpsc.fpzs = int.Parse(skpc.GetValue("fpzs"));
                fpsc.fpmx = skpc.GetValue("fpmx");

                // If qmz is already filled, the first reply's result is returned unchanged and no
                // second request is made.
                if (czlx == "0" && fpsc.fpmx.EndsWith("          "))
                {
                    Fpxx fpxx = EVNOLIO.FPCX.OperateWSC(nsrsbh, skpbh, skpkl, fplxdm);
                    if (string.IsNullOrWhiteSpace(fpxx.qmz))
                    {
                        fpxx.xfsh = nsrsbh;
                        fpxx.skpbh = skpbh;
                        fpxx.skpkl = skpkl;
                        fpxx.fplx = Fpxx.StringToFPLX(fplxdm);
                        fpxx.certPassword = certPassword;

                        EVNOLIO.FPGX.Operate(fpxx);

                        // skpc still holds the unchanged request document, so this sends the
                        // identical request again, and its reply replaces the first one in a new
                        // FPSC.
                        skpc.Operate();
                        fpsc = new FPSC();
                        fpsc.fpzs = int.Parse(skpc.GetValue("fpzs"));
                        fpsc.fpmx = skpc.GetValue("fpmx");
                    }
                }
                return fpsc;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message + "(发票上传)");
            }
        }
    }
}
