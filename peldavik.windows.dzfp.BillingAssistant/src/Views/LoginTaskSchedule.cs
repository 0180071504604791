/*
 * Tries login functions one after another until one of them returns a result. Callers chain
 * Append, Done and Error, then call Start, which runs the functions in the order they were
 * appended.
 */
using System;
using System.Collections.Generic;
using peldavik.windows.dzfp.Net.Rest;

namespace peldavik.windows.dzfp.BillingAssistant.Views
{
    /// <summary>
    /// 登录计划任务，用来顺序访问多个Url
    /// </summary>
    class LoginTaskSchedule
    {
        List<Func<peldavik.windows.dzfp.Net.Rest.LoginResult>> loginProcessList = new List<Func<peldavik.windows.dzfp.Net.Rest.LoginResult>>();

        /// <summary>
        /// 登录成功后的处理函数 
        /// </summary>
        private Action<LoginResult> OnTokenFetched;

        /// <summary>
        /// 登录出错后的处理函数
        /// </summary>
        private Action<Exception> onLoginError;
        public LoginTaskSchedule Append(Func<peldavik.windows.dzfp.Net.Rest.LoginResult> loginProcess)
        {
            // Null functions are skipped, so the chain continues.
            if (loginProcess == null)
                return this;
            loginProcessList.Add(loginProcess);
            return this;
        }

        public LoginTaskSchedule Done(Action<LoginResult> onSuccess)
        {
            OnTokenFetched = onSuccess;
            return this;
        }



        public LoginTaskSchedule Error(Action<Exception> onError)
        {
            onLoginError = onError;
            return this;
        }

        /// <summary>
        /// A null result moves on to the next function, and if every function returns null, neither
        /// callback runs. For example, with three functions where the second returns a result, the
        /// third never runs.
        /// </summary>
        public void Start()
        {
            foreach (var loginProcess in loginProcessList)
            {
                try
                {
                    LoginResult loginResult = loginProcess();
                    if (loginResult != null)
                    {
                        OnTokenFetched?.Invoke(loginResult);
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // Without an Error handler the exception propagates and later functions are
                    // not tried; with a handler, it runs and Start stops.
                    if (onLoginError == null)
                        throw;
                    onLoginError(ex);
                    return;
                }
            }
        }

    }
}
