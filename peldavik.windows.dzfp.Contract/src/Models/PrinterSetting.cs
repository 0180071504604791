/*
 * Printer settings with left and top offsets. JSON reads and writes the private fields directly,
 * and the public properties only wrap those fields.
 */
using Newtonsoft.Json;

namespace peldavik.windows.dzfp.Contract.Models
{
    public class PrinterSetting
    {
        /// <summary>
        /// Json.NET includes a private field when it has JsonProperty, so these six fields define
        /// the JSON shape under their lower-case keys.
        /// </summary>
        [JsonProperty("name")]
        private string _name;
        [JsonProperty("desc")]
        private string _desc;
        [JsonProperty("version")]
        private string _version;
        [JsonProperty("enable")]
        private string _enable;
        /// <summary>
        /// A missing left or top key leaves the int at 0.
        /// </summary>
        [JsonProperty("left")]
        private int _left;
        [JsonProperty("top")]
        private int _top;
        /// <summary>
        /// Ignored so each value is not written a second time under the property name.
        /// </summary>
        [JsonIgnore]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        [JsonIgnore]
        public string Desc
        {
            get { return _desc; }
            set { _desc = value; }
        }
        [JsonIgnore]
        public string Version
        {
            get { return _version; }
            set { _version = value; }
        }
        [JsonIgnore]
        public string Enable
        {
            get { return _enable; }
            set { _enable = value; }
        }
        [JsonIgnore]
        public int Left
        {
            get { return _left; }
            set { _left = value; }
        }
        [JsonIgnore]
        public int Top
        {
            get { return _top; }
            set { _top = value; }
        }

    }
}
