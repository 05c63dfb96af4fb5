/*
 * Says where a request value sits: route, query string or body, numbered 0, 1 and 2.
 */
namespace IncidentReporter.API.Models
{
    public enum PropertyLocationEnum
    {
        Route,
        Query,
        Body
    }
}
