/*
 * Base card for the setting screens; it fetches the billing-station configuration from the server
 * and stores it in the shared app configuration. GetAllBillingstations builds a token-bearing URL,
 * posts to it, and parses the reply in one of two ways depending on the deployment flags. It then
 * decrypts the message-queue URI, records the corp id and protocol, notifies the lifecycle hooks,
 * and stores the station list. Subclasses supply the invoice-setting and service start-up steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using peldavik.windows.dzfp.BillingAssistant.Views.Hooks;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Common.Logs;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.Net.Rest;

namespace peldavik.windows.dzfp.BillingAssistant.Views.CardSetting
{
    public abstract class SettingControl : UserControl
    {
        /// <summary>
        /// Both flags are read once, when the control is constructed, and choose both the endpoint
        /// and the reply layout.
        /// </summary>
        private readonly bool isDiwork = IsDiworkHelper.IsDiwork();
        private readonly bool isQuadaVio = IsDiworkHelper.IsQuadaVio();
        private readonly CompositeHooks compositeHooks = new CompositeHooks();

        public abstract void InitInvoiceSetting();
        public abstract void StartService();

        /// <summary>
        /// Throws on any failed reply. On success it overwrites MqUri, Corpid, Billingstations and
        /// Protocol on the config singleton.
        /// </summary>
        public void GetAllBillingstations()
        {
            string url;
            if (isDiwork || isQuadaVio)
            {
                url = AppConfigHelper.GetInstance().GetBaseUrl()
                    + $"/invoiceclient-web/clientapp/diwork/encconfiginfo?token={AppConfigHelper.GetInstance().Token}";
            }
            else
            {
                url = AppConfigHelper.GetInstance().GetBaseUrl()
                    + $"/invoiceclient-web/clientapp/encconfiginfo?token={AppConfigHelper.GetInstance().Token}";
            }

            string macAddress = ProgramHelper.GetMacAddress();
            string ip = ProgramHelper.GetIpAddress();
            string machineName = System.Environment.MachineName;
            string version = ProgramHelper.GetPublishedVersion()?.ToString();
            string osName = ProgramHelper.GetOsName();
            string osVersion = System.Environment.OSVersion?.ToString();
            // Fields are joined with '#', and a null part becomes empty, e.g. a missing version
            // gives "mac#ip#host##os#osver"; the whole string is URL-encoded before it is
            // appended.
            string versionInfo = $"{macAddress}#{ip}#{machineName}#{version}#{osName}#{osVersion}";
            url = string.Concat(url, "&version-info=", HttpUtility.UrlEncode(versionInfo));

            // The body is empty, so the token and the machine details travel only in the query
            // string.
            var result = NetHelper.HttpWebRequestByPost<JObject>(url, "");
            List<Billingstation> Billingstations = new List<Billingstation>();
            // Only code "0000" counts as success; a null result or any other code falls through to
            // the exception below.
            if (!string.IsNullOrEmpty(result?.Code) && result.Code.Equals("0000"))
            {
                // This is parsed in both branches because Url, Corpid and Protocol are always read
                // from it.
                BillingstationResult billingstationResult = result.Datas.ToObject<BillingstationResult>();
                if (isDiwork || isQuadaVio)
                {
                    BillingstationResultDiowrk diwork = result.Datas.ToObject<BillingstationResultDiowrk>();
                    if (diwork.TaxBodies == null)
                    {
                        throw new Exception("纳税主体列表为空");
                    }

                    // Each tax body contributes its real stations plus, possibly, one
                    // authentication-only entry.
                    foreach (TaxBody body in diwork.TaxBodies)
                    {
                        if (body.Billingstations != null && body.Billingstations.Count > 0)
                        {
                            Billingstations.AddRange(body.Billingstations);
                        }

                        if (body?.TaxMechs != null && body.TaxMechs.Count > 0)
                        {
                            foreach (Taxmech mech in body.TaxMechs)
                            {
                                // The break means only the first mech with a non-empty Nsrsbh and
                                // Authentication "1" (case-insensitive) yields an entry, so there
                                // is at most one per body.
                                if (mech != null && !string.IsNullOrEmpty(mech.Nsrsbh) &&
                                    !string.IsNullOrEmpty(mech.Authentication) &&
                                    mech.Authentication.Equals("1", StringComparison.OrdinalIgnoreCase))
                                {
                                    // This entry is marked as not for invoicing, only for VAT
                                    // checks, and it carries its single mech so it survives the
                                    // filter below.
                                    Billingstations.Add(new Billingstation
                                    {
                                        Name = mech.Nsrsbh,
                                        Stationcode = "仅用于认证",
                                        IsInvoice = "N",
                                        IsVatCheck = "Y",
                                        Nsrsbh = mech.Nsrsbh,
                                        Taxmeches = new List<Taxmech> { mech },
                                        IsVirtulBillstation = true
                                    });
                                    break;
                                }
                            }
                        }
                    }

                    if (Billingstations.Count > 0)
                    {
                        // Stations without tax machines are dropped, for example a body's station
                        // with an empty Taxmeches list.
                        Billingstations.RemoveAll(p => p.Taxmeches == null || p.Taxmeches.Count == 0);
                    }
                }
                else
                {
                    Billingstations = billingstationResult.Billingstations;
                }

                using (DESCryptoServiceProvider des = new DESCryptoServiceProvider())
                {
                    des.Key = Encoding.UTF8.GetBytes("DESKEY00");
                    des.IV = Encoding.UTF8.GetBytes("DESIV000");
                    des.Mode = CipherMode.CBC;
                    des.Padding = PaddingMode.PKCS7;
                    using (MemoryStream msDecrypt = new MemoryStream())
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, des.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        // Url is Base64 text of DES-CBC/PKCS7 ciphertext; bad Base64 raises
                        // FormatException and bad padding a CryptographicException, and both
                        // propagate to the caller.
                        byte[] bytes = Convert.FromBase64String(billingstationResult.Url);
                        csDecrypt.Write(bytes, 0, bytes.Length);
                        csDecrypt.FlushFinalBlock();
                        // The decrypted bytes are decoded with the platform default encoding, not
                        // UTF-8.
                        string uri = Encoding.Default.GetString(msDecrypt.ToArray());
                        //配置文件写uriString
                        AppConfigHelper.GetInstance().MqUri = uri;
                    }
                }

                AppConfigHelper.GetInstance().Corpid = billingstationResult.Corpid;

                // Hooks receive the raw Datas object, not the parsed station list.
                compositeHooks.OnFetchBillStations(new LifeCycleArgs()
                {
                    Context = result.Datas
                });

                LogContext.Instance.Holder.CorpId = billingstationResult.Corpid;
                // With three stations, for example, the description reads "开票点数量-3".
                string Description = $"开票点数量-{Billingstations.Count}";
                LogContext.Instance.Holder.CorpDescription = Description;
                compositeHooks.OnFetchBillStations(new LifeCycleArgs()
                {
                    Context = result.Datas
                });
                // The list is stored only after every earlier step has succeeded, so a failure
                // leaves the previous list in place.
                AppConfigHelper.GetInstance().Billingstations = Billingstations;
                AppConfigHelper.GetInstance().Protocol = billingstationResult.Protocol;
            }
            else
            {
                // An empty message is used when the reply is null or carries no Msg.
                throw new Exception(result?.Msg ?? "");
            }
        }
    }
}
