using System;
using System.Collections.Generic;

namespace peldavik.windows.dzfp.Common
{
    /// <summary>
    /// 后台（数据库、业务、库存）与界面之间的通知。
    /// 界面在主页打开后挂上处理方法；挂上之前调用也不会出错（默认什么都不做）。
    /// </summary>
    public static class NoticeEventClass
    {
        /// <summary>
        /// 输出通道收到的开票指令（{"context":..., "data":...}），交给与MQ相同的入口处理
        /// </summary>
        public static Action<Dictionary<string, object>> ConsumerReceived = msg => { };

        /// <summary>
        /// 开票申请/历史有变化，刷新界面列表
        /// </summary>
        public static Action RefreshInvoice = () => { };

        /// <summary>
        /// 代码号码预览类型改变后，重启预览推送
        /// </summary>
        public static Action RestartPreviewMonitor = () => { };

        /// <summary>
        /// 重启token监控
        /// </summary>
        public static Action RestartTokenMonitor = () => { };

        /// <summary>
        /// 弹出提示消息（消息，标题）
        /// </summary>
        public static Action<string, string> ShowPopMsg = (msg, title) => { };

        /// <summary>
        /// 停止所有服务并提示原因
        /// </summary>
        public static Action<string> StopServices = msg => { };

        /// <summary>
        /// 开票后打印失败时置为true，表示需要停止服务
        /// </summary>
        public static bool ShouldStopService { get; set; }
    }
}
