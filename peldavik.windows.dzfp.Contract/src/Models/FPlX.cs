/*
 * Numeric invoice-type codes with display names in Description attributes, plus aliases that let
 * device and business names resolve to the same numbers. Every value is written out, so the order
 * of declaration never changes a number; 9 is declared before 8 with no effect. The numbers match
 * the string constants in Fplx (1 to 5, 8 to 12, and 15).
 */
using System.ComponentModel;

namespace peldavik.windows.dzfp.Contract.Models
{
    public enum FPLX
    {
        // 摘要:
        //     增值税电子普通发票_除卷票
        [Description("增值税电子普通发票")]
        EinvoiceCommon = 1,
        // 摘要:
        //     增值税电子专用发票
        [Description("增值税电子专用发票")]
        EinvoiceSpecial = 2,
        // 摘要:
        //     增值税普通发票_除卷票
        [Description("增值税普通发票")]
        PaperComon = 3,
        // 摘要:
        //     增值税专用发票
        [Description("增值税专用发票")]
        PaperSpecial = 4,
        // 摘要:
        //     机动车发票
        [Description("机动车发票")]
        PaperMotor = 5,
        // 摘要:
        //     成品油卷式发票
        [Description("成品油卷式发票")]
        Paper_CPY_JSFP = 9,
        // 摘要:
        //     成品油电子普通发票
        [Description("成品油电子普通发票")]
        Paper_CPY_DZPT = 8,
        // 摘要:
        //     成品油增值税普通发票
        [Description("成品油增值税普通发票")]
        Paper_CPY_PT = 10,
        // 摘要:
        //     成品油增值税专用发票
        [Description("成品油增值税专用发票")]
        Parper_CPY_ZY = 11,
        // 摘要:
        //     增值税普通发票_卷票
        [Description("增值税普通发票（卷票）")]
        Parper_ZZPT_JP = 12,

        /// <summary>
        /// Description text can differ from Fplx.GetNameOfFplx for the same number: 5 reads 机动车发票
        /// here but 机动车销售统一发票 there.
        /// </summary>
        [Description("二手车销售统一发票")]
        PaperESC = 15,

        /// <summary>
        /// Red_Info (16) has no matching string constant in Fplx, where 红字信息表 is found by the
        /// literal code "401".
        /// </summary>
        [Description("红字信息表")]
        Red_Info = 16,

        // 各设备与业务代码使用的别名，取值同上（FPLXExtern 只取先声明的名称）
        // 百旺税控盘
        DZZP = EinvoiceCommon, DZZYZP = EinvoiceSpecial, PTZP = PaperComon, ZYZP = PaperSpecial, JDCXSFP = PaperMotor,
        DZ_QDXX = Paper_CPY_DZPT, JS_QDXX = Paper_CPY_JSFP, PT_QDXX = Paper_CPY_PT, ZY_QDXX = Parper_CPY_ZY, JSFP = Parper_ZZPT_JP, ESCXSFP = PaperESC,
        // 航信金税盘
        DZZY = EinvoiceSpecial, PT = PaperComon, ZY = PaperSpecial, JDC = PaperMotor,
        CPYDZZP = Paper_CPY_DZPT, CPYJS = Paper_CPY_JSFP, CPYPT = Paper_CPY_PT, CPYZY = Parper_CPY_ZY, JS = Parper_ZZPT_JP, ESC = PaperESC,
        // UKey
        FP_ZZS_DZZP = EinvoiceCommon, FP_DZZY = EinvoiceSpecial, FP_ZZS_PT = PaperComon, FP_ZZS_ZY = PaperSpecial, FP_JDC = PaperMotor,
        /// <summary>
        /// Aliases add names, not values: FPLX.FP_ZZS_ZY == FPLX.PaperSpecial == (FPLX)4, and
        /// Enum.Parse(typeof(FPLX), "FP_JSFP") yields 12.
        /// </summary>
        FP_CPY_DZ = Paper_CPY_DZPT, FP_CPY_JS = Paper_CPY_JSFP, FP_CPY_PT = Paper_CPY_PT, FP_CPY_ZY = Parper_CPY_ZY, FP_JSFP = Parper_ZZPT_JP,
        // 航信服务器版（按所走通道）
        FPLX_ZZSZYFP = EinvoiceCommon, FPLX_ZZSPTFP = PaperComon, FPLX_ZZSHYFP = PaperSpecial, FPLX_JDCSCFP = PaperMotor,
        FPLX_CPYZYFP = Parper_CPY_ZY, FPLX_JSFP = Parper_ZZPT_JP, FPLX_ESCFP = PaperESC,
        // 业务代码
        Elec = EinvoiceCommon, 增值发票 = EinvoiceCommon, PTFPQD = PaperComon, 增值税普通发票 = PaperComon, ZZSDZCPFPQD = PaperSpecial, ZYFP = PaperSpecial,
        增值税专用发票 = PaperSpecial, 机动车发票 = PaperMotor, 卷式发票 = Parper_ZZPT_JP, 二手车发票 = PaperESC
    }
}
