/*
 * Runs one print job per launch, driven by the command-line arguments, with the console window
 * hidden. Main creates a date-stamped LogWriter in the executable's folder, calls
 * LogMaintenance.Clean, then runs the async job on the thread pool and blocks until it ends. The
 * job parses the arguments into an SrReportParameter, connects an SrSender, prints through
 * PrintRaw or PrintReport depending on isRaw, and sends the SrRequestResult back through the
 * sender. Errors are logged, and the finally block ends the process with Environment.Exit(0).
 */
using System;
using Newtonsoft.Json;
using DevExpress.Pdf;
using System.Drawing.Printing;
using System.Threading.Tasks;
using braneTra.DirectPrinting.Common;
using braneTra.DirectPrinting.Model;
using System.Runtime.InteropServices;

namespace braneTra.DirectPrinting
{
    class Program
    {
        // Hide Console
        private const int SW_SHOW = 5;
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("Kernel32")]
        static extern IntPtr GetConsoleWindow();

        static void Main(string[] args)
        {
            // Passing 0 as nCmdShow hides the console window, so nothing is shown while the job
            // runs.
            ShowWindow(GetConsoleWindow(), 0);
            string currentDir = AppDomain.CurrentDomain.BaseDirectory;
            var logs = new LogWriter(currentDir, DateTime.Now.ToString("yyyyMMdd"), "");
            var logMaintenance = new LogMaintenance(currentDir);
            logMaintenance.Clean();

            try
            {
                // Main blocks on Wait, so any exception from the job reaches the outer catch
                // wrapped in an AggregateException. Its own message is generic and the original
                // exception is its InnerException, which is why the inner message is logged as
                // well.
                Task.Run(async () =>
                {
                    await logs.WriteAsync("=============================");
                    await logs.WriteAsync("Start Process");
                    var commFunction = new SrFunction();
                    // Only one or two arguments are echoed to the log; any count is still passed
                    // to GetRequestParameter.
                    if (args.Length == 1)
                    {
                        await logs.WriteAsync(args[0]);
                    }
                    else if (args.Length == 2)
                    {
                        await logs.WriteAsync(args[0]);
                        await logs.WriteAsync(args[1]);
                    }
                    await logs.WriteAsync("Parameters");
                    var parameter = commFunction.GetRequestParameter(args);
                    // A null parameter skips both connecting and printing, and only "Invalid
                    // Parameters" is logged.
                    if (parameter != null)
                    {
                        // An empty printer name is replaced by the default printer reported by a
                        // new PrinterSettings, so both printing paths receive an explicit name.
                        if (parameter.PrinterName == "")
                        {
                            PrinterSettings ps = new PrinterSettings();
                            parameter.PrinterName = ps.PrinterName;
                        }
                        await logs.WriteAsync("ReportId: " + parameter.ReportId);
                        await logs.WriteAsync("Report: " + parameter.SelectedReport);
                        await logs.WriteAsync("Group: " + parameter.SelectedGroup);
                        await logs.WriteAsync("Printer: " + parameter.PrinterName);
                    }

                    if (parameter != null)
                    {
                        var result = new SrRequestResult();
                        await logs.WriteAsync("Connect to i21 Server - Start");
                        // The sender is connected before printing so the result can be sent as
                        // soon as printing ends. It is disposed in the finally below on every path
                        // that reaches this try.
                        var sender = new SrSender(parameter.ReportUrl, parameter.SelectedGroup, parameter.Token, parameter.SessionId, logs);
                        await sender.Connection();
                        await logs.WriteAsync("Connect to i21 Server - End");
                        try
                        {
                            // Both Print methods catch their own exceptions and return a result,
                            // so the catch below mainly sees failures from logging or from
                            // sender.Send.
                            if (parameter.isRaw)
                            {
                                await logs.WriteAsync("Raw Printing - Start");
                                var print = new PrintRaw();
                                result = await print.Print(parameter, logs);
                                await logs.WriteAsync("Raw Printing - End");

                                await logs.WriteAsync("Send Notification to Client - Start");
                                await sender.Send(result);
                                await logs.WriteAsync("Send Notification to Client - End");
                            }
                            else
                            {
                                await logs.WriteAsync("Direct Printing - Start");
                                var print = new PrintReport();
                                result = await print.Print(parameter, logs);
                                await logs.WriteAsync("Direct Printing - End");

                                await logs.WriteAsync("Send Notification to Client - Start");
                                await sender.Send(result);
                                await logs.WriteAsync("Send Notification to Client - End");
                            }
                        }
                        catch(Exception ex)
                        {
                            result.Success = false;
                            // The inner exception's message is preferred when there is one.
                            if (ex.InnerException == null)
                            {
                                result.Message = ex.Message;
                            }
                            else
                            {
                                result.Message = ex.InnerException.Message;
                            }
                            logs.WriteAsync("Send Notification to Client - Start").Wait();
                            sender.Send(result).Wait();
                            logs.WriteAsync("Send Notification to Client - End").Wait();
                            // The client is notified before the exception is rethrown to the outer
                            // catch for logging; finally still disposes the sender.
                            throw;
                        }
                        finally
                        {
                            sender.Dispose();
                        }                        
                    }
                    else
                    {
                        await logs.WriteAsync("Invalid Parameters");
                    }
                }).Wait();

            }
            catch (Exception ex)
            {
                logs.WriteAsync("Error").Wait();
                logs.WriteAsync(ex.Message).Wait();
                logs.WriteAsync("Inner Exception").Wait();
                if (ex.InnerException != null)
                {
                    logs.WriteAsync(ex.InnerException.Message).Wait();
                }
            }
            finally
            {
                logs.WriteAsync("").Wait();
                // The exit code is 0 whether or not the job succeeded, so the outcome has to be
                // read from the client notification or the log.
                Environment.Exit(0);
            }
        }
    }
}
