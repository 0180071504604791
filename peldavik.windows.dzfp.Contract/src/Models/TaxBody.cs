/*
 * Models a JSON payload that holds lists of billing stations and taxation mechanisms, which
 * Newtonsoft.Json reads and writes through the private fields tagged with JsonProperty. Each
 * Taxmech carries a code, an invoice-type number and two further text values. It builds a display
 * label by turning the type number into a name through getTypeName. TaxBody implements
 * INotifyPropertyChanged, but its list setters never raise the event, while Taxmech's setters do.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;

namespace peldavik.windows.dzfp.Contract.Models
{
    public class TaxBody : INotifyPropertyChanged
    {
        /// <summary>
        /// JsonProperty on a private field lets Json.NET fill and emit it under the lowercase JSON
        /// name; the public property below only wraps this field.
        /// </summary>
        [JsonProperty("billingstation")]
        private List<Billingstation> _billingstations;

        [JsonProperty("taxmech")]
        private List<Taxmech> _taxmechs;

        /// <summary>
        /// Replacing the list raises no PropertyChanged, and adding or removing items goes
        /// unobserved too, since List&lt;T&gt; sends no change notifications.
        /// </summary>
        public List<Billingstation> Billingstations
        {
            get
            {
                return _billingstations;
            }
            set
            {
                _billingstations = value;
            }
        }
        public List<Taxmech> TaxMechs
        {
            get
            {
                return _taxmechs;
            }
            set
            {
                _taxmechs = value;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Declared for subclasses; nothing in TaxBody itself calls it.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
    public class Taxmech : INotifyPropertyChanged
    {
        [JsonProperty("mechcode")]
        private string _mechcode;

        /// <summary>
        /// Numeric code that getTypeName maps to a label. If the JSON omits it, the field stays at
        /// 0, which maps to the unknown label.
        /// </summary>
        [JsonProperty("invoicetype")]
        private int _invoicetype;

        [JsonProperty("nsrsbh")]
        private string _nsrsbh;

        [JsonProperty("authentication")]
        private string _authentication;

        public string Mechcode
        {
            set
            {
                _mechcode = value;
                OnPropertyChanged("Mechcode");
            }
            get
            {
                return _mechcode;
            }
        }
        public int Invoicetype
        {
            set
            {
                _invoicetype = value;
                OnPropertyChanged("Invoicetype");
            }
            get
            {
                return _invoicetype;
            }
        }
        public string DisplayName
        {
            get
            {
                // Computed on every read from Invoicetype and Mechcode. For example, type 4 with
                // code "A1" gives the type-4 name followed by "(A1)", and a null Mechcode gives
                // empty parentheses. Setting either source property raises no notification for
                // DisplayName, so a bound label keeps its old text until it is refreshed.
                return getTypeName(Invoicetype) + "(" + Mechcode + ")";
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private string getTypeName(int invoicetype)
        {
            // Codes without a case, such as 0, 6, 7, 13, 14 or any other number, fall through to
            // the default label.
            switch (invoicetype)
            {
                case 1:
                    return "增值税电子普通发票";
                case 2:
                    return "增值税电子专用发票";
                case 3:
                    return "增值税普通发票";
                case 4:
                    return "增值税专用发票";
                case 5:
                    return "机动车销售统一发票";
                case 8:
                    return "增值税电子普通发票(成品油)";
                case 9:
                    return "增值税卷式发票(成品油)";
                case 10:
                    return "增值税普通发票(成品油)";
                case 11:
                    return "增值税专用发票(成品油)";
                case 12:
                    return "增值税卷式发票";
                case 15:
                    return "二手车销售统一发票";
                default:
                    return "未知";
            }
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public string Nsrsbh
        {
            get
            {
                return _nsrsbh;
            }
            set
            {
                _nsrsbh = value;
                OnPropertyChanged("Nsrsbh");
            }
        }
        public string Authentication
        {
            get
            {
                return _authentication;
            }
            set
            {
                _authentication = value;
                OnPropertyChanged("Authentication");
            }
        }
    }
}
