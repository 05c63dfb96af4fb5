using System;
using System.Configuration;

namespace IncidentReporter.API.Helpers
{
    public static partial class JsReportPdfExportHelper
    {
        /// <summary>
        /// A date as the report shows it: in the organisation's time zone, in the DATE_FORMAT
        /// setting's format; empty for an unset date. When the time zone cannot be used, the stored
        /// value is formatted as it is.
        /// </summary>
        public static string FormatDateForPdf(DateTime? value, string timeZone)
        {
            if (!value.HasValue)
            {
                return string.Empty;
            }

            var dateFormat = ConfigurationManager.AppSettings["DATE_FORMAT"] ?? "dd-MMM-yyyy hh:mm:ss tt";
            try
            {
                return IncidentReporter.DAL.Helpers.TimeConverter.LocalTime(value.Value, timeZone).ToString(dateFormat);
            }
            catch
            {
                return value.Value.ToString(dateFormat);
            }
        }
    }
}
