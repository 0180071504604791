/*
 * Holds one invoice issuing request as a Dapper.Contrib row of the Invoice_Apply table, keyed by
 * Id, that also travels as JSON through Newtonsoft. Each wrapped value lives in a private field
 * marked with JsonProperty, so its JSON name comes from the field, while the public property's
 * setter stores the value and then calls OnPropertyChanged with the property's own name. Listeners
 * bound to the object are therefore told of every change made through a setter. Values written
 * straight into the fields, as Newtonsoft does on deserialization, raise no notification.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;
using Dapper.Contrib.Extensions;

namespace peldavik.windows.dzfp.Contract.Models
{
    /// <summary>
    /// 发票开具申请表
    /// </summary>
    [Serializable]
    [Table("Invoice_Apply")]
    public class InvoiceApply : INotifyPropertyChanged
    {
        /// <summary>
        /// 主键
        /// </summary>
        [Key]
        [JsonProperty("id")]
        public int Id { get; set; }

        /// <summary>
        /// 申请流水号
        /// </summary>
        [JsonProperty("fpqqlsh")]
        private string _fpqqlsh;

        public string Fpqqlsh
        {
            get { return _fpqqlsh; }
            // The name string must match the property name exactly, since listeners compare it
            // against the property they are bound to.
            set { _fpqqlsh = value; OnPropertyChanged("Fpqqlsh"); }
        }
        /// <summary>
        /// 发票金额
        /// </summary>
        [JsonProperty("fpjz")]
        private string _fpjz;

        public string Fpjz
        {
            get { return _fpjz; }
            set { _fpjz = value; OnPropertyChanged("Fpjz"); }
        }
        /// <summary>
        /// 金税盘机器编号
        /// </summary>
        [JsonProperty("jqbh")]
        private string _jqbh;

        /// <summary>
        /// JsonIgnore keeps JQBH itself out of JSON, so this value is read and written only under
        /// "jqbh" through the backing field.
        /// </summary>
        [JsonIgnore]
        public string JQBH
        {
            get { return _jqbh; }
            set { _jqbh = value; OnPropertyChanged("JQBH"); }
        }
        /// <summary>
        /// 发票类型
        /// </summary>
        [JsonProperty("fplx")]
        private int _fplx;

        public int Fplx
        {
            get { return _fplx; }
            set { _fplx = value; OnPropertyChanged("Fplx"); }
        }

        /// <summary>
        /// A public field with no wrapping property, so assigning it never raises PropertyChanged.
        /// </summary>
        [JsonProperty("zsfs")]
        public string _zsfs;


        [JsonProperty("status")]
        private string _status;

        public string Status
        {
            get { return _status; }
            set { _status = value; OnPropertyChanged("Status"); }
        }
        /// <summary>
        /// 错误信息
        /// </summary>
        [JsonProperty("errorMsg")]
        private string _errorMsg;

        public string ErrorMsg
        {
            get { return _errorMsg; }
            set { _errorMsg = value; OnPropertyChanged("ErrorMsg"); }
        }

        /// <summary>
        /// 发票数据（关联发票明细表）
        /// </summary>
        [JsonProperty("data")]
        private string _data;

        public string Data
        {
            get { return _data; }
            set { _data = value; OnPropertyChanged("Data"); }
        }

        /// <summary>
        /// 时间戳
        /// </summary>
        [JsonProperty("ts")]
        private string _ts;

        public string Ts
        {
            get { return _ts; }
            set { _ts = value; OnPropertyChanged("Ts"); }
        }

        [JsonProperty("prefpdm")]
        private string _prefpdm;

        public string PreFPDM
        {
            get { return _prefpdm; }
            set { _prefpdm = value; OnPropertyChanged("PreFPDM"); }
        }

        [JsonProperty("prefphm")]
        private string _prefphm;

        public string PreFPHM
        {
            get { return _prefphm; }
            set { _prefphm = value; OnPropertyChanged("PreFPHM"); }
        }

        /// <summary>
        /// 发票冲正状态 0未冲正 ILLEGAL违法发票 ZERO作废发票   Z正在红冲  1已红冲
        /// </summary>
        public char IsInvoiceRepaired { get; set;}

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every setter funnels through here.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the event is null, so the null check skips the raise instead of
            // throwing.
            if (this.PropertyChanged != null)
            {
                PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
                // The sender passed is this instance, so one handler can serve many requests.
                this.PropertyChanged(this, e);
            }
        }
    }
}
