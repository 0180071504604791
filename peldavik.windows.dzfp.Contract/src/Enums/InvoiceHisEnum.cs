/*
 * Status values for invoice history records, covering 版式文件, 作废, 打印, 查询 and 红字信息表 steps, followed
 * by English-named print, revoke and undo states declared after them.
 */
namespace peldavik.windows.dzfp.Contract.Enums
{
    /// <summary>
    /// 开票历史状态
    /// </summary>
    public enum InvoiceHisEnum
    {
        正在生成版式文件 = 0,

        开票完成 = 1,

        /// <summary>
        /// From here on the values are implicit and count up from 2, so inserting or reordering a
        /// member renumbers every member below it.
        /// </summary>
        生成版式文件失败,

        正在作废,

        已作废,

        作废失败,

        正在打印,

        已发送打印,

        发送打印请求失败,

        正在查询,

        已查询,
        
        查询结束,

        //红字相关
        正在上传红字信息表,

        已上传红字信息表,

        上传红字信息表失败,

        正在下载购方红字信息表,

        下载购方红字信息表成功,

        下载购方红字信息表失败,

        正在撤销红字信息表,

        撤销红字信息表成功 ,

        撤销红字信息表失败,

        已撤销红字信息表,

        Init,
        NormalAbnormal,
        Success,
        Fail,

        PRINTING,
        PRINTED,
        PRINT_FAILED,

        REVOKING,
        REVOKED,
        REVOKE_FAILED,

        红字信息表申请中,
        红字信息表申请成功,
        红字信息表申请失败,
        红字信息表下载中,
        红字信息表下载成功,
        红字信息表下载失败,

        InqueueUndoRedInfo,
        FinishedUndoRedInfo,
        UndoRedInfoFailed,
    }
}
