namespace peldavik.windows.dzfp.Net.MQ
{
    /// <summary>
    /// 开票等业务的回传结果
    /// </summary>
    public class InvoiceReturnResult
    {
        /// <summary>
        /// "0000" 成功
        /// </summary>
        public string Code { get; set; }

        public string Msg { get; set; }

        /// <summary>
        /// 返回报文
        /// </summary>
        public string Content { get; set; }

        public string InvoiceType { get; set; }
    }
}
