namespace IncidentReporter.API.Models
{
    /// <summary>
    /// Body of the dashboard create/update routes: the dashboard's name and its checks (a JSON
    /// string, or any object that is stored serialised).
    /// </summary>
    public class DashboardRequest
    {
        public string Name { get; set; }
        public object Checks { get; set; }
    }
}
