using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace IncidentReporter.API.Models
{
    /// <summary>
    /// What DocumentExtractorHelper returns for a call to the document-extraction service: the
    /// status, a message on failure and the service's parsed answer on success.
    /// </summary>
    public class DocumentExtractorBaseResponse<T>
    {
        public DocumentExtractorBaseResponse(ResponseStatus status)
        {
            Status = status;
        }

        [JsonConverter(typeof(StringEnumConverter))]
        public ResponseStatus Status { get; set; }
        public string Message { get; set; }
        public T Data { get; set; }
    }

    /// <summary>
    /// The OCR answer: the structured output of each page of the document.
    /// </summary>
    public class DocumentExtractorOcrResponseDTO
    {
        public List<DocumentExtractorPageDTO> structured_output_per_page { get; set; }
    }

    public class DocumentExtractorPageDTO
    {
        public int? page_number { get; set; }
        public DocumentExtractorStructuredOutputDTO structured_output { get; set; }
    }

    /// <summary>
    /// The fields the attendance-sheet template extracts from a page.
    /// </summary>
    public class DocumentExtractorStructuredOutputDTO
    {
        public List<DocumentExtractorParticipantRowDTO> participant_details { get; set; }
    }

    public class DocumentExtractorParticipantRowDTO
    {
        public string employee_id { get; set; }
        public string employee_name { get; set; }
        public string department { get; set; }
        public string company_contractor { get; set; }
    }

    /// <summary>
    /// The service's answer to a template upload.
    /// </summary>
    public class DocumentExtractorTemplateUploadResponseDTO
    {
        public string template_name { get; set; }
        public string message { get; set; }
    }

    /// <summary>
    /// The service's list of the templates it holds.
    /// </summary>
    public class DocumentExtractorTemplateListResponseDTO
    {
        public List<string> templates { get; set; }
    }
}
