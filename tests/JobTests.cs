using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace braneTra.DirectPrinting.Tests
{
    /// <summary>
    /// Starts the report server stand-in on a free port for the job tests.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public static readonly DirectoryInfo Bin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        /// Root is four folders above the test binary folder. The name of that binary folder's
        /// parent is reused, so the exe and the server are taken from same-named folders under src
        /// and stubs.
        /// </summary>
        public static readonly string Root = Bin.Parent.Parent.Parent.Parent.FullName;
        public static readonly string ExeFolder = Path.Combine(Root, "src", "bin", Bin.Parent.Name, "net48");
        public readonly string BaseUrl;
        private readonly Process server;

        public ServerFixture()
        {
            // Binding port 0 lets the OS choose a free port. The listener is stopped at once so
            // the server process can bind that port itself.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var exe = Path.Combine(Root, "stubs", "ReportServer", "bin", Bin.Parent.Name, "net48", "ReportServer.exe");
            server = Process.Start(new ProcessStartInfo("mono", exe + " " + port) { UseShellExecute = false, RedirectStandardOutput = true });
            // The server writes its first line only after its listener has started, so waiting for
            // that line keeps the tests from sending requests too early.
            server.StandardOutput.ReadLine();
            // Keeps reading, so the server never blocks on a full pipe.
            server.StandardOutput.ReadToEndAsync();
            BaseUrl = "http://127.0.0.1:" + port + "/";
        }

        public void Dispose()
        {
            server.Kill();
        }
    }

    /// <summary>
    /// Each job run as the web client runs it: the built exe as a process, against the report
    /// server stand-in and the stand-in printer queue SrPrinter, which writes to SrPrinter.prn.
    /// </summary>
    public class JobTests : IClassFixture<ServerFixture>
    {
        private const string Printed = "/tmp/SrPrinter.prn";
        private readonly ServerFixture fixture;

        public JobTests(ServerFixture fixture)
        {
            this.fixture = fixture;
        }

        private static int Run(params string[] args)
        {
            // Each argument is wrapped in double quotes with inner quotes backslash-escaped, so a
            // whole JSON request reaches the exe as one argument. For example, {"a":1} is passed
            // as "{\"a\":1}".
            var start = new ProcessStartInfo("mono", "DirectPrinting.exe " + string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
            {
                UseShellExecute = false,
                WorkingDirectory = ServerFixture.ExeFolder
            };
            // Sets Mono's path mapping for the job process to all.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(start))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Anonymous member names become the JSON keys as written, so isRaw stays lowercase.
        /// Parameters is serialized as given, so passing null sends a JSON null.
        /// </summary>
        private string Request(string reportId, string report, object parameters, bool isRaw = false, string rawData = null, string printer = "SrPrinter")
        {
            return JsonConvert.SerializeObject(new
            {
                ReportUrl = fixture.BaseUrl + "api/reports/print",
                ReportId = reportId,
                SessionId = "S1",
                Token = "token",
                SelectedReport = report,
                SelectedGroup = "Sales",
                PrinterName = printer,
                Copies = 1,
                Parameters = parameters,
                isRaw,
                RawData = rawData
            });
        }

        private static object[] Criteria(params string[] cities)
        {
            // Each city becomes one criterion. The server's Criteria joins Name, Condition, From
            // and To with spaces and trims the result, so Paris comes back as "strCity Equal To
            // Paris".
            return cities.Select(c => new { Name = "strCity", Condition = "Equal To", From = c, To = "", Type = "String" }).ToArray();
        }

        private JToken Notice(string reportId)
        {
            // Single demands exactly one notice for this ReportId. It throws, failing the test,
            // when the job sent none or more than one.
            var notices = JArray.Parse(new WebClient().DownloadString(fixture.BaseUrl + "notifications"));
            var notice = notices.Single(n => (string)n["payload"]["ReportId"] == reportId);
            Assert.Equal("srDirectPrintCallback", (string)notice["method"]);
            return notice["payload"];
        }

        /// <summary>
        /// Waits for the queue's next job to be written out.
        /// </summary>
        private static byte[] PrintedBytes()
        {
            // Waits up to 100 tries of 200 ms, about 20 seconds. If the file is still missing,
            // ReadAllBytes throws.
            for (int i = 0; i < 100 && !File.Exists(Printed); i++)
            {
                Thread.Sleep(200);
            }
            return File.ReadAllBytes(Printed);
        }

        /// <summary>
        /// The text of a printed report: Mono's PostScript shows it as strings of a few
        /// characters each.
        /// </summary>
        private static string PrintedText()
        {
            // Joins the contents of every parenthesized string in order, so shown strings
            // "(Rep)(ort: )" give "Report: ".
            var shown = Regex.Matches(Encoding.ASCII.GetString(PrintedBytes()), @"\(([^)]*)\)");
            return string.Concat(shown.Cast<Match>().Select(m => m.Groups[1].Value));
        }

        private static string LogToday()
        {
            // Reads today's log, a file in Logs beside the exe named by the date as yyyyMMdd
            // digits.
            return File.ReadAllText(Path.Combine(ServerFixture.ExeFolder, "Logs", DateTime.Now.ToString("yyyyMMdd") + ".txt"));
        }

        [Fact]
        public void PrintsReportOnDefaultPrinter()
        {
            File.Delete(Printed);
            var id = Guid.NewGuid().ToString();
            // With PrinterName empty, the output is still expected in SrPrinter.prn.
            Assert.Equal(0, Run(Request(id, "SalesInvoice", Criteria("Paris"), printer: "")));
            Assert.True((bool)Notice(id)["Success"]);
            var text = PrintedText();
            Assert.Contains("Report: SalesInvoice", text);
            Assert.Contains("strCity Equal To Paris", text);
            // The report's margins are "10 20 30 40", left first: its text starts 10 units in.
            var shownAt = Regex.Match(Encoding.ASCII.GetString(PrintedBytes()), @"(\S+) \S+ Tm");
            Assert.Equal(10, (int)double.Parse(shownAt.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture));
        }

        [Fact]
        public void PrintsFromSavedFilterAndDeletesIt()
        {
            File.Delete(Printed);
            var client = new WebClient();
            // Saves a request with no ReportId as a filter through the server's post route. The
            // reply's data lists the new rows, and the first holds the saved filter's ID.
            var saved = JObject.Parse(client.UploadString(fixture.BaseUrl + "reports/api/srdirectfilter/post", JsonConvert.SerializeObject(new[] { new { strFilter = Request(null, "CustomerList", Criteria("Lyon")) } })));
            var filterId = (int)saved["data"][0]["intDirectFilterId"];
            var id = Guid.NewGuid().ToString();
            var request = JsonConvert.SerializeObject(new { ReportUrl = fixture.BaseUrl + "api/reports/print", ReportId = id, SessionId = "S1", intDirectFilterId = filterId });
            // The job gets two arguments: the URL-escaped bearer token, then a request that
            // carries only the filter ID in place of the report fields.
            Assert.Equal(0, Run(Uri.EscapeDataString("Bearer token"), request));
            Assert.True((bool)Notice(id)["Success"]);
            Assert.Contains("Report: CustomerList", PrintedText());
            // After printing, the job must have deleted the filter, so a get on its ID gives total
            // 0.
            var filter = Uri.EscapeDataString("[{\"c\":\"intDirectFilterId\",\"v\":" + filterId + "}]");
            Assert.Equal(0, (int)JObject.Parse(client.DownloadString(fixture.BaseUrl + "reports/api/srdirectfilter/get?filter=" + filter))["total"]);
        }

        [Fact]
        public void ReportsServerErrorToClient()
        {
            var id = Guid.NewGuid().ToString();
            // The exit code is not checked here. The server answers 404 for an unknown report
            // name, and the notice message must carry that status.
            Run(Request(id, "NoSuchReport", Criteria("Paris")));
            var notice = Notice(id);
            Assert.False((bool)notice["Success"]);
            Assert.Contains("404", (string)notice["Message"]);
        }

        [Fact]
        public void RawPrintsServerFileUnchanged()
        {
            File.Delete(Printed);
            var id = Guid.NewGuid().ToString();
            // With no report name and isRaw set, the request goes to the server's fallback POST
            // route. That route returns each criterion as a CRLF-ended line, and the printed bytes
            // must match that body exactly.
            Run(Request(id, null, Criteria("Paris", "Rome"), isRaw: true));
            Assert.True((bool)Notice(id)["Success"]);
            Assert.Equal(Encoding.ASCII.GetBytes("strCity Equal To Paris\r\nstrCity Equal To Rome\r\n"), PrintedBytes());

            // A driver that lists no resolution in dpi still prints.
            var draft = Guid.NewGuid().ToString();
            Run(Request(draft, null, Criteria("Paris"), isRaw: true, printer: "SrPrinterDraft"));
            Assert.True((bool)Notice(draft)["Success"]);
        }

        [Fact]
        public void RawPrintsRawDataUnchanged()
        {
            File.Delete(Printed);
            var id = Guid.NewGuid().ToString();
            var label = "^XA^FO50,50^ADN,36,20^FDHello^FS^XZ";
            Run(Request(id, null, null, isRaw: true, rawData: label));
            Assert.True((bool)Notice(id)["Success"]);
            Assert.Equal(Encoding.ASCII.GetBytes(label), PrintedBytes());

            // Characters that take more than one byte as ANSI text are all sent.
            File.Delete(Printed);
            var wide = Guid.NewGuid().ToString();
            var text = "^XA^FDGrüße é^FS^XZ";
            Run(Request(wide, null, null, isRaw: true, rawData: text));
            Assert.True((bool)Notice(wide)["Success"]);
            Assert.Equal(Encoding.Default.GetBytes(text), PrintedBytes());
        }

        [Fact]
        public void RawFailuresAreReported()
        {
            var empty = Guid.NewGuid().ToString();
            // With no cities the criteria list is empty, so the server returns an empty body and
            // the job reports "No data".
            Run(Request(empty, null, Criteria(), isRaw: true));
            var notice = Notice(empty);
            Assert.False((bool)notice["Success"]);
            Assert.Equal("No data", (string)notice["Message"]);

            var unknown = Guid.NewGuid().ToString();
            // An unknown printer name must fail the job even though data is present.
            Run(Request(unknown, null, null, isRaw: true, rawData: "data", printer: "NoSuchPrinter"));
            Assert.False((bool)Notice(unknown)["Success"]);
        }

        [Fact]
        public void RejectsUnusableRequestInLog()
        {
            // A request holding only a ReportId is unusable. The random ID makes the marker
            // unique, so only the log text from this run's entry onward is searched.
            var marker = "{\"ReportId\":\"" + Guid.NewGuid() + "\"}";
            Assert.Equal(0, Run(marker));
            var log = LogToday();
            Assert.Contains("Invalid Parameters", log.Substring(log.LastIndexOf(marker)));
        }

        [Fact]
        public void DeletesLogsThreeDaysOld()
        {
            var logs = Path.Combine(ServerFixture.ExeFolder, "Logs");
            Directory.CreateDirectory(logs);
            var old = Path.Combine(logs, "old.txt");
            var recent = Path.Combine(logs, "recent.txt");
            foreach (var log in new[] { old, recent })
            {
                File.WriteAllText(log, "");
                // The old file is dated three days and one minute back and the recent one two days
                // and one minute back, so the cutoff falls between them. Both creation and
                // last-write times are set, so the outcome holds whichever one the job compares.
                var when = DateTime.Now.AddDays(log == old ? -3 : -2).AddMinutes(-1);
                File.SetCreationTime(log, when);
                File.SetLastWriteTime(log, when);
            }
            // "{}" is also an unusable request, so this run both cleans the logs and logs Invalid
            // Parameters.
            Run("{}");
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
            File.Delete(recent);
            Assert.Contains("Invalid Parameters", LogToday());
        }
    }
}
