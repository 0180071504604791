/*
 * Runs a minimal issue-and-void cycle and prints the invoice numbers after each step. CSSZ
 * configures the connection and SKPXXCX reads the key's information. One electronic bill is then
 * built inline, parsed into a Fpxx, issued with FPKJ and voided with FPZF.
 */
using System;
using EVNOLIO.Print;

namespace DranoRia.Example
{
    /// <summary>
    /// 用 BW 税控服务器钥匙（DranoRia）开一张电子普通发票再作废。
    /// 用法：DranoRia.Example.exe [钥匙口令] [开票终端标识]
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            // Both arguments are optional; missing ones fall back to the hard-coded defaults.
            string keypwd = args.Length > 0 ? args[0] : "12345678";
            string kpzdbs = args.Length > 1 ? args[1] : "KP01";

            // CSSZ is called first, with the local address, port and key password. SKPXXCX then
            // supplies the nsrsbh placed into XSF_NSRSBH.
            CSSZ.Operate("127.0.0.1", "8443", keypwd);
            SKPXXCX key = SKPXXCX.Operate(keypwd);

            // FPQQLSH is a fresh 32-character Guid in N format on every run. The single line has
            // XMJE 100.00 and SE 13.00, which match HJJE 100.00, HJSE 13.00 and JSHJ 113.00.
            string bill = "<business><REQUEST_COMMON_FPKJ><COMMON_FPKJ_FPT><FPQQLSH>" + Guid.NewGuid().ToString("N") + "</FPQQLSH><KPLX>0</KPLX>" +
                "<YFP_DM></YFP_DM><YFP_HM></YFP_HM><BMB_BBH>33.0</BMB_BBH><XSF_NSRSBH>" + key.nsrsbh + "</XSF_NSRSBH><XSF_MC>销方</XSF_MC><XSF_DZDH></XSF_DZDH>" +
                "<XSF_YHZH></XSF_YHZH><GMF_NSRSBH></GMF_NSRSBH><GMF_MC>购方</GMF_MC><GMF_DZDH></GMF_DZDH><GMF_YHZH></GMF_YHZH><KPR>开票员</KPR><SKR></SKR><FHR></FHR>" +
                "<BZ></BZ><HJJE>100.00</HJJE><HJSE>13.00</HJSE><JSHJ>113.00</JSHJ></COMMON_FPKJ_FPT><COMMON_FPKJ_XMXXS><COMMON_FPKJ_XMXX><FPHXZ>0</FPHXZ>" +
                "<SPBM>1060201070000000000</SPBM><ZXBM></ZXBM><YHZCBS>0</YHZCBS><ZZSTSGL></ZZSTSGL><LSLBS></LSLBS><XMMC>办公用品</XMMC><GGXH></GGXH><DW></DW>" +
                "<XMDJ></XMDJ><XMSL></XMSL><XMJE>100.00</XMJE><SL>0.13</SL><SE>13.00</SE></COMMON_FPKJ_XMXX></COMMON_FPKJ_XMXXS></REQUEST_COMMON_FPKJ></business>";
            // The three-argument overload returns a list, and only its first parsed invoice is
            // issued.
            Fpxx fpxx = Fpxx.ParseDZDjFile(FPLX.DZFP, bill, ZYFP_LX.ZYFP)[0];
            fpxx.kpzdbs = kpzdbs;
            FPKJ.Operate(fpxx);
            Console.WriteLine("开具：{0} {1} {2}", fpxx.fpdm, fpxx.fphm, fpxx.KPRQ);

            // The void is recorded under the same kpr that issued the invoice.
            fpxx.zfr = fpxx.kpr;
            FPZF.Operate(fpxx);
            Console.WriteLine("作废：{0} {1} {2}", fpxx.fpdm, fpxx.fphm, fpxx.zfrq);
        }
    }
}
