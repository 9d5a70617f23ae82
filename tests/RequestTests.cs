/*
 * Calls SrFunction.GetRequestParameter and the CastMe string extension directly, with no server or
 * process. One case shows the %^% and %999 markers in an argument turning into quotes and spaces,
 * with %7B and %7D giving the braces. Six cases with missing fields, an empty URL or unexpected
 * arguments must give null. Four type names must map to a Type and a lowercase name, with Guid
 * giving neither.
 */
using System;
using braneTra.DirectPrinting.Common;
using Xunit;

namespace braneTra.DirectPrinting.Tests
{
    /// <summary>
    /// The rules the jobs rest on: reading the request and mapping criterion types.
    /// </summary>
    public class RequestTests
    {
        [Fact]
        public void MarkersStandForQuotesAndSpaces()
        {
            // Both Sales%999%Invoice and My%999Printer must come out with a single space.
            var arg = "%7B%^%ReportUrl%^%:%^%http://localhost/reports/print%^,%^ReportId%^%:%^%R1%^%,%^%SessionId%^%:%^%S1%^%,"
                + "%^%SelectedReport%^%:%^%Sales%999%Invoice%^%,%^%PrinterName%^%:%^%My%999Printer%^%%7D";
            var parameter = new SrFunction().GetRequestParameter(new[] { arg });
            Assert.Equal("http://localhost/reports/print", parameter.ReportUrl);
            Assert.Equal("R1", parameter.ReportId);
            Assert.Equal("Sales Invoice", parameter.SelectedReport);
            Assert.Equal("My Printer", parameter.PrinterName);
        }

        /// <summary>
        /// The two-argument cases show that a token and intDirectFilterId must come together: an
        /// empty token with a filter ID, or a token without one, gives null.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("{\"ReportUrl\":\"\",\"ReportId\":\"R1\",\"SessionId\":\"S1\"}")]
        [InlineData("{\"ReportUrl\":\"http://localhost/reports/print\",\"ReportId\":\"R1\"}")]
        [InlineData("", "{\"ReportUrl\":\"http://localhost/reports/print\",\"ReportId\":\"R1\",\"SessionId\":\"S1\",\"intDirectFilterId\":1}")]
        [InlineData("token", "{\"ReportUrl\":\"http://localhost/reports/print\",\"ReportId\":\"R1\",\"SessionId\":\"S1\"}")]
        [InlineData("a", "b", "c")]
        public void UnusableRequestsGiveNull(params string[] args)
        {
            Assert.Null(new SrFunction().GetRequestParameter(args));
        }

        [Theory]
        [InlineData("Int-64", typeof(int), "int")]
        [InlineData("Boolean", typeof(bool), "boolean")]
        [InlineData("ByteArray", typeof(byte[]), "bytearray")]
        [InlineData("Guid", null, null)]
        public void CastMeMapsTypeNames(string name, Type type, string normalized)
        {
            // Int-64 must map to int and "int", and ByteArray to byte[] with the name "bytearray".
            var cast = name.CastMe();
            Assert.Equal(type, cast.Item1);
            Assert.Equal(normalized, cast.Item2);
        }
    }
}
