/*
 * Plain record of a warning: string time, item, Nsrsbh and equipment code, plus FPNumber and
 * WarningNumber integer counts.
 */
namespace peldavik.windows.dzfp.Contract.Models
{
    public class FPRemainWarningItem
    {
        public string WarningTime { get; set; }

        public string WaringItem { get; set; }
        public string Nsrsbh { get; set; }

        public string EquipmentCode { get; set; }


        public int FPNumber { get; set; }

        public int WarningNumber { get; set; }
    }
}
