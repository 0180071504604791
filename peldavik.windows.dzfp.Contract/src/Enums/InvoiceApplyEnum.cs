/*
 * Status codes for an invoice apply; the numbering jumps from CreateProcess 5 to Fail 9.
 */
namespace peldavik.windows.dzfp.Contract.Enums
{
    public enum InvoiceApplyEnum
    {
        开票中=0,
        开票失败=1,
        等待发票上传=2,
        收到开票申请=3,
        等待离线发票上传=4,
        CreateProcess=5,
        Fail=9,
    }
}
