namespace peldavik.windows.dzfp.Common.Helpers
{
    /// <summary>
    /// 开票软件类型
    /// </summary>
    public enum equipmentType
    {
        /// <summary>
        /// 企业版
        /// </summary>
        QiYe,
        /// <summary>
        /// 个人版
        /// </summary>
        GeRen
    }
}
