/*
 * Pair of password strings, TaxPWD and CaPassword, held as plain properties.
 */
namespace peldavik.windows.dzfp.Contract.Models
{
    public class TaxcardPWDSetting
    {
        public string TaxPWD { get; set; }
        public string CaPassword { get; set; }
    }
}
