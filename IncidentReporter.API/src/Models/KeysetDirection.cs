/*
 * Enum of two directions, Next and Prev; the default value 0 is Next.
 */
namespace IncidentReporter.API.Models
{
    public enum KeysetDirection { Next, Prev }
}
