using System;
using NLog;

namespace peldavik.windows.dzfp.Contract.Event
{
    /// <summary>
    /// 插件登陆事件,PreLogon,OnLogon
    /// </summary>
    public class LogonEvent
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        ///  preLogin
        /// </summary>
        /// <returns></returns>
        public delegate bool PreLogon();

        /// <summary>
        /// Logined
        /// </summary>
        /// <returns></returns>
        public delegate bool OnLogon();

        /// <summary>
        /// preLoginEvent
        /// </summary>
        public PreLogon PreLogonEvent;

        /// <summary>
        /// loginedEvent
        /// </summary>
        public OnLogon OnLogonEvent;

        /// <summary>
        /// 构造函数
        /// </summary>
        public LogonEvent()
        {
            // These default handlers keep both chains non-empty, so GetInvocationList in DoLogon
            // never runs on a null delegate unless a caller assigns null.
            PreLogonEvent += this.perLogon;
            OnLogonEvent += this.onLogon;
        }

        /// <summary>
        /// 预登录
        /// </summary>
        /// <returns></returns>
        private bool perLogon()
        {
            return true;
        }

        /// <summary>
        /// 登录成功后
        /// </summary>
        /// <returns></returns>
        private bool onLogon()
        {
            return true;
        }

        /// <summary>
        /// DoLogon
        /// </summary>
        /// <returns>是否登录成功</returns>
        public bool DoLogon()
        {
            try
            {
                // Pre-logon hooks run in registration order, and the first one returning false
                // stops the chain and the logon.
                foreach (PreLogon prelgEvent in PreLogonEvent.GetInvocationList())
                    if (!prelgEvent())
                        return false;

                // Logon hooks run only after every pre-logon hook returned true, and the first
                // false again stops the chain.
                foreach (OnLogon logEvent in OnLogonEvent.GetInvocationList())
                    if (!logEvent())
                        return false;
            }
            catch(Exception e)
            {
                // Any exception is logged and swallowed, and the logon
                // counts as failed.
                logger.Error("Message: " + e.Message + Environment.NewLine + "StackTrace: " + e.StackTrace + Environment.NewLine + "InnerException: " + (e.InnerException == null ? "" : e.InnerException.ToString()));
                return false;
            }

            // True when every hook returned true.
            return true;
        }

        
    }
}
