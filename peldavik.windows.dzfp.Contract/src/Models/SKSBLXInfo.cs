namespace peldavik.windows.dzfp.Contract.Models
{
    /// <summary>  
    /// SKSBLXInfo 查询企业当前设备类型
    /// </summary> 
    public class SKSBLXInfo
    {
        /// <summary>
        /// 设备类型码
        /// </summary>
        public string sksbtblx { get; set; }
    }
}
