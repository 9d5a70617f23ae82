/*
 * Downloads a rendered PDF report and prints it through the DevExpress PDF processor. Print POSTs
 * the JSON parameters to ReportUrl, putting the report name in the query string, and also the
 * group when the URL lacks it. A reply of exactly application/pdf is buffered and the printer name
 * is checked with PrinterSettings. SendReportToPrinter then loads the PDF, reads layout hints from
 * an SrReportInfo block in its metadata, and prints with settings built from them. Failures inside
 * Print are logged and returned as an unsuccessful SrRequestResult.
 */
using DevExpress.Pdf;
using braneTra.DirectPrinting.Common;
using braneTra.DirectPrinting.Model;
using Newtonsoft.Json;
using System;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace braneTra.DirectPrinting
{
    /// <summary>
    /// Stateless; Program creates one instance per job.
    /// </summary>
    public class PrintReport
    {
        public async Task<SrRequestResult> Print(SrReportParameter parameter, LogWriter logs)
        {
            SrRequestResult result = new SrRequestResult();
            try
            {
                // When ReportUrl already contains SelectedGroup, only selectedReport is added.
                // Otherwise the group is sent as the module value; for example, group "sales" and
                // report "Invoice" give ?module=sales&selectedReport=Invoice.
                int index = parameter.ReportUrl.IndexOf(parameter.SelectedGroup);
                HttpWebRequest request;
                if (index >= 0)
                {
                    request = (HttpWebRequest)WebRequest.Create(parameter.ReportUrl + string.Format("?selectedReport={0}", parameter.SelectedReport));
                }
                else
                {
                    request = (HttpWebRequest)WebRequest.Create(parameter.ReportUrl + string.Format("?module={0}&selectedReport={1}", parameter.SelectedGroup, parameter.SelectedReport));
                }
                request.Method = "POST";
                request.Timeout = 1800000; //30 Mins
                request.Headers[HttpRequestHeader.Authorization] = parameter.Token;
                request.ContentType = "application/json; charset=utf-8";

                // Only ShowCriteria, PrintedBy and Parameters are serialized; the report and group
                // travel in the query string.
                SrParameters srparameter = new SrParameters();
                srparameter.ShowCriteria = parameter.ShowCriteria;
                srparameter.PrintedBy = parameter.PrintedBy;
                srparameter.Parameters = parameter.Parameters;

                var data = JsonConvert.SerializeObject(srparameter);
                byte[] dataBytes = Encoding.UTF8.GetBytes(data);
                request.ContentLength = dataBytes.Length;

                using (Stream postData = request.GetRequestStream())
                {
                    postData.Write(dataBytes, 0, dataBytes.Length);
                }

                // ReportId is assigned only after the body has been written, so a failure before
                // this point returns a result whose ReportId was never set.
                result.ReportId = parameter.ReportId;

                await logs.WriteAsync("Get the file from server");
                // Timeout applies only to the synchronous GetResponse.
                using (WebResponse response = request.GetResponse())
                {
                    // Any other content type, including a PDF type with parameters, skips printing
                    // and leaves Success and Message unset.
                    if (response.ContentType == "application/pdf")
                    {
                        using (Stream report = response.GetResponseStream())
                        {
                            MemoryStream ms = new MemoryStream();
                            report.CopyTo(ms);
                            await logs.WriteAsync(string.Format("File received: {0} bytes", ms.Length.ToString()));

                            await logs.WriteAsync("Send file to printer - Start");
                            //Check Printer
                            PrinterSettings ps = new PrinterSettings();
                            ps.PrinterName = parameter.PrinterName;
                            if (ps.IsValid)
                            {
                                await logs.WriteAsync(string.Format("Printer Resolution: X:{0} Y:{1}", ps.DefaultPageSettings.PrinterResolution.X, ps.DefaultPageSettings.PrinterResolution.Y));
                                try
                                {
                                    // The sequence is filtered and enumerated once for each
                                    // ordering. An empty filtered list makes First throw, and the
                                    // catch discards that, since these values are only logged.
                                    var resolutions = ps.PrinterResolutions.OfType<PrinterResolution>();
                                    
                                    var minResolution = resolutions.Where(x => x.X > 0 && x.Y > 0).OrderBy(r => r.X).ThenBy(r => r.Y).First();
                                    var maxResolution = resolutions.Where(x => x.X > 0 && x.Y > 0).OrderByDescending(r => r.X).ThenByDescending(r => r.Y).First();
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

                            // SendReportToPrinter returns no status, so Success becomes true
                            // whenever it returns without throwing.
                            SendReportToPrinter(ms, parameter.PrinterName, parameter.Copies);
                            await logs.WriteAsync("Send file to printer - End");
                            result.Success = true;
                        }
                    }
                }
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
                result.Success = false;
                result.Message = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Builds PdfPrinterSettings from the hints in the PDF's metadata and prints the loaded
        /// document with them. The processor is disposed only after Print has returned.
        /// </summary>
        private void SendReportToPrinter(Stream report, string PrinterName, Int16 copies)
        {
            using (PdfDocumentProcessor processor = new PdfDocumentProcessor())
            {
                processor.LoadDocument(report);
                var document = processor.Document;
                var settings = new PdfPrinterSettings();

                // Hints are expected in the form <SrReportInfo>key:value,key:value</SrReportInfo>.
                // The recognised keys are Margins, Padding, Landscape, PaperKind, PageHeight and
                // PageWidth; any other key is ignored.
                string metadata = document.Metadata.Data;
                string margin = "";
                string padding = "";
                string landscape = "";
                string paperkind = "";
                string pageheight = "";
                string pagewidth = "";
                int start = metadata.IndexOf("<SrReportInfo>");
                int end = metadata.IndexOf("</SrReportInfo>");
                if (start > -1 && end > -1)
                {
                    // 14 is the length of "<SrReportInfo>", so start moves to the first character
                    // of the content and end becomes the content's length. For
                    // x<SrReportInfo>Landscape:1</SrReportInfo>, start goes from 1 to 15 and end
                    // from 26 to 11, which gives "Landscape:1".
                    start = start + 14;
                    end = end - start;

                    string sinfo = metadata.Substring(start, end);
                    string[] info = sinfo.Split(',');
                    foreach (var item in info)
                    {
                        // Each item is split on ':' into a key and a value. Matching is
                        // case-sensitive, and a key that appears twice keeps its last value.
                        string[] keyvalue = item.Split(':');
                        if (keyvalue[0] == "Margins")
                        {
                            margin = keyvalue[1];
                        }
                        else if (keyvalue[0] == "Padding")
                        {
                            padding = keyvalue[1];
                        }
                        else if (keyvalue[0] == "Landscape")
                        {
                            landscape = keyvalue[1];
                        }
                        else if (keyvalue[0] == "PaperKind")
                        {
                            paperkind = keyvalue[1];
                        }
                        else if (keyvalue[0] == "PageHeight")
                        {
                            pageheight = keyvalue[1];
                        }
                        else if (keyvalue[0] == "PageWidth")
                        {
                            pagewidth = keyvalue[1];
                        }
                    }
                }
               
                // "0" gives portrait and "1" landscape; anything else, including a missing hint
                // block, lets the processor choose.
                if (landscape == "0")
                {
                    settings.PageOrientation = PdfPrintPageOrientation.Portrait;
                }
                else if (landscape == "1")
                {
                    settings.PageOrientation = PdfPrintPageOrientation.Landscape;
                }
                else
                {
                    settings.PageOrientation = PdfPrintPageOrientation.Auto;
                }
                // Margins holds four space-separated integers, for example "10 10 20 20". When the
                // hint is absent, margin is empty and Split yields one element, so the paper-size
                // branch runs.
                string[] sMargins = margin.Split(' ');
                if (sMargins.Length == 4)
                {
                    // Non-numeric parts throw FormatException. The four numbers are left, right,
                    // top and bottom, the order of Margins(left, right, top, bottom).
                    int marginleft = Convert.ToInt32(sMargins[0]);
                    int marginright = Convert.ToInt32(sMargins[1]);
                    int margintop = Convert.ToInt32(sMargins[2]);
                    int marginbottom = Convert.ToInt32(sMargins[3]);
                    // The values are in hundredths of an inch, the unit of
                    // System.Drawing.Printing.Margins.
                    settings.Settings.DefaultPageSettings.Margins = new Margins(marginleft, marginright, margintop, marginbottom);
                }
                else
                {
                    // Without usable margins, the paper size is taken from the first page.
                    // MediaBox is measured in points (1/72 inch) and PaperSize in hundredths of an
                    // inch, so dividing by 0.72 converts between them: a 612 by 792 point page
                    // becomes 850 by 1100, which is 8.5 by 11 inches.
                    settings.Settings.DefaultPageSettings.PaperSize = new PaperSize { Height = Convert.ToInt32(document.Pages[0].MediaBox.Height / 0.72), Width = Convert.ToInt32(document.Pages[0].MediaBox.Width / 0.72) };
                }
                // An empty name leaves the processor's default printer in place; Program already
                // replaces an empty name with the system default.
                if (PrinterName != string.Empty)
                {
                    settings.Settings.PrinterName = PrinterName;
                }
                // Pages are rendered for printing at a fixed 300 dpi, independent of the
                // resolutions logged in Print.
                settings.PrintingDpi = 300;
                // Zero or negative values keep the printer's default number of copies.
                if (copies > 0)
                {
                    settings.Settings.Copies = copies;
                }
                processor.Print(settings);
            }
        }
    }
}
