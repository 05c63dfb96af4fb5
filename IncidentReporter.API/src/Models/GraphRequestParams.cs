namespace IncidentReporter.API.Models
{
    /// <summary>
    /// The parameters a chart run was made with (ChartResult.ChartData); no caller reads a member of it yet.
    /// </summary>
    public class GraphRequestParams
    {
    }
}
