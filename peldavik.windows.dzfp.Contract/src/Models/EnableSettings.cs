/*
 * Bindable settings with two string switches and a factory that supplies their starting values.
 */
using System.ComponentModel;

namespace peldavik.windows.dzfp.Contract.Models
{
    public class EnableSettings : INotifyPropertyChanged
    {
        private string _enableSetVolume;

        public string EnableSetVolume
        {
            get { return _enableSetVolume; }
            set
            {
                _enableSetVolume = value;
                OnPropertyChanged("EnableSetVolume");
            }
        }

        public static EnableSettings Default()
        {
            // Assigns the backing field inside the initializer, so building the defaults raises no
            // PropertyChanged; EnableSetVolume starts as "N" and KillBw as "Y".
            return new EnableSettings { _enableSetVolume = "N", KillBw = "Y" };
        }

        /// <summary>
        /// Auto-property, so unlike EnableSetVolume its changes never notify listeners.
        /// </summary>
        public string KillBw { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
