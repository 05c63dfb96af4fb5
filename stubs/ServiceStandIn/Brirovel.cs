// Stands in for the Brirovel assistant service (BRIROVEL_API_BASE_URL = http://127.0.0.1:8086/brirovel) that BrirovelBLL
// calls. No language model runs here. POST chat ({organisationId, userId, query, history}) answers {"response": ...}
// telling what it was asked: the question, its word count and how many earlier turns came with it. POST presentation
// ({organisationId, organisationName, userId, fromDate, toDate}) answers a PDF (the DocumentService stand-in's TextPdf)
// with one line per slide: the organisation, the period and whose records it covers. No query/period: 400.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ServiceStandIn
{
    static class Brirovel
    {
        public static int Chat(string body, out object json)
        {
            var request = JObject.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            string query = request.Value<string>("query");
            if (string.IsNullOrWhiteSpace(query))
            {
                json = new { message = "query is required" };
                return 400;
            }
            int words = query.Split(new[] { ' ', '\t', '\n', '\r' }, System.StringSplitOptions.RemoveEmptyEntries).Length;
            int turns = (request["history"] as JArray)?.Count ?? 0;
            json = new { response = "You asked: \"" + query.Trim() + "\" (" + words + " words, " + turns + " earlier turns in this conversation)." };
            return 200;
        }

        public static int Presentation(string body, out byte[] pdf, out object json)
        {
            var request = JObject.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            string from = request.Value<string>("fromDate"), to = request.Value<string>("toDate");
            pdf = null;
            json = null;
            if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to))
            {
                json = new { message = "fromDate and toDate are required" };
                return 400;
            }
            string user = request["userId"] == null || request["userId"].Type == JTokenType.Null ? "all users" : "user " + request["userId"];
            var slides = new List<string>
            {
                "Slide 1: " + (request.Value<string>("organisationName") ?? "Organisation " + request["organisationId"]) + " - presentation",
                "Slide 2: period " + from + " to " + to,
                "Slide 3: records of " + user
            };
            pdf = DocumentService.Pdf.TextPdf.Render(slides);
            return 200;
        }
    }
}
