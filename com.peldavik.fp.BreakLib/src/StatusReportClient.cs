/*
 * Each Notify method passes a fixed status word to Report. Report writes it to the NLog logger,
 * together with details read from SharedContext.Instance.
 */
using NLog;
using com.peldavik.fp.BreakLib.Client;

namespace com.peldavik.fp.BreakLib
{
    /// <summary>
    /// 客户端状态上报（上线、工作中、停止、离线）：状态服务的地址不在本程序中，状态连同共享上下文写入日志
    /// </summary>
    public class StatusReportClient
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public void NotifyOnline() { Report("online"); }

        public void NotifyWorking() { Report("working"); }

        public void NotifyStoped() { Report("stoped"); }

        public void NotifyOffline() { Report("offline"); }

        private static void Report(string status)
        {
            var c = SharedContext.Instance;
            // Fields are read at call time, so anything not yet set appears empty in the line.
            // ApiBaseUrl and CorpDescription are not logged.
            logger.Info($"客户端状态 {status}: corp={c.CorpId} user={c.UserId} taxcode={c.WorkingTaxCode} device={c.TaxDeviceType} version={c.ClientVersion}");
        }
    }
}
