/*
 * Carries one attachment's path and file name as two plain strings.
 */
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    public class AttachmentView
    {
        public string Path { get; set; }
        public string FileName { get; set; }
    }
}
