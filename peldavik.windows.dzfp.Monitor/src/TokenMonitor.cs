/*
 * Periodically obtains an authentication token. The first tick comes after 1 second and each later
 * tick after 30 minutes. DoCheck is public and static, so it can also run outside the timer. It
 * stops early if Ymbb cannot be fetched, if the realtime channel is required but not connected, if
 * bRZ is off, or if the token has not expired. Otherwise it fills TaxMechToken and requests a new
 * token. Stop removes the token, stops the timer and stops the pipe server process.
 */
using NLog;
using System;
using System.ComponentModel;
using System.Timers;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.GatherEinvoice;
using peldavik.windows.dzfp.Net.IM;

namespace peldavik.windows.dzfp.Monitor.monitor
{
    /// <summary>
    /// 有效性检查顺序
    /// 首先检查Ymbb是否已获得。
    /// 其次检查实时上传通道是否可用。
    /// 最后获取Token。
    /// </summary>
    public class TokenMonitor : IMonitor
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private Timer _timer;
        private bool _bZSMMError = false;
        private static object obj = new Object();
        /// <summary>
        /// Static, so DoCheck runs one at a time across all instances and timer or direct callers.
        /// </summary>
        private static object locktoken = new Object();
        public event PropertyChangedEventHandler PropertyChanged;

        public TokenMonitor()
        {
            _bZSMMError = false;
        }
        public bool Start()
        {
            _timer = new Timer();
            _timer.Enabled = true;

            _timer.Interval = 1000;

            //以1秒为结间间隔
            _timer.Start();
            //执行方法
            _timer.Elapsed += Check;

            return true;
        }

        /// <summary>
        /// Restarts the countdown of the current interval, which is 30 minutes after the first
        /// tick. Start must have been called first.
        /// </summary>
        public void Restart()
        {
            _timer.Stop();
            _timer.Start();
        }

        public static void DoCheck()
        {
            lock (locktoken)
            {
                try
                {
                    // Ymbb is cached in the config and fetched only while it is empty. An empty
                    // result ends this check until the next tick.
                    if (null == AppConfigHelper.GetInstance().Ymbb || "" == AppConfigHelper.GetInstance().Ymbb)
                    {
                        string ymbb = PrivateApi.GetYmbb(AppConfigHelper.GetInstance().Setting.Nsrsbh);
                        if (null == ymbb || "" == ymbb)
                        {
                            return;
                        }
                        else
                        {
                            AppConfigHelper.GetInstance().Ymbb = ymbb;
                        }
                    }
                    if (PrivateApi.IsRealTimeClient())
                    {
                        if (!RealtimeClient.Instance.IsConnected)
                        {
                            logger.Info("实时通道未连接，等连接后再登陆认证平台。");
                            return;
                        }
                    }

                    if (AppConfigHelper.GetInstance().Setting.bRZ)
                    {
                        // Static inner lock around the expiry test and the token request.
                        lock (obj)
                        {

                            logger.Info("开始验证Token");

                            //避免每次都去压测试端（Token有效期为30分钟）
                            if (!PrivateApi.IsTokenExpired())
                            {
                                logger.Info("token未过期，本次gettoken停止");
                                return;
                            }

                            TaxMechToken.TaxAddress = PrivateApi.GetTaxAddress(AppConfigHelper.GetInstance().Setting.Nsrsbh);
                            // Ymbb is fetched again from PrivateApi here rather than taken from
                            // the cached config value.
                            TaxMechToken.Ymbb = PrivateApi.GetYmbb(AppConfigHelper.GetInstance().Setting.Nsrsbh);
                            TaxMechToken.GetTokenFromTax();
                        }
                    }
                }
                catch(Exception ex)
                {
                    // Any exception is logged with its message, stack trace and inner exception,
                    // and ends this check. The next tick retries.
                    logger.Error("GetToken AccessViolationException:" +
                           "Message: " + ex.Message + Environment.NewLine +
                           "StackTrace: " + ex.StackTrace + Environment.NewLine +
                           "InnerException: " + ex.InnerException);
                }
                
            }
            
        }

        private void Check(object source, ElapsedEventArgs e)
        {
            // Setting the interval before checking makes every tick after the first 30 minutes
            // apart, since 1800000 ms is 30 × 60 × 1000.
            _timer.Interval = 1800000;
            DoCheck();
        }

        public void Stop()
        {
            // The token is removed first, then the timer is stopped, then the pipe server process
            // is stopped.
            PrivateApi.RemoveToken();

            _timer?.Stop();

            GatherEinvoice.GettokenPipeClient.StopPipeserverProcess();
        }
    }
}
