using System;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Handler-agnostic parameters required to render a module export. Each handler family
    /// maps its own request into an instance of this class so the rendering pipeline can
    /// live in one place.
    /// </summary>
    public class V2ModulePdfExportRequest
    {
        public string ConnectionString { get; set; }
        public int OrgId { get; set; }
        public int ModuleId { get; set; }
        public string ModuleKey { get; set; }
        public int RecordId { get; set; }
        public string Uid { get; set; }
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        /// <summary>
        /// Read through ToString, so either a JSON string or an already parsed token can be
        /// supplied.
        /// </summary>
        public object Checks { get; set; }
        /// <summary>
        /// Converted to a token for the renderer's transition history.
        /// </summary>
        public string TransitionHistory { get; set; }
        public string FileNamePrefix { get; set; }
        public string ExportsFolder { get; set; }
        public string TimeZone { get; set; }
        public JObject Metadata { get; set; }

        /// <summary>
        /// Both callbacks go straight to the renderer switch, so the caller decides whether they
        /// may be null.
        /// </summary>
        public Action<string> LogInfo { get; set; }
        public Action<Exception> LogError { get; set; }
    }
}
