/*
 * Reports service state changes: each of the four service events creates a new StatusReportClient
 * and sends the matching notification, while the bill-station events keep the base class's empty
 * behavior.
 */
using com.peldavik.fp.BreakLib;

namespace peldavik.windows.dzfp.BillingAssistant.Views.Hooks
{
    public class StatusReportHook : LifeCycleEvent
    {
        public override void OnServiceOnline(LifeCycleArgs args)
        {
            // The args are not used.
            new StatusReportClient().NotifyOnline();
            
        }

        public override void OnServiceWorking(LifeCycleArgs args)
        {
            new StatusReportClient().NotifyWorking();
        }

        public override void OnServiceStoped(LifeCycleArgs args)
        {
            new StatusReportClient().NotifyStoped();
        }

        public override void OnServiceOffline(LifeCycleArgs args)
        {
            new StatusReportClient().NotifyOffline();
           
        }
    }
}
