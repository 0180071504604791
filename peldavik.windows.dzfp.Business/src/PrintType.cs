
/*
 * Names two print modes: Single is 0, Batch is 1.
 */
namespace peldavik.windows.dzfp.Business
{
    public enum PrintType
    {
        Single = 0,
        Batch = 1
    }
}
