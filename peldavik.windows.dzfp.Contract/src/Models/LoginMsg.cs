/*
 * Login message whose properties serialize under lower-case JSON keys, with IsHashed sent as
 * hasHashed.
 */
using Newtonsoft.Json;

namespace peldavik.windows.dzfp.Contract.Models
{
    /// <summary>
    /// 登录消息 
    /// </summary>
    public class LoginMsg
    {
        private string _account;
        private string _password;
        private string _srcapp;
        /// <summary>
        /// Usertype stays 1 unless a caller sets it.
        /// </summary>
        private int _usertype = 1;
        private string _passwordIsHashed;

        /// <summary>
        /// Text values used for IsHashed.
        /// </summary>
        public static string IS_HASHED_TRUE = "Y";
        public static string IS_HASHED_FALSE = "N";

        public LoginMsg()
        {
            // The constructor copies whatever IS_HASHED_TRUE holds at that moment, so a new
            // message reads Y unless a caller sets IsHashed to IS_HASHED_FALSE.
            _passwordIsHashed = IS_HASHED_TRUE;
        }
        [JsonProperty("account")]
        public string Account
        {
            get { return _account; }
            set { _account = value; }
        }

        [JsonProperty("password")]
        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        [JsonProperty("srcapp")]
        public string Srcapp
        {
            get { return _srcapp; }
            set { _srcapp = value; }
        }
        [JsonProperty("usertype")]
        public int Usertype
        {
            get { return _usertype; }
            set { _usertype = value; }
        }
        [JsonProperty("hasHashed")]
        public string IsHashed
        {
            get { return _passwordIsHashed; }
            set { _passwordIsHashed = value; }
        }
    }
}
