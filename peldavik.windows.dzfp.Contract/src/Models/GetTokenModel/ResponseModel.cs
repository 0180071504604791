/*
 * Generic response envelope that pairs a ResponseType string with typed ResponseData.
 * GettokenResponse carries plain text data, while CheckZSMMResponse carries a Code and Errmsg
 * pair.
 */
namespace peldavik.windows.dzfp.Contract.Models.GetTokenModel
{
    public class Response<T>
    {
        public string ResponseType { get; set; }
        public T ResponseData { get; set; }
    }

    public class CheckZSMMResult
    {
        public string Code { get; set; }
        public string Errmsg { get; set; }
    }


    public class GettokenResponse : Response<string> { }
    public class CheckZSMMResponse : Response<CheckZSMMResult> { }
    public class SignKeyResult
    {
        public string amdsTMoT { get; set; }
        public string g0DMc7f8wv2yO { get; set; }
    }
}
