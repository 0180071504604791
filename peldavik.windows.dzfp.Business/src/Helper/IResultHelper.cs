using peldavik.windows.dzfp.Contract.Models;

namespace peldavik.windows.dzfp.Business.Helper
{
    /// <summary>
    /// Callback contract for the outcome of an issuing request on the tax device.
    /// </summary>
    public interface IResultHelper
    {
        /// <summary>
        /// 开票成功回调方法
        /// </summary>
        /// <param name="taxMechResult"></param>
        /// <param name="content"></param>
        void ProcessWhenSuccess(TaxMechResult taxMechResult, string content);

        /// <summary>
        /// 开票失败回调方法
        /// </summary>
        /// <param name="taxMechResult"></param>
        /// <param name="content"></param>
        void ProcessWhenFailed(TaxMechResult taxMechResult, string content);
    }
}
