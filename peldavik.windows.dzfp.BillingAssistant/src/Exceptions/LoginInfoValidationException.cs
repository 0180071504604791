/*
 * Exception thrown when login input fails validation; the message given is kept as both Message
 * and ExceptionMsg for display.
 */
using System;

namespace peldavik.windows.dzfp.BillingAssistant.Exceptions
{
    /// <summary>
    /// 登录信息校验失败（输入、口令、税号授权）
    /// </summary>
    public class LoginInfoValidationException : Exception
    {
        /// <summary>
        /// 显示给用户的错误信息
        /// </summary>
        public string ExceptionMsg { get; }

        public LoginInfoValidationException(string title, string message) : base(message)
        {
            ExceptionMsg = message;
        }
    }
}
