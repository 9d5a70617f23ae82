// Stand-in for the report server and its SignalR 2 hub, which are not available here. Written from
// what src/ sends and expects: the SignalR 2 hub "notificationHub" (serverSentEvents and
// longPolling transports), rendered PDF reports, raw files and saved direct-print filters.
// Usage: mono ReportServer.exe <port>   (listens on 127.0.0.1 only)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace braneTra.ReportServer
{
    class Program
    {
        private static readonly object sync = new object();
        private static readonly JArray notices = new JArray();
        private static readonly Dictionary<int, string> filters = new Dictionary<int, string>();
        private static readonly Dictionary<string, ManualResetEvent> aborts = new Dictionary<string, ManualResetEvent>();
        private static int nextFilterId = 1;
        private static JArray reports;

        static void Main(string[] args)
        {
            var here = AppDomain.CurrentDomain.BaseDirectory;
            reports = JArray.Parse(File.ReadAllText(Path.Combine(here, "reports.json")));
            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", args[0]));
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                var context = listener.GetContext();
                Task.Run(() => Serve(context));
            }
        }

        private static void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            var action = path.Substring(path.LastIndexOf('/') + 1);
            Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery);
            try
            {
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                if (path.Contains("/signalr/"))
                {
                    Hub(context, action, body);
                }
                else if (request.HttpMethod == "GET" && action == "notifications")
                {
                    string listed;
                    lock (sync)
                    {
                        listed = notices.ToString();
                    }
                    Reply(context, 200, "application/json", listed);
                }
                else if (path.Contains("/api/srdirectfilter/"))
                {
                    Filter(context, action, body);
                }
                else if (request.HttpMethod == "POST" && request.QueryString["selectedReport"] != null)
                {
                    Report(context, request.QueryString["selectedReport"], request.QueryString["module"], JObject.Parse(body));
                }
                else if (request.HttpMethod == "POST")
                {
                    var lines = Criteria(JObject.Parse(body)).Select(c => c + "\r\n");
                    Reply(context, 200, "application/octet-stream", string.Concat(lines));
                }
                else
                {
                    Reply(context, 404, "text/plain", "Not found");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                Reply(context, 500, "text/plain", ex.Message);
            }
        }

        /// <summary>
        /// The SignalR 2 connection requests: negotiate, connect, poll, start, send, ping, abort.
        /// </summary>
        private static void Hub(HttpListenerContext context, string action, string body)
        {
            var query = context.Request.QueryString;
            var token = query["connectionToken"] ?? "";
            switch (action)
            {
                case "negotiate":
                    var id = Guid.NewGuid().ToString();
                    lock (sync)
                    {
                        aborts[id] = new ManualResetEvent(false);
                    }
                    // A SignalR 2 server issues a protected connection token that differs from the
                    // connection ID; here both are the same GUID. WebSockets are never offered, so
                    // a client uses serverSentEvents or longPolling.
                    Reply(context, 200, "application/json", JsonConvert.SerializeObject(new
                    {
                        Url = context.Request.Url.AbsolutePath.Replace("/negotiate", ""),
                        ConnectionToken = id,
                        ConnectionId = id,
                        KeepAliveTimeout = 20.0,
                        DisconnectTimeout = 30.0,
                        ConnectionTimeout = 110.0,
                        TryWebSockets = false,
                        ProtocolVersion = query["clientProtocol"],
                        TransportConnectTimeout = 5.0,
                        LongPollDelay = 0.0
                    }));
                    break;
                case "connect":
                case "reconnect":
                    if (query["transport"] == "serverSentEvents")
                    {
                        Events(context, token);
                    }
                    else
                    {
                        Reply(context, 200, "application/json", "{\"C\":\"s-0,1\",\"S\":1,\"M\":[]}");
                    }
                    break;
                case "poll":
                    // A SignalR 2 long poll is held until a message arrives or the connection
                    // timeout passes. This one waits at most five seconds, or until abort, and
                    // always answers with no messages.
                    Aborted(token).WaitOne(TimeSpan.FromSeconds(5));
                    Reply(context, 200, "application/json", "{\"C\":\"s-0,1\",\"M\":[]}");
                    break;
                case "start":
                    Reply(context, 200, "application/json", "{\"Response\":\"started\"}");
                    break;
                case "ping":
                    Reply(context, 200, "application/json", "{\"Response\":\"pong\"}");
                    break;
                case "send":
                    var invocation = JObject.Parse(HttpUtility.ParseQueryString(body)["data"]);
                    var args = (JArray)invocation["A"];
                    // Unlike SignalR, whose transports carry hub messages to clients, no message
                    // ever reaches a client here. A SendToAll call on notificationHub with exactly
                    // two arguments is only stored as a notice for the notifications GET to
                    // return. Any other call gets an error result carrying the same invocation ID.
                    if (string.Equals((string)invocation["H"], "notificationHub", StringComparison.OrdinalIgnoreCase) && (string)invocation["M"] == "SendToAll" && args.Count == 2)
                    {
                        var notice = new JObject { ["method"] = args[0], ["payload"] = args[1] };
                        lock (sync)
                        {
                            notices.Add(notice);
                        }
                        Console.WriteLine("Notice: " + notice.ToString(Formatting.None));
                        Reply(context, 200, "application/json", new JObject { ["I"] = invocation["I"] }.ToString(Formatting.None));
                    }
                    else
                    {
                        Reply(context, 200, "application/json", new JObject { ["I"] = invocation["I"], ["E"] = "Unknown hub method" }.ToString(Formatting.None));
                    }
                    break;
                case "abort":
                    Aborted(token).Set();
                    Reply(context, 200, "text/plain", "");
                    break;
                default:
                    Reply(context, 404, "text/plain", "Not found");
                    break;
            }
        }

        /// <summary>
        /// The serverSentEvents stream: the init message, then keep-alives until the client aborts
        /// or goes away.
        /// </summary>
        private static void Events(HttpListenerContext context, string token)
        {
            var response = context.Response;
            response.ContentType = "text/event-stream";
            response.SendChunked = true;
            var output = response.OutputStream;
            var message = "data: initialized\n\ndata: {\"C\":\"s-0,1\",\"S\":1,\"M\":[]}\n\n";
            try
            {
                do
                {
                    var bytes = Encoding.UTF8.GetBytes(message);
                    output.Write(bytes, 0, bytes.Length);
                    output.Flush();
                    message = "data: {}\n\n";
                }
                while (!Aborted(token).WaitOne(TimeSpan.FromSeconds(5)));
                response.Close();
            }
            catch (Exception)
            {
                response.Abort();
            }
        }

        private static ManualResetEvent Aborted(string token)
        {
            lock (sync)
            {
                ManualResetEvent aborted;
                return aborts.TryGetValue(token, out aborted) ? aborted : new ManualResetEvent(true);
            }
        }

        /// <summary>
        /// Saved direct-print filters: get by id, delete by id, post to save.
        /// </summary>
        private static void Filter(HttpListenerContext context, string action, string body)
        {
            var rows = new JArray();
            lock (sync)
            {
                if (action == "get")
                {
                    var filter = JArray.Parse(context.Request.QueryString["filter"]);
                    var id = (int)filter.First(f => (string)f["c"] == "intDirectFilterId")["v"];
                    if (filters.ContainsKey(id))
                    {
                        rows.Add(new JObject { ["intDirectFilterId"] = id, ["strFilter"] = filters[id] });
                    }
                }
                else if (action == "delete")
                {
                    foreach (var row in JArray.Parse(body))
                    {
                        filters.Remove((int)row["intDirectFilterId"]);
                    }
                }
                else
                {
                    foreach (var row in JArray.Parse(body))
                    {
                        filters[nextFilterId] = (string)row["strFilter"];
                        rows.Add(new JObject { ["intDirectFilterId"] = nextFilterId++, ["strFilter"] = row["strFilter"] });
                    }
                }
            }
            Reply(context, 200, "application/json", new JObject { ["success"] = true, ["total"] = rows.Count, ["data"] = rows }.ToString(Formatting.None));
        }

        /// <summary>
        /// Renders the report as a one-page PDF: the page size and the XMP SrReportInfo come from
        /// reports.json; the page carries the report name, the module and each criterion.
        /// </summary>
        private static void Report(HttpListenerContext context, string name, string module, JObject criteria)
        {
            var report = reports.FirstOrDefault(r => (string)r["Name"] == name);
            if (report == null)
            {
                Reply(context, 404, "text/plain", "Report not found: " + name);
                return;
            }
            var lines = new List<string> { "Report: " + name, "Module: " + module };
            lines.AddRange(Criteria(criteria));
            var text = new StringBuilder("BT /F1 12 Tf 14 TL 40 " + ((int)report["Height"] - 40) + " Td\n");
            foreach (var line in lines)
            {
                text.Append("(" + line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") Tj T*\n");
            }
            text.Append("ET");
            var info = (string)report["Info"];
            var xmp = "<?xpacket begin=\"\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?><x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\"><rdf:Description rdf:about=\"\">"
                + (info == "" ? "" : "<SrReportInfo>" + info + "</SrReportInfo>")
                + "</rdf:Description></rdf:RDF></x:xmpmeta><?xpacket end=\"w\"?>";
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R /Metadata 5 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                string.Format("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0} {1}] /Resources << /Font << /F1 4 0 R >> >> /Contents 6 0 R >>", report["Width"], report["Height"]),
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                "<< /Type /Metadata /Subtype /XML /Length " + xmp.Length + " >>\nstream\n" + xmp + "\nendstream",
                "<< /Length " + text.Length + " >>\nstream\n" + text + "\nendstream"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
            }
            var xref = pdf.Length;
            pdf.Append("xref\n0 " + (objects.Length + 1) + "\n0000000000 65535 f \n");
            foreach (var offset in offsets)
            {
                pdf.Append(offset.ToString("D10") + " 00000 n \n");
            }
            pdf.Append("trailer\n<< /Size " + (objects.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            // Latin-1, so one character is one byte and the offsets above hold.
            Reply(context, 200, "application/pdf", pdf.ToString(), Encoding.GetEncoding(28591));
        }

        /// <summary>
        /// One line per criterion received: Name, Condition, From, To.
        /// </summary>
        private static IEnumerable<string> Criteria(JObject criteria)
        {
            return (criteria["Parameters"] ?? new JArray()).Select(p => string.Join(" ", p["Name"], p["Condition"], p["From"], p["To"]).Trim());
        }

        private static void Reply(HttpListenerContext context, int status, string contentType, string body, Encoding encoding = null)
        {
            var bytes = (encoding ?? Encoding.UTF8).GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
