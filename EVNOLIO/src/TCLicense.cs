/*
 * Maps six string fields to JSON keys by exact name, such as notAfter and nsrsbh, through
 * Newtonsoft.Json attributes.
 */
using System;
using Newtonsoft.Json;

namespace EVNOLIO
{
    internal class TCLicense
    {
        [JsonProperty("createTime")]
        public String createTime;

        [JsonProperty("id")]
        public String id;

        [JsonProperty("notAfter")]
        public String notAfter;

        [JsonProperty("nsrsbh")]
        public String nsrsbh;

        [JsonProperty("ts")]
        public String ts;

        [JsonProperty("valid")]
        public String valid;
    }
}
