using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AldeVik
{
    /// <summary>
    /// Turns an exception into the JSON report that logged exceptions carry.
    /// </summary>
    internal static class ExceptionReporting
    {
        /// <summary>
        /// The exception as UTF-8 JSON: its type, message, stack trace when asked for, and its
        /// inner exception nested the same way
        /// </summary>
        public static byte[] GetExceptionReport(Exception ex, bool withStackTrace)
        {
            return JsonSerializer.SerializeToUtf8Bytes(ToJson(ex, withStackTrace));
        }

        private static JsonObject ToJson(Exception ex, bool withStackTrace)
        {
            JsonObject report = new JsonObject
            {
                ["Type"] = ex.GetType().FullName,
                ["Message"] = ex.Message
            };
            if (withStackTrace)
            {
                report["StackTrace"] = ex.StackTrace;
            }
            if (ex.InnerException != null)
            {
                report["InnerException"] = ToJson(ex.InnerException, withStackTrace);
            }
            return report;
        }
    }
}
