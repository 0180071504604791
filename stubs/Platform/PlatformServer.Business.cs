// Stand-in for the company platform: the blank-invoice inventory endpoint the inventory command (FPInventory) posts
// to. It keeps what it received (PlatformServer.Received) and refuses a body without the inventory id.
using Newtonsoft.Json.Linq;

namespace Platform
{
    public partial class PlatformServer
    {
        public const string InventoryPath = "invoiceclient-web/privateApi/inventory";

        partial void RegisterBusiness()
        {
            Route(InventoryPath, req =>
            {
                var body = string.IsNullOrEmpty(req.Body) ? null : JObject.Parse(req.Body);
                return string.IsNullOrEmpty((string)body?["datas"]?["inventoryId"]) ? Fail("9999", "结存ID为空") : Ok(null);
            });
        }
    }
}
