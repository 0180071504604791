/*
 * Fans lifecycle events out to a list of LifeCycleEvent hooks. Callers register hooks through
 * either Append overload, and each override passes the same args object to every hook in turn. A
 * hook may be added more than once and then runs once per entry, and ClearAll empties the list so
 * later events reach no hook.
 */
using System.Collections.Generic;

namespace peldavik.windows.dzfp.BillingAssistant.Views.Hooks
{
    /// <summary>
    /// Forwards every event to each hook in append order. An exception from one hook stops the
    /// rest, because List.ForEach does not catch.
    /// </summary>
    public class CompositeHooks : LifeCycleEvent
    {
        /// <summary>
        /// Changing this list from inside a hook while an event is being forwarded makes
        /// List.ForEach throw InvalidOperationException.
        /// </summary>
        private List<LifeCycleEvent> hooks = new List<LifeCycleEvent>();

        public void Append(LifeCycleEvent hook)
        {
            hooks.Add(hook);
        }

        /// <summary>
        /// A null array throws at hookList.Length, while null elements are added and fail only when
        /// an event is forwarded.
        /// </summary>
        public void Append(params LifeCycleEvent[] hookList)
        {
            for(var i=0; i< hookList.Length;i++)
            {
                hooks.Add(hookList[i]);
            }
        }

        public void ClearAll()
        {
            hooks.Clear();
        }

        public override void OnFetchBillStations(LifeCycleArgs args)
        {
            hooks.ForEach(hook => hook.OnFetchBillStations(args));
        }

        public override void OnSwitchBillStation(LifeCycleArgs args)
        {
            hooks.ForEach(hook => hook.OnSwitchBillStation(args));
        }

        public override void OnServiceOnline(LifeCycleArgs args)
        {
            hooks.ForEach(hook => hook.OnServiceOnline(args));
        }

        public override void OnServiceWorking(LifeCycleArgs args)
        {
            hooks.ForEach(hook => hook.OnServiceWorking(args));
        }

        public override void OnServiceStoped(LifeCycleArgs args)
        {
            hooks.ForEach(hook => hook.OnServiceStoped(args));
        }

        public override void OnServiceOffline(LifeCycleArgs args)
        {
            hooks.ForEach(hook => hook.OnServiceOffline(args));
        }
    }
}
