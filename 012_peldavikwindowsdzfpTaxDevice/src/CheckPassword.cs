namespace peldavik.windows.dzfp.TaxDevice
{

    /// <summary>
    /// Device-independent result of a password check; wrapper results are mapped onto these values.
    /// </summary>
    public enum CheckPassword
    {
        /// <summary>
        /// 口令为空
        /// </summary>
        Empty_error,
        /// <summary>
        /// 口令输入错误
        /// </summary>
        Passwrod_error,
        /// <summary>
        /// 未知错误
        /// </summary>
        Error_unknown,
        /// <summary>
        /// 校验成功
        /// </summary>
        Sussess

    }
}
