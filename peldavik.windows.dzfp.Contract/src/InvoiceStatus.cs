/*
 * Holds an Fplx string and a delivery flag, alongside a constant JSON file name.
 */
namespace peldavik.windows.dzfp.Contract
{
    public class InvoiceStatus
    {
        public const string Filename = "InoiceStatus.json";

        public string Fplx { get; set; }

        /// <summary>是否开票做过投递</summary>
        public bool IsInoiceOpened { get; set; }
    }
}
