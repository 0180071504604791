/*
 * Carries a single nsrsbh as a public field, which Json.NET serializes the same way it serializes
 * a property.
 */
namespace peldavik.windows.dzfp.Contract.Models.GetTokenModel
{
    public class NsrsbhModel
    {
        public string nsrsbh;
    }
}
