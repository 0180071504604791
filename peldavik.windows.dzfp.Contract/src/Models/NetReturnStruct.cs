/*
 * Generic reply with code, msg and datas keys.
 */
using System;
using Newtonsoft.Json;

namespace peldavik.windows.dzfp.Contract.Models
{
    public class NetReturnStruct
    {
        private string _code;
        private string _msg;
        /// <summary>
        /// Typed as object, so after Json.NET deserialization a nested object or array arrives as a
        /// JToken, which callers must convert themselves.
        /// </summary>
        private object _datas;
        [JsonProperty("code")]
        public string Code {
            get { return _code; }
            set { _code = value; }
        }
        [JsonProperty("msg")]
        public string Msg
        {
            get { return _msg; }
            set { _msg = value; }
        }
        
        [JsonProperty("datas")]
        public Object Datas
        {
            get { return _datas; }
            set { _datas = value; }
        }

    }
}
