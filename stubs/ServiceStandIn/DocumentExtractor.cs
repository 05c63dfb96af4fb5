// Stands in for the document extractor's template service (DOCUMENT_EXTRACTOR_API_BASE_URL = http://127.0.0.1:8086/,
// DOCUMENT_EXTRACTOR_TEMPLATE_UPLOAD_ENDPOINT / _LIST_ENDPOINT = document-extractor/templates) that
// DocumentExtractorHelper calls with an x-api-key header: an uploaded template (multipart "file", a JSON document)
// is kept under <records>/document-extractor/templates/<name>.json, its name taken from the file's name; a file that
// is not JSON is refused (400). The list answers the names kept ({"templates":[...]}).
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ServiceStandIn
{
    static class DocumentExtractor
    {
        public static int Templates(string method, string records, string contentType, byte[] body, out object json)
        {
            string folder = Path.Combine(records, "document-extractor", "templates");
            Directory.CreateDirectory(folder);
            if (method == "GET")
            {
                json = new { templates = Directory.GetFiles(folder, "*.json").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n).ToList() };
                return 200;
            }
            var file = Multipart.Read(contentType, body).FirstOrDefault(p => p.Name == "file");
            string name = file == null ? "" : new string(Path.GetFileNameWithoutExtension(file.FileName).Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-').ToArray());
            if (name.Length == 0)
            {
                json = new { detail = "a template file is required" };
                return 400;
            }
            try
            {
                JToken.Parse(Encoding.UTF8.GetString(file.Data));
            }
            catch (Exception ex)
            {
                json = new { detail = "the template is not JSON: " + ex.Message };
                return 400;
            }
            File.WriteAllBytes(Path.Combine(folder, name + ".json"), file.Data);
            json = new { template_name = name, message = "Template uploaded" };
            return 200;
        }
    }
}
