// Stand-in for the HX tax card wrapper YYTC (vendor assembly not in the repo): the invoice the card returns,
// its kinds and item keys, and the error raised when the card issued an invoice the software could not keep.
using System;
using System.Collections.Generic;

namespace YYTC
{
    public enum FPLX
    {
        ZY = 0,
        PT = 2,
        JDC = 12,
        JS = 41,
        ESC = 42,
        DZPP = 51,
        DZVAT = 52
    }

    public enum SPXX
    {
        ATTR_SPDW,
        ATTR_SPXH,
        ATTR_SPSE,
        ATTR_SPSL,
        ATTR_SPSL1,
        ATTR_SPBM,
        ATTR_SPDJ,
        ATTR_SPJE,
        ATTR_SE1
    }

    public class Fpxx
    {
        public FPLX fplx;
        public string fpdm, fphm, MW_Plain, BZ_Plain, jqbh, jym, kprq, fhr, gfdzdh, gfmc, gfsh, gfyhzh, je, se, kpr, skr;
        public string xfdzdh, xfmc, xfsh, xfyhzh, blueFpdm, blueFphm, xfdz, xfdh, xfyh, xfzh, cllx, cpxh, zyspmc;
        public string cd, clsbdh, fdjhm, jkzmsh, sjdh, xcrs, dw, hgzh, randomNum;
        public string esc_bz, esc_kpr, esc_gfdm, esc_gfdz, esc_gfdh, esc_xfmc, esc_xfdm, esc_xfdz, esc_xfdh, esc_cpzh, esc_djzh;
        public string esc_cllx, esc_cjh, esc_cpxh, esc_cgsmc, esc_jymc, esc_jysh, esc_jydz, esc_jyyhzh, esc_jydh;
        public string esc_scmc, esc_scsh, esc_scdz, esc_scyhzh, esc_scdh;
        public List<Dictionary<SPXX, string>> Mxxx;
        public List<Dictionary<SPXX, string>> Qdxx;
    }

    public class DataBaseException : Exception
    {
        public DataBaseException(string message, Fpxx fp) : base(message)
        {
            Fp = fp;
        }

        public Fpxx Fp { get; private set; }
    }

    public struct InvCodeNum
    {
        public string InvTypeCode { get; set; }
        public string InvNum { get; set; }
        public string EndNum { get; set; }
    }

    public struct InvSimpleDetail
    {
        public string TypeCode { get; set; }
        public uint InvNo { get; set; }
        public string Index { get; set; }
        public DateTime OffTime { get; set; }
    }

    public struct OfflineInvAmount
    {
        public double InvTotalAmount { get; set; }
        public double InvAmount { get; set; }
    }

    public class InvVolumeApp
    {
        public int InvType { get; set; }
        public string TypeCode { get; set; }
        public uint HeadCode { get; set; }
        public int Number { get; set; }
        public int BuyNumber { get; set; }
        public DateTime BuyDate { get; set; }
        public DateTime SaledDate { get; set; }
        public double InvLimit { get; set; }
        public char Status { get; set; }
    }

    public class Swjg
    {
        public string DM { get; set; }
        public string MC { get; set; }
    }
}
