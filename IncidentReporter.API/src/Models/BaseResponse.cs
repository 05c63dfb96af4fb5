/*
 * Response envelopes returned by the API. BaseResponse is the general one: callers create it with
 * a status and then set data, message, error code, error list or HTTP status as needed.
 * MimetoBaseResponse is the same idea with a typed payload. TaltetorApiResponse returns module and
 * role lists with a status and a message.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace IncidentReporter.API.Models
{
    /// <summary>
    /// Classes defining input and output JSONs
    /// </summary>

    public class BaseResponse
    {

        public BaseResponse(ResponseStatus status)
        {
            Status = status;
        }

        [JsonConverter(typeof(StringEnumConverter))]
        public ResponseStatus Status { get; set; }
        public object Data { get; set; }
        public string NextUiScreen { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }
        public ErrorCode? ErrorCode { get; set; }
        public List<ErrorResponse> Errors { get; set; }
        public string StackTrace { get; set; }
        public int? HttpStatusCode { get; set; }
    }

    public class MimetoBaseResponse<T>
    {
        public MimetoBaseResponse(ResponseStatus status)
        {
            Status = status;
        }

        /// <summary>
        /// Unlike the other two types, this Status has no converter attribute. The Web API JSON
        /// formatter still writes it as a name, because WebApiConfig registers StringEnumConverter
        /// there.
        /// </summary>
        public ResponseStatus Status { get; set; }
        public T Data { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }
        public List<ErrorResponse> Errors { get; set; }
    }

    public class TaltetorApiResponse
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public ResponseStatus Status { get; set; }

        public List<Module> Data { get; set; }

        public List<TalteTorRole> MIMETORoles { get; set; }

        public string Message { get; set; }
    }
}
