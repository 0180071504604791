/*
 * Maps one row of the Invoice_His table for Dapper.Contrib and one JSON object for Json.NET, and
 * raises PropertyChanged whenever a public property is set so listeners see each change. Each
 * value lives in a private backing field, and the fields that carry a JsonProperty attribute are
 * mapped by Json.NET to lowercase keys, while Dapper.Contrib works from the public properties.
 * Setting Kprq also parses it into kprqDateTime, which is kept out of JSON and out of database
 * writes.
 */
using Dapper.Contrib.Extensions;
using Newtonsoft.Json;
using System;
using System.ComponentModel;

namespace peldavik.windows.dzfp.Contract.Models
{
    [TableAttribute("Invoice_His")]
    [Serializable]
    public class InvoiceHis: INotifyPropertyChanged
    {
        /// <summary>
        /// Dapper.Contrib treats a [Key] property as generated by the database and leaves it out of
        /// inserts.
        /// </summary>
        [Key]
        [JsonProperty("id")]
        public Int32 Id { get; set; }

        /// <summary>
        /// The attribute makes Json.NET read and write this private field directly under the key
        /// fpqqlsh; a value set that way skips the Fpqqlsh setter and raises no PropertyChanged.
        /// </summary>
        [JsonProperty("fpqqlsh")]
        private string _fpqqlsh;
        public string Fpqqlsh
        {
            get { return _fpqqlsh; }
            set
            {
                _fpqqlsh = value;
                this.OnPropertyChanged("Fpqqlsh");
            }
        }

        private string _reqBillNo;
        /// <summary>
        /// 据以生成此发票的单据编码
        /// </summary>
        public string ReqBillNo
        {
            get { return _reqBillNo; }
            set
            {
                _reqBillNo = value;
                this.OnPropertyChanged("ReqBillNo");
            }
        }

        [JsonProperty("fpdm")]
        private string _fpdm;
        public string Fpdm
        {
            get { return _fpdm; }
            set
            {
                _fpdm = value;
                this.OnPropertyChanged("Fpdm");
            }
        }

        [JsonProperty("fphm")]
        private string _fphm;
        public string Fphm
        {
            get { return _fphm; }
            set
            {
                _fphm = value;
                this.OnPropertyChanged("Fphm");
            }
        }


        /// <summary>
        /// JSON reaches this value only through the field's jqbh key, because the JQBH property
        /// itself is marked JsonIgnore.
        /// </summary>
        [JsonProperty("jqbh")]
        private string _jqbh;
        /// <summary>
        /// 税控设备编号
        /// </summary>
        [JsonIgnore]
        public string JQBH
        {
            get { return _jqbh; }
            set
            {
                _jqbh = value;
                this.OnPropertyChanged("JQBH");
            }
        }

        /// <summary>
        /// Json.NET writes a kprq value straight into this field, which bypasses the Kprq setter,
        /// so kprqDateTime is not derived on that path.
        /// </summary>
        [JsonProperty("kprq")]
        private string _kprq;
        [JsonIgnore]
        private DateTime _kprqDateTime;
        /// <summary>
        /// JsonIgnore keeps it out of JSON, and [Computed] tells Dapper.Contrib to leave it out of
        /// inserts and updates; it is normally derived by the Kprq setter below.
        /// </summary>
        [JsonIgnore]
        [Computed]
        public DateTime kprqDateTime
        {
            get { return _kprqDateTime; }
            set
            {
                _kprqDateTime = value;
                this.OnPropertyChanged("kprqDateTime");
            }
        }
        public string Kprq
        {
            get { return _kprq; }
            set
            {
                _kprq = value;
                // The Kprq notification fires before the conversion below, so a Kprq listener
                // still sees the previous kprqDateTime; kprqDateTime then raises its own
                // notification.
                OnPropertyChanged("Kprq");
                //开票日期转换
                if (_kprq != null && _kprq.Length == 14)
                {
                    // Non-digit characters make int.Parse throw FormatException, and out-of-range
                    // parts such as month 13 or hour 24 make the DateTime constructor throw; both
                    // land in the catch.
                    try
                    {
                        int year = int.Parse(_kprq.Substring(0, 4));
                        int month = int.Parse(_kprq.Substring(4, 2));
                        int day = int.Parse(_kprq.Substring(6, 2));
                        int hour = int.Parse(_kprq.Substring(8, 2));
                        int minute = int.Parse(_kprq.Substring(10, 2));
                        int second = int.Parse(_kprq.Substring(12, 2));
                        kprqDateTime = new DateTime(year, month, day, hour, minute, second);
                    }
                    catch (Exception)
                    {
                        // A failed conversion resets kprqDateTime to default(DateTime), which is
                        // DateTime.MinValue, instead of keeping the earlier value.
                        kprqDateTime = new DateTime();
                    }
                }
            }
        }

        [JsonProperty("fpjz")]
        private string _fpjz;
        public string Fpjz
        {
            get { return _fpjz; }
            set
            {
                _fpjz = value;
                this.OnPropertyChanged("Fpjz");
            }
        }

        [JsonProperty("fplx")]
        private string _fplx;
        public string Fplx
        {
            get { return _fplx; }
            set
            {
                _fplx = value;
                this.OnPropertyChanged("Fplx");
            }
        }

        [JsonProperty("data")]
        private string _data;
        /// <summary>
        /// 发票数据，返回成功时包含此项
        /// </summary>
        public string Data
        {
            get { return _data; }
            set
            {
                _data = value;
                this.OnPropertyChanged("Data");
            }
        }

        [JsonProperty("status")]
        private string _status;
        /// <summary>
        /// Y 成功，N 失败
        /// </summary>
        public string Status
        {
            get { return _status; }
            set
            {
                _status = value;
                this.OnPropertyChanged("Status");
            }
        }

        [JsonProperty("errorMsg")]
        private string _errorMsg;
        /// <summary>
        /// 错误原因
        /// </summary>
        public string ErrorMsg
        {
            get { return _errorMsg; }
            set
            {
                _errorMsg = value;
                this.OnPropertyChanged("ErrorMsg");
            }
        }

        [JsonProperty("ts")]
        private string _ts;
        /// <summary>
        /// ys时间戳
        /// </summary>
        public string Ts
        {
            get { return _ts; }
            set
            {
                _ts = value;
                this.OnPropertyChanged("Ts");
            }
        }

        /// <summary>
        /// 属性改变时触发该事件
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// 属性值改变者调用本方法
        /// </summary>
        /// <param name="propertyName">属性名称</param>
        protected void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the event field is null and nothing is raised; otherwise every
            // handler receives this instance and the property name.
            if (this.PropertyChanged != null)
            {
                PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
                this.PropertyChanged(this, e);
            }
        }
    }
}
