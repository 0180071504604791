// Stand-in for the HX tax card wrapper YYTC (vendor assembly not in the repo): the card's invoice kinds.
namespace YYTC
{
    public enum InvoiceType
    {
        InvoiceSpecial,
        InvoiceNormal,
        InvoiceMotored,
        InvoiceOfESC,
        ElecticInovice,
        Unknown
    }
}
