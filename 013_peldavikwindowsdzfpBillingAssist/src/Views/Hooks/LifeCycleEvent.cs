namespace peldavik.windows.dzfp.BillingAssistant.Views.Hooks
{
    /// <summary>
    /// Every method body is empty, so an instance of this class itself does nothing on any call.
    /// </summary>
    public class LifeCycleEvent
    {
        public void OnFetchBillStations(LifeCycleArgs args)
        {

        }

        public void OnSwitchBillStation(LifeCycleArgs args)
        {

        }
        /// <summary>
        /// Called on service online
        /// </summary>
        /// <param name="args">Lifecycle args</param>
        public void OnServiceOnline(LifeCycleArgs args)
        {

        }

        /// <summary>
        /// Called on service working
        /// </summary>
        /// <param name="args">Lifecycle args</param>
        public void OnServiceWorking(LifeCycleArgs args)
        {

        }

        /// <summary>
        /// Called on service stopped
        /// </summary>
        /// <param name="args">Lifecycle args</param>
        public void OnServiceStoped(LifeCycleArgs args)
        {

        }

        /// <summary>
        /// Called on service offline.
        /// </summary>
        /// <param name="args">Lifecycle args</param>
        public void OnServiceOffline(LifeCycleArgs args)
        {

        }

    }
}
