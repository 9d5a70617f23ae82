/*
 * Turns the program's command-line arguments into a validated SrReportParameter. One argument
 * carries the whole request as encoded JSON; two arguments carry a token and a small JSON stub
 * whose intDirectFilterId is used to fetch the stored request from the server's srdirectfilter
 * API, after which the stored filter is deleted unless RetainFilter is set. Invalid input or any
 * other argument count yields null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using braneTra.DirectPrinting.Model;
using Newtonsoft.Json;

namespace braneTra.DirectPrinting
{
    public class SrFunction
    {
        #region "Global Functions"
        public SrReportParameter GetRequestParameter(string[] args)
        {
            var param = new SrReportParameter();
            if (args.Length == 1)
            {
                if (args[0] != string.Empty)
                {
                    var arg = args[0];
                    // "%^%" is replaced before "%^", and "%999%" before "%999", so the longer
                    // marker's trailing percent is not left behind; e.g. %^%ReportId%^% becomes
                    // %22ReportId%22 and then unescapes to "ReportId" with quotes.
                    param = JsonConvert.DeserializeObject<SrReportParameter>(Uri.UnescapeDataString(arg.Replace("%^%", "%22").Replace("%^","%22").Replace("%999%","%20").Replace("%999","%20")));   
                    // Both the empty and the null checks must pass for ReportUrl, ReportId and
                    // SessionId, otherwise the request is discarded.
                    if (param.ReportUrl == "" || param.ReportId =="" || param.SessionId == "")
                    {
                        param = null;
                    }
                    else if (param.ReportUrl == null || param.ReportId == null || param.SessionId == null) 
                    {
                        param = null;
                    }
                }
                else
                {
                    param = null;
                }
            }
            // For Direct Print
            else if (args.Length == 2)
            {
                var Token = "";
                if (args[0] != string.Empty)
                {
                    Token = Uri.UnescapeDataString(args[0]);
                }
                // When the JSON argument is empty, param stays a blank instance with no Token, so
                // the check below turns it into null.
                if (args[1] != string.Empty)
                {
                    param = JsonConvert.DeserializeObject<SrReportParameter>(Uri.UnescapeDataString(args[1]));
                    param.Token = Token;
                }

                // Check for invalid data
                if (string.IsNullOrEmpty(param.Token) || param.intDirectFilterId == null || string.IsNullOrEmpty(param.ReportUrl) || string.IsNullOrEmpty(param.ReportId) || string.IsNullOrEmpty(param.SessionId))
                {
                    param =  null;
                }

                if (param != null)
                {
                    // The stub is replaced by the stored request; if the server finds no filter,
                    // an empty instance comes back and DeleteParameter then does nothing because
                    // its id is null.
                    param = GetReportParameter(param);
                }

                if (param != null)
                {
                    DeleteParameter(param);
                }
            }
            else
            {
                param = null;
            }

            return param;
        }

        public SrReportParameter GetReportParameter(SrReportParameter param)
        {
            // Everything up to the first "reports" in ReportUrl is the server base; if that text
            // is absent, IndexOf gives -1 and Substring throws.
            var position = param.ReportUrl.IndexOf("reports");
            // The filter is a one-element JSON array matching column intDirectFilterId to the id,
            // escaped for the query string.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(param.ReportUrl.Substring(0, position) + "reports/api/srdirectfilter/get?filter=" + Uri.EscapeDataString("[{\"c\":\"intDirectFilterId\",\"v\":" + param.intDirectFilterId + ",\"cj\":\"or\",\"g\":\"g0\"}]"));
            request.Method = "GET";
            // The token is sent as the whole Authorization header value, with no scheme added.
            request.Headers[HttpRequestHeader.Authorization] = param.Token;
            request.ContentType = "application/json; charset=utf-8";
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                using (var resStream = response.GetResponseStream())
                {
                    using (var reader = new StreamReader(resStream))
                    {
                        var rawResult = reader.ReadToEnd();
                        var res = JsonConvert.DeserializeObject<SrDirectFilterCollection>(rawResult);
                        if (res.success && res.total > 0)
                        {
                            // Only the first matching row is used; the caller's token, id,
                            // session, URL and report id overwrite whatever the stored JSON held.
                            var result = JsonConvert.DeserializeObject<SrReportParameter>(res.data.FirstOrDefault().strFilter);
                            result.Token = param.Token;
                            result.intDirectFilterId = param.intDirectFilterId;
                            result.SessionId = param.SessionId;
                            result.ReportUrl = param.ReportUrl;
                            result.ReportId = param.ReportId;
                            return result;
                        }
                        else
                        {
                            return new SrReportParameter();
                        }
                    }
                }
            }
        }

        public void DeleteParameter(SrReportParameter param)
        {
            var retainSetting = System.Configuration.ConfigurationManager.AppSettings.Get("RetainFilter");
            var retain = 0;
            // A missing or non-numeric RetainFilter setting counts as 0, so deletion is the
            // default; any other number, including a negative one, keeps the filter.
            if (!int.TryParse(retainSetting, out retain))
            {
                retain = 0;
            }
            if (retain == 0) // Only delete if no retain is specified in config
            {
                if (param.intDirectFilterId != null)
                {
                    var position = param.ReportUrl.IndexOf("reports");
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(param.ReportUrl.Substring(0, position) + "reports/api/srdirectfilter/delete");
                    request.Method = "DELETE";
                    request.Headers[HttpRequestHeader.Authorization] = param.Token;
                    request.ContentType = "application/json";
                    var intDirectFilterId = Convert.ToInt32(param.intDirectFilterId);
                    var parameter = new List<SrDirectFilterParameter>();
                    parameter.Add(new SrDirectFilterParameter
                    {
                        intDirectFilterId = intDirectFilterId
                    });
                    // The body is a one-element array whose strFilter is null, e.g.
                    // [{"intDirectFilterId":5,"strFilter":null}]; ContentLength must be set before
                    // the request stream is opened.
                    byte[] buf = Encoding.ASCII.GetBytes(JsonConvert.SerializeObject(parameter));
                    request.ContentLength = buf.Length;
                    using (Stream PostData = request.GetRequestStream())
                    {
                        PostData.Write(buf, 0, buf.Length);
                    }
                    // The response is only opened and disposed; its content is not read, and an
                    // error status surfaces as a WebException.
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        using (Stream rs = response.GetResponseStream())
                        {
                            return;
                        }
                    }
                }
            }
        }
        #endregion
    }
}
