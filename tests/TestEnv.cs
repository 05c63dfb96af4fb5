using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.Tests
{
    /// <summary>
    /// What the tests share: the API under its host, the database, the outside-services stand-in's records and the
    /// 002/004 programs run as processes. The services are started beforehand (scripts/*-start.sh, or .ci/run).
    /// </summary>
    public static class TestEnv
    {
        public static readonly string ApiBase = Environment.GetEnvironmentVariable("IR_API_URL") ?? "http://127.0.0.1:8085/";

        public const string ConnectionString =
            "server=127.0.0.1;port=3307;database=incident_reporter;uid=ir;pwd=ir;Allow User Variables=true;SslMode=none;Convert Zero Datetime=True";

        public static readonly HttpClient Api = new HttpClient { BaseAddress = new Uri(ApiBase), Timeout = TimeSpan.FromMinutes(2) };

        /// <summary>The repository root: the folder holding BackEnd.slnx, above the test assembly.</summary>
        public static readonly string Root = FindRoot();

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "BackEnd.slnx")))
                dir = dir.Parent;
            return dir?.FullName ?? Directory.GetCurrentDirectory();
        }

        /// <summary>
        /// Sends a request to the API; a body is sent as JSON, with any headers given. Returns the status and the parsed
        /// answer. The API throttles each client address (429): such an answer is waited out and the request sent again.
        /// </summary>
        public static async Task<(int Status, JToken Body)> CallApi(HttpMethod method, string path, object body = null, string token = null,
            IDictionary<string, string> headers = null)
        {
            var giveUp = DateTime.UtcNow.AddMinutes(2);
            while (true)
            {
                var request = new HttpRequestMessage(method, path);
                if (body != null)
                    request.Content = body is Func<HttpContent> makeContent ? makeContent() // a form, made anew for each try
                        : new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                if (token != null)
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                foreach (var header in headers ?? new Dictionary<string, string>())
                    request.Headers.Add(header.Key, header.Value);
                using (var response = await Api.SendAsync(request))
                {
                    if ((int)response.StatusCode == 429 && DateTime.UtcNow < giveUp)
                    {
                        await Task.Delay(response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(1));
                        continue;
                    }
                    string text = await response.Content.ReadAsStringAsync();
                    JToken parsed;
                    try { parsed = string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text); }
                    catch (JsonReaderException) { parsed = new JValue(text); }
                    return ((int)response.StatusCode, parsed);
                }
            }
        }

        /// <summary>A status and answer for an assertion message, cut short (error pages are long).</summary>
        public static string Show((int Status, JToken Body) answer)
        {
            string text = answer.Body?.ToString() ?? "";
            if (text.Contains("<html"))
            {
                text = System.Text.RegularExpressions.Regex.Replace(text, "<(style|script)[^>]*>.*?</\\1>", " ", System.Text.RegularExpressions.RegexOptions.Singleline);
                text = System.Text.RegularExpressions.Regex.Replace(text, "<[^>]+>|\\s+", " ");
            }
            text = answer.Status + " " + text.Trim();
            return text.Length > 1500 ? text.Substring(0, 1500) + "..." : text;
        }

        public static MySqlConnection OpenDb()
        {
            var conn = new MySqlConnection(ConnectionString);
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Runs a built program under Mono (e.g. "out/reminder/IncidentReporter.RenewalReminder.exe") with its
        /// arguments, in its own folder, and waits for it to end (or kills it at the timeout).
        /// </summary>
        public static (int ExitCode, string Output) RunProgram(string exeFromRoot, string[] args, int timeoutSeconds = 300)
        {
            using (var program = StartProgram(exeFromRoot, args))
            {
                if (!program.Process.WaitForExit(timeoutSeconds * 1000))
                    return (-1, program.Output + "\n(killed after " + timeoutSeconds + " s)");
                program.Process.WaitForExit();
                return (program.Process.ExitCode, program.Output);
            }
        }

        /// <summary>
        /// Starts a built program under Mono that runs until it is stopped (e.g. 004's service); disposing the
        /// result stops it.
        /// </summary>
        public static RunningProgram StartProgram(string exeFromRoot, params string[] args)
        {
            return new RunningProgram(Path.Combine(Root, exeFromRoot), args);
        }

        public sealed class RunningProgram : IDisposable
        {
            readonly StringBuilder output = new StringBuilder();
            public readonly Process Process;

            public RunningProgram(string exe, string[] args)
            {
                var start = new ProcessStartInfo("mono", "--debug \"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
                {
                    WorkingDirectory = Path.GetDirectoryName(exe),
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    RedirectStandardInput = true,
                };
                start.EnvironmentVariables["MONO_IOMAP"] = "all";
                Process = new Process { StartInfo = start };
                Process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                Process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                Process.Start();
                Process.StandardInput.Close();
                Process.BeginOutputReadLine();
                Process.BeginErrorReadLine();
            }

            public string Output { get { lock (output) return output.ToString(); } }

            public void Dispose()
            {
                try { if (!Process.HasExited) { Process.Kill(); Process.WaitForExit(10000); } } catch (InvalidOperationException) { }
                Process.Dispose();
            }
        }

        /// <summary>What the outside-services stand-in (stubs/ServiceStandIn) was sent, one object a request.</summary>
        public static List<JObject> StandInRequests()
        {
            string file = Path.Combine(Root, ".run", "standin", "requests.jsonl");
            if (!File.Exists(file)) return new List<JObject>();
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd().Split('\n').Where(l => l.Trim().Length > 0).Select(JObject.Parse).ToList();
        }
    }
}
