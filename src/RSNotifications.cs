/*
 * Keeps a SignalR hub connection to the RisServices server open for one user and passes two server
 * pushes, lookup-table updates and study-lock overrides, to in-process subscribers through static
 * events. RegisterRSNotifications builds the connection with the user key in the query string and
 * an Authorization header taken from the auth proxy's current token. It wires the lifecycle and
 * hub handlers, then starts the connection. When SignalR begins reconnecting, the code stops the
 * connection, and the Closed handler restarts it after a delay with a freshly read token.
 */
using RisServices.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;
using Velneto.RISr2.Lib.LogWriter;
using Velneto.RISr2.Lib.util;

namespace RisServices.Client
{
    public delegate void ChangedLookupTableHandler(string lookup);
    public delegate void OverrideStudyLocksHandler(OverrideStudyLocks overrideLockDetails);

    public static class RSNotifications
    {
        public static event ChangedLookupTableHandler LookupTableChanged;
        public static void FireLookupTableChanged(string lookup)
        {
            // The null-conditional invoke makes firing with no subscribers a no-op. A subscriber's
            // exception goes back to the caller, and the hub callbacks below catch and log it.
            LookupTableChanged?.Invoke(lookup);
        }

        public static event OverrideStudyLocksHandler OverrideStudyLocksNotification;
        public static void FireOverrideStudyLocksNotification(OverrideStudyLocks overrideLockDetails)
        {
            OverrideStudyLocksNotification?.Invoke(overrideLockDetails);
        }

        /// <summary>
        /// Registers for RisServices hub notifications.
        /// </summary>
        /// <param name="userPersonKey">User id for which to get the notifications.</param>
        public static async Task RegisterRSNotifications(long userPersonKey)
        {
            LogManager.GetCachedLogger(RisServicesLogCategoriesEnum.Notifications.DisplayName()).Info("RegisterCMNotifications started.");
            // The user key is sent as a query-string value with the connection requests.
            var querystringData = new Dictionary<string, string>();
            querystringData.Add("UserPersonKey", userPersonKey.ToString());
            // Each call creates a new connection that only the closures below keep alive. Calling
            // this twice gives two independent connections, each with its own handlers.
            var Connection = new Microsoft.AspNet.SignalR.Client.HubConnection(RisServices.Proxy.RisServicesHttpClientProxy.BaseURL, querystringData);
            // The header value is the token type, a space and the access token, for example
            // "Bearer abc".
            Connection.Headers.Add("Authorization", AuthServer.Proxy.AuthServerProxy.Instance.Token.TokenType + " " + AuthServer.Proxy.AuthServerProxy.Instance.Token._AccessToken);
            var HubProxy = Connection.CreateHubProxy("RisServices");


            Connection.Closed += async () =>
            {
                LogManager.GetCachedLogger(RisServicesLogCategoriesEnum.Notifications.DisplayName()).Error("Connection is Close.");

                // Waits five seconds before restarting, so that repeated failures do not retry in
                // a tight loop.
                await Task.Delay(5000);
                // The header is rebuilt from whatever token the auth proxy holds now, because it
                // may have been refreshed since the last start. The indexer is used when the key
                // exists, since Add would reject a duplicate key.
                if (!Connection.Headers.ContainsKey("Authorization"))
                {
                    Connection.Headers.Add("Authorization", AuthServer.Proxy.AuthServerProxy.Instance.Token.TokenType + " " + AuthServer.Proxy.AuthServerProxy.Instance.Token._AccessToken);
                }
                else
                {
                    Connection.Headers["Authorization"] = AuthServer.Proxy.AuthServerProxy.Instance.Token.TokenType + " " + AuthServer.Proxy.AuthServerProxy.Instance.Token._AccessToken;
                }
                try
                {
                    await Connection.Start();
                    LogManager.GetCachedLogger(RisServicesLogCategoriesEnum.Notifications.DisplayName()).Error("Register to EM Notifications succeeded.");
                }
                catch (Microsoft.AspNet.SignalR.Client.HttpClientException e)
                {
                    // On a 401 the token is refreshed, but this pass does not start the connection
                    // again.
                    if (e.Response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        LogManager.GetCachedLogger("Authentication").Error("Register to RS Notifications failed. Unauthorized. RefreshAccessToken");
                        await AuthServer.Proxy.AuthServerProxy.Instance.RefreshAccessToken();
                    }
                    else
                    {
                        LogManager.GetCachedLogger(RisServicesLogCategoriesEnum.Notifications.DisplayName()).Error("RegisterRSNotifications (reconnect) failed: " + e.ToString());
                    }


                }
                catch (Exception ex)
                {
                    LogManager.GetCachedLogger(RisServicesLogCategoriesEnum.Notifications.DisplayName()).Error("RegisterRSNotifications (reconnect) failed: " + ex.ToString());
                }
            };

            Connection.Reconnecting += () =>
            {
                LogManager.GetCachedLogger(RisServicesLogCategoriesEnum.Notifications.DisplayName()).Error("Reconnecting.");
                // Stopping with a one-tick (100 ns) timeout abandons SignalR's built-in reconnect.
                // The stop then raises Closed, whose handler restarts the connection with a
                // current Authorization header.
                Connection.Stop(new TimeSpan(1));
            };

            Connection.Reconnected += () =>
            {
                LogManager.GetCachedLogger(RisServicesLogCategoriesEnum.Notifications.DisplayName()).Error("Reconnected.");
            };

            // The hub handlers are registered before Start, so pushes that arrive right after
            // connecting already have a receiver.
            HubProxy.On<string>("LookupUpdate", lookupName =>
            {
                // Catching here keeps a subscriber's exception from escaping into the SignalR
                // client's message dispatch.
                try
                {
                    LogManager.GetCachedLogger(RisServicesLogCategoriesEnum.Queries.DisplayName()).Error("LookupUpdate Notification.");
                    FireLookupTableChanged(lookupName);
                }
                catch (Exception e)
                {
                    LogManager.GetCachedLogger(RisServicesLogCategoriesEnum.Queries.DisplayName()).Error("LookupUpdate Notification error: " + e.ToString());
                }
            });

            HubProxy.On<OverrideStudyLocks>("OverrideLockNotification", OverrideLockDetails =>
            {
                try
                {
                    LogManager.GetCachedLogger(RisServicesLogCategoriesEnum.Studies.DisplayName()).Info("OverrideStudyLocks Notification.");
                    FireOverrideStudyLocksNotification(OverrideLockDetails);
                }
                catch (Exception e)
                {
                    LogManager.GetCachedLogger(RisServicesLogCategoriesEnum.Studies.DisplayName()).Error("OverrideStudyLocks Notification error: " + e.ToString());
                }
            });

            // A failed first start is only logged. The returned task still completes normally, so
            // callers cannot detect the failure from it.
            try
            {
                await Connection.Start();
            }
            catch (Exception ex)
            {
                LogManager.GetCachedLogger(RisServicesLogCategoriesEnum.Notifications.DisplayName()).Error("RegisterRSNotifications failed: " + ex.ToString());
            }
        }
    }
}
