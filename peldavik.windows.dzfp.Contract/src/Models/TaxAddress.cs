/*
 * Address and port pair, with the port kept as a string rather than a number.
 */
namespace peldavik.windows.dzfp.Contract.Models
{
    public class TaxAddress
    {
        public string Address { get; set; }
        public string Port { get; set; }
    }
}
