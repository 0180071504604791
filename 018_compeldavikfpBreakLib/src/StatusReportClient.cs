// Stand-in for the in-house client status library com.peldavik.fp.BreakLib (not in the repo): the
// status server can't be had, so each report is written to the trace output with the shared context.
using System.Diagnostics;
using com.peldavik.fp.BreakLib.Client;

namespace com.peldavik.fp.BreakLib
{
    public class StatusReportClient
    {
        public void NotifyOnline() { Report("online"); }

        public void NotifyWorking() { Report("working"); }

        public void NotifyStoped() { Report("stoped"); }

        public void NotifyOffline() { Report("offline"); }

        private static void Report(string status)
        {
            var c = SharedContext.Instance;
            Trace.WriteLine($"client status {status}: corp={c.CorpId} user={c.UserId} taxcode={c.WorkingTaxCode} version={c.ClientVersion}");
        }
    }
}
