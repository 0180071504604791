/*
 * Update-check request describing the client: api version, current version, hid, mac address, OS
 * version and uid, all as strings.
 */
namespace peldavik.windows.dzfp.Contract.Models
{
    public class UpdateRequestInfo
    {
          public string apiVersion { get; set; }
          public string currentVersion { get; set; }
          public string hid { get; set; }
          public string macAddr { get; set; }
          public string osVersion { get; set; }
          public string uid { get; set; }
    }
}
