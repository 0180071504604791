// Stand-in for the company platform: the company list and company switch of a sign-in that spans several companies
// (the program's login asks for them when the sign-in reply says bMultiCorps).
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Platform
{
    public partial class PlatformServer
    {
        public const string CorpListPath = "invoiceclient-web/clientapp/corps";
        public const string SwitchCorpPath = "invoiceclient-web/clientapp/switch-corp";

        /// <summary>
        /// 多公司账号可选的公司（corpId, corpCode, corpName，按程序读取的键）
        /// </summary>
        public JArray Corps { get; set; } = new JArray();

        /// <summary>
        /// token -> 切换到的公司
        /// </summary>
        public Dictionary<string, string> SwitchedCorps { get; } = new Dictionary<string, string>();

        partial void RegisterApp()
        {
            Route(CorpListPath, req => Tokens.Contains(req.Query["token"] ?? "") ? Ok(Corps) : Fail("4003", "token 无效"));
            Route(SwitchCorpPath, req =>
            {
                var token = req.Query["token"] ?? "";
                var cordId = (string)JObject.Parse(req.Body)["CordID"];
                if (!Tokens.Contains(token))
                {
                    return Fail("4003", "token 无效");
                }
                foreach (var corp in Corps)
                {
                    if ((string)corp["corpId"] == cordId)
                    {
                        lock (SwitchedCorps)
                        {
                            SwitchedCorps[token] = cordId;
                        }
                        return Ok(new JObject());
                    }
                }
                return Fail("4004", "公司不存在");
            });
        }
    }
}
