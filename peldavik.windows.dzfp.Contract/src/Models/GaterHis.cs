/*
 * Holds four strings, Fpdm, Fphm, Fplx and Kprq, with no parsing or padding.
 */
namespace peldavik.windows.dzfp.Contract.Models
{
    public class GaterHis
    {
        public string Fpdm { get; set; }
        public string Fphm { get; set; }
        public string Fplx { get; set; }
        public string Kprq { get; set; }
    }
}
