/*
 * Holds the query for the current invoice type, which Newtonsoft.Json serializes under the
 * lowercase names given by JsonProperty. Each property only reads and writes its private backing
 * field, with no checks. GetCurFpInfoResult reuses this class as the shape of its returned
 * CurFpInfoParam.
 */
using Newtonsoft.Json;

namespace peldavik.windows.dzfp.Contract.Models
{
    /// <summary>  
    /// GetCurFpInfoParam 查询当前票种 请求参数
    /// </summary> 

    public class GetCurFpInfoParam
    {
        private string _nsrsbh;
        /// <summary>
        /// A long rather than a string, so orgId serializes as a JSON number and stays 0, not null,
        /// when it is unset or absent from incoming JSON.
        /// </summary>
        private long _orgId;
        private string _fplx;
        private string _fphm;
        private string _fpdm;

        /// <summary>
        /// 企业税号
        /// </summary>
        [JsonProperty("nsrsbh")]
        public string nsrsbh
        {
            get { return _nsrsbh; }
            set { _nsrsbh = value; }
        }

        /// <summary>
        /// 企业组织ID
        /// </summary>
        [JsonProperty("orgId")]
        public long orgId
        {
            get { return _orgId; }
            set { _orgId = value; }
        }

        /// <summary>
        /// 发票类型
        /// </summary>
        [JsonProperty("fplx")]
        public string fplx
        {
            get { return _fplx; }
            set { _fplx = value; }
        }

        /// <summary>
        /// 发票号码
        /// </summary>
        [JsonProperty("fphm")]
        public string fphm
        {
            get { return _fphm; }
            set { _fphm = value; }
        }

        /// <summary>
        /// 发票代码
        /// </summary>
        [JsonProperty("fpdm")]
        public string fpdm
        {
            get { return _fpdm; }
            set { _fpdm = value; }
        }
    }
}
