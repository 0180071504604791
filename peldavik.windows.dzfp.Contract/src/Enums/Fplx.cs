/*
 * Maps invoice-type code strings to display names, to an InvoiceType value, and to three-digit
 * codes. The constants hold the same numbers as the FPLX enum but as strings, so callers pass "4"
 * rather than FPLX.PaperSpecial. Each switch compares the text exactly against these constants, so
 * " 4" or "04" match no case and fall to the default branch.
 */
using YYTC;

namespace peldavik.windows.dzfp.Contract.Enums
{
    /// <summary>
    /// 发票类型
    /// </summary>
    public class Fplx
    {
        /// <summary>
        /// 发票类型_增值税电子普通发票
        /// </summary>
        public const string EinvoiceCommon = "1";

        /// <summary>
        /// 发票类型_增值税电子专用发票
        /// </summary>
        public const string EinvoiceSpecial = "2";

        /// <summary>
        /// 发票类型_增值税普通发票
        /// </summary>
        public const string PaperComon = "3";

        /// <summary>
        /// 发票类型_增值税专用发票
        /// </summary>
        public const string PaperSpecial = "4";

        /// <summary>
        /// 发票类型_机动车发票
        /// </summary>
        public const string PaperMotor = "5";

        /// <summary>
        /// 发票类型_成品油卷式发票
        /// </summary>
        public const string Paper_CPY_JSFP = "9";

        /// <summary>
        /// 发票类型_成品油电子普通发票
        /// </summary>
        public const string Paper_CPY_DZPT = "8";

        /// <summary>
        /// 发票类型_成品油增值税普通发票
        /// </summary>
        public const string Paper_CPY_PT = "10";

        /// <summary>
        /// 发票类型_成品油增值税专用发票
        /// </summary>
        public const string Parper_CPY_ZY = "11";

        /// <summary>
        /// Code 12 is named only in GetNameOfFplx; both converters send it to their default branch.
        /// </summary>
        public const string Parper_ZZPT_JP = "12";

        public const string PaperESC = "15";

        /// <summary>
        /// Returns the Chinese display name for a code. A null or unlisted code falls to default
        /// and yields 未知. "401" is matched as a literal that has no constant, so
        /// GetNameOfFplx("401") returns 红字信息表.
        /// </summary>
        public static string GetNameOfFplx(string fplx)
        {
            switch (fplx)
            {
                case EinvoiceCommon:
                    return "增值税电子普通发票";
                case EinvoiceSpecial:
                    return "增值税电子专用发票";
                case PaperComon:
                    return "增值税普通发票";
                case PaperSpecial:
                    return "增值税专用发票";
                case PaperMotor:
                    return "机动车销售统一发票";
                case Paper_CPY_DZPT:
                    return "增值税电子普通发票(成品油)";
                case Paper_CPY_JSFP:
                    return "增值税卷式发票(成品油)";
                case Paper_CPY_PT:
                    return "增值税普通发票(成品油)";
                case Parper_CPY_ZY:
                    return "增值税专用发票(成品油)";
                case Parper_ZZPT_JP:
                    return "增值税普通发票(卷式)";
                case PaperESC:
                    return "二手车销售统一发票";
                case "401":
                    return "红字信息表";
                default:
                    return "未知";
            }
        }

        /// <summary>
        /// Every branch assigns iv, so only the switch decides the result. Codes 2, 9, 12, 401 and
        /// null come back as InvoiceType.Unknown. For example, "8" shares the branch of "1" and
        /// gives ElecticInovice.
        /// </summary>
        public static InvoiceType ConvertToHXoffilneType(string fplx)
        {
            InvoiceType iv = InvoiceType.InvoiceSpecial;
            switch (fplx)
            {
                case EinvoiceCommon:
                case Paper_CPY_DZPT:
                    iv = InvoiceType.ElecticInovice;
                    break;
                
                case Paper_CPY_PT:
                case PaperComon:
                    iv = InvoiceType.InvoiceNormal;
                    break;
				case PaperSpecial:
                case Parper_CPY_ZY:
                    iv = InvoiceType.InvoiceSpecial;
                    break;
                case PaperMotor:
                    iv = InvoiceType.InvoiceMotored;
                    break;
				case PaperESC:
                    iv = InvoiceType.InvoiceOfESC;
                    break;
                default:
                    iv = InvoiceType.Unknown;
                    break;
            }

            return iv;
        }

        /// <summary>
        /// Groups codes onto four outputs: "10" and "3" both give "007", and "11" and "4" both give
        /// "004". Codes outside the cases, such as "2", "9", "12" and "15", return string.Empty, so
        /// callers must check for an empty result before using it.
        /// </summary>
        public static string ConvertToBWInoviceType(string fplx)
        {
            string invoiceType = string.Empty;
            switch (fplx)
            {
                case EinvoiceCommon:
                case Paper_CPY_DZPT:
                    invoiceType = "026";
                    break;
                case Paper_CPY_PT:
                case PaperComon:
                    invoiceType = "007";
                    break;
                case Parper_CPY_ZY:
                case PaperSpecial:
                    invoiceType = "004";
                    break;
                case PaperMotor:
                    invoiceType = "005";
                    break;
                default:
                    break;
            }

            return invoiceType;
        }
    }
}
