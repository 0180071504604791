namespace peldavik.windows.dzfp.BillingAssistant.Views.Hooks
{
    public class LifeCycleArgs
    {
        /// <summary>
        /// The context object
        /// </summary>
        public object Context { get; set; }
        /// <summary>
        /// An empty context
        /// </summary>
        public static LifeCycleArgs Empty
        {
            // Each read returns a new instance, so setting Context on one does not affect another.
            get
            {
                return new LifeCycleArgs
                {
                    Context = null
                };
            }
        }
    }
}
