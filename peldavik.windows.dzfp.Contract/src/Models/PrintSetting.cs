/*
 * Holds printer choices and page offsets as a bindable model: seven printer-name properties, two
 * boolean flags and left/top margin pairs, each backed by a private field. Every setter stores the
 * value and then calls OnPropertyChanged with the property's name, so a bound view or other
 * PropertyChanged subscriber sees each assignment. Margins are kept as strings, and nothing here
 * parses or range-checks them, so readers must convert them and cope with null or non-numeric
 * text. The class is marked Serializable, so serializers that honour that attribute can carry its
 * field values.
 */
using System;
using System.ComponentModel;

namespace peldavik.windows.dzfp.Contract.Models
{
    [Serializable]
    public class PrintSetting : INotifyPropertyChanged
    {
        #region 成员
        /// <summary>
        /// Backing fields are meant to change only through the matching property setters below;
        /// assigning one directly would skip the change notification that bound views rely on.
        /// </summary>
        private string _PrinterName;

        private string _PrinterNameZP;

        private string _PrinterNameJDC;

        private string _PrinterNameESC;

        private string _PrinterNameJP;

        private string _PrinterNamePTQD;

        private string _PrinterNameZPQD;

        private bool _bPrint;

        private bool _bVertical;

        /// <summary>
        /// Margin fields come in left/top pairs for each printer suffix (none, ZP, JDC, ESC, PTQD,
        /// ZPQD); the JP printer name has no margin pair in this class.
        /// </summary>
        private string _lMargin;

        private string _tMargin;

        private string _lMarginZP;

        private string _tMarginZP;

        private string _tMarginJDC;

        private string _lMarginJDC;

        private string _tMarginESC;

        private string _lMarginESC;

        private string _tMarginPTQD;

        private string _lMarginPTQD;

        private string _tMarginZPQD;

        private string _lMarginZPQD;
        #region 获取更新

        public string PrinterName
        {
            get { return _PrinterName; }
            // The setter does not compare against the old value, so assigning the same name again
            // still raises PropertyChanged.
            set
            {

                _PrinterName = value;
                // The literal must equal the property name exactly, because listeners match on
                // that text; renaming the property without changing the string silently stops its
                // updates.
                this.OnPropertyChanged("PrinterName");
            }
        }

        public string PrinterNameZP
        {
            get { return _PrinterNameZP; }
            set
            {
                _PrinterNameZP = value;
                OnPropertyChanged("PrinterNameZP");
            }
        }

        public string PrinterNameJDC
        {
            get { return _PrinterNameJDC; }
            set
            {
                _PrinterNameJDC = value;
                OnPropertyChanged("PrinterNameJDC");
            }
        }

        public string PrinterNameESC
        {
            get { return _PrinterNameESC; }
            set
            {
                _PrinterNameESC = value;
                OnPropertyChanged("PrinterNameESC");
            }
        }

        public string PrinterNameJP
        {
            get { return _PrinterNameJP; }
            set
            {
                _PrinterNameJP = value;
                OnPropertyChanged("PrinterNameJP");
            }
        }
        /// <summary>
        /// 普通清单
        /// </summary>
        public string PrinterNamePTQD
        {
            get { return _PrinterNamePTQD; }
            set
            {
                _PrinterNamePTQD = value;
                OnPropertyChanged("PrinterNamePTQD");
            }
        }
        /// <summary>
        /// 特殊
        /// </summary>
        public string PrinterNameZPQD
        {
            get { return _PrinterNameZPQD; }
            set
            {
                _PrinterNameZPQD = value;
                OnPropertyChanged("PrinterNameZPQD");
            }
        }

        /// <summary>
        /// Both flags start as false and nothing in this class reads them, so their effect depends
        /// entirely on the code that consumes this model.
        /// </summary>
        public bool bPrint
        {
            get { return _bPrint; }
            set
            {
                _bPrint = value;
                OnPropertyChanged("bPrint");
            }
        }

        public bool bVertical
        {
            get { return _bVertical; }
            set
            {
                _bVertical = value;
                OnPropertyChanged("bVertical");
            }
        }

        /// <summary>
        /// Margin text is stored verbatim: an empty string, null or a value such as "abc" is
        /// accepted and passed on to whoever later converts it.
        /// </summary>
        public string LMargin
        {
            get { return _lMargin; }
            set
            {
                _lMargin = value;
                OnPropertyChanged("LMargin");
            }
        }

        public string TMargin
        {
            get { return _tMargin; }
            set
            {
                _tMargin = value;
                OnPropertyChanged("TMargin");
            }
        }

        public string LMarginZP
        {
            get { return _lMarginZP; }
            set
            {
                _lMarginZP = value;
                OnPropertyChanged("LMarginZP");
            }
        }

        public string TMarginZP
        {
            get { return _tMarginZP; }
            set
            {
                _tMarginZP = value;
                OnPropertyChanged("TMarginZP");
            }
        }

        public string TMarginJDC
        {
            get { return _tMarginJDC; }
            set
            {
                _tMarginJDC = value;
                OnPropertyChanged("TMarginJDC");
            }
        }

        public string LMarginJDC
        {
            get { return _lMarginJDC; }
            set
            {
                _lMarginJDC = value;
                OnPropertyChanged("LMarginJDC");
            }
        }

        public string TMarginESC
        {
            get { return _tMarginESC; }
            set
            {
                _tMarginESC = value;
                OnPropertyChanged("TMarginESC");
            }
        }

        public string LMarginESC
        {
            get { return _lMarginESC; }
            set
            {
                _lMarginESC = value;
                OnPropertyChanged("LMarginESC");
            }
        }

        public string TMarginPTQD
        {
            get { return _tMarginPTQD; }
            set
            {
                _tMarginPTQD = value;
                OnPropertyChanged("TMarginPTQD");
            }
        }

        public string LMarginPTQD
        {
            get { return _lMarginPTQD; }
            set
            {
                _lMarginPTQD = value;
                OnPropertyChanged("LMarginPTQD");
            }
        }

        public string TMarginZPQD
        {
            get { return _tMarginZPQD; }
            set
            {
                _tMarginZPQD = value;
                OnPropertyChanged("TMarginZPQD");
            }
        }

        public string LMarginZPQD
        {
            get { return _lMarginZPQD; }
            set
            {
                _lMarginZPQD = value;
                OnPropertyChanged("LMarginZPQD");
            }
        }
        #endregion
        #endregion
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with the given name only when at least one handler is attached,
        /// so with no subscribers the call does nothing. It is protected and not virtual, so
        /// derived classes can call it but cannot change how it notifies.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                PropertyChanged(this, e);
            }
        }
    }
}
