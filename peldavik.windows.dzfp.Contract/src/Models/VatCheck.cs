/*
 * Holds taxNo together with its taxStatus and vatMethod, all as strings.
 */
namespace peldavik.windows.dzfp.Contract.Models
{
    public class VatCheck
    {
        public string taxNo { get; set; }
        public string taxStatus { get; set; }
        public string vatMethod { get; set; }
    }
}
