/*
 * Wraps a string-keyed dictionary of DeviceConfig entries in a bindable, serializable model that
 * raises PropertyChanged only when BasicInfo is replaced as a whole.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace peldavik.windows.dzfp.Contract.Models
{
    [Serializable]
    public class DeviceConfigMap:INotifyPropertyChanged
    {
        /// <summary>
        /// Starts as an empty dictionary, so BasicInfo is non-null until a caller assigns null;
        /// adding or removing entries raises no change event.
        /// </summary>
        private Dictionary<string, DeviceConfig> _basicInfo = new Dictionary<string, DeviceConfig>();
        /// <summary>
        /// 设备配置参数
        /// </summary>
        public Dictionary<string, DeviceConfig> BasicInfo
        {
            get { return _basicInfo; }
            set
            {
                _basicInfo = value;
                OnPropertyChanged("BasicInfo");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
                PropertyChanged(this, e);
            }
        }
    }
}
