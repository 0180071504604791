/*
 * Holds a shared constant for the invoice medium code.
 */
namespace peldavik.windows.dzfp.Common
{
    public static class Common
    {
        /// <summary>
        /// 发票介质：电子发票（纸质为"1"）
        /// </summary>
        public const string Dzfp = "0";
    }
}
