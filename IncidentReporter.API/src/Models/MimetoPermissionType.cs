namespace IncidentReporter.API.Models
{
    /// <summary>
    /// Module access level asked of the access-control service by [MimetoAuthorise]
    /// (the same scale as the plain "Read = 2" / "Create = 2" the other controllers pass).
    /// </summary>
    public enum MimetoPermissionType : short
    {
        WritePermit = 2
    }
}
