// Stand-in for the platform endpoints of the blank-invoice stock (008 FPStock): the stock sync and the inventory
// upload, kept per tax number and tax device as sent. Paths as in Config/NetConfig.txt.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Platform
{
    public partial class PlatformServer
    {
        public const string SyncBlankPath = "invoiceclient-web/privateApi/blank-stock";
        public const string InventoryPath = "invoiceclient-web/privateApi/inventory";

        /// <summary>
        /// (税号, 税盘编号) -> 最近一次上报的空白票（上报体的 datas）
        /// </summary>
        public Dictionary<Tuple<string, string>, JObject> Stocks { get; } = new Dictionary<Tuple<string, string>, JObject>();

        partial void RegisterStock()
        {
            Route(SyncBlankPath, SaveStock);
            Route(InventoryPath, SaveStock);
        }

        private PlatformResponse SaveStock(PlatformRequest req)
        {
            var datas = JObject.Parse(req.Body)["datas"] as JObject;
            var nsrsbh = (string)datas?["nsrsbh"];
            var taxMechCode = (string)datas?["taxMechCode"];
            if (string.IsNullOrEmpty(nsrsbh) || string.IsNullOrEmpty(taxMechCode) || !(datas["items"] is JArray))
            {
                return Fail("9999", "空白票数据不正确");
            }
            lock (Stocks)
            {
                Stocks[Tuple.Create(nsrsbh, taxMechCode)] = datas;
            }
            return Ok(null);
        }
    }
}
