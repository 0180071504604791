/*
 * Holds a user code and a password, plus two flags telling whether each should be remembered, as a
 * bindable model. Each setter stores the value and raises PropertyChanged with the property's
 * name, but only when a handler is attached.
 */
using System.ComponentModel;

namespace peldavik.windows.dzfp.Contract.Models
{
    public class UserInfo : INotifyPropertyChanged
    {
        #region 成员
        private string _password;

        /// <summary>
        /// Backing field for RememberPassword; its name does not follow the pattern of the other
        /// fields.
        /// </summary>
        private bool _rememberRememberPassword;

        private bool _rememberusercode;

        private string _usercode;

        #endregion

        #region 获取更新

        public string Usercode
        {
            get { return _usercode; }
            set
            {
                _usercode = value;
                OnPropertyChanged("Usercode");
            }
        }
        public bool RememberUserCode
        {
            get { return _rememberusercode; }
            set
            {
                _rememberusercode = value;
                OnPropertyChanged("RememberUserCode");
            }
        }
        public string Password
        {
            get { return _password; }
            set
            {
                // The password is kept as an ordinary string; the change notification carries only
                // the property name, not the value.
                _password = value;
                OnPropertyChanged("Password");
            }
        }

        public bool RememberPassword
        {
            get { return _rememberRememberPassword; }
            set
            {
                _rememberRememberPassword = value;
                OnPropertyChanged("RememberPassword");
            }
        }

        #endregion
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
