/*
 * Fetches a printer-ready byte stream from a report server, or takes raw text from the caller, and
 * writes it unchanged to a Windows print queue through the winspool API. Print chooses the path.
 * An empty RawData means the JSON parameters are POSTed to the server; an application/octet-stream
 * reply is buffered in a MemoryStream, the printer name is checked, and the bytes go to
 * SendFileToPrinter. Otherwise the text goes through SendStringToPrinter. Both helpers copy the
 * bytes into CoTaskMem memory and call SendBytesToPrinter, which opens the printer, wraps the data
 * in one RAW document with one page, and closes what it opened. Exceptions inside Print's try
 * block are logged and returned as a failed SrRequestResult.
 */
using System;
using System.IO;
using System.Drawing.Printing;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using braneTra.DirectPrinting.Common;
using braneTra.DirectPrinting.Model;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace braneTra.DirectPrinting
{
    /// <summary>
    /// Holds no state: each Print call builds its own request, buffer and printer handle, so
    /// Program creates one instance per job.
    /// </summary>
    public class PrintRaw
    {
        // Structure and API declarations:
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class DOCINFOA
        {
            /// <summary>
            /// The field order must stay pDocName, pOutputFile, pDataType, because this sequential
            /// ANSI layout is passed to StartDocPrinterA as level-1 document info; pOutputFile is
            /// left null here.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string pDocName;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pDataType;
        }

        #region DLL Functions

        /// <summary>
        /// The A entry points take ANSI strings, which matches the LPStr marshalling of the printer
        /// name and DOCINFOA. Each returns false on failure, and because SetLastError is set the
        /// error code can be read with Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPStr)] string szPrinter, out IntPtr hPrinter, IntPtr pd);

        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);

        [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        /// <summary>
        /// WritePrinter reads dwCount bytes starting at pBytes, so callers must pass unmanaged
        /// memory that stays allocated until the call returns; dwWritten reports how many bytes
        /// were accepted.
        /// </summary>
        [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, Int32 dwCount, out Int32 dwWritten);

        #endregion DLL Functions

        /// <summary>
        /// Failures inside the try block do not propagate: the message and inner message are
        /// logged, and the result comes back with Success false and the exception text. A server
        /// reply of any other content type returns without Success or Message being set here.
        /// </summary>
        public async Task<SrRequestResult> Print(SrReportParameter parameter, LogWriter logs)
        {
            SrRequestResult result = new SrRequestResult();
            try
            {
                // ReportId is copied first, so even a result for a failed job names the report it
                // belongs to.
                result.ReportId = parameter.ReportId;
                // A null or empty RawData means the data must be downloaded. Any other value is
                // sent to the printer as text, and no request is made.
                if (parameter.RawData == null || parameter.RawData == "")
                {
                    // If ReportUrl already contains SelectedGroup, it is used as is. Otherwise the
                    // first "reports" in it is replaced by the group; for example, group "sales"
                    // turns .../reports/raw into .../sales/raw.
                    int index = parameter.ReportUrl.IndexOf(parameter.SelectedGroup);
                    HttpWebRequest request;
                    if (index >= 0)
                    {
                        request = (HttpWebRequest)WebRequest.Create(parameter.ReportUrl);
                    }
                    else
                    {
                        string replacegroup = "reports";
                        index = parameter.ReportUrl.IndexOf(replacegroup);
                        var replacepath = parameter.ReportUrl.Substring(0, index) + parameter.SelectedGroup + parameter.ReportUrl.Substring(index + replacegroup.Length);
                        request = (HttpWebRequest)WebRequest.Create(replacepath);
                    }
                    request.Method = "POST";
                    request.Timeout = 300000; //5 Mins
                    // The token is sent verbatim as the Authorization header, so any scheme prefix
                    // has to be part of parameter.Token itself.
                    request.Headers[HttpRequestHeader.Authorization] = parameter.Token;
                    request.ContentType = "application/json; charset=utf-8";

                    // Only ShowCriteria, PrintedBy and Parameters go into the JSON body; the other
                    // fields of parameter are not sent.
                    SrParameters srparameter = new SrParameters();
                    srparameter.ShowCriteria = parameter.ShowCriteria;
                    srparameter.PrintedBy = parameter.PrintedBy;
                    srparameter.Parameters = parameter.Parameters;

                    var data = JsonConvert.SerializeObject(srparameter);
                    byte[] dataBytes = Encoding.UTF8.GetBytes(data);
                    // ContentLength is the UTF-8 byte count, not the string length, so non-ASCII
                    // text in the parameters still matches the bytes that are written.
                    request.ContentLength = dataBytes.Length;

                    // The body must be fully written and the stream closed before
                    // GetResponse, or the request is never sent.
                    using (Stream postData = request.GetRequestStream())
                    {
                        postData.Write(dataBytes, 0, dataBytes.Length);
                    }
                    result.ReportId = parameter.ReportId;

                    await logs.WriteAsync("Get the file from server");
                    // Timeout applies only to the synchronous GetResponse.
                    using (WebResponse response = request.GetResponse())
                    {
                        // The comparison is exact. A reply whose type carries extra parameters
                        // such as a charset, or has any other type, skips printing and leaves
                        // Success and Message as SrRequestResult created them.
                        if (response.ContentType == "application/octet-stream")
                        {
                            using (Stream report = response.GetResponseStream())
                            {
                                // The whole download is buffered first, because SendFileToPrinter
                                // needs the total length for a single WritePrinter call;
                                // SendFileToPrinter also closes this stream.
                                MemoryStream ms = new MemoryStream();
                                report.CopyTo(ms);
                                await logs.WriteAsync(string.Format("File received: {0} bytes", ms.Length.ToString()));
                                // A zero-length reply is reported as "No data" and the printer is
                                // never opened.
                                if (ms.Length > 0)
                                {
                                    await logs.WriteAsync("Send file to printer - Start");
                                    //Check Printer
                                    PrinterSettings ps = new PrinterSettings();
                                    ps.PrinterName = parameter.PrinterName;
                                    // IsValid is false when no installed printer has this name;
                                    // the throw below then ends the job, and the result reports
                                    // "Invalid Printer".
                                    if (ps.IsValid)
                                    {
                                        await logs.WriteAsync(string.Format("Printer Resolution: X:{0} Y:{1}", ps.DefaultPageSettings.PrinterResolution.X, ps.DefaultPageSettings.PrinterResolution.Y));
                                        // Reading resolutions is for logging only; First() throws
                                        // when the driver lists no resolution with positive X and
                                        // Y, and as in PrintReport that failure is ignored here.
                                        try
                                        {
                                            // Ordering on X and then on Y means that a list
                                            // holding both 300x300 and 600x600 logs 300x300 as the
                                            // minimum and 600x600 as the maximum.
                                            PrinterResolution minResolution = ps.PrinterResolutions.OfType<PrinterResolution>().Where(x => x.X > 0 && x.Y > 0).OrderBy(r => r.X).ThenBy(r => r.Y).First();
                                            PrinterResolution maxResolution = ps.PrinterResolutions.OfType<PrinterResolution>().Where(x => x.X > 0 && x.Y > 0).OrderByDescending(r => r.X).ThenByDescending(r => r.Y).First();
                                            await logs.WriteAsync(string.Format("Max Resolution: X:{0} Y:{1}", maxResolution.X, maxResolution.Y));
                                            await logs.WriteAsync(string.Format("Min Resolution: X:{0} Y:{1}", minResolution.X, minResolution.Y));
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    else
                                    {
                                        throw new Exception("Invalid Printer");
                                    }
                                    // Success is the outcome reported by SendBytesToPrinter. False
                                    // means one of the spooler calls failed, and in that case no
                                    // error text is put into Message.
                                    result.Success = SendFileToPrinter(parameter.PrinterName, ms);
                                    await logs.WriteAsync("Sending result: " + result.Success.ToString());
                                    await logs.WriteAsync("Send file to printer - End");
                                    result.Message = "";
                                }
                                else
                                {
                                    result.Success = false;
                                    result.Message = "No data";
                                }
                            }
                        }
                    }
                }
                else
                {
                    await logs.WriteAsync("Send data to printer - Start");
                    result.Success = SendStringToPrinter(parameter.PrinterName, parameter.RawData);
                    await logs.WriteAsync("Sending result: " + result.Success.ToString());
                    await logs.WriteAsync("Send data to printer - End");
                    result.Message = "";
                }
            }
            catch (Exception ex)
            {
                logs.WriteAsync("Error").Wait();
                logs.WriteAsync(ex.Message).Wait();
                logs.WriteAsync("Inner Exception").Wait();
                // The literal "Inner Exception" line is always written; only the inner message
                // itself depends on there being one.
                if (ex.InnerException != null)
                {
                    logs.WriteAsync(ex.InnerException.Message).Wait();
                }
                result.Success = false;
                // Message carries only the outer exception text; Program forwards this result to
                // the client.
                result.Message = ex.Message;
            }
            return result;
        }

        // Send a byte array to a printer
        private static bool SendBytesToPrinter(string szPrinterName, IntPtr pBytes, Int32 dwCount)
        {
            // Each spooler step runs only if the previous one succeeded. Each successful Open or
            // Start is matched by its Close or End, in reverse order, so a failed StartPagePrinter
            // still ends the document and closes the handle. The method returns true only when the
            // printer opened, the document and page both started, and WritePrinter returned true.
            Int32 dwWritten = 0;
            IntPtr hPrinter = new IntPtr(0);
            DOCINFOA di = new DOCINFOA();
            bool bSuccess = false;

            di.pDocName = "SrRawDocumentPrint";
            // RAW tells the spooler to pass the bytes through without rendering them, so the data
            // must already be in the printer's own language.
            di.pDataType = "RAW";

            // Normalize converts the name to Unicode normalization form C before it is marshalled
            // as ANSI.
            if (OpenPrinter(szPrinterName.Normalize(), out hPrinter, IntPtr.Zero))
            {
                if (StartDocPrinter(hPrinter, 1, di))
                {
                    if (StartPagePrinter(hPrinter))
                    {
                        bSuccess = WritePrinter(hPrinter, pBytes, dwCount, out dwWritten);
                        EndPagePrinter(hPrinter);
                    }
                    EndDocPrinter(hPrinter);
                }
                ClosePrinter(hPrinter);
            }
            return bSuccess;
        }

        /// <summary>
        /// Send a stream to a printer.
        /// </summary>
        /// <param name="szPrinterName"></param>
        /// <param name="ms"></param>
        /// <returns></returns>
        private static bool SendFileToPrinter(string szPrinterName, MemoryStream ms)
        {
            bool success = false;
            // Unmanaged pointer.
            IntPtr ptrUnmanagedBytes = new IntPtr(0);
            // Convert.ToInt32 throws an OverflowException for streams longer than int.MaxValue
            // bytes; Print's catch turns that into a failed result.
            int nLength = Convert.ToInt32(ms.Length);
            // Read the contents of the Stream into the byte array.
            byte[] bytedata = ms.ToArray();
            // Allocate some unmanaged memory for those bytes.
            ptrUnmanagedBytes = Marshal.AllocCoTaskMem(nLength);
            // Copy the managed byte array into the unmanaged array.
            Marshal.Copy(bytedata, 0, ptrUnmanagedBytes, nLength);
            // Send the unmanaged bytes to the printer.
            success = SendBytesToPrinter(szPrinterName, ptrUnmanagedBytes, nLength);
            // Free the unmanaged memory that you allocated earlier.
            Marshal.FreeCoTaskMem(ptrUnmanagedBytes);

            // This closes the MemoryStream that Print created, so the caller must not read it
            // afterwards.
            ms.Close();
            return success;
        }

        // Send the contents of a file to a printer.
        private static bool SendFileToPrinter(string szPrinterName, string szFileName)
        {
            // Open the file.
            FileStream fs = new FileStream(szFileName, FileMode.Open);
            // Create a BinaryReader on the file.
            BinaryReader br = new BinaryReader(fs);

            // Reads the whole file into memory at once. FileMode.Open throws if the path does not
            // exist, and the file stays open until fs.Close below.
            Byte[] bytes = new Byte[fs.Length];
            bool success = false;
            // Unmanaged pointer.
            IntPtr ptrUnmanagedBytes = new IntPtr(0);
            int nLength = Convert.ToInt32(fs.Length);
            // Read the contents of the file into the array.
            bytes = br.ReadBytes(nLength);
            // Allocate some unmanaged memory for those bytes.
            ptrUnmanagedBytes = Marshal.AllocCoTaskMem(nLength);
            // Copy the managed byte array into the unmanaged array.
            Marshal.Copy(bytes, 0, ptrUnmanagedBytes, nLength);
            // Send the unmanaged bytes to the printer.
            success = SendBytesToPrinter(szPrinterName, ptrUnmanagedBytes, nLength);
            // Free the unmanaged memory that you allocated earlier.
            Marshal.FreeCoTaskMem(ptrUnmanagedBytes);

            fs.Close();
            return success;
        }

        // Send a string to the printer.
        private static bool SendStringToPrinter(string szPrinterName, string szString)
        {
            // Print never passes empty text here, because an empty RawData takes the download path
            // instead.
            IntPtr pBytes;
            Int32 dwCount;
            // Assume that the printer is expecting ANSI text, and then convert
            // the string to ANSI text.
            byte[] bytes = Encoding.Default.GetBytes(szString);
            // How many bytes does the ANSI text take? A character may take more than one.
            dwCount = bytes.Length;
            // The unmanaged copy lives only for the duration of the SendBytesToPrinter call and is
            // freed whatever the result.
            pBytes = Marshal.AllocCoTaskMem(dwCount);
            Marshal.Copy(bytes, 0, pBytes, dwCount);
            // Send the converted ANSI string to the printer.
            var success = SendBytesToPrinter(szPrinterName, pBytes, dwCount);
            Marshal.FreeCoTaskMem(pBytes);

            return success;
        }
    }
}
