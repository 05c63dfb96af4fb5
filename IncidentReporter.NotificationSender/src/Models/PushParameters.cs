namespace IncidentReporter.NotificationSender.Models
{
    /// <summary>
    /// The eight values of the ptw_generic_status_template_v4 WhatsApp template and of the PTW
    /// generic e-mail template, in the template's order (R1..R8).
    /// </summary>
    public class PushParameters
    {
        public PushParameters(string permitToWorkUId, string startDate, string jobType, string siteName, string workLocation, string status, string nextStatus, string link)
        {
            R1 = permitToWorkUId;
            R2 = startDate;
            R3 = jobType;
            R4 = siteName;
            R5 = workLocation;
            R6 = status;
            R7 = nextStatus;
            R8 = link;
        }

        public string R1 { get; set; }
        public string R2 { get; set; }
        public string R3 { get; set; }
        public string R4 { get; set; }
        public string R5 { get; set; }
        public string R6 { get; set; }
        public string R7 { get; set; }
        public string R8 { get; set; }
    }
}
