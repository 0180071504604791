// Stand-in for the platform endpoints of invoice gathering, the tax-bureau token and the update check (GatherEinvoice
// PrivateApi, Monitor TokenMonitor): gathered invoices taken in batches for the gather serials the platform opened,
// gather failures, the tax address, the page version (ymbb), the real-time flag, the token store with its expiry
// check and removal, and the latest client version. Paths as in Config/NetConfig.txt.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Platform
{
    public partial class PlatformServer
    {
        public const string SaveEinvoicesPath = "invoiceclient-web/privateApi/gather/einvoices";
        public const string GatherFailPath = "invoiceclient-web/privateApi/gather/fail";
        public const string TaxAddressPath = "vatcheck/privateapi/tax-address";
        public const string YmbbPath = "vatcheck/privateapi/ymbb";
        public const string SignKeyPath = "vatcheck/privateapi/sign-key";
        public const string VatMethodPath = "vatcheck/privateapi/vat-check";
        public const string TokenExpirePath = "vatcheck/privateapi/token/expire";
        public const string MechTokenPath = "clientstate/privateApi/clientstatus/mech-token";
        public const string RemoveMechTokenPath = "clientstate/privateApi/clientstatus/removeMechToken";
        public const string UpdatePath = "clientupdate/privateApi/version";

        /// <summary>
        /// 已下发、尚未收完的采集流水号
        /// </summary>
        public HashSet<string> GatherSerials { get; } = new HashSet<string>();

        /// <summary>
        /// 收到的发票批次（每次上传一批）
        /// </summary>
        public List<JObject> EinvoiceBatches { get; } = new List<JObject>();

        /// <summary>
        /// 税局地址（登录税局的地址）
        /// </summary>
        public string TaxAddress { get; set; }

        /// <summary>
        /// 税局当前页面版本
        /// </summary>
        public string Ymbb { get; set; } = "4.0.1.5";

        /// <summary>
        /// 税号 -> 认证方式（client 为实时通道）
        /// </summary>
        public Dictionary<string, string> VatMethods { get; } = new Dictionary<string, string>();

        /// <summary>
        /// 税号 -> 收到的税局 token 与时间
        /// </summary>
        public Dictionary<string, Tuple<string, DateTime>> MechTokens { get; } = new Dictionary<string, Tuple<string, DateTime>>();

        /// <summary>
        /// token 有效期
        /// </summary>
        public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromMinutes(30);

        /// <summary>
        /// 最新的客户端版本与下载地址
        /// </summary>
        public string SoftwareVersion { get; set; } = "1.0.0.0";
        public string UpdateFileUrl { get; set; }

        partial void RegisterGather()
        {
            Route(SaveEinvoicesPath, SaveEinvoices);
            Route(GatherFailPath, req => string.IsNullOrEmpty(req.Query["gatherSerial"]) ? Fail("9999", "采集流水号为空") : Ok(null));
            Route(TaxAddressPath, req => string.IsNullOrEmpty(req.Query["nsrsbh"]) || TaxAddress == null ? Fail("9999", "没有该税号的税局地址") : Ok(TaxAddress));
            Route(YmbbPath, req => Ok(Ymbb));
            Route(SignKeyPath, req => string.IsNullOrEmpty(req.Query["urlBase64"]) ? Fail("9999", "地址为空")
                : Json(new { code = "0000", msg = "成功", amdsTMoT = Hashed(req.Query["urlBase64"]), g0DMc7f8wv2yO = Ymbb }));
            Route(VatMethodPath, req =>
            {
                var nsrsbh = req.Query["nsrsbh"] ?? "";
                VatMethods.TryGetValue(nsrsbh, out var method);
                return Ok(new { taxNo = nsrsbh, taxStatus = "1", vatMethod = method ?? "server" });
            });
            Route(TokenExpirePath, req =>
            {
                lock (MechTokens)
                {
                    return MechTokens.TryGetValue(req.Query["nsrsbh"] ?? "", out var token) && DateTime.Now - token.Item2 < TokenLifetime
                        ? Ok(null) : Fail("9999", "token已过期");
                }
            });
            Route(MechTokenPath, req =>
            {
                if (string.IsNullOrEmpty(req.Query["nsrsbh"]) || string.IsNullOrEmpty(req.Query["token"]))
                {
                    return Fail("9999", "税号或token为空");
                }
                lock (MechTokens)
                {
                    MechTokens[req.Query["nsrsbh"]] = Tuple.Create(req.Query["token"], DateTime.Now);
                }
                return Ok(null);
            });
            Route(RemoveMechTokenPath, req =>
            {
                lock (MechTokens)
                {
                    return MechTokens.TryGetValue(req.Query["nsrsbh"] ?? "", out var token) && token.Item1 == req.Query["token"]
                        && MechTokens.Remove(req.Query["nsrsbh"]) ? Ok(null) : Fail("9999", "token不存在");
                }
            });
            Route(UpdatePath, req =>
            {
                var update = JObject.Parse(string.IsNullOrEmpty(req.Body) ? "{}" : req.Body);
                return string.IsNullOrEmpty((string)update["uid"]) ? Fail("9999", "uid为空")
                    : Ok(new { softwareVersion = SoftwareVersion, url = UpdateFileUrl });
            });
        }

        /// <summary>
        /// 一批发票：流水号须已下发，每批最多 50 张，isLast 的一批收完后关闭流水号
        /// </summary>
        private PlatformResponse SaveEinvoices(PlatformRequest req)
        {
            var batch = JObject.Parse(req.Body);
            var serial = (string)batch["gatherSerial"] ?? "";
            var datas = batch["datas"] as JArray;
            lock (GatherSerials)
            {
                if (!GatherSerials.Contains(serial))
                {
                    return Fail("9999", "采集流水号不存在");
                }
                if (datas == null || datas.Count > 50 || string.IsNullOrEmpty((string)batch["nsrsbh"]))
                {
                    return Fail("9999", "采集数据不正确");
                }
                EinvoiceBatches.Add(batch);
                if ((bool?)batch["isLast"] == true)
                {
                    GatherSerials.Remove(serial);
                }
            }
            return Ok(null);
        }
    }
}
