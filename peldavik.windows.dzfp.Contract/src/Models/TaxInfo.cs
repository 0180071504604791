/*
 * Pairs a Name string with a Url string; neither is validated.
 */
namespace peldavik.windows.dzfp.Contract.Models
{
    public class TaxInfo
    {
        public string Name { get; set; }
        public string Url { get; set; }
    }
}
