/*
 * Feeds test payloads from a JSON file through the event handler one case at a time and reports
 * what the logging captured. Run parses the command-line options and rewires the logging
 * configuration so that portal-link messages and errors land in two in-memory targets. It then
 * opens a text report and a CSV file. For each case it builds an Event, serialises it, hands it to
 * HandleMessage and reads only the log entries added since just before that call. Say and Trace
 * share the two static writers, so every report line reaches the console and the report file, and
 * each matching link line becomes a CSV row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using IncidentReporter.NotificationSender.DAL.Events;
using IncidentReporter.NotificationSender.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;

namespace IncidentReporter.NotificationSender.Helpers
{
    /// <summary>
    /// Runs test payloads through the real event handler and shows back what was logged - each portal link
    /// built and any error.
    ///
    /// Every run writes two files into the current folder (or --out "path"):
    ///
    ///     subdomain-run-<date-time>.txt    - the full report, the same text that is written to the console
    ///     subdomain-links-<date-time>.csv  - one row per link built
    ///
    ///     --test "file"     the payload file, subdomain-test-payloads.json by default, also looked up beside the exe
    ///     --case "id"       only the case with that id or event name
    ///     --module "text"   only the cases whose module contains the text, case-insensitive
    ///     --delay "ms"      pause after each case, 500 by default
    ///     --dry             show the payloads only, nothing is handled
    /// </summary>
    internal static partial class NotificationTestHarness
    {
        /// <summary>
        /// Shared by Say and Run, and left null when the output files cannot be opened; Say then
        /// writes to the console only.
        /// </summary>
        private static StreamWriter _report;
        /// <summary>
        /// Has the same lifetime as _report; while it is null, Trace returns at once and no CSV
        /// rows are written.
        /// </summary>
        private static StreamWriter _csv;

        private static void Say(string line)
        {
            Console.WriteLine(line);
            if (_report != null)
            {
                _report.WriteLine(line);
            }
        }

        /// <summary>
        /// One row per link built, taken from the same PortalLink line the report shows.
        /// </summary>
        private static void Trace(string caseId, string module, string line)
        {
            if (_csv == null)
            {
                return;
            }

            // Captures the source, key, org, sub-domain, a one-word outcome, and the before and
            // after text split on " | " and " -> ". For example, "PortalLink mail key=k1 org=42
            // sub=acme rewritten | a -> b" gives mail, k1, 42, acme, rewritten, a and b. A line
            // that doesn't match adds no row, though the report still shows it.
            var match = Regex.Match(line, @"PortalLink (\S+) key=(\S+) org=(\S+) sub=(\S+) (\w+) \| (.*?) -> (.*)$");
            if (!match.Success)
            {
                return;
            }

            // Columns follow the order of the header written in Run.
            _csv.WriteLine(string.Join(",",
                Csv(caseId),
                Csv(module),
                Csv(match.Groups[1].Value),
                Csv(match.Groups[2].Value),
                Csv(match.Groups[3].Value),
                Csv(match.Groups[4].Value),
                Csv(match.Groups[5].Value),
                Csv(match.Groups[6].Value),
                Csv(match.Groups[7].Value)));
        }

        private static string Csv(string value)
        {
            // Quotes every value and doubles any inner quotes, so commas and quotes inside URLs
            // stay in one field: a"b becomes "a""b", and null becomes "".
            return "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Logging that is wrong in the environment, not in the code being tested - the remote log, the aws
        /// copy that needs local credentials, database connections refused.
        /// </summary>
        private static readonly string[] EnvironmentNoise =
        {
            "Exception in HTTP POST logging",
            "S3 Upload Failed",
            "The AWS Access Key Id",
            "auth_gssapi_client"
        };

        private static bool IsEnvironmentNoise(string line)
        {
            // Matches a substring anywhere in the captured line, ignoring case, so the logger name
            // or the exception text can mark a line as noise too.
            return EnvironmentNoise.Any(n => line.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        public static void Run(string[] args)
        {
            var options = ParseOptions(args);
            var path = Value(options, "test", "subdomain-test-payloads.json");
            var onlyCase = Value(options, "case", null);
            var onlyModule = Value(options, "module", null);
            // --dry needs no value; only its presence counts.
            var dry = options.ContainsKey("dry");

            int delay;
            // A missing, blank or non-numeric --delay, such as "--delay abc", leaves the delay at
            // 500 ms.
            if (!int.TryParse(Value(options, "delay", "500"), out delay))
            {
                delay = 500;
            }

            // Messages and errors are captured in memory, so the report can show them. Inserted at the top
            // of the configuration.
            var links = new MemoryTarget { Name = "harnessLinks", Layout = "${message}" };
            // The exception message is appended so that a thrown error's text sits on the same
            // line that IsEnvironmentNoise checks.
            var errors = new MemoryTarget { Name = "harnessErrors", Layout = "${logger} | ${message} ${exception:format=Message}" };
            // Starts from the existing configuration when there is one, so the other targets keep
            // working.
            var config = LogManager.Configuration ?? new LoggingConfiguration();

            // The remote log targets are taken out for the run. The rest of the logging all stays.
            for (int i = config.LoggingRules.Count - 1; i >= 0; i--)
            {
                // Walks backwards so that RemoveAt doesn't shift rules not yet checked. A rule is
                // removed whole if that target is among its targets, along with any other targets
                // on the same rule.
                if (config.LoggingRules[i].Targets.Any(t => t.Name == "PelrivoCustomApiTarget"))
                {
                    config.LoggingRules.RemoveAt(i);
                }
            }

            config.AddTarget(links);
            config.AddTarget(errors);
            // Only the logger named SubDomainLinks, at Info and above, feeds the links target.
            config.LoggingRules.Insert(0, new LoggingRule("SubDomainLinks", LogLevel.Info, links));
            // Inserted after the links rule, so it ends up first; it takes Error and above from
            // every logger.
            config.LoggingRules.Insert(0, new LoggingRule("*", LogLevel.Error, errors));
            // Assigning the configuration back is what makes the added and removed rules take
            // effect.
            LogManager.Configuration = config;

            // --out says where the output files go. Any that cannot be opened falls back to the console
            // with a note, rather than killing the run.
            var outDir = Value(options, "out", ".");
            // Local time to the second, shared by both file names so each report pairs with its
            // CSV.
            var stamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
            var reportPath = Path.Combine(outDir, "subdomain-run-" + stamp + ".txt");
            var csvPath = Path.Combine(outDir, "subdomain-links-" + stamp + ".csv");

            try
            {
                Directory.CreateDirectory(outDir);
                // AutoFlush writes each line at once, so the files hold everything up to an early
                // return.
                _report = new StreamWriter(reportPath) { AutoFlush = true };
                _csv = new StreamWriter(csvPath) { AutoFlush = true };
                // Written once; each Trace row follows this column order.
                _csv.WriteLine("case,module,source,key,org,sub_domain,outcome,before,after");
            }
            catch (Exception e)
            {
                Console.WriteLine("Could not open the output files, console only: " + e.Message);
            }

            // Set on the process before the first case, so it is in place for every HandleMessage
            // call in this run.
            Environment.SetEnvironmentVariable("SUBDOMAIN_LINK_LOG", "true");

            if (!File.Exists(path))
            {
                // A relative path is tried against the current folder first and then against the
                // application base folder. Path.Combine returns an absolute path unchanged.
                var alongside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? string.Empty, path);
                if (File.Exists(alongside))
                {
                    path = alongside;
                }
                else
                {
                    Say("Payload file not found: " + path);
                    return;
                }
            }

            var file = (JObject)JsonConvert.DeserializeObject<JObject>(File.ReadAllText(path));
            var cases = (JArray)file["cases"];
            // Both filters apply together. --case matches Id or Event ignoring case, and --module
            // is a case-insensitive substring of Module. A case with no Module passes only when
            // --module is absent.
            var run = cases.Cast<JObject>()
                .Where(c => onlyCase == null || string.Equals((string)c["Id"], onlyCase, StringComparison.OrdinalIgnoreCase) || string.Equals((string)c["Event"], onlyCase, StringComparison.OrdinalIgnoreCase))
                .Where(c => onlyModule == null || ((string)c["Module"] ?? string.Empty).IndexOf(onlyModule, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();

            if (run.Count == 0)
            {
                Say("Nothing matched. " + cases.Count + " case(s) in " + path);
                return;
            }

            Say(Path.GetFileName(path) + " - running " + run.Count + " of " + cases.Count + " case(s)" + (dry ? ", dry run" : string.Empty));
            Say(string.Empty);

            // links2 totals link lines across all cases and is separate from the links target.
            int withLink = 0, withErrors = 0, silent = 0, links2 = 0, rewritten = 0, noOrg = 0, noise = 0;
            var failures = new List<string>();
            var quiet = new List<string>();

            foreach (var test in run)
            {
                var id = (string)test["Id"];
                var eventName = (string)test["Event"];

                var payload = new Event { EventName = eventName };
                foreach (JObject arg in (JArray)test["EventArgs"])
                {
                    // Each argument is added under its Key with the raw JSON value, so numbers,
                    // booleans and nulls keep their JSON type rather than becoming strings.
                    payload.Add((string)arg["Key"], ((JValue)arg["Value"]).Value);
                }

                // The handler receives the event as JSON text, the same text shown in the report.
                var json = JsonConvert.SerializeObject(payload);

                Say("---- " + id);
                Say("     module " + (string)test["Module"] + "   method " + (string)test["Method"]);
                Say("     " + json);

                // Dry runs stop here, so the handler is never called and every counter stays at
                // zero.
                if (dry)
                {
                    Say(string.Empty);
                    continue;
                }

                // MemoryTarget keeps every entry for the whole run, so the counts taken before the
                // call let Skip pick out only this case's entries.
                int mark = links.Logs.Count, markErrors = errors.Logs.Count;

                try
                {
                    new DAL.Events.EventHandler().HandleMessage(new TestMessage(json));
                }
                catch (Exception ex)
                {
                    // A case that throws and also logs errors is counted again below, once for
                    // each path.
                    withErrors++;
                    failures.Add(id + " - threw " + ex.GetType().Name + ": " + ex.Message);
                    Say("     THREW: " + ex.GetType().Name + " - " + ex.Message);
                }

                var built = links.Logs.Skip(mark).ToList();
                var logged = errors.Logs.Skip(markErrors).ToList();

                // Noise is counted but neither printed nor treated as a failure.
                var caseNoise = logged.Where(IsEnvironmentNoise).ToList();
                var real = logged.Where(e => !IsEnvironmentNoise(e)).ToList();

                noise += caseNoise.Count;

                foreach (var line in built)
                {
                    Say("     " + line);
                    // Every built line goes to the report; Trace adds a CSV row only when the line
                    // matches its pattern.
                    Trace(id, (string)test["Module"], line);
                }

                foreach (var line in real)
                {
                    Say("     ERROR " + line);
                }

                links2 += built.Count;
                // Outcomes are read from the text, with spaces around " rewritten " and " org=NONE
                // " so they match the outcome word and the org field of the PortalLink line.
                rewritten += built.Count(l => l.Contains(" rewritten "));
                noOrg += built.Count(l => l.Contains(" org=NONE "));

                // Errors take priority: a case with both links and errors counts as an error, and
                // only a case with neither counts as silent.
                if (real.Count > 0)
                {
                    withErrors++;
                    failures.Add(id + " - " + real.Count + " error(s) logged");
                }
                else if (built.Count == 0)
                {
                    silent++;
                    quiet.Add(id);
                    Say("     NO LINK BUILT - the handler returned without reaching PortalLink");
                }
                else
                {
                    withLink++;
                }

                Say(string.Empty);
                // Pauses after every case, the last included.
                System.Threading.Thread.Sleep(delay);
            }

            if (dry)
            {
                Say("dry run - nothing was sent");
                return;
            }

            // Waits at least five seconds: a 500 ms delay gives 5000, and an 8000 ms delay gives
            // 8000. The counts were already fixed by the loop.
            System.Threading.Thread.Sleep(Math.Max(delay, 5000));

            Say("==== summary");
            Say("     cases run          : " + run.Count);
            Say("     cases that built a link : " + withLink);
            Say("     cases with errors  : " + withErrors);
            Say("     cases with NO link : " + silent);
            Say("     links built        : " + links2);
            Say("     rewritten          : " + rewritten);
            // Unchanged is whatever was not rewritten; for example, 7 links with 3 rewritten shows
            // 4.
            Say("     unchanged          : " + (links2 - rewritten));
            Say("     built with no org  : " + noOrg);
            Say("     environment noise  : " + noise + " (ignored - remote log api, aws, mysql auth)");

            foreach (var f in failures)
            {
                Say("     ERROR  " + f);
            }

            foreach (var q in quiet)
            {
                Say("     SILENT " + q);
            }

            if (noOrg > 0)
            {
                Say(string.Empty);
                Say("     " + noOrg + " link(s) were built without an organisation id.");
                Say("     Those keep the shared host and look correct in an email - check them.");
            }

            if (_report != null)
            {
                Say(string.Empty);
                // The paths are written before the report closes, so they appear in the file as
                // well as on the console.
                Say("     report : " + Path.GetFullPath(reportPath));
                Say("     links  : " + Path.GetFullPath(csvPath));
                _report.Dispose();
                // Nulling the fields stops Say and Trace from writing to closed streams if Run is
                // called again in the same process.
                _report = null;
            }

            if (_csv != null)
            {
                _csv.Dispose();
                _csv = null;
            }
        }

        private static Dictionary<string, string> ParseOptions(string[] args)
        {
            // Keys ignore case, so --Dry and --dry are the same option, and a repeated option
            // keeps its last value.
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("--"))
                {
                    continue;
                }

                var key = args[i].Substring(2);
                // The next argument counts as a value unless it starts with "--"; on the next pass
                // it is skipped because it lacks "--". For example, "--case A1 --dry" gives
                // case=A1 and dry="".
                var hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("--");
                options[key] = hasValue ? args[i + 1] : string.Empty;
            }

            return options;
        }

        private static string Value(Dictionary<string, string> options, string key, string fallback)
        {
            string value;
            // Missing keys and blank values both return the fallback, so "--out" with no folder
            // stays ".".
            return options.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value) ? value : fallback;
        }
    }
}
