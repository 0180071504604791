namespace peldavik.windows.dzfp.Contract.Event
{
    /// <summary>
    /// 事件管理器,COM组件使用此类操作plugIn事件。
    /// </summary>
    public class EventMgr
    {
        /// <summary>
        /// 事件管理器全局静态变量
        /// </summary>
        public static EventMgr GEventMgr = null;
        /// <summary>
        /// 登陆事件
        /// </summary>
        public LogonEvent loginEvent = null;
        /// <summary>
        /// 构造函数
        /// </summary>
        public EventMgr()
        {
            // Every manager owns its own logon hook chain, so plugins must register on the
            // instance they get here.
            loginEvent = new LogonEvent();
        }

        /// <summary>
        /// 获取事件管理器实例.
        /// </summary>
        /// <returns>事件管理器实例.</returns>
        public static EventMgr GetInstance()
        {
            // Lazily creates one shared instance on first call. The null check is not locked, so
            // two threads calling at once can each create one.
            if (null == GEventMgr)
            {
                GEventMgr = new EventMgr();
            }
            return GEventMgr;
        }
    }
}
