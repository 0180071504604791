// Stand-in for the platform endpoints of the blank-invoice stock (FPStock): the stock sync and the inventory
// upload, kept per tax number and tax device as sent; the code/number preview push (Monitor PreviewMonitor): whether the
// push service is there, and the last push per tax number. Paths as in Config/NetConfig.txt.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Platform
{
    public partial class PlatformServer
    {
        public const string SyncBlankPath = "invoiceclient-web/privateApi/blank-stock";
        public const string InventoryPath = "invoiceclient-web/privateApi/inventory";
        public const string PreviewStatusPath = "invoiceclient-web/privateApi/preview/status";
        public const string PreviewInfoPath = "invoiceclient-web/privateApi/preview/info";

        /// <summary>
        /// (税号, 税盘编号) -> 最近一次读取成功的空白票（上报体的 datas）；读取失败的上报只应答不保存
        /// </summary>
        public Dictionary<Tuple<string, string>, JObject> Stocks { get; } = new Dictionary<Tuple<string, string>, JObject>();

        /// <summary>
        /// 代码号码推送服务是否在
        /// </summary>
        public bool PreviewService { get; set; } = true;

        /// <summary>
        /// 税号 -> 最近一次收到的代码号码推送
        /// </summary>
        public Dictionary<string, JObject> Previews { get; } = new Dictionary<string, JObject>();

        partial void RegisterStock()
        {
            Route(SyncBlankPath, SaveStock);
            Route(InventoryPath, SaveStock);
            Route(PreviewStatusPath, req => Ok(PreviewService));
            Route(PreviewInfoPath, SavePreview);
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

        private PlatformResponse SavePreview(PlatformRequest req)
        {
            var preview = JObject.Parse(req.Body);
            var nsrsbh = (string)preview["nsrsbh"];
            if (!PreviewService || string.IsNullOrEmpty(nsrsbh) || !(preview["previewTransferDtoList"] is JArray))
            {
                return Fail("9999", "推送数据不正确");
            }
            lock (Previews)
            {
                Previews[nsrsbh] = preview;
            }
            return Ok(null);
        }
    }
}
