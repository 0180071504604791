namespace peldavik.windows.dzfp.BillingAssistant.Views.Hooks
{
    /// <summary>
    /// Every method body is empty, so an instance of this class itself does nothing on any call.
    /// </summary>
    public class LifeCycleEvent
    {
        public virtual void OnFetchBillStations(LifeCycleArgs args)
        {

        }

        public virtual void OnSwitchBillStation(LifeCycleArgs args)
        {

        }
        /// <summary>
        /// Called on service online
        /// </summary>
        /// <param name="args">Lifecycle args</param>
        public virtual void OnServiceOnline(LifeCycleArgs args)
        {

        }

        /// <summary>
        /// Called on service working
        /// </summary>
        /// <param name="args">Lifecycle args</param>
        public virtual void OnServiceWorking(LifeCycleArgs args)
        {

        }

        /// <summary>
        /// Called on service stopped
        /// </summary>
        /// <param name="args">Lifecycle args</param>
        public virtual void OnServiceStoped(LifeCycleArgs args)
        {

        }

        /// <summary>
        /// Called on service offline.
        /// </summary>
        /// <param name="args">Lifecycle args</param>
        public virtual void OnServiceOffline(LifeCycleArgs args)
        {

        }

    }
}
