using IncidentReporter.DAL.Models;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace IncidentReporter.API.BLL
{
    public partial class ActionTrackersBll
    {
        /// <summary>A tracker's attachments for its PDF template payload (type, path and file name of each).</summary>
        private static JArray BuildAttachmentPayload(List<ActionTrackerAttachmentDbo> attachments)
        {
            if (attachments == null)
            {
                return new JArray();
            }

            return JArray.FromObject(attachments.Select(a => new
            {
                attachmentTypeName = a.AttachmentTypeName,
                path = a.Path,
                fileName = a.FileName
            }));
        }
    }
}
