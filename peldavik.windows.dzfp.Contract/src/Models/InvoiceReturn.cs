/*
 * Maps one row of the Invoice_ReturnMsg table for Dapper.Contrib and one JSON object for Json.NET,
 * keyed by Id and holding Fpqqlsh, MqMessage, Status and Ts as strings. Each setter stores into a
 * private field and then raises PropertyChanged with the property's name. The private fields carry
 * the JsonProperty keys, so JSON values written through them bypass the setters.
 */
using Dapper.Contrib.Extensions;
using Newtonsoft.Json;
using System;
using System.ComponentModel;

namespace peldavik.windows.dzfp.Contract.Models
{
    [TableAttribute("Invoice_ReturnMsg")]
    [Serializable]
    public class InvoiceReturn : INotifyPropertyChanged
    {
        /// <summary>
        /// Dapper.Contrib treats this key as database-generated and leaves it out of inserts.
        /// </summary>
        [Key]
        [JsonProperty("id")]
        public Int32 Id { get; set; }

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

        [JsonProperty("mqmessage")]
        private string _mqmessage;
        public string MqMessage
        {
            get { return _mqmessage; }
            set
            {
                _mqmessage = value;
                this.OnPropertyChanged("MqMessage");
            }
        }

        [JsonProperty("status")]
        private string _status;
        /// <summary>
        /// 业务返回码 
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
            // Nothing is raised when no handler is attached; the null check avoids invoking a null
            // delegate.
            if (this.PropertyChanged != null)
            {
                PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
                this.PropertyChanged(this, e);
            }
        }
    }
}
