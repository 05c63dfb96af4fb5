// Stands in for the outside HTTP services that Back end calls by URL settings, on 127.0.0.1 (port 8086):
//   - the notification gateway (ALRATEC-X-URL + ALRATEC-X-NOTIFICATIONS_ROUTE: e-mail, SMS, WhatsApp, push, call-out;
//     a message to an SNS topic is published on the topic in moto_server; ALRATEC-X-URL + /graphql: a sent
//     notification looked up by id),
//   - the access-control service (TALTETOR_API_URL: roles and their module privileges, read from the MariaDB tables
//     mimeto_roles / mimeto_modules / mimeto_module_privileges that the API writes),
//   - the media server (MEDIA_SERVER_URL = http://127.0.0.1:8086/media/: files kept under <records>/media),
//   - the log sink (SLOGERR_API_BASE_ADDRESS + SLOGERR_API_END_POINT),
//   - WhatsApp (360_DIALOG_URL = http://127.0.0.1:8086/360dialog/messages),
//   - Plivo SMS (PLIVO_API_URL = http://127.0.0.1:8086/plivo: the message is queued),
//   - Twilio's messages (TWILIO_API_URL = http://127.0.0.1:8086/twilio: a WhatsApp message is queued under a new SID),
//   - the maps service (GOOGLE_MAPS_BASE_URL = http://127.0.0.1:8086/maps/: an address written as "lat,lng" is
//     geocoded, others have no result; directions between "lat,lng" points go straight, great-circle distance),
//   - the timer engine (TIMER_ENGINE_BASE_URL: frequency rules get an id, one per source record; events are taken),
//   - the payment service (PAYPAL_API_URL = http://127.0.0.1:8086: every order is unpaid, i.e. not found),
//   - the report renderer (JSREPORT_BASE_URL = http://127.0.0.1:8086/jsreport: POST render with a template id and
//     data answers a PDF listing the template and the data's fields, laid out by the DocumentService stand-in's TextPdf),
//   - the workflow State Router (ALRATEC_STATE_ROUTER_API_BASE_URL = http://127.0.0.1:8086/state-router/; a module's
//     state types under organisations/{org}/modules/{module}/state-types, kept in workflow_state_types; and
//     EXECUTE_WORKFLOW_STATE_TRANSITION = organisations/{0}/transitions: a trigger moves a record along the workflow
//     the organisation configured for the module and category, read from the MariaDB tables workflow_configurations,
//     workflow_configuration_discriminators, workflow_states and workflow_transitions, and answers the notifications
//     the workflow defines on the transition taken, from workflow_transition_notifications),
//   - the LorviRio vision service (LORVIRIO_API_URL = http://127.0.0.1:8086/lorvirio: the model classes it detects,
//     camera assets per tenant kept in memory, a connection test that accepts an address with a port),
//   - the OblaLio vision service (OBLALIO_API_BASE_URL = http://127.0.0.1:8086/oblalio: OblaLio.cs),
//   - the document extractor's templates (DOCUMENT_EXTRACTOR_API_BASE_URL: DocumentExtractor.cs),
//   - the Brirovel assistant (BRIROVEL_API_BASE_URL = http://127.0.0.1:8086/brirovel: Brirovel.cs).
//   - the Superset server of the embedded dashboards (SUPERSET_URL = http://127.0.0.1:8086/superset: Superset.cs).
//   - the Task Engine of the bulk exports (TASK_ENGINE_BASE_URL = http://127.0.0.1:8086: TaskEngine.cs).
//   - the face recognition service of the attendance capture (FACE_RECOGNITION_BASE_URL = http://127.0.0.1:8086/face: FaceRecognition.cs).
// Every request is recorded as one JSON line (time, method, path, query, headers, body) in <records>/requests.jsonl,
// so a test can read what was sent. A path no service here knows gets 404 (and is recorded too).
// Usage: mono ServiceStandIn.exe [port=8086] [records folder=.run/standin]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceStandIn
{
    public static class Program
    {
        static string records;
        static readonly object recordLock = new object();
        static readonly List<JObject> notifications = new List<JObject>();
        static readonly Dictionary<string, int> timerRules = new Dictionary<string, int>();
        static readonly Dictionary<int, JObject> lorviRioAssets = new Dictionary<int, JObject>();
        static string connectionString;

        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8086;
            records = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(".run", "standin"));
            Directory.CreateDirectory(Path.Combine(records, "media"));
            connectionString = Environment.GetEnvironmentVariable("IR_CONNECTION_STRING")
                ?? "server=127.0.0.1;port=3307;database=incident_reporter;uid=ir;pwd=ir;Allow User Variables=true;SslMode=none;Convert Zero Datetime=True";

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("ServiceStandIn on http://127.0.0.1:" + port + "/, records in " + records);
            while (true)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        static void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            int status;
            string contentType = "application/json";
            byte[] answer;
            try
            {
                byte[] body;
                using (var ms = new MemoryStream())
                {
                    if (request.HasEntityBody) request.InputStream.CopyTo(ms);
                    body = ms.ToArray();
                }
                Record(request, body);
                string path = request.Url.AbsolutePath;
                string method = request.HttpMethod;

                if (path.StartsWith("/media/", StringComparison.Ordinal))
                    status = Media(method, path.Substring("/media/".Length), body, out answer, out contentType);
                else if (path == "/jsreport/render" && method == "POST")
                    status = JsReportRender(Encoding.UTF8.GetString(body), out answer, out contentType);
                else if (path.TrimEnd('/').Equals("/document-extractor/templates", StringComparison.OrdinalIgnoreCase) && (method == "GET" || method == "POST"))
                {
                    object json;
                    status = DocumentExtractor.Templates(method, records, request.ContentType, body, out json);
                    answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(json));
                }
                else if (path.StartsWith("/oblalio/", StringComparison.OrdinalIgnoreCase) && method == "POST")
                {
                    object json;
                    status = OblaLio.Describe(request.ContentType, request.Headers["X-API-Key"], body, out json);
                    answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(json));
                }
                else if (path.Equals("/face/recognize", StringComparison.OrdinalIgnoreCase) && method == "POST")
                {
                    object json;
                    status = FaceRecognition.Recognize(request.ContentType, request.Headers["x-api-key"], body, connectionString, records, out json);
                    answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(json));
                }
                else if (path.StartsWith("/api/v1/batches", StringComparison.OrdinalIgnoreCase))
                    status = TaskEngine.Handle(method, path, connectionString, "http://" + request.Url.Authority + "/", body, out answer, out contentType);
                else if (path.StartsWith("/superset/", StringComparison.OrdinalIgnoreCase))
                {
                    object json;
                    status = Superset.Handle(method, path, request.Headers["Authorization"], request.Headers["X-GuestToken"], Encoding.UTF8.GetString(body), out json);
                    answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(json));
                }
                else if (path.Equals("/brirovel/chat", StringComparison.OrdinalIgnoreCase) && method == "POST")
                {
                    object json;
                    status = Brirovel.Chat(Encoding.UTF8.GetString(body), out json);
                    answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(json));
                }
                else if (path.Equals("/brirovel/presentation", StringComparison.OrdinalIgnoreCase) && method == "POST")
                {
                    object json;
                    status = Brirovel.Presentation(Encoding.UTF8.GetString(body), out answer, out json);
                    if (answer != null)
                        contentType = "application/pdf";
                    else
                        answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(json));
                }
                else
                {
                    object json;
                    status = Route(method, path, request, Encoding.UTF8.GetString(body), out json);
                    answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(json));
                }
            }
            catch (Exception ex)
            {
                status = 500;
                answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { message = ex.Message }));
            }
            try
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType;
                context.Response.ContentLength64 = answer.Length;
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("ServiceStandIn: " + ex.Message);
            }
        }

        static void Record(HttpListenerRequest request, byte[] body)
        {
            var headers = new JObject();
            foreach (string name in request.Headers.AllKeys)
                headers[name] = request.Headers[name];
            bool text = request.ContentType == null || request.ContentType.Contains("json") || request.ContentType.StartsWith("text")
                || request.ContentType.Contains("form-urlencoded") || request.ContentType.Contains("xml");
            var line = new JObject
            {
                ["time"] = DateTime.UtcNow.ToString("o"),
                ["method"] = request.HttpMethod,
                ["path"] = request.Url.AbsolutePath,
                ["query"] = request.Url.Query.TrimStart('?'),
                ["headers"] = headers,
                ["body"] = text ? Encoding.UTF8.GetString(body) : Convert.ToBase64String(body),
            };
            if (!text) line["bodyEncoding"] = "base64";
            lock (recordLock)
                File.AppendAllText(Path.Combine(records, "requests.jsonl"), line.ToString(Formatting.None) + "\n");
        }

        static int Route(string method, string path, HttpListenerRequest request, string body, out object json)
        {
            string lower = path.ToLowerInvariant();

            if (path == "/" && method == "GET")
            {
                json = new { service = "ServiceStandIn" };
                return 200;
            }

            // Notification gateway: a delivery status lookup (GraphQL), or a notification to send.
            if (lower.EndsWith("/graphql") && method == "POST")
                return NotificationById(body, out json);
            if (lower.EndsWith("/notifications") && method == "POST")
                return SendNotification(body, out json);

            // Workflow State Router: the workflow definitions (StateRouterDefinitions.cs).
            if (StateRouterDefinitions.Handles(lower))
                return StateRouterDefinitions.Route(method, lower, body, connectionString, out json);

            // Workflow State Router: a record's transition on a trigger.
            if (lower.StartsWith("/state-router/organisations/") && lower.EndsWith("/transitions") && method == "POST")
                return StateTransition(lower.Split('/')[3], body, out json);

            // Workflow State Router: a module's state types (organisations/{org}/modules/{module}/state-types[/{id}]).
            if (lower.StartsWith("/state-router/organisations/") && lower.Split('/').Length >= 7 && lower.Split('/')[6] == "state-types")
                return StateTypes(method, lower.Split('/'), body, out json);

            // Access-control service.
            if (lower.StartsWith("/api/access-control/"))
                return AccessControl(method, lower, request, out json);

            // Log sink: the entry is kept in requests.jsonl.
            if (lower.EndsWith("/logs") && method == "POST")
            {
                json = new { status = "ok" };
                return 200;
            }

            // WhatsApp (360dialog): the message is kept in requests.jsonl.
            if (lower.StartsWith("/360dialog/") && method == "POST")
            {
                // No API key or recipient is checked and nothing is delivered; only a fresh
                // message id comes back, while 360dialog's API refuses a request without a valid
                // key.
                json = new { messages = new[] { new { id = "wamid." + Guid.NewGuid().ToString("N") } } };
                return 201;
            }

            // Twilio's messages (TWILIO_API_URL + 2010-04-01/Accounts/{sid}/Messages.json): the message is queued under a
            // new SID, which a WhatsApp reply names as the message it answers (and kept in requests.jsonl).
            if (lower.StartsWith("/twilio/") && lower.EndsWith("/messages.json") && method == "POST")
            {
                // Neither the account SID in the path nor any credentials are checked, nothing is
                // sent, and no later status follows the "queued" one; Twilio refuses a request
                // with wrong credentials with 401 and goes on to deliver the message.
                json = new { sid = "SM" + Guid.NewGuid().ToString("N"), status = "queued" };
                return 201;
            }

            // Plivo SMS: the message is queued (and kept in requests.jsonl).
            if (lower.Contains("/v1/account/") && lower.EndsWith("/message/") && method == "POST")
            {
                // No auth id, token, source or destination number is checked here, and no text is
                // sent; Plivo answers 401 for wrong credentials and delivers the message to each
                // destination.
                json = new { api_id = Guid.NewGuid().ToString(), message = "message(s) queued", message_uuid = new[] { Guid.NewGuid().ToString() } };
                return 202;
            }

            // Maps: geocoding and directions.
            if (lower.EndsWith("/geocode/json"))
                return Geocode(request.QueryString["address"], out json);
            if (lower.EndsWith("/directions/json"))
                return Directions(request.QueryString, out json);

            // Timer engine: a frequency rule gets an id (the same one again for the same source record); events are taken.
            if (lower.EndsWith("/api/timer-engine/frequency-rules/upsert") && method == "POST")
            {
                var rule = JObject.Parse(body);
                string key = rule.Value<string>("organisationId") + "/" + rule.Value<string>("sourceModuleId") + "/" + rule.Value<string>("sourceRecordId");
                int ruleId;
                lock (timerRules)
                    if (!timerRules.TryGetValue(key, out ruleId))
                        timerRules[key] = ruleId = timerRules.Count + 1;
                json = new { success = true, data = new { timerRuleId = ruleId } };
                return 200;
            }
            if (lower.StartsWith("/api/timer-engine/events") && method == "POST")
            {
                var events = JToken.Parse(body);
                json = new { success = true, data = new { accepted = events is JArray ? events.Count() : 1 } };
                return 200;
            }

            // LorviRio vision service.
            if (lower.StartsWith("/lorvirio/"))
                return LorviRio(method, lower.Substring("/lorvirio".Length), request, body, out json);

            // Payment service: a token is given, but no order is ever paid.
            if (lower.EndsWith("/v1/oauth2/token") && method == "POST")
            {
                // Any request gets a token here, whatever client id or secret it carries; PayPal's
                // OAuth endpoint checks the client credentials and answers 401 when they are
                // wrong.
                json = new { access_token = "standin-" + Guid.NewGuid().ToString("N"), token_type = "Bearer", expires_in = 3600, nonce = "" };
                return 200;
            }
            // Every path under /v2/checkout/orders/ gives 404 in this stub, whether it reads an
            // order or captures it, so no order ever shows as approved or completed; PayPal
            // answers an existing order with its details and status.
            if (lower.Contains("/v2/checkout/orders/"))
            {
                json = new { name = "RESOURCE_NOT_FOUND", message = "The order is not paid." };
                return 404;
            }

            json = new { message = "No stand-in for " + method + " " + path };
            return 404;
        }

        // The report renderer: the template named and every field of the data, one "path: value" line each, as a PDF.
        static int JsReportRender(string body, out byte[] answer, out string contentType)
        {
            // No template is looked up or rendered here: the PDF only names the template id (and
            // version, if given) and lists each leaf value of data as a "path: value" line,
            // whereas jsreport renders the stored template's content with the data.
            var request = JObject.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            string templateId = request.Value<string>("template_id");
            if (string.IsNullOrWhiteSpace(templateId))
            {
                contentType = "application/json";
                answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { message = "template_id is required" }));
                return 400;
            }
            var lines = new List<string> { "Template " + templateId + (request["version"] != null ? " version " + request["version"] : "") };
            // "$..*" walks every descendant of data, and OfType keeps only the leaf values, so
            // objects and arrays add no line of their own; for data {"a":{"b":1},"c":[2]} the
            // lines are "a.b: 1" and "c[0]: 2".
            foreach (var field in (request["data"] ?? new JObject()).SelectTokens("$..*").OfType<JValue>())
                lines.Add(field.Path + ": " + field);
            contentType = "application/pdf";
            answer = DocumentService.Pdf.TextPdf.Render(lines);
            return 200;
        }

        // The gateway keeps each notification it accepts, gives it an id and counts it delivered.
        // The transition of a record on a trigger: the organisation's active workflow for the module whose discriminators
        // all match the request's dimensions (else its workflow without discriminators), and in it the active transition
        // with that trigger from the record's current state (from no state: the start). 404 when the organisation has no
        // such workflow, 400 when the trigger does not apply to the current state.
        static int StateTransition(string orgText, string body, out object json)
        {
            // The API sends the request in camel case (its dictionary keys as they are).
            var request = JObject.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            Func<JToken, string, JToken> field = (o, name) => (o as JObject)?.GetValue(name, StringComparison.OrdinalIgnoreCase);
            int orgId = int.Parse(orgText);
            int moduleId = field(field(request, "Entity"), "ModuleId")?.Value<int?>() ?? 0;
            string currentState = field(field(request, "Entity"), "CurrentState")?.Value<string>();
            string trigger = field(request, "Trigger")?.Value<string>();
            var dimensions = field(request, "Dimensions") as JObject ?? new JObject();

            using (var conn = new MySqlConnection(connectionString))
            {
                conn.Open();
                int? configurationId = null;
                var candidates = new List<KeyValuePair<int, List<KeyValuePair<string, int>>>>();
                using (var cmd = new MySqlCommand(@"SELECT c.id, d.dimension_key, d.dimension_value FROM workflow_configurations c
                        LEFT JOIN workflow_configuration_discriminators d ON d.configuration_id = c.id AND d.status = 1
                        WHERE c.organisation_id = @orgId AND c.module_id = @moduleId AND c.status = 1 ORDER BY c.id", conn))
                {
                    cmd.Parameters.AddWithValue("@orgId", orgId);
                    cmd.Parameters.AddWithValue("@moduleId", moduleId);
                    using (var reader = cmd.ExecuteReader())
                        while (reader.Read())
                        {
                            int id = reader.GetInt32(0);
                            if (!candidates.Any(c => c.Key == id))
                                candidates.Add(new KeyValuePair<int, List<KeyValuePair<string, int>>>(id, new List<KeyValuePair<string, int>>()));
                            if (!reader.IsDBNull(1))
                                candidates.First(c => c.Key == id).Value.Add(new KeyValuePair<string, int>(reader.GetString(1), reader.GetInt32(2)));
                        }
                }
                foreach (var candidate in candidates.Where(c => c.Value.Count > 0))
                    if (candidate.Value.GroupBy(d => d.Key).All(g => (dimensions[g.Key] as JArray)?.Any(v => g.Any(d => d.Value.ToString() == v.ToString())) == true))
                    {
                        configurationId = candidate.Key;
                        break;
                    }
                if (configurationId == null)
                    configurationId = candidates.Where(c => c.Value.Count == 0).Select(c => (int?)c.Key).FirstOrDefault();
                if (configurationId == null)
                {
                    json = new { Status = 1, Message = "No workflow found for the given module" };
                    return 404;
                }

                using (var cmd = new MySqlCommand(@"SELECT t.id, t.`trigger`, s.state_name, s.type_id FROM workflow_transitions t
                        JOIN workflow_states s ON s.id = t.to_state_id
                        LEFT JOIN workflow_states f ON f.id = t.from_state_id
                        WHERE t.configuration_id = @configurationId AND t.status = 1 AND LOWER(t.`trigger`) = LOWER(@trigger)
                          AND ((@currentState IS NULL AND t.from_state_id IS NULL) OR f.state_name = @currentState)
                        ORDER BY t.id LIMIT 1", conn))
                {
                    cmd.Parameters.AddWithValue("@configurationId", configurationId.Value);
                    cmd.Parameters.AddWithValue("@trigger", trigger ?? string.Empty);
                    cmd.Parameters.AddWithValue("@currentState", (object)currentState ?? DBNull.Value);
                    JObject data;
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (!reader.Read())
                        {
                            json = new { Status = 1, Message = "Trigger '" + trigger + "' is not allowed from " + (currentState == null ? "the start" : "state '" + currentState + "'") };
                            return 400;
                        }
                        data = new JObject
                        {
                            ["IsSuccess"] = true,
                            ["IsEntityStateChanged"] = true,
                            ["NewState"] = reader.GetString(2),
                            ["NewStateTypeId"] = reader.IsDBNull(3) ? null : (int?)reader.GetInt32(3),
                            ["Outcome"] = 0,
                            ["ResultType"] = 0,
                            ["RecordedAction"] = new JObject
                            {
                                ["TransitionId"] = reader.GetInt32(0),
                                ["Trigger"] = reader.GetString(1),
                                ["UserId"] = field(field(request, "User"), "UserId")?.Value<int?>() ?? 0,
                                ["ActionType"] = "Transition",
                                ["ActedOn"] = DateTime.UtcNow,
                                ["Comments"] = field(request, "Comments")?.Value<string>()
                            }
                        };
                    }
                    data["Notifications"] = TransitionNotifications(conn, (int)data["RecordedAction"]["TransitionId"]);
                    json = new JObject { ["Status"] = 0, ["Data"] = data };
                    return 200;
                }
            }
        }

        // The notifications the workflow defines on a transition (workflow_transition_notifications), sent back with the
        // move for the API to address and queue: whom (a role, a user, a dynamic or static actor), the channel, the
        // template and the recipient scope policy. A move here completes at once, so the notifications scoped to an
        // approval's intermediate, approval or rejection step are not among them.
        static JArray TransitionNotifications(MySqlConnection conn, int transitionId)
        {
            var notifications = new JArray();
            using (var cmd = new MySqlCommand(@"SELECT target_type, notify_role_id, notify_user_id, dynamic_actor_key, static_actor_key,
                    notification_channel, template_id, recipient_scope_policy FROM workflow_transition_notifications
                    WHERE transition_id = @transitionId AND status = 1 AND scope IS NULL ORDER BY id", conn))
            {
                cmd.Parameters.AddWithValue("@transitionId", transitionId);
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                        notifications.Add(new JObject
                        {
                            ["TargetType"] = reader.GetInt32(0),
                            ["NotifyRoleId"] = reader.IsDBNull(1) ? null : (int?)reader.GetInt32(1),
                            ["NotifyUserId"] = reader.IsDBNull(2) ? null : (int?)reader.GetInt32(2),
                            ["DynamicActorKey"] = reader.IsDBNull(3) ? null : reader.GetString(3),
                            ["StaticActorKey"] = reader.IsDBNull(4) ? null : reader.GetString(4),
                            ["NotificationChannel"] = reader.IsDBNull(5) ? null : reader.GetString(5),
                            ["TemplateId"] = reader.GetInt32(6),
                            ["RecipientScopePolicy"] = reader.IsDBNull(7) ? null : JToken.Parse(reader.GetString(7))
                        });
            }
            return notifications;
        }

        // The state types of an organisation's module, kept in workflow_state_types (where the API's common status route
        // reads a state's name): listed, added by name (a name the module has already keeps its id) and deleted.
        static int StateTypes(string method, string[] parts, string body, out object json)
        {
            int orgId = int.Parse(parts[3]), moduleId = int.Parse(parts[5]);
            using (var conn = new MySqlConnection(connectionString))
            {
                conn.Open();
                Func<string, MySqlCommand> command = sql =>
                {
                    var cmd = new MySqlCommand(sql, conn);
                    cmd.Parameters.AddWithValue("@orgId", orgId);
                    cmd.Parameters.AddWithValue("@moduleId", moduleId);
                    return cmd;
                };
                if (method == "GET" && parts.Length == 7)
                {
                    var types = new JArray();
                    using (var reader = command("SELECT id, name FROM workflow_state_types WHERE organisation_id = @orgId AND module_id = @moduleId AND status = 1 ORDER BY id").ExecuteReader())
                        while (reader.Read())
                            types.Add(new JObject { ["Id"] = reader.GetInt32(0), ["Name"] = reader.IsDBNull(1) ? null : reader.GetString(1) });
                    json = new JObject { ["Status"] = 0, ["Data"] = types };
                    return 200;
                }
                if (method == "POST" && parts.Length == 7)
                {
                    var names = (JObject.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body).GetValue("Names", StringComparison.OrdinalIgnoreCase) as JArray)?
                        .Select(n => ((string)n ?? "").Trim()).Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    if (names == null || names.Count == 0)
                    {
                        json = new JObject { ["Status"] = 1, ["Message"] = "Names are required.", ["Errors"] = new JObject { ["Names"] = new JArray("Names are required.") } };
                        return 400;
                    }
                    var ids = new JObject();
                    foreach (string name in names)
                    {
                        var find = command("SELECT id FROM workflow_state_types WHERE organisation_id = @orgId AND module_id = @moduleId AND status = 1 AND name = @name LIMIT 1");
                        find.Parameters.AddWithValue("@name", name);
                        object found = find.ExecuteScalar();
                        if (found == null)
                        {
                            var insert = command("INSERT INTO workflow_state_types (organisation_id, module_id, name, status) VALUES (@orgId, @moduleId, @name, 1); SELECT LAST_INSERT_ID();");
                            insert.Parameters.AddWithValue("@name", name);
                            found = insert.ExecuteScalar();
                        }
                        ids[name] = Convert.ToInt32(found);
                    }
                    json = new JObject { ["Status"] = 0, ["Message"] = "State types created.", ["Data"] = ids };
                    return 200;
                }
                if (method == "DELETE" && parts.Length == 8)
                {
                    var delete = command("UPDATE workflow_state_types SET status = 0 WHERE id = @id AND organisation_id = @orgId AND module_id = @moduleId AND status = 1");
                    delete.Parameters.AddWithValue("@id", int.Parse(parts[7]));
                    bool deleted = delete.ExecuteNonQuery() > 0;
                    json = new JObject { ["Status"] = deleted ? 0 : 1, ["Data"] = deleted, ["Message"] = deleted ? "State type deleted." : "State type not found." };
                    return deleted ? 200 : 404;
                }
            }
            json = new JObject { ["Status"] = 1, ["Message"] = "Not found" };
            return 404;
        }

        static int SendNotification(string body, out object json)
        {
            JObject sent;
            try { sent = JObject.Parse(body); }
            catch (JsonException)
            {
                json = new { message = "The body is not JSON." };
                return 400;
            }
            var topicArn = (string)sent.SelectToken("data.topicArn");
            if (topicArn != null && !PublishToTopic(topicArn, sent.SelectToken("data.message"), out json))
                return 502;
            JObject notification;
            lock (notifications)
            {
                var data = sent.GetValue("Data", StringComparison.OrdinalIgnoreCase);
                notification = new JObject
                {
                    ["id"] = notifications.Count + 1,
                    ["providerId"] = sent.GetValue("ProviderId", StringComparison.OrdinalIgnoreCase),
                    ["channelType"] = sent.GetValue("ChannelType", StringComparison.OrdinalIgnoreCase),
                    ["data"] = data == null ? null : data.ToString(Formatting.None),
                    ["deliveryStatus"] = 5,
                    ["result"] = "delivered",
                    ["status"] = "SENT",
                    ["applicationId"] = sent.GetValue("ApplicationId", StringComparison.OrdinalIgnoreCase),
                    ["notificationSentOn"] = DateTime.UtcNow.ToString("o"),
                };
                notifications.Add(notification);
            }
            lock (recordLock)
                File.AppendAllText(Path.Combine(records, "notifications.jsonl"), notification.ToString(Formatting.None) + "\n");
            json = notification;
            return 201;
        }

        // AWS SNS (the gateway's provider): a message to a topic is published on that topic in moto_server (127.0.0.1:8087),
        // each platform's payload as SNS's JSON message structure.
        static bool PublishToTopic(string topicArn, JToken message, out object json)
        {
            try
            {
                using (var client = new WebClient())
                {
                    // moto tells the service (and region) from the request's credential scope.
                    client.Headers["Authorization"] = "AWS4-HMAC-SHA256 Credential=testing/20260101/us-east-1/sns/aws4_request, SignedHeaders=host, Signature=0";
                    // moto accepts this fixed credential with signature 0 and reads only its
                    // service and region; AWS SNS itself checks a request's SigV4 signature and
                    // would refuse this one.
                    client.UploadValues("http://127.0.0.1:8087/", new System.Collections.Specialized.NameValueCollection
                    {
                        ["Action"] = "Publish", ["TopicArn"] = topicArn, ["MessageStructure"] = "json",
                        ["Message"] = message?.ToString(Formatting.None)
                    });
                }
                json = null;
                return true;
            }
            catch (WebException ex)
            {
                json = new { message = "SNS publish to " + topicArn + " failed: " + ex.Message };
                return false;
            }
        }

        static int NotificationById(string body, out object json)
        {
            var query = JObject.Parse(body);
            long id = query.SelectToken("variables.notificationId")?.Value<long>() ?? 0;
            JObject found;
            lock (notifications)
                found = notifications.FirstOrDefault(n => n.Value<long>("id") == id);
            json = new { data = new { notification = found } };
            return 200;
        }

        static int AccessControl(string method, string path, HttpListenerRequest request, out object json)
        {
            var parts = path.Trim('/').Split('/');
            // /api/access-control/roles/{roleId}
            if (method == "GET" && parts.Length == 4 && parts[2] == "roles")
            {
                var role = Role(int.Parse(parts[3]));
                json = role == null
                    ? (object)new { Status = "Fail", Data = (object)null, Message = "Role not found" }
                    : new { Status = "Success", Data = role };
                return 200;
            }
            // /api/access-control/modules/validate-access/roles/{roleId}?moduleId=&moduleName=&read=&create=&update=
            if (method == "GET" && parts.Length == 6 && parts[2] == "modules" && parts[3] == "validate-access" && parts[4] == "roles")
            {
                var role = Role(int.Parse(parts[5]));
                var q = request.QueryString;
                bool allowed = false;
                if (role != null)
                {
                    var privileges = role["ModulesPrivileges"].Children<JObject>();
                    var module = privileges.FirstOrDefault(p =>
                        !string.IsNullOrEmpty(q["moduleId"]) ? p.Value<int?>("MimetoModuleId")?.ToString() == q["moduleId"]
                        : string.Equals(p.Value<string>("MimetoModuleName"), q["moduleName"], StringComparison.OrdinalIgnoreCase));
                    allowed = module != null && Grants(module, "Read", q["read"]) && Grants(module, "Create", q["create"])
                        && Grants(module, "Update", q["update"]);
                }
                json = new { Status = "Success", Data = allowed };
                return 200;
            }
            json = new { Status = "Fail", Message = "No stand-in for " + method + " " + path };
            return 404;
        }

        // A level asked for is granted when the role's level for the module is at least as high.
        static bool Grants(JObject privilege, string level, string wanted)
        {
            if (string.IsNullOrEmpty(wanted)) return true;
            int have = privilege.Value<int?>(level) ?? 0;
            return have >= int.Parse(wanted);
        }

        static JObject Role(int roleId)
        {
            using (var conn = new MySqlConnection(connectionString))
            {
                conn.Open();
                JObject role = null;
                using (var cmd = new MySqlCommand("SELECT id, name, description, status FROM mimeto_roles WHERE id = @roleId", conn))
                {
                    cmd.Parameters.AddWithValue("@roleId", roleId);
                    using (var reader = cmd.ExecuteReader())
                        if (reader.Read())
                            role = new JObject
                            {
                                ["Id"] = reader.GetInt32(0),
                                ["Name"] = reader.IsDBNull(1) ? null : reader.GetString(1),
                                ["Description"] = reader.IsDBNull(2) ? null : reader.GetString(2),
                                ["Status"] = reader.IsDBNull(3) ? null : (int?)Convert.ToInt32(reader.GetValue(3)),
                            };
                }
                if (role == null) return null;
                var privileges = new JArray();
                using (var cmd = new MySqlCommand(@"SELECT p.id, m.id, m.name, p.`read`, p.`create`, p.`update`
                    FROM mimeto_module_privileges p JOIN mimeto_modules m ON m.id = p.mimeto_module_id
                    WHERE p.mimeto_role_id = @roleId ORDER BY m.id", conn))
                {
                    cmd.Parameters.AddWithValue("@roleId", roleId);
                    using (var reader = cmd.ExecuteReader())
                        while (reader.Read())
                            privileges.Add(new JObject
                            {
                                ["Id"] = reader.GetInt32(0),
                                ["MimetoModuleId"] = reader.GetInt32(1),
                                ["MimetoModuleName"] = reader.IsDBNull(2) ? null : reader.GetString(2),
                                ["Read"] = reader.IsDBNull(3) ? null : (int?)Convert.ToInt32(reader.GetValue(3)),
                                ["Create"] = reader.IsDBNull(4) ? null : (int?)Convert.ToInt32(reader.GetValue(4)),
                                ["Update"] = reader.IsDBNull(5) ? null : (int?)Convert.ToInt32(reader.GetValue(5)),
                            });
                }
                role["ModulesPrivileges"] = privileges;
                return role;
            }
        }

        static bool TryPoint(string text, out double lat, out double lng)
        {
            lat = lng = 0;
            var parts = (text ?? "").Split(',');
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            var style = System.Globalization.NumberStyles.Float;
            return parts.Length == 2 && double.TryParse(parts[0].Trim(), style, culture, out lat)
                && double.TryParse(parts[1].Trim(), style, culture, out lng) && Math.Abs(lat) <= 90 && Math.Abs(lng) <= 180;
        }

        static int Geocode(string address, out object json)
        {
            double lat, lng;
            // Only an address written as two numbers "lat,lng" within range gets a result in this
            // stub, echoed back as its own formatted address; the Google Geocoding API also
            // resolves street addresses and place names, which here always give ZERO_RESULTS.
            json = TryPoint(address, out lat, out lng)
                ? (object)new { status = "OK", results = new[] { new { formatted_address = address, geometry = new { location = new { lat, lng } } } } }
                : new { status = "ZERO_RESULTS", results = new object[0] };
            return 200;
        }

        static int Directions(System.Collections.Specialized.NameValueCollection query, out object json)
        {
            var stops = new List<string> { query["origin"] };
            // Each waypoint is split on "|" and must itself be a "lat,lng" pair, so a Google
            // Directions prefix such as "optimize:true" or "via:" fails TryPoint here and the
            // whole answer becomes NOT_FOUND, whereas Google accepts those prefixes and also
            // routes between named addresses.
            if (!string.IsNullOrEmpty(query["waypoints"])) stops.AddRange(query["waypoints"].Split('|'));
            stops.Add(query["destination"]);
            var points = new List<double[]>();
            foreach (var stop in stops)
            {
                double lat, lng;
                if (!TryPoint(stop, out lat, out lng))
                {
                    json = new { status = "NOT_FOUND", routes = new object[0] };
                    return 200;
                }
                points.Add(new[] { lat, lng });
            }
            var legs = new List<object>();
            for (int i = 1; i < points.Count; i++)
            {
                // Each leg's distance is the straight great-circle line between two stops, rounded
                // to whole metres, not a road route as in Google's Directions API, and a leg
                // carries no duration, steps or addresses, all of which Google's legs include.
                double meters = Math.Round(Distance(points[i - 1], points[i]));
                legs.Add(new { distance = new { value = meters, text = (meters / 1000).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " km" } });
            }
            // Exactly one route comes back, and its overview polyline runs straight from stop to
            // stop, while Google's follows the road geometry and its routes also carry bounds, a
            // summary and warnings.
            json = new { status = "OK", routes = new[] { new { legs, overview_polyline = new { points = EncodePolyline(points) } } } };
            return 200;
        }

        // Great-circle distance in metres.
        static double Distance(double[] a, double[] b)
        {
            double rad = Math.PI / 180, dLat = (b[0] - a[0]) * rad, dLng = (b[1] - a[1]) * rad;
            double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(a[0] * rad) * Math.Cos(b[0] * rad) * Math.Sin(dLng / 2) * Math.Sin(dLng / 2);
            return 2 * 6371000 * Math.Asin(Math.Min(1, Math.Sqrt(h)));
        }

        // The encoded polyline format of the maps service: each coordinate as the difference from the one before,
        // in 1e-5 degrees, written in 5-bit groups.
        static string EncodePolyline(List<double[]> points)
        {
            var sb = new StringBuilder();
            long lastLat = 0, lastLng = 0;
            foreach (var p in points)
            {
                long lat = (long)Math.Round(p[0] * 1e5), lng = (long)Math.Round(p[1] * 1e5);
                foreach (long delta in new[] { lat - lastLat, lng - lastLng })
                {
                    long v = delta < 0 ? ~(delta << 1) : delta << 1;
                    while (v >= 0x20)
                    {
                        sb.Append((char)((0x20 | (v & 0x1f)) + 63));
                        v >>= 5;
                    }
                    sb.Append((char)(v + 63));
                }
                lastLat = lat;
                lastLng = lng;
            }
            return sb.ToString();
        }

        // Media server: GET gives a stored file, PUT or POST stores the body under the path.
        // The assets are answered in the service's own shape (camelCase); the API reads them case-insensitively.
        static int LorviRio(string method, string path, HttpListenerRequest request, string body, out object json)
        {
            if (path == "/model-classes" && method == "GET")
            {
                json = new[]
                {
                    new { id = 1, name = "person", description = "People in the frame" },
                    new { id = 2, name = "helmet", description = "Safety helmets worn" },
                    new { id = 3, name = "vest", description = "High-visibility vests worn" },
                    new { id = 4, name = "vehicle", description = "Vehicles and mobile plant" },
                };
                return 200;
            }
            if (path == "/asset/test-connection" && method == "POST")
            {
                var creds = JObject.Parse(body);
                var connection = creds["connection"] as JObject;
                bool reachable = connection != null && !string.IsNullOrWhiteSpace(connection.Value<string>("ip")) && connection.Value<int?>("port") > 0;
                json = new { success = reachable };
                return 200;
            }
            lock (lorviRioAssets)
            {
                if (path == "/asset" && method == "GET")
                {
                    int tenant = int.Parse(request.QueryString["tenantId"] ?? "0");
                    int page = Math.Max(1, int.Parse(request.QueryString["page"] ?? "1"));
                    int size = Math.Max(1, int.Parse(request.QueryString["size"] ?? "100"));
                    json = lorviRioAssets.Values.Where(a => a.Value<int>("tenantId") == tenant).OrderBy(a => a.Value<int>("id"))
                        .Skip((page - 1) * size).Take(size).ToList();
                    return 200;
                }
                if (path == "/asset" && method == "POST")
                {
                    var asset = JObject.Parse(body);
                    int id = lorviRioAssets.Count == 0 ? 1 : lorviRioAssets.Keys.Max() + 1;
                    asset["id"] = id;
                    if (string.IsNullOrWhiteSpace(asset.Value<string>("assetUid"))) asset["assetUid"] = "LR-" + id.ToString("D5");
                    asset["assetStatus"] = "active";
                    asset["createdOn"] = asset["updatedOn"] = DateTime.UtcNow;
                    lorviRioAssets[id] = asset;
                    json = asset;
                    return 201;
                }
                int assetId;
                if (path.StartsWith("/asset/") && int.TryParse(path.Substring("/asset/".Length), out assetId))
                {
                    JObject asset;
                    if (!lorviRioAssets.TryGetValue(assetId, out asset))
                    {
                        json = new { detail = "Asset " + assetId + " not found" };
                        return 404;
                    }
                    if (method == "GET")
                    {
                        json = asset;
                        return 200;
                    }
                    if (method == "PUT")
                    {
                        var changes = JObject.Parse(body);
                        foreach (var property in changes.Properties().Where(p => p.Value.Type != JTokenType.Null && p.Name != "id"))
                            asset[property.Name] = property.Value;
                        asset["updatedOn"] = DateTime.UtcNow;
                        json = asset;
                        return 200;
                    }
                    if (method == "DELETE")
                    {
                        lorviRioAssets.Remove(assetId);
                        json = new { success = true, id = assetId };
                        return 200;
                    }
                }
            }
            json = new { detail = "Not found" };
            return 404;
        }

        static int Media(string method, string relative, byte[] body, out byte[] answer, out string contentType)
        {
            contentType = "application/octet-stream";
            string file = Path.GetFullPath(Path.Combine(records, "media", Uri.UnescapeDataString(relative)));
            if (!file.StartsWith(Path.Combine(records, "media"), StringComparison.Ordinal))
            {
                answer = new byte[0];
                return 400;
            }
            if (method == "PUT" || method == "POST")
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllBytes(file, body);
                answer = new byte[0];
                return 201;
            }
            if ((method == "GET" || method == "HEAD") && File.Exists(file))
            {
                answer = method == "GET" ? File.ReadAllBytes(file) : new byte[0];
                contentType = MimeMapping(file);
                return 200;
            }
            answer = new byte[0];
            return 404;
        }

        static string MimeMapping(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".png": return "image/png";
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".pdf": return "application/pdf";
                case ".json": return "application/json";
                case ".txt": return "text/plain";
                default: return "application/octet-stream";
            }
        }
    }
}
