namespace peldavik.windows.dzfp.Net.MQ
{
    /// <summary>
    /// 回传结果的 InvoiceType / Context.type（名称即报文中的值）
    /// </summary>
    public enum InvoiceReturnResultEnum
    {
        EInvoice,
        MoPrint,
        PrintTicket,
        Success,
        Fail,
        GetCurFpInfo,
        INVOICE_TYPE,
        InquiryUploadRedInfo,
        UPLOADREDINFO,
        DOWNLOADREDINFO,
        DOWNLOADREDINFOBYTIME,
        UndoRedInfo
    }
}
