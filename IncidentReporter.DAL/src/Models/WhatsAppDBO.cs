/*
 * Declares an empty class with no properties or methods.
 */
namespace IncidentReporter.DAL.Models
{
    public class WhatsAppDBO
    {
    }
}
