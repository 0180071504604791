/*
 * Declares shared types: a four-valued password-check result, the handler signature for operation
 * events, and a struct pairing an invoice type code with an invoice number.
 */
namespace DranoRia
{
    public enum CheckPasswordResult
    {
        Error_Skpkl,
        Error_CertPassword,
        Error_Unknown,
        Error_Success
    }

    public delegate void OperateEventHandler(object sender, OperateEventArgs e);

    public struct InvCodeNum
    {
        /// <summary>
        /// 发票类型代码
        /// </summary>
        public string InvTypeCode;
        /// <summary>
        /// 领取的发票号（每次领取一个发票号目前固定为1）
        /// </summary>
        public string InvNum;
    }
}
