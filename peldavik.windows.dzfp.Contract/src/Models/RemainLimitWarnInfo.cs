/*
 * Remaining-limit warning settings: an enabled flag and one taxMech item with nsrsbh, taxMechCode,
 * invoiceType and remainLimit. A static helper turns invoiceType into a display label.
 */
using Newtonsoft.Json;

namespace peldavik.windows.dzfp.Contract.Models
{
    public class RemainLimitWarnInfo
    {
        /// <summary>
        /// enabled is text, so callers compare strings rather than a bool.
        /// </summary>
        [JsonProperty("enabled")]
        public string enabled { get; set; }
        /// <summary>
        /// The taxMech key holds a single object, not an array.
        /// </summary>
        [JsonProperty("taxMech")]
        public RemainLimitWarnInfoItem taxmechItemes { get; set; }
    }

    public class RemainLimitWarnInfoItem
    {
        [JsonProperty("nsrsbh")]
        public string nsrsbh { get; set; }
        [JsonProperty("taxMechCode")]
        public string taxMechCode { get; set; }
        [JsonProperty("invoiceType")]
        public int invoiceType { get; set; }
        [JsonProperty("remainLimit")]
        public int remainLimit { get; set; }

        /// <summary>
        /// Maps the invoiceType codes 1 to 4 and 8 to 12 to their own labels. Any other value, for
        /// example 0, 5 or 7, falls to the default label, so new codes need a case here.
        /// </summary>
        public static string getTypeName(int invoicetype)
        {
            switch (invoicetype)
            {
                case 1:
                    return "增值税电子普通发票";
                case 2:
                    return "增值税电子专用发票";
                case 3:
                    return "增值税普通发票";
                case 4:
                    return "增值税专用发票";
                case 8:
                    return "增值税电子普通发票(成品油)";
                case 9:
                    return "增值税卷式发票(成品油)";
                case 10:
                    return "增值税普通发票(成品油)";
                case 11:
                    return "增值税专用发票(成品油)";
                case 12:
                    return "增值税普通发票(卷式)";
                default:
                    return "未知";
            }
        }

    }
}
