/*
 * Declares AttachmentsBLL as a public class that has no members, state or behavior yet.
 */
using System.Net.Http;

namespace IncidentReporter.API.BLL
{
    public class AttachmentsBLL
    {
    }
}
