/*
 * Starts and stops the client's background services as one unit. The constructor routes messages
 * from NoticeEventClass to Received, registers the status hook and links repair-monitor changes to
 * DataRepair. Start wraps the RabbitMQ service and the other listeners in a CompositeService. Only
 * when its Start returns true does it start the monitors, resend failed replies and fire the
 * online hook. Stop reverses this and fires the stopped hook, and does nothing unless Start
 * succeeded.
 */
using System.Collections.Generic;
using peldavik.windows.dzfp.BillingAssistant.Views.Hooks;
using peldavik.windows.dzfp.Business;
using peldavik.windows.dzfp.Business.IM;
using peldavik.windows.dzfp.Business.Receive;
using peldavik.windows.dzfp.Business.Service;
using peldavik.windows.dzfp.Common;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Interfaces;
using peldavik.windows.dzfp.Monitor.monitor;
using peldavik.windows.dzfp.Net.MQ;

namespace peldavik.windows.dzfp.BillingAssistant
{
    /// <summary>
    /// 登录后的后台服务：MQ接收、主IM与开票输出IM、开票结果文件监听、token监控、数据修复监控、代码号码预览推送、失败回返消息重发
    /// </summary>
    public class BackgroundServices
    {
        /// <summary>
        /// MQ与输出通道的指令共用一个接收入口（同一流水号的去重在其中）
        /// </summary>
        private readonly ReceiveMsgFactory receiver = new ReceiveMsgFactory();
        private readonly TokenMonitor tokenMonitor = new TokenMonitor();
        private readonly RepairMonitor repairMonitor = new RepairMonitor();
        private readonly PreviewMonitor previewMonitor = new PreviewMonitor();
        private readonly SendReturnMsgByHttp sendReturnMsg = new SendReturnMsgByHttp();
        private readonly CompositeHooks hooks = new CompositeHooks();
        /// <summary>
        /// Replaced on each Start call and null until the first one.
        /// </summary>
        private CompositeService services;

        public bool IsRunning { get; private set; }

        /// <summary>
        /// Before the first Start there is nothing to report, so each read returns a new empty
        /// list.
        /// </summary>
        public List<string> ErrorMsg => services?.ErrorMsg ?? new List<string>();

        public BackgroundServices()
        {
            // One handler serves both the messages pushed through NoticeEventClass and those from
            // the RabbitMqService created in Start.
            NoticeEventClass.ConsumerReceived = Received;
            hooks.Append(new StatusReportHook());
            // Any property change on the repair monitor runs a repair, whichever property changed.
            repairMonitor.PropertyChanged += (s, e) => DataRepair.DoRepair();
        }

        public bool Start()
        {
            var mq = new RabbitMqService(Received);
            // Both file listener services are given this same RabbitMqService instance.
            services = new CompositeService(new List<IService>
            {
                mq,
                new InstantMessageService(),
                new OutPutInstantMessageService(AppConfigHelper.GetInstance().Setting?.EquipmentCodeList),
                new EinvoiceFileListenerService(mq),
                new PaperFileListenerService(mq)
            });
            IsRunning = services.Start();
            if (!IsRunning)
            {
                // 启动失败的原因在 ErrorMsg 中；已启动的服务（如队列接收）再停掉，监控、重发和上线通知都不启动
                services.Stop();
                return false;
            }
            tokenMonitor.Start();
            // The restart delegates are assigned only after their monitors have started.
            NoticeEventClass.RestartTokenMonitor = tokenMonitor.Restart;
            repairMonitor.Start();
            previewMonitor.Start();
            NoticeEventClass.RestartPreviewMonitor = previewMonitor.Restart;
            sendReturnMsg.Do();
            hooks.OnServiceOnline(LifeCycleArgs.Empty);
            return true;
        }

        /// <summary>
        /// 指令交给接收入口；开票后打印失败时停止服务，以免后面的发票没有纸质联
        /// </summary>
        private void Received(Dictionary<string, object> messageObj)
        {
            receiver.Consumer_Received(messageObj);
            if (NoticeEventClass.ShouldStopService)
            {
                // The flag is cleared before StopServices is called, so one print failure causes a
                // single stop.
                NoticeEventClass.ShouldStopService = false;
                NoticeEventClass.StopServices("发票打印失败，服务已停止，请检查打印机后重新启动服务");
            }
        }

        public void Stop()
        {
            // A failed or never-run Start leaves IsRunning false, which makes Stop a no-op.
            if (!IsRunning)
            {
                return;
            }
            services.Stop();
            tokenMonitor.Stop();
            repairMonitor.Stop();
            previewMonitor.Stop();
            sendReturnMsg.Stop();
            IsRunning = false;
            // The stopped hook fires last, after every service and monitor has been stopped.
            hooks.OnServiceStoped(LifeCycleArgs.Empty);
        }
    }
}
