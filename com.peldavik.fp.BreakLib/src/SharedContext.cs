/*
 * Holds one process-wide, mutable set of client details in public fields. StatusReportClient reads
 * the current values each time it reports.
 */
namespace com.peldavik.fp.BreakLib.Client
{
    /// <summary>
    /// 客户端状态上报的共享上下文：登录后由程序填写，上报时带上
    /// </summary>
    public class SharedContext
    {
        public static SharedContext Instance { get; } = new SharedContext();

        public string ApiBaseUrl;
        public string ClientVersion;
        public string CorpId;
        public string CorpDescription;
        public string TaxDeviceType;
        public string UserId;
        public string WorkingTaxCode;
    }
}
