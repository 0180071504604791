using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace peldavik.windows.dzfp.Contract.Models
{
    /// <summary>  
    /// FPLXExtern FPLX发票类型 扩展方法，用于获取发票名称
    /// </summary> 
    public static class FPLXExtern
    {
        /// <summary>
        /// Built once when the type initialises. Where FPLX has several names for one value, the
        /// first declared name gives the entry.
        /// </summary>
        private static Dictionary<FPLX, string> dic = GetDic();
        public static string GetName(this FPLX fplx) 
        {
            // Only defined FPLX values are keys. An integer cast to FPLX that no member names
            // throws KeyNotFoundException.
            return dic[fplx];
        }
        #region 私有

        private static Dictionary<FPLX, string> GetDic()
        {
            Dictionary<FPLX, string> d = new Dictionary<FPLX, string>();
            foreach (FieldInfo field in typeof(FPLX).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                FPLX fplx = (FPLX)field.GetValue(null);
                if (d.ContainsKey(fplx))
                {
                    continue;
                }
                // A member with a Description shows that text. One without it falls back to its
                // enum name.
                DescriptionAttribute g = field.GetCustomAttribute<DescriptionAttribute>();
                if (g != null)
                {
                    d.Add(fplx, g.Description);
                }
                else
                {
                    d.Add(fplx, field.Name);
                }
            }
            return d;
        }
        #endregion
    }

}
