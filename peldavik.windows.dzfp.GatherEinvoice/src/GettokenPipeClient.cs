/*
 * Runs requests through a separate PipeLineServer process over a named pipe. Connect kills any
 * running PipeLineServer processes, starts a new one with no window, then opens the shared static
 * client on YYEinviocePipeLineServer.PipeLineName using UTF-8. GetToken reconnects when needed,
 * sends one JSON string and turns the reply into a Response<object>.
 */
using Newtonsoft.Json;
using System.Diagnostics;
using System.Text;
using peldavik.windows.dzfp.Contract.Models.GetTokenModel;
using peldavik.windows.dzfp.Net.PipeLine;

namespace peldavik.windows.dzfp.GatherEinvoice
{
    public class GettokenPipeClient
    {
        /// <summary>
        /// Shared by every caller. It is null until Connect runs, and it is replaced each time
        /// Connect runs again.
        /// </summary>
        private static PipeLineCient client;

        public static void Connect()
        {
            StartPipeServer();
            client = new PipeLineCient(YYEinviocePipeLineServer.PipeLineName, Encoding.UTF8);
            client.Connect();
        }

        /// <summary>
        /// Returns null when the reply is null or empty. A non-empty reply that is not valid JSON
        /// makes JsonConvert throw.
        /// </summary>
        public static Response<object> GetToken(string msg)
        {
            //如果客户端断开连接
            if (client == null || !client.IsConnected)
            {
                Connect();
            }

            var o = client.SendMsg(msg);
            if (string.IsNullOrEmpty(o)) return null;
            return JsonConvert.DeserializeObject<Response<object>>(o);
        }

        public static void StopPipeserverProcess()
        {
            // Kills every process with this name, including ones this class did not start, so each
            // Connect begins with exactly one fresh server.
            var processList = Process.GetProcessesByName("PipeLineServer");
            if (processList != null && processList.Length > 0)
            {
                foreach (var p in processList)
                {
                    p.Kill(); //关闭进程
                }
            }
        }

        private static void StartPipeServer()
        {
            StopPipeserverProcess();
            var server = new Process();
            server.StartInfo.FileName = @"PipeLineServer.exe";
            server.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            Process.Start(
                new ProcessStartInfo()
                {
                    UseShellExecute = false,
                    FileName = "PipeLineServer.exe",
                    CreateNoWindow = true
                }); //启动服务端
        }



    }
}
