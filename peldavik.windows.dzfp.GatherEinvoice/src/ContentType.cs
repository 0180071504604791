/*
 * Shared string constants for a gbk charset fragment and UTF-8.
 */
namespace peldavik.windows.dzfp.GatherEinvoice
{
    sealed class ContentType
    {
        public static readonly string GBK = "charset=gbk";
        public static readonly string UTF8 = "UTF-8";
    }
}
