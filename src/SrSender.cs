/*
 * Wraps a SignalR hub connection used to report a print result back to the server. The constructor
 * derives the hub URL and authorization from the report URL and token and creates the
 * notificationHub proxy; Connection must then be awaited before Send, which invokes the hub only
 * while connected and otherwise just logs the state. Dispose stops and releases the connection.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using braneTra.DirectPrinting.Model;
using Microsoft.AspNet.SignalR.Client;
using braneTra.DirectPrinting.Common;

namespace braneTra.DirectPrinting
{
    public class SrSender: IDisposable
    {
        private HubConnection connection;
        private IHubProxy proxy;
        private String strReportUrl = "";
        private String strSelectedGroup = "";
        private String strToken = "";
        private String strSessionId = "";
        private LogWriter _logs;

        public SrSender(String ReportUrl, String SelectedGroup, String Token, String SessionId, LogWriter logs)
        {
            strReportUrl = ReportUrl;
            strSelectedGroup = SelectedGroup;
            strToken = Token;
            strSessionId = SessionId;
            _logs = logs;
            // If SelectedGroup occurs in the URL, the hub lives under ServicePack at the prefix
            // before it; otherwise the prefix before "reports" is used, and a URL with neither
            // throws in Substring.
            int index = strReportUrl.IndexOf(strSelectedGroup);
            var url = "";
            if (index >= 0)
            {
                url = strReportUrl.Substring(0, index) + "ServicePack/signalr/hubs";
            }
            else
            {
                index = strReportUrl.IndexOf("reports");
                url = strReportUrl.Substring(0, index) + "signalr/hubs";
            }

            _logs.WriteAsync(url).Wait();
            // A token already holding "Bearer" is passed whole as an Authorization query-string
            // value through the dictionary overload; any other token is sent in a Basic
            // Authorization header.
            if (strToken.Contains("Bearer"))
            {
                var dict = new Dictionary<String, String>();
                dict.Add("Authorization", strToken);
                connection = new HubConnection(url, dict);
            }
            else
            {
                connection = new HubConnection(url);
                connection.Headers.Add("Authorization", "Basic " + strToken);
            }
            
            connection.TransportConnectTimeout = TimeSpan.FromSeconds(0);
            // The hub proxy has to exist before the connection starts, so it is created here
            // rather than in Connection.
            proxy = connection.CreateHubProxy("notificationHub");
        }

        public async Task Connection()
        {
            // Establish connection to the server
            await connection.Start().ContinueWith(task =>
            {
                // Throwing from the continuation makes the awaited task fault, with the original
                // exception reduced to its message.
                if (task.IsFaulted)
                {
                    throw new Exception(task.Exception.Message);
                }
                else
                {
                    _logs.WriteAsync("Connected").Wait();
                }
            });
        }

        public async Task Send(SrRequestResult result)
        {
            // Only a connected hub is invoked: SendToAll gets the callback name
            // srDirectPrintCallback and the result; any other state is just logged.
            if (connection.State == ConnectionState.Connected)
            {
                // Send
                await this.proxy.Invoke("SendToAll", "srDirectPrintCallback", result).ContinueWith(task =>
                {
                    // Logged before the fault check, so it appears even when the call failed.
                    _logs.WriteAsync("Send to server").Wait();
                    if (task.IsFaulted)
                    {
                        throw new Exception(task.Exception.Message);
                    }
                    else
                    {
                        _logs.WriteAsync("Connected").Wait();
                    }
                });
            }
            else
            {
                await _logs.WriteAsync("Connection State:" + connection.State);
            }

        }

        public void Dispose()
        {
            connection.Stop();
            connection.Dispose();
        }
    }
}
