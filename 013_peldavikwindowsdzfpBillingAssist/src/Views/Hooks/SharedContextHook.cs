using System;
using System.Linq;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Net.Rest;

namespace peldavik.windows.dzfp.BillingAssistant.Views.Hooks
{
    public class SharedContextHook : LifeCycleEvent
    {
        /// <summary>
        /// Context must be a BillingstationResult; any other type makes the cast throw. With three
        /// billing stations, the description is "开票点数量-3".
        /// </summary>
        public void OnInitInvoiceSetting(LifeCycleArgs args)
        {
            var billingstations = (BillingstationResult)args.Context;
            com.peldavik.fp.BreakLib.Client.SharedContext.Instance.CorpId = billingstations.Corpid;
            var corpDescription = string.Format("开票点数量-{0}", billingstations.Billingstations.Count);
            com.peldavik.fp.BreakLib.Client.SharedContext.Instance.CorpDescription = corpDescription;

        }

        public void OnSwitchBillStation(LifeCycleArgs args)
        {
            // Context must be non-null; its ToString() becomes the working tax code.
            com.peldavik.fp.BreakLib.Client.SharedContext.Instance.WorkingTaxCode = args.Context.ToString();
        }

    }
}
