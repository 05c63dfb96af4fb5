/*
 * Gives two explicitly numbered kinds of notification image source.
 */
namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Values start at one, so the default zero matches no member.
    /// </summary>
    public enum PortalNotificationImageType
    {
        image_url = 1,
        image_file = 2
    }
}
