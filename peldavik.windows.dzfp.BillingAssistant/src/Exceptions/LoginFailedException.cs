/*
 * Exception thrown when a login attempt fails; the message given becomes both Message and
 * ExceptionMsg, so either can be shown to the user.
 */
using System;

namespace peldavik.windows.dzfp.BillingAssistant.Exceptions
{
    /// <summary>
    /// 登录失败（服务端返回错误）
    /// </summary>
    public class LoginFailedException : Exception
    {
        /// <summary>
        /// 显示给用户的错误信息
        /// </summary>
        public string ExceptionMsg { get; }

        public LoginFailedException(string title, string message) : base(message)
        {
            ExceptionMsg = message;
        }
    }
}
