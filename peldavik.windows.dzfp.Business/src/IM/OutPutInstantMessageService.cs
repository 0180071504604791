/*
 * Starts and stops the invoice output realtime channel as an IService. Start checks the app
 * settings for a taxpayer id and at least one equipment code, then picks the server address. It
 * wires the dispatcher's connect and reconnect events to OnServiceReady. It then passes the skpbh
 * list given to the constructor to MessageDispatchServer.StartOutPutIM. IsRunning and Stop
 * delegate to that one dispatcher.
 */
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Interfaces;
using peldavik.windows.dzfp.Net.IM;
using System.Collections.Generic;

namespace peldavik.windows.dzfp.Business.IM
{
    /// <summary>
    /// 开票输出im
    /// </summary>
    public class OutPutInstantMessageService : IService
    {
        
        public delegate void OnServiceReadyEvent();
        public event OnServiceReadyEvent OnServiceReady;
        private MessageDispatchServer commandServer = new MessageDispatchServer();
        public string Nsrsbh { get; set; }
        
        /// <summary>
        /// 税控盘编号
        /// </summary>
        public string Skpbh { get; set; }
        /// <summary>
        /// This is the list that is actually connected. It comes from the constructor, not from the
        /// config checked in Start, and must be non-null when Start reaches StartOutPutIM.
        /// </summary>
        public List<string> SkbhList { get; set; }

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public OutPutInstantMessageService(List<string> _SkbhList)
        {
            SkbhList = _SkbhList;
        }
        /// <summary>
        /// 开票输出im
        /// </summary>
        public bool Start()
        {

            var config = AppConfigHelper.GetInstance().Setting;
            logger.Info("开始检测OutPutIM配置");
            // Since && binds tighter than ||, this reads as config == null || (no EquipmentCode &&
            // no list entries). A single code or a non-empty list is therefore enough to pass.
            if (config == null || string.IsNullOrEmpty(config.EquipmentCode) && (config.EquipmentCodeList == null || config.EquipmentCodeList.Count == 0))
            {
                logger.Error("连接 OutPutIM 失败：设备号为空");
                return false;
            }
            if (string.IsNullOrEmpty(config.Nsrsbh))
            {
                logger.Error("连接 OutPutIM 失败：纳税人为空");
                return false;
            }

            this.Nsrsbh = config.Nsrsbh;
            // For example, EquipmentCode "" with list ["A","B"] gives "A", and EquipmentCode "C"
            // gives "C". Skpbh is only recorded; the connections use SkbhList.
            Skpbh = string.IsNullOrEmpty(config.EquipmentCode) ? config.EquipmentCodeList[0] : config.EquipmentCode;
            string token = AppConfigHelper.GetInstance().Token;
            string serverUrl = "";
            // A configured SocketAddress overrides the NetAddr entry
            // "outputinstantMessageAddress".
            if (string.IsNullOrEmpty(AppConfigHelper.GetInstance().SocketAddress))
            {
                serverUrl = AppConfigHelper.GetInstance().NetAddr["outputinstantMessageAddress"].Domain;
            }
            else
            {
                serverUrl = AppConfigHelper.GetInstance().SocketAddress;
            }           
            EnvironmentConfig environment = EnvironmentConfig.Create(serverUrl);
            logger.Info("Output通道地址为" + serverUrl + "Nsrsbh为" + Nsrsbh);
            // Nsrsbh is already non-empty at this point, but Skpbh can still be null when the
            // first list entry is null.
            if (this.Nsrsbh == null || Skpbh == null)
            {
                return false;
            }
            commandServer.OnConnected += CommandServer_OnConnected;
            // Reconnects go through the same callback, so OnServiceReady fires for reconnections
            // as well as the first connection.
            commandServer.OnReConnected += CommandServer_OnConnected;
            commandServer.StartOutPutIM(environment, token, this.Nsrsbh, SkbhList);
            return true;
        }

        private void CommandServer_OnConnected()
        {
            OnServiceReady?.Invoke();
        }



        public bool IsRunning
        {
            get
            {
                // Reports the output client only once Start has reached StartOutPutIM. Before
                // that, the dispatcher still reads the main client.
                return commandServer.IsRunning;
            }
        }
        public List<string> ErrorMsg { get; set; } = new List<string>();

        public bool Stop()
        {
            // The dispatcher removes its handlers from the output client and stops its sockets.
            // This method then always returns true.
            commandServer.Stop();
            return true;
        }

        public bool StopWhenWindowClosed()
        {            
            return Stop();
        }
    }
}
