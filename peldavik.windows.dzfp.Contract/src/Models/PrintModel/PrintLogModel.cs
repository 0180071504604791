/*
 * Row of the Invoice_PrintLog table, mapped for Dapper.Contrib and serializable to JSON.
 */
using System;
using Dapper.Contrib.Extensions;
using Newtonsoft.Json;

namespace peldavik.windows.dzfp.Contract.Models.PrintModel
{
    [Serializable]
    [Table("Invoice_PrintLog")]
    public class PrintLogModel
    {
        /// <summary>
        /// Dapper.Contrib treats a Key property as database-generated, so Insert leaves it out and
        /// the database assigns it.
        /// </summary>
        [Key]
        [JsonProperty("id")]
        public int Id { get; set; }

        /// <summary>
        /// Has no JsonProperty, so JSON uses the name fpqqlsh as it stands.
        /// </summary>
        public string fpqqlsh { get; set; }

        [JsonProperty("ts")]
        public string ts { get; set; }

        /// <summary>
        /// JSON keys differ from the property names here. Dapper.Contrib maps columns by property
        /// name, not by these keys.
        /// </summary>
        [JsonProperty("FPDM")]
        public string fpdm { get; set; }

        [JsonProperty("FPHM")]
        public string fphm { get; set; }

        [JsonProperty("UserName")]
        public string userName { get; set; }

        [JsonProperty("Status")]
        public string status { get; set; }

        [JsonProperty("ErrorMsg")]
        public string errorMsg { get; set; }
    }
}
