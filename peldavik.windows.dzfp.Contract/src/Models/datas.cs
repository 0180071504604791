/*
 * Update details returned inside UpdateResponseInfo: versions, content, isForce, param, url and
 * webInfoHost, all carried as strings.
 */
namespace peldavik.windows.dzfp.Contract.Models
{
    public class datas
    {
        public string assistVersion { get; set; }
        public string content { get; set; }
        public string isForce { get; set; }
        public string param { get; set; }
        public string softwareVersion { get; set; }
        public string url { get; set; }
        public string webInfoHost { get; set; }
    }

}
