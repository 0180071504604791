/*
 * Four outcomes of a password check, plus alias names. Each alias has the same underlying value as
 * the member it names, so equality tests across the two spellings succeed.
 */
namespace peldavik.windows.dzfp.TaxDevice
{

    public enum CheckPassword
    {
        /// <summary>
        /// 口令为空
        /// </summary>
        Empty_error,
        /// <summary>
        /// 口令输入错误
        /// </summary>
        Passwrod_error,
        /// <summary>
        /// 未知错误
        /// </summary>
        Error_unknown,
        /// <summary>
        /// 校验成功
        /// </summary>
        Sussess,

        // 界面代码使用的别名
        EMPTY_PWD = Empty_error,
        /// <summary>
        /// Because each alias shares a value with its target, Enum.ToString may print either name
        /// for the same value.
        /// </summary>
        PWD_ERR = Passwrod_error,
        LOGIN_ERR = Error_unknown,
        SUCCESS = Sussess,
        /// <summary>
        /// A second alias set over the same four values: CERT_PASSWORD_OK equals SUCCESS and
        /// Sussess, so one switch cannot list two of these as separate cases.
        /// </summary>
        CERT_PASSWORD_EMPTY = Empty_error,
        CERT_PASSWORD_ERROR = Passwrod_error,
        CERT_PASSWORD_OCX_NULL = Error_unknown,
        CERT_PASSWORD_OK = Sussess

    }
}
