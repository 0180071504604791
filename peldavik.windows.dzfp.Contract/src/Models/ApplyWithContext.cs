namespace peldavik.windows.dzfp.Contract.Models
{
    /// <summary>  
    /// ApplyWithContext 请求参数外部包装类
    /// </summary>
    public class ApplyWithContext<T>
    {
        /// <summary>
        /// 公共头部信息
        /// </summary> 
        public Context Context { get; set; }

        /// <summary>
        /// 具体开票信息
        /// </summary> 
        public T Apply { get; set; }
    }
}
