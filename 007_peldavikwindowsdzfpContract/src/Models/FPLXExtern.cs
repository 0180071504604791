using System;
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
        /// Built once when the type initialises. If FPLX ever has two names sharing one value, the
        /// value is listed twice, Add throws, and every use of this class fails with a
        /// TypeInitializationException.
        /// </summary>
        private static Dictionary<FPLX, string> dic = GetDic();
        public static string GetName(this FPLX fplx) 
        {
            // Only defined FPLX values are keys. An integer cast to FPLX that no member names
            // throws KeyNotFoundException.
            return dic[fplx];
        }
        #region 私有

        private static T GetAttribute<T>(Enum enumval) where T : System.Attribute
        {
            // Reads the attribute from the enum member's field. This only works for values that
            // have a name, which is all GetEnumValues yields.
            return System.Attribute.GetCustomAttribute(enumval.GetType().GetField(System.Enum.GetName(enumval.GetType(), enumval)), typeof(T)) as T;
        }
        private static Dictionary<FPLX, string> GetDic()
        {
            Dictionary<FPLX, string> d = new Dictionary<FPLX, string>();
            foreach (FPLX fplx in typeof(FPLX).GetEnumValues())
            {
                // A member with a Description shows that text. One without it falls back to its
                // enum name.
                DescriptionAttribute g = GetAttribute<DescriptionAttribute>(fplx);
                if (g != null)
                {
                    d.Add(fplx, g.Description);
                }
                else
                {
                    d.Add(fplx, fplx.GetType().GetEnumName(fplx));
                }
            }
            return d;
        }
        #endregion
    }

}
