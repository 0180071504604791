namespace peldavik.windows.dzfp.Contract.Enums
{
    /// <summary>
    /// 开票类型
    /// </summary>
    public class Kplx
    {
        /// <summary>
        /// 蓝字发票
        /// </summary>
        public const string Blue = "0";

        /// <summary>
        /// 红字发票
        /// </summary>
        public const string Red = "1";
    }
}
