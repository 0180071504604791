/*
 * Holds one invoice record as nine string properties and notifies listeners whenever any of them
 * is assigned. Each setter stores the value first and then raises PropertyChanged with that
 * property's own name, so anything subscribed to the event can re-read the new value. No value is
 * checked or compared, so assigning an equal value, or null, still raises the event.
 */
using System;
using System.ComponentModel;

namespace peldavik.windows.dzfp.HXDBReader
{
  public  class Invoice:INotifyPropertyChanged
    {
        #region 属性更改事件
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged only when at least one handler is subscribed; with none, a setter
        /// just stores its value.
        /// </summary>
        protected void OnPropertyChanged(String propertyName)
        {
            if (this.PropertyChanged != null)
            {
                PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
                // Passes this object as sender so a handler shared by several invoices can tell
                // which one changed.
                PropertyChanged(this, e);
            }
        }
        #endregion
        //发票号码
        private string _fphm;
        public string Fphm
        {
            get { return _fphm; }
            set
            {
                _fphm = value;
                // The string must match the property name exactly, or listeners watching Fphm
                // won't see the change; renaming the property means changing this literal too.
                OnPropertyChanged("Fphm");
            }
        }
        //发票代码      
        private string _fpdm;
        public string Fpdm
        {
            get { return _fpdm; }
            set
            {
                _fpdm = value;
                OnPropertyChanged("Fpdm");
            }            
        }
        //开票日期
        private string _kprq;
        /// <summary>
        /// Kept as text, not a date type, so the value is stored exactly as supplied and never
        /// parsed.
        /// </summary>
        public string Kprq
        {
            get { return _kprq; }
            set
            {
                _kprq = value;
                OnPropertyChanged("Kprq");
            }            
        }
        //合计金额
        private string _hjje;
        /// <summary>
        /// Amounts are strings too, so arithmetic on them needs parsing first.
        /// </summary>
        public string Hjje
        {
            get { return _hjje; }
            set
            {
                _hjje = value;
                OnPropertyChanged("Hjje");
            }            
        }
         //合计税额
        private string _hjse;
        public string Hjse
        {
            get { return _hjse; }
            set
            {
                _hjse = value;
                OnPropertyChanged("Hjse");
            }            
        }

        //购方名称
        private string _gfmc;
        public string Gfmc
        {
            get { return _gfmc; }
            set
            {
                _gfmc = value;
                OnPropertyChanged("Gfmc");
            }            
        }
        
        //购方识别号
        private string _gfsh;
        public string Gfsh
        {
            get { return _gfsh; }
            set
            {
                _gfsh = value;
                OnPropertyChanged("Gfsh");
            }            
        }
        
        //销方名称
        private string _xfmc;
        public string Xfmc
        {
            get { return _xfmc; }
            set
            {
                _xfmc = value;
                OnPropertyChanged("Xfmc");
            }            
        }
        
        //销方识别号
        private string _xfsh;
        public string Xfsh
        {
            get { return _xfsh; }
            set
            {
                _xfsh = value;
                // Same pattern as every other setter: store first, then notify with the matching
                // name.
                OnPropertyChanged("Xfsh");
            }            
        }
    }
}
