namespace peldavik.windows.dzfp.Net.MQ
{
    /// <summary>
    /// Context.type 的取值（名称即报文中的值）
    /// </summary>
    public enum ContextEnum
    {
        // 收到的指令
        NewInvoice,
        ReturnMessage,
        InvalidInvoice,
        GatherEinvoice,
        FPStock,
        PrintPreview,
        GetFPHMDM,
        FPInventory,
        RemainLimitRiskWarn,
        REDINFO,
        GetFpHmDmV2,
        DOWNLOADXXB,
        DOWNLOADXXBBYTime,
        UpdatePreviewMonitor,
        UndoRedinfo,
        PrintBatchList,

        // 回传的结果
        InvoiceReturnResult,
        InvoiceResult,
        Invoice,
        InventoryOutHandle,
        GetCurFpInfo,
        HmDmV2,
        FPDY,
        Notice
    }
}
