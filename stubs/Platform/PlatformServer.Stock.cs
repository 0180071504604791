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
        /// (税号, 税盘编号) -> 最近一次读取成功的空白票（上报体的 datas）；读取失败的上报只应答不保存
        /// </summary>
        public Dictionary<Tuple<string, string>, JObject> Stocks { get; } = new Dictionary<Tuple<string, string>, JObject>();

        partial void RegisterStock()
        {
            Route(SyncBlankPath, SaveStock);
            Route(InventoryPath, SaveStock);
        }

        private PlatformResponse SaveStock(PlatformRequest req)
        {
            var body = JObject.Parse(req.Body);
            var datas = body["datas"] as JObject;
            var nsrsbh = (string)datas?["nsrsbh"];
            var taxMechCode = (string)datas?["taxMechCode"];
            if (string.IsNullOrEmpty(nsrsbh) || string.IsNullOrEmpty(taxMechCode) || !(datas["items"] is JArray))
            {
                return Fail("9999", "空白票数据不正确");
            }
            if ((string)body["code"] != "0000")
            {
                return Ok(null);
            }
            lock (Stocks)
            {
                Stocks[Tuple.Create(nsrsbh, taxMechCode)] = datas;
            }
            return Ok(null);
        }
    }
}
