/*
 * Holds the application's connection, update and start-up options as a bindable model whose
 * setters each raise PropertyChanged with the property's name. Default builds an instance preset
 * with a server host, port 443 and an update address. NeedSave reports whether both the server
 * host and the port hold non-blank text. UpOfdUrl starts out true, while every other flag starts
 * false and every string stays null until assigned.
 */
using System;
using System.ComponentModel;

namespace peldavik.windows.dzfp.Contract.Models
{
    public class Settings : INotifyPropertyChanged
    {
        #region 成员
        private bool _startUpOnAppSystemStart;
        private bool _startServiceOnLogin;

        private bool _loginOnAppStart;
        private String _ipAddress;
        private bool _ApplyTaxIncluded;
        private String _port;
        private String _updateUrl;
        /// <summary>
        /// This is the only field with an initializer, so a plain new Settings() already reports
        /// UpOfdUrl as true.
        /// </summary>
        private bool _upOfdUrl = true;
        #endregion 成员

        #region 获取更新
        public bool ApplyTaxIncluded
        {
            get
            {
                return _ApplyTaxIncluded;
            }
            set
            {
                _ApplyTaxIncluded = value;
                OnPropertyChanged("ApplyTaxIncluded");
            }
        }
        /// <summary>
        /// 服务器IP
        /// </summary>
        public String IpAddress
        {
            get
            {
                return _ipAddress;
            }
            set
            {
                _ipAddress = value;
                OnPropertyChanged("IpAddress");
            }
        }

        /// <summary>
        /// 服务器端口
        /// </summary>
        public String Port
        {
            get
            {
                return _port;
            }
            set
            {
                _port = value;
                OnPropertyChanged("Port");
            }
        }

        /// <summary>
        /// 升级服务器地址
        /// </summary>
        public String UpdateUrl
        {
            get
            {
                return _updateUrl;
            }
            set
            {
                _updateUrl = value;
                OnPropertyChanged("UpdateUrl");
            }
        }
        /// <summary>
        /// 是否开机启动应用
        /// </summary>
        public bool StartUpOnAppSystemStart
        {
            get
            {
                return _startUpOnAppSystemStart;
            }
            set
            {
                _startUpOnAppSystemStart = value;
                OnPropertyChanged("StartUpOnAppSystemStart");
            }
        }

        /// <summary>
        /// 登录后启动服务
        /// </summary>
        public bool StartServiceOnLogin
        {
            get
            {
                return _startServiceOnLogin;
            }
            set
            {
                _startServiceOnLogin = value;
                OnPropertyChanged("StartServiceOnLogin");
            }
        }

        /// <summary>
        /// 启动后登录
        /// </summary>
        public bool LoginOnAppStart
        {
            get
            {
                return _loginOnAppStart;
            }
            set
            {
                _loginOnAppStart = value;
                OnPropertyChanged("LoginOnAppStart");
            }
        }
        /// <summary>
        /// ofd模板获取
        /// </summary>
        public bool UpOfdUrl
        {
            get
            {
                return _upOfdUrl;
            }
            set
            {
                _upOfdUrl = value;
                OnPropertyChanged("UpOfdUrl");
            }
        }
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Virtual here, so a subclass can override how or whether notifications are raised; with
        /// no handlers attached the call does nothing.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public bool NeedSave()
        {
            // Returns true only when the address and port are both non-null and contain something
            // besides whitespace. For example, an address of "   " trims to length 0 and gives
            // false, and UpdateUrl plays no part in the check.
            return (_ipAddress != null && _ipAddress.Trim().Length > 0 && _port != null && _port.Trim().Length > 0);
        }

        public static Settings Default()
        {
            // The object initializer assigns through the setters, so OnPropertyChanged runs for
            // each of them, but a brand-new object has no subscribers yet and no event fires.
            // Every flag keeps its field default, including UpOfdUrl as true.
            return new Settings() { IpAddress = "invoice-server.example", Port = "443", UpdateUrl = "http://updates.example:9082/Releases/cpy/" }; 
        }
    }
}
