/*
 * Update reply whose datas member uses the datas class, not a generic object.
 */
namespace peldavik.windows.dzfp.Contract.Models
{
    public class UpdateResponseInfo
    {
        public string code { get; set; }
        public datas datas { get; set; }
        public string msg { get; set; }
    }

}
