using System.ComponentModel;

namespace peldavik.windows.dzfp.Contract.Models
{
    /// <summary>
    /// These numbers match the string codes in Enums.Fplx, so a cast and ToString give the same
    /// code. Red_Info is 16 here, but Fplx names the red-letter form "401".
    /// </summary>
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
        /// Values 6, 7, 13 and 14 are not defined, so casts from those numbers give unnamed values.
        /// </summary>
        [Description("二手车销售统一发票")]
        PaperESC = 15,

        [Description("红字信息表")]
        Red_Info = 16
    }
}
