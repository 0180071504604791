using peldavik.windows.dzfp.Net.Rest;

namespace peldavik.windows.dzfp.BillingAssistant.Views.Hooks
{
    public class SharedContextHook : LifeCycleEvent
    {
        /// <summary>
        /// Context is the billing-station reply (JSON object) of the platform. With three
        /// billing stations, the description is "开票点数量-3".
        /// </summary>
        public override void OnFetchBillStations(LifeCycleArgs args)
        {
            var billingstations = ((Newtonsoft.Json.Linq.JObject)args.Context).ToObject<BillingstationResult>();
            com.peldavik.fp.BreakLib.Client.SharedContext.Instance.CorpId = billingstations.Corpid;
            var corpDescription = string.Format("开票点数量-{0}", billingstations.Billingstations.Count);
            com.peldavik.fp.BreakLib.Client.SharedContext.Instance.CorpDescription = corpDescription;

        }

        public override void OnSwitchBillStation(LifeCycleArgs args)
        {
            // Context must be non-null; its ToString() becomes the working tax code.
            com.peldavik.fp.BreakLib.Client.SharedContext.Instance.WorkingTaxCode = args.Context.ToString();
        }

    }
}
