/*
 * Holds a chart's file path, its summary text and its graph request parameters.
 */
using IncidentReporter.API.Models;

namespace IncidentReporter.API.BLL
{
    public class ChartResult
    {
        public string FilePath { get; set; }
        public string SummaryText { get; set; }
        public GraphRequestParams ChartData { get; set; }
    }
}
