/*
 * Connects the client to the instant-messaging channel. Start reads the taxpayer number and
 * equipment code from the shared app configuration, builds the channel environment from the
 * configured address, and starts a MessageDispatchServer with the stored token. The server's
 * connected and reconnected events both go to one handler that raises OnServiceReady, so listeners
 * hear about every reconnect as well as the first connection. Stop and StopWhenWindowClosed both
 * just stop the dispatch server.
 */
using System.Collections.Generic;
using NLog;
using peldavik.windows.dzfp.Contract.Interfaces;
using peldavik.windows.dzfp.Net.IM;
using peldavik.windows.dzfp.Common.Helpers;

namespace peldavik.windows.dzfp.Business.IM
{
    public class InstantMessageService : IService
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Each service instance has one dispatch server; Start subscribes to it and starts it, and
        /// Stop halts it.
        /// </summary>
        private MessageDispatchServer commandServer = new MessageDispatchServer();

        public string Nsrsbh { get; set; }

        public string Skpbh { get; set; }

        public event OnServiceReadyEvent OnServiceReady;
        public delegate void OnServiceReadyEvent();

        public InstantMessageService()
        {
        }
        #region IService 方法
        public bool Start()
        {
            var setting = AppConfigHelper.GetInstance().Setting;
            logger.Info("开始检测IM配置");
            // Because && binds tighter than ||, this fails when there is no setting, or when
            // EquipmentCode is empty and the code list is also null or empty. An empty
            // EquipmentCode with the list ["A"] passes.
            if (setting == null || string.IsNullOrEmpty(setting.EquipmentCode) && (setting.EquipmentCodeList == null || setting.EquipmentCodeList.Count == 0))
            {
                logger.Error("连接 IM 失败：设备号为空");
                return false;
            }
            if (string.IsNullOrEmpty(setting.Nsrsbh))
            {
                logger.Error("连接 IM 失败：纳税人为空");
                return false;
            }

            Nsrsbh = setting.Nsrsbh;
            // The explicit code wins; otherwise the first list entry is used, and the check above
            // guarantees that entry exists.
            Skpbh = string.IsNullOrEmpty(setting.EquipmentCode) ? setting.EquipmentCodeList[0] : setting.EquipmentCode;
            var token = AppConfigHelper.GetInstance().Token;
            var domain = AppConfigHelper.GetInstance().NetAddr["instantMessageAddress"].Domain;
            var config = EnvironmentConfig.Create(domain);
            logger.Info("通道地址为" + domain + "Nsrsbh为" + Nsrsbh + "Skpbh为" + Skpbh);
            if (Nsrsbh == null || Skpbh == null)
            {
                return false;
            }

            commandServer.OnConnected += new MessageDispatchServer.OnServerConnectedEvent(CommandServer_OnConnected);
            // Reconnects go to the same handler, so OnServiceReady fires again after each
            // reconnect.
            commandServer.OnReConnected += new MessageDispatchServer.OnServerReConnectedEvent(CommandServer_OnConnected);
            commandServer.Start(config, token, Nsrsbh, Skpbh);
            return true;
        }

        private void CommandServer_OnConnected()
        {
            // The null-conditional call means a connection with no subscriber does not throw.
            OnServiceReady?.Invoke();
        }

        public bool IsRunning => commandServer.IsRunning;
        public List<string> ErrorMsg { get; set; } = new List<string>();
        public bool Stop()
        {
            commandServer.Stop();
            return true;
        }

        #endregion


        public bool StopWhenWindowClosed()
        {
            return Stop();
        }
    }
}
