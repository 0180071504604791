/*
 * Defines the enums that the invoice code switches on and uses to index detail rows: invoice types
 * in FPLX, subtypes of the ZYFP invoice in ZYFP_LX, and fields of a goods line in SPXX. Several
 * members are aliases with another member's value, so the code cannot tell them apart at runtime.
 */
namespace EVNOLIO.Print
{
    /// <summary>
    /// 发票类型
    /// </summary>
    public enum FPLX
    {
        /// <summary>
        /// Values are explicit and not consecutive. EXFTY and XJDZFP are aliases of ZYFP and DZZY,
        /// so every comparison or switch treats them as those types.
        /// </summary>
        ZYFP = 0,
        PTFP = 2,
        JDCFP = 12,
        HYFP = 11,
        DZFP = 51,
        DZZY = 52,
        JSFP = 41,
        ESC = 42,
        /// <summary>
        /// 同专用发票（不取校验码）
        /// </summary>
        EXFTY = ZYFP,
        /// <summary>
        /// 同电子专用发票（有版式文件）
        /// </summary>
        XJDZFP = DZZY,
    }

    /// <summary>
    /// 专用发票类型
    /// </summary>
    public enum ZYFP_LX
    {
        /// <summary>
        /// NULL is an alias with value 0, so an unset value and ZYFP compare equal.
        /// </summary>
        ZYFP = 0,
        HYSY = 1,
        SNY = 2,
        SNY_DDZG = 3,
        RLY = 4,
        RLY_DDZG = 5,
        XT_YCL = 6,
        XT_CCP = 7,
        NCP_XS = 8,
        NCP_SG = 9,
        JZ_50_15 = 10,
        CEZS = 11,
        CPY = 12,
        /// <summary>
        /// 未指定（新发票的初始值）
        /// </summary>
        NULL = 0
    }

    /// <summary>
    /// 商品明细数组下标
    /// </summary>
    public enum SPXX
    {
        /// <summary>
        /// Members take consecutive values from SPMC 0 to HSJE 26, so inserting or reordering
        /// members shifts every later index.
        /// </summary>
        SPMC,
        SPBH,
        SPSM,
        GGXH,
        JLDW,
        DJ,
        SL,
        JE,
        SLV,
        SE,
        FPHXZ,
        HSJBZ,
        BZ,
        XH,
        XTHASH,
        BK2,
        BK3,
        BK4,
        BK5,
        BHSDJ,
        FLBM,
        XSYH,
        YHSM,
        LSLVBS,
        KCE,
        HSDJ,
        HSJE,
        /// <summary>
        /// These aliases reuse existing values; for example, 单位 equals JLDW (4) and Kce equals KCE
        /// (24).
        /// </summary>
        单位 = JLDW,
        规格型号 = GGXH,
        编码 = FLBM,
        XMSL = SL,
        XMDJ = DJ,
        XMJE = JE,
        Kce = KCE
    }
}
