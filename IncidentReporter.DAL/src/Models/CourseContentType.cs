/*
 * Course content kinds: FILE is 1, URL is 2 and Image is 3.
 */
namespace IncidentReporter.DAL.Models
{
    public enum CourseContentType
    {
        FILE = 1,
        URL = 2,
        Image = 3
    }
}
