// Stand-in for the UKey wrapper YYTK (vendor assembly not in the repo): the invoice the key returns, its kinds
// and item keys, the password check results and the error raised when the key issued an invoice the tax
// software could not keep.
using System;
using System.Collections.Generic;

namespace YYTK
{
    public enum FPLX
    {
        FP_ZZS_ZY = 0,
        FP_ZZS_PT = 2,
        FP_JDC = 12,
        FP_JSFP = 41,
        FP_ZZS_DZZP = 51,
        FP_DZZY = 52,
        FP_QDXX_ZZS_DZZP = 151
    }

    public enum SPXX
    {
        dw,
        ggxh,
        se,
        sl,
        spsl,
        spbm,
        dj,
        je,
        kce
    }

    public enum CheckPasswordResult
    {
        Sussess,
        Passwrod_error,
        Skpkl_error,
        Error_unknown
    }

    public class Fpxx
    {
        public FPLX fplx;
        public string fpdm, fphm, mw, bz, Skpbh, jym, KPRQ, fhr, gfdzdh, gfmc, gfsh, gfyhzh, je, se, kpr, skr, tqm;
        public string xfdzdh, xfmc, xfsh, xfyhzh, blueFpdm, blueFphm, xfdz, xfdh, xfyh, xfzh;
        public string cllx, cpxh, zyspmc, cd, clsbdh, fdjhm, jkzmsh, sjdh, xcrs, dw, hgzh;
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
        public string InvTypeCode;
        public string InvNum;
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
        public string fplxdm, fpdm, qshm, zzhm, fpfs, syfs, lgrq, dzkpxe;
    }

    public class Swjg
    {
        public string DM { get; set; }
    }
}
