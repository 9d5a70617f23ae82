/*
 * Mirrors the JSON from the srdirectfilter get endpoint; strFilter holds a serialized
 * SrReportParameter that SrFunction deserializes.
 */
using System.Collections.Generic;

namespace braneTra.DirectPrinting.Model
{
    public class SrDirectFilterCollection
    {
        public List<SrDirectFilterParameter> data { get; set; }
        public int total { get; set; }
        public bool success { get; set; }
    }

    public class SrDirectFilterParameter
    {
        public int intDirectFilterId { get; set; }
        public string strFilter { get; set; }
    }
}
