/*
 * Looks up the tax bureau address for a taxpayer number by an HTTP GET to the configured
 * GetTaxAddress endpoint and returns the response's Datas string. Failures are logged at info
 * level and rethrown.
 */
using NLog;
using System;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Net.Rest;

namespace peldavik.windows.dzfp.GatherEinvoice
{
    public static class NetTaxAddressUtils
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        public static string GetTaxAddress(string nsrsbh)
        {
            try
            {             
                string ip;
                string port;
                NetHelper.GetDomainPort(AppConfigHelper.GetInstance().NetAddr["GetTaxAddress"].Url, out ip, out port);
                // The URL is the ip part GetDomainPort extracted, a slash, then the configured Url
                // again; the port output goes unused.
                string url = ip + "/" + AppConfigHelper.GetInstance().NetAddr["GetTaxAddress"].Url;
                return NetHelper.HttpWebRequestByGet<string>(url + "?nsrsbh=" + nsrsbh).Datas;
            }
            catch (Exception e)
            {
                logger.Info("获取税局地址失败"+ e.Message);
                throw e;
            }
          
        }
    }
}
