/*
 * Kinds of attachment. Image is 0, so an unset value reads as Image.
 */
namespace IncidentReporter.DAL.Models
{
    public enum AttachmentTypeDBO
    {
        Image = 0,
        Audio = 1,
        Video = 2,
        File = 3
    }
}
