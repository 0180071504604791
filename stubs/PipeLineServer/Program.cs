// Stand-in for PipeLineServer.exe, the helper the token code starts from its working directory and talks to over
// the named pipe YYEinvioceGetTokenPipeLine: one JSON request and one JSON reply per line (UTF-8), answered from
// the certificate it holds (tax number and password from the environment variables PIPELINE_CERT_NSRSBH and
// PIPELINE_CERT_PASSWORD, see TaxCert). It serves one client and exits when that client goes (the client
// restarts it on reconnect), or after 30 seconds without a client.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using CryptService;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PipeLineServer
{
    public static class Program
    {
        public const string PipeLineName = "YYEinvioceGetTokenPipeLine";

        public static void Main()
        {
            var cert = new TaxCert
            {
                Nsrsbh = Environment.GetEnvironmentVariable("PIPELINE_CERT_NSRSBH"),
                Password = Environment.GetEnvironmentVariable("PIPELINE_CERT_PASSWORD")
            };
            using (var pipe = new NamedPipeServerStream(PipeLineName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                var wait = pipe.BeginWaitForConnection(null, null);
                if (!wait.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(30)))
                {
                    return;
                }
                pipe.EndWaitForConnection(wait);
                var reader = new StreamReader(pipe, Encoding.UTF8);
                var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var request = JObject.Parse(line);
                    var type = (string)request["RequestType"];
                    writer.WriteLine(JsonConvert.SerializeObject(new { ResponseType = type, ResponseData = Answer(cert, type, request["RequestData"] as JObject) }));
                }
            }
        }

        private static object Answer(TaxCert cert, string type, JObject data)
        {
            var password = (string)data?["Capassword"];
            switch (type)
            {
                case "ClientHello":
                    return password == cert.Password ? cert.ClientHello() : null;
                case "ClientAuth":
                    var serverPacket = (string)data?["ServerPacket"];
                    return password == cert.Password && !string.IsNullOrEmpty(serverPacket) ? cert.ClientAuth(serverPacket) : null;
                case "GetCertInfo":
                    return cert.Nsrsbh;
                case "SignData":
                    return cert.ClientAuth((string)data?["PlainData"] ?? "");
                case "CheckZSMM":
                    if ((string)data?["Nsrsbh"] != cert.Nsrsbh)
                    {
                        return new { Code = "1", Errmsg = "证书税号不一致" };
                    }
                    return password == cert.Password ? new { Code = "0", Errmsg = "" } : new { Code = "2", Errmsg = "证书密码错误" };
                default:
                    return null;
            }
        }
    }
}
