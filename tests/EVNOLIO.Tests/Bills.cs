/*
 * Builds invoice request XML for the EVNOLIO tests: Dz for electronic invoices, Pt for paper ones
 * and Jdc for vehicle invoices. Each takes a document number or vehicle id so that every test can
 * issue a new request. Dz and Pt use BwDeviceFixture.Nsrsbh as the seller tax id so the request
 * matches the seeded disk.
 */
namespace EVNOLIO.Tests
{
    /// <summary>
    /// 开票单据：电子发票（business/REQUEST_COMMON_FPKJ）与纸质发票（Kp/Fpxx/Fpsj/Fp）
    /// </summary>
    public static class Bills
    {
        public static string Dz(string djbh, string je = "100.00", string se = "13.00")
        {
            // The total is amount plus tax to two decimals, so "200.00" and "26.00" give "226.00",
            // the value the read-back test expects.
            string jshj = (decimal.Parse(je) + decimal.Parse(se)).ToString("F2");
            return $@"<business><REQUEST_COMMON_FPKJ><COMMON_FPKJ_FPT><FPQQLSH>{djbh}</FPQQLSH><KPLX>0</KPLX><YFP_DM></YFP_DM><YFP_HM></YFP_HM>
<BMB_BBH>33.0</BMB_BBH><HSBZ>0</HSBZ><XSF_NSRSBH>{BwDeviceFixture.Nsrsbh}</XSF_NSRSBH><XSF_MC></XSF_MC><XSF_DZDH>南京 025-1</XSF_DZDH><XSF_YHZH>银行 1</XSF_YHZH>
<GMF_NSRSBH>91110000000000001A</GMF_NSRSBH><GMF_MC>购方公司</GMF_MC><GMF_DZDH></GMF_DZDH><GMF_YHZH></GMF_YHZH><KPR>张三</KPR><SKR></SKR><FHR></FHR><BZ>备注</BZ>
<HJJE>{je}</HJJE><HJSE>{se}</HJSE><JSHJ>{jshj}</JSHJ></COMMON_FPKJ_FPT><COMMON_FPKJ_XMXXS><COMMON_FPKJ_XMXX><FPHXZ>0</FPHXZ><SPBM>1060201070000000000</SPBM>
<ZXBM></ZXBM><YHZCBS>0</YHZCBS><ZZSTSGL></ZZSTSGL><LSLBS></LSLBS><XMMC>办公用品</XMMC><GGXH>A4</GGXH><DW>箱</DW><XMDJ>{je}</XMDJ><XMSL>1</XMSL>
<XMJE>{je}</XMJE><SL>0.13</SL><SE>{se}</SE></COMMON_FPKJ_XMXX></COMMON_FPKJ_XMXXS></REQUEST_COMMON_FPKJ></business>";
        }

        /// <summary>
        /// Amounts are set at 100000.00 plus 13000.00, totalling 113000.00. Only the vehicle id
        /// varies. hgzh and fdjhm are left empty, and the test expects them filled from the vehicle
        /// table.
        /// </summary>
        public static string Jdc(string clsbdh)
        {
            return $@"<business><body><sfzhm>320100199001010011</sfzhm><gfdwmc>李四</gfdwmc><gfdwsbh></gfdwsbh><jshj>113000.00</jshj><kpr>张三</kpr>
<dz>南京</dz><dh>025-1</dh><khyh>银行</khyh><zh>1</zh><yfpdm></yfpdm><yfphm></yfphm><bhsj>100000.00</bhsj><zzsse>13000.00</zzsse><cllx>轿车</cllx>
<cpxh>SVW7</cpxh><zzssl>0.13</zzssl><spbm>1090305010000000000</spbm><cd>上海</cd><clsbdh>{clsbdh}</clsbdh><fdjhm></fdjhm><jkzmsh></jkzmsh><sjdh></sjdh>
<xcrs>5</xcrs><dw></dw><hgzh></hgzh></body></business>";
        }

        public static string Pt(string djbh, string je = "100", string se = "13", string yfpdm = null, string yfphm = null)
        {
            // A null yfpdm gives a blue invoice. A given code and number add KPLX 1 and the
            // original invoice, and the caller passes negative amounts for the red invoice.
            string red = yfpdm == null ? "" : $"<KPLX>1</KPLX><YFP_DM>{yfpdm}</YFP_DM><YFP_HM>{yfphm}</YFP_HM>";
            return $@"<Kp><Version>2.0</Version><Fpxx><Zsl>1</Zsl><Fpsj><Fp><Djh>{djbh}</Djh>{red}<Xfmc></Xfmc><Xfsh>{BwDeviceFixture.Nsrsbh}</Xfsh><Xfyhzh></Xfyhzh>
<Xfdzdh></Xfdzdh><Gfmc>购方公司</Gfmc><Gfsh>91110000000000001A</Gfsh><Gfyhzh></Gfyhzh><Gfdzdh></Gfdzdh><Bz></Bz><Kpr>张三</Kpr><Fhr></Fhr><Skr></Skr>
<Spbmbbh>33.0</Spbmbbh><Hsbz>0</Hsbz><Spxx><Sph><Xh>1</Xh><Spmc>办公用品</Spmc><Ggxh></Ggxh><Jldw>箱</Jldw><Spbm>1060201070000000000</Spbm><Qyspbm></Qyspbm>
<Syyhzcbz>0</Syyhzcbz><Yhzcsm></Yhzcsm><Lslbz></Lslbz><Slv>0.13</Slv><Kce></Kce><Dj></Dj><Sl></Sl><Je>{je}</Je><Se>{se}</Se></Sph></Spxx></Fp></Fpsj></Fpxx></Kp>";
        }
    }
}
