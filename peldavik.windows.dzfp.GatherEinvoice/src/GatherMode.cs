/*
 * Enumerations for how gathering is triggered and for the tax service's state.
 */
namespace peldavik.windows.dzfp.GatherEinvoice
{
    public enum GatherMode
    {
        RegularTime,
        ByClick
    }
    public enum ChinaTaxServiceStatus
    {
        NoService,
        Running,
        UnRuning
    }
}
