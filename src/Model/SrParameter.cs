/*
 * Data shapes exchanged as JSON: SrReportParameter is read from the command line or from a stored
 * filter by SrFunction, each SrParameter describes one report criterion, and SrRequestResult is
 * what SrSender pushes back to the hub.
 */
using braneTra.DirectPrinting.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace braneTra.DirectPrinting.Model
{
   
    public class SrParameter
    {
        public int Id { get; set; }
        public int Key { get; set; }
        public string Condition { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string Operator { get; set; }
        public string Name { get; set; }
        public string FriendlyName { get; set; }
        private string _type;
        public string Type {
            get { return _type; }
            set {
                // A null Type is ignored, keeping the earlier value; otherwise CastMe sets both
                // fields, e.g. "Int32" gives FieldType int and Type "int", and an unknown name
                // sets both to null.
                if (value == null) return;
                var t = value.CastMe();
                FieldType = t.Item1;
                _type = t.Item2;
            }
        }

        /// <summary>
        /// Derived only from Type and excluded from JSON, so it is rebuilt whenever Type is
        /// deserialized.
        /// </summary>
        [JsonIgnore]
        public Type FieldType { get; private set; }
    }

    public class SrParameters
    {
        public ICollection<SrParameter> Parameters { get; set; }
        public bool IsArchive { get; set; }
        public bool? IsDirect { get; set; }
        public bool isDirectPrint { get; set; }
        public string ReportIdentifier { get; set; }
        public string PrintedBy { get; set; }
        public bool ShowCriteria { get; set; }

        public SrParameters()
        {
            // Starts empty so a request without a Parameters entry still has a usable collection.
            Parameters = new List<SrParameter>();
        }
    }

    public class SrReportParameter
    {
        public ICollection<SrParameter> Parameters { get; set; }
        public bool IsArchive { get; set; }
        public bool? IsDirect { get; set; }
        public string ReportIdentifier { get; set; }
        public string PrintedBy { get; set; }
        public bool ShowCriteria { get; set; }
        public string ReportId { get; set; }
        public string SelectedReport { get; set; }
        public string SelectedGroup { get; set; }
        public string PrinterName { get; set; }
        public short Copies { get; set; }
        public string ReportUrl { get; set; }
        public string Token { get; set; }
        public bool ShowConsole { get; set; }
        public string SessionId { get; set; }
        public string RawData { get; set; }
        public bool isRaw { get; set; }
        /// <summary>
        /// Nullable so an absent id can be told apart; a two-argument run is rejected when it is
        /// null, and DeleteParameter only deletes when it has a value.
        /// </summary>
        public int? intDirectFilterId { get; set; }

        public SrReportParameter()
        {
            Parameters = new List<SrParameter>();
        }
    }

    public class SrRequestResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string ReportId { get; set; }
    }
}
