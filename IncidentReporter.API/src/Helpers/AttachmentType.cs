/*
 * Attachment kinds with fixed numeric values 0 to 3, so stored or transmitted numbers keep their
 * meaning.
 */
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using IncidentReporter.API.BLL;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using System.Net.Http;
using IncidentReporter.API.Models;
using Newtonsoft.Json;

namespace IncidentReporter.API.Helpers
{
    public enum AttachmentType
    {
        Image = 0,
        Audio = 1,
        Video = 2,
        File = 3
    }
}
