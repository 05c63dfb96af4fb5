/*
 * IOS aliases iOS, so both spellings parse to 1, and ToString on 1 may return either name.
 */
namespace IncidentReporter.DAL.Models
{
    public enum DeviceType
    {
        Android = 0,
        iOS = 1,
        IOS = iOS,
    }
}
