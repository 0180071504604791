/*
 * Defines the typed request messages for the token exchange. Each request pairs a RequestType
 * string with a payload derived from RequestData. Each concrete request class sets its own
 * RequestType in its constructor, so callers only fill in RequestData. The payload classes build
 * on each other, so ClientAuth and CheckZSMM payloads also carry Capassword.
 */
namespace peldavik.windows.dzfp.Contract.Models.GetTokenModel
{
    public static class YYEinviocePipeLineServer
    {
        /// <summary>
        /// Static readonly rather than const, so code that reads this name picks up its value at
        /// run time.
        /// </summary>
        public static readonly string PipeLineName = "YYEinvioceGetTokenPipeLine";
    }
    public class RequestType
    {
        public const string ClientHello = "ClientHello";
        public const string ClientAuth = "ClientAuth";
        public const string SignData = "SignData";
        public const string CheckZSMM = "CheckZSMM";
        public const string GetCertInfo = "GetCertInfo";
    }
    /// <summary>
    /// The constraint limits payloads to the RequestData hierarchy, so an arbitrary object cannot
    /// be used as RequestData.
    /// </summary>
    public class GetTokenRequest<T> where T : RequestData
    {
        public string RequestType { get; set; }
        public T RequestData { get; set; }
    }
    public class RequestData
    {

    }
    public class ClientHelloRequestData : RequestData
    {
        public string Capassword { get; set; }
    }
    public class ClientAuthRequestData : ClientHelloRequestData
    {
        public string ServerPacket { get; set; }
    }

    public class CheckZSMMRequestData : ClientHelloRequestData
    {
        public string Nsrsbh { get; set; }
    }
    public class SignDataRequestData : RequestData
    {
        public string PlainData { get; set; }
        public string SignAlg { get; set; }
        public string DwFlag { get; set; }
    }

    /// <summary>
    /// Empty payload: a GetCertInfo request carries nothing beyond its RequestType.
    /// </summary>
    public class GetCertInfoRequestData : RequestData
    {

    }
    public class ClientHelloRequest : GetTokenRequest<ClientHelloRequestData>
    {
        public ClientHelloRequest()
        {
            // Qualified with the namespace because, inside these classes, the bare name
            // RequestType means the inherited property, not the constants class.
            RequestType = GetTokenModel.RequestType.ClientHello;
        }
    }
    public class ClientAuthRequest : GetTokenRequest<ClientAuthRequestData>
    {
        public ClientAuthRequest()
        {
            RequestType = GetTokenModel.RequestType.ClientAuth;
        }
    }
    public class SignDataRequest : GetTokenRequest<SignDataRequestData>
    {
        public SignDataRequest()
        {
            RequestType = GetTokenModel.RequestType.SignData;
        }
    }
    public class CheckZSMMRequest : GetTokenRequest<CheckZSMMRequestData>
    {
        public CheckZSMMRequest()
        {
            RequestType = GetTokenModel.RequestType.CheckZSMM;
        }
    }
    public class GetCertInfoRequest : GetTokenRequest<GetCertInfoRequestData>
    {
        public GetCertInfoRequest()
        {
            RequestType = GetTokenModel.RequestType.GetCertInfo;
        }
    }
}
