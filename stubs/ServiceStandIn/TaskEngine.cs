// Stands in for the Task Engine that renders bulk exports (TASK_ENGINE_BASE_URL = http://127.0.0.1:8086, paths under
// /api/v1/batches) for the API's BulkExportBll. POST api/v1/batches {task_type, client_id, output_format, mode,
// record_ids, filters{org_id}} makes a batch: each record id is rendered as a PDF (TextPdf) of its row read from MariaDB
// (the task type names the table: permits, work permits V2; the PMC export's one id is the organisation, whose health
// checkups are listed); then the batch.completed event is posted to the client's webhook (TASK_ENGINE_WEBHOOK_URL,
// default the API's Internal/BulkExport/Webhook). POST api/v1/batches/{id}/zip zips the batch's files and posts
// zip.completed; GET .../zip answers {task_id, status, download_url}; GET .../downloads answers the files' download
// urls; GET api/v1/batches/{id}/files/{name} answers the file. An unknown batch: 404; an unknown task type: 400.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceStandIn
{
    static class TaskEngine
    {
        sealed class Batch
        {
            public string Id;
            public Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
            public byte[] Zip;
        }

        static readonly ConcurrentDictionary<string, Batch> Batches = new ConcurrentDictionary<string, Batch>();

        // task type -> the rows rendered for one record id
        static readonly Dictionary<string, string> Queries = new Dictionary<string, string>
        {
            { "telmevo-ptw-export", "SELECT * FROM permit_to_work WHERE id = @id AND organisation_id = @orgId" },
            { "telmevo-work-permit-v2-export", "SELECT * FROM work_permits_v2 WHERE id = @id AND organisation_id = @orgId" },
            { "telmevo-pmc-bulk-export", "SELECT * FROM periodic_health_checkup_history WHERE organisation_id = @id" },
        };

        public static int Handle(string method, string path, string connectionString, string baseUrl, byte[] body, out byte[] answer, out string contentType)
        {
            contentType = "application/json";
            string[] parts = path.Trim('/').Split('/'); // api v1 batches {id} ...
            object json;
            int status;
            if (parts.Length == 3 && method == "POST")
                status = Create(connectionString, Encoding.UTF8.GetString(body), out json);
            else
            {
                Batch batch;
                if (parts.Length < 5 || !Batches.TryGetValue(parts[3], out batch))
                {
                    answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { message = "batch not found" }));
                    return 404;
                }
                string action = parts[4];
                if (action == "zip" && method == "POST")
                {
                    status = 202;
                    json = new { task_id = batch.Id, status = "processing" };
                    Task.Run(() => ZipAndNotify(batch));
                }
                else if (action == "zip" && method == "GET")
                {
                    status = 200;
                    json = new
                    {
                        task_id = batch.Id,
                        status = batch.Zip != null ? "completed" : "processing",
                        download_url = batch.Zip != null ? baseUrl + "api/v1/batches/" + batch.Id + "/files/export-" + batch.Id + ".zip" : null
                    };
                }
                else if (action == "downloads" && method == "GET")
                {
                    status = 200;
                    json = batch.Files.Keys.Select(name => new { file_name = name, download_url = baseUrl + "api/v1/batches/" + batch.Id + "/files/" + name }).ToList();
                }
                else if (action == "files" && parts.Length == 6 && method == "GET")
                {
                    byte[] file;
                    if (parts[5] == "export-" + batch.Id + ".zip" && batch.Zip != null)
                        file = batch.Zip;
                    else if (!batch.Files.TryGetValue(parts[5], out file))
                    {
                        answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { message = "file not found" }));
                        return 404;
                    }
                    answer = file;
                    contentType = parts[5].EndsWith(".zip") ? "application/zip" : "application/pdf";
                    return 200;
                }
                else
                {
                    status = 404;
                    json = new { message = "unknown task engine route" };
                }
            }
            answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(json));
            return status;
        }

        static int Create(string connectionString, string body, out object json)
        {
            var request = JObject.Parse(body);
            string taskType = (string)request["task_type"];
            string query;
            if (taskType == null || !Queries.TryGetValue(taskType, out query))
            {
                json = new { message = "unknown task_type " + taskType };
                return 400;
            }
            var ids = (request["record_ids"] as JArray ?? new JArray()).Select(t => (int)t).ToList();
            int orgId = (int?)request["filters"]?["org_id"] ?? 0;
            var batch = new Batch { Id = Guid.NewGuid().ToString("N") };
            using (var conn = new MySqlConnection(connectionString))
            {
                conn.Open();
                foreach (int id in ids)
                {
                    var lines = new List<string> { taskType + " record " + id };
                    using (var cmd = new MySqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@id", id);
                        cmd.Parameters.AddWithValue("@orgId", orgId);
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                lines.Add(string.Empty);
                                for (int i = 0; i < reader.FieldCount; i++)
                                    lines.Add(reader.GetName(i) + ": " + (reader.IsDBNull(i) ? "" : Convert.ToString(reader.GetValue(i))));
                            }
                        }
                    }
                    batch.Files[taskType + "-" + id + ".pdf"] = DocumentService.Pdf.TextPdf.Render(lines);
                }
            }
            Batches[batch.Id] = batch;
            // The client stores the batch id from this answer and turns the event away until it has; Notify sends it again.
            Task.Run(async () =>
            {
                await Task.Delay(1500);
                await Notify("batch.completed", new { batch_id = batch.Id, completed_jobs = batch.Files.Count, failed_jobs = 0 });
            });
            json = new { batch_id = batch.Id, status = "queued" };
            return 201;
        }

        static async Task ZipAndNotify(Batch batch)
        {
            using (var ms = new MemoryStream())
            {
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    foreach (var file in batch.Files)
                    {
                        using (var entry = zip.CreateEntry(file.Key).Open())
                            entry.Write(file.Value, 0, file.Value.Length);
                    }
                }
                batch.Zip = ms.ToArray();
            }
            await Task.Delay(500);
            await Notify("zip.completed", new { batch_id = batch.Id, task_id = batch.Id });
        }

        // Posts the event to the client's webhook, again every 1.5 s (60 tries at most) until the client answers it with
        // Status Success: the client may not have stored the batch id yet, and it throttles its callers by address (429).
        static async Task Notify(string eventName, object data)
        {
            string url = Environment.GetEnvironmentVariable("TASK_ENGINE_WEBHOOK_URL") ?? "http://127.0.0.1:8085/Internal/BulkExport/Webhook";
            var payload = JsonConvert.SerializeObject(new { @event = eventName, timestamp = DateTime.UtcNow.ToString("o"), data });
            for (int i = 0; i < 60; i++)
            {
                if (i > 0)
                    await Task.Delay(1500);
                try
                {
                    using (var client = new HttpClient())
                    {
                        var response = await client.PostAsync(url, new StringContent(payload, Encoding.UTF8, "application/json"));
                        string answer = await response.Content.ReadAsStringAsync();
                        if (response.IsSuccessStatusCode && answer.Contains("\"Success\""))
                            return;
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("ServiceStandIn task engine: " + ex.Message);
                }
            }
        }
    }
}
