/*
 * Records entity changes as audit rows and turns them into readable history text. LogAuditAsync
 * turns both values into JSON objects, flattens each into leaf paths, sorts the differences into
 * Added, Removed and Modified, and inserts the row through AuditLogRepo. LogGenericAuditAsync
 * calls it, builds a comment from the result with GenerateAuditComment, and stores that comment
 * through AuditLogHistoryRepo. GetAuditLogsAsync reads rows back one keyset page at a time and
 * rebuilds the same response shape. The stored Changes compare every nested leaf, while the
 * comment compares only top-level fields by their display text.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace IncidentReporter.API.Models
{
    /// <summary>
    /// Who made an audited change.
    /// </summary>
    public class AuditLogUser
    {
        public AuditLogUser(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Compares the old and new values of a changed entity, stores the comparison in audit_logs and
    /// turns it into the readable history comment the modules keep ("X set to 'v'", "X has been
    /// updated to 'v'"), for the module BLLs and AuditLogController, in the comment format of the
    /// reminder's inspection audit.
    /// </summary>
    public class AuditLogHelper
    {
        /// <summary>
        /// audit_logs.application_id of the rows this API writes.
        /// </summary>
        private const int ApiApplicationId = 1;
        /// <summary>
        /// Used when the request asks for zero or fewer rows.
        /// </summary>
        private const int DefaultPageSize = 10;

        /// <summary>
        /// Read once per helper; each call below creates its own repo with it.
        /// </summary>
        private readonly string _connectionString;

        public AuditLogHelper()
        {
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// Compares oldValue with newValue (any objects, compared as their JSON), stores the result
        /// and returns it; ChangeType keeps the caller's kind of change.
        /// </summary>
        public async Task<AuditLogResponseDTO> LogAuditAsync(int entityId, AuditLogEntityType entityType, AuditLogChangeType changeType, object oldValue, object newValue, AuditLogUser user)
        {
            // Null stays null and is treated as having no fields. A non-object value is wrapped
            // under "Value" so that it can still be flattened and compared.
            var oldToken = ToObjectToken(oldValue);
            var newToken = ToObjectToken(newValue);

            var changes = new Dictionary<string, List<ChangeResponseDetail>>
            {
                { "Added", new List<ChangeResponseDetail>() },
                { "Removed", new List<ChangeResponseDetail>() },
                { "Modified", new List<ChangeResponseDetail>() }
            };
            // Example: old {"Name":"A","Sites":[{"Id":1}]} and new {"Name":"B","Sites":[]} give
            // Modified "Name" (A to B), Added "Sites" (the empty array is a leaf) and Removed
            // "Sites[0].Id".
            var oldLeaves = Flatten(oldToken);
            var newLeaves = Flatten(newToken);
            // Leaves that are equal on both sides are not listed at all.
            foreach (var leaf in newLeaves)
            {
                if (!oldLeaves.TryGetValue(leaf.Key, out var before))
                {
                    changes["Added"].Add(new ChangeResponseDetail { Path = leaf.Key, OldValue = null, NewValue = leaf.Value });
                }
                else if (!JToken.DeepEquals(before, leaf.Value))
                {
                    changes["Modified"].Add(new ChangeResponseDetail { Path = leaf.Key, OldValue = before, NewValue = leaf.Value });
                }
            }
            // Leaves present only in the old value count as removed.
            foreach (var leaf in oldLeaves.Where(l => !newLeaves.ContainsKey(l.Key)))
            {
                changes["Removed"].Add(new ChangeResponseDetail { Path = leaf.Key, OldValue = leaf.Value, NewValue = null });
            }

            // OldValue and NewValue keep only the top-level properties, each holding its JToken.
            // The timestamp is UTC.
            var result = new AuditLogResponseDTO
            {
                Timestamp = DateTime.UtcNow,
                EntityTypeId = (int)entityType,
                EntityId = entityId,
                ApplicationId = ApiApplicationId,
                ChangedBy = user,
                ChangeType = changeType,
                OldValue = ToDictionary(oldToken),
                NewValue = ToDictionary(newToken),
                Changes = changes
            };

            // JSON columns are stored compact, and a null side stays null. ChangedById and
            // ChangedByName are null when no user is given. The insert's result becomes the
            // returned Id.
            result.Id = await new AuditLogRepo(_connectionString).InsertAuditLogAsync(new AuditLogEntryDbo
            {
                Timestamp = result.Timestamp,
                EntityTypeId = result.EntityTypeId,
                EntityId = entityId,
                ApplicationId = ApiApplicationId,
                ChangedById = user?.Id,
                ChangedByName = user?.Name,
                ChangeType = (int)changeType,
                OldValue = oldToken == null ? null : oldToken.ToString(Formatting.None),
                NewValue = newToken == null ? null : newToken.ToString(Formatting.None),
                Changes = JsonConvert.SerializeObject(changes)
            }).ConfigureAwait(false);

            return result;
        }

        /// <summary>
        /// A creation lists every non-blank field as "X set to 'v'"; an update lists each field whose
        /// value changed to a non-blank one as "X has been updated to 'v'"; a deletion gives one line.
        /// Lines are joined with new lines; nothing to say gives an empty string.
        /// </summary>
        public string GenerateAuditComment(AuditLogResponseDTO audit)
        {
            if (audit == null)
            {
                return string.Empty;
            }

            var comment = new StringBuilder();
            var newValues = audit.NewValue ?? new Dictionary<string, object>();
            var oldValues = audit.OldValue ?? new Dictionary<string, object>();

            // A change type other than these three adds nothing, which gives an empty string.
            switch (audit.ChangeType)
            {
                case AuditLogChangeType.Created:
                    comment.AppendLine("A new record was created:");
                    // Lines follow the property order of the new value's JSON.
                    foreach (var field in newValues)
                    {
                        var value = DisplayValue(field.Value);
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            // Blank values are skipped: null, whitespace, empty arrays and empty
                            // objects.
                            comment.AppendLine($"{Label(field.Key)} set to '{value}'");
                        }
                    }
                    break;

                case AuditLogChangeType.Updated:
                    foreach (var field in newValues)
                    {
                        var value = DisplayValue(field.Value);
                        // A field missing from the old values compares as null. For example, a new
                        // "Status":"Open" with no old Status gives "Status has been updated to
                        // 'Open'".
                        oldValues.TryGetValue(field.Key, out var before);
                        // The comparison uses display text, so JSON 1 and "1" count as unchanged.
                        // A field changed to blank produces no line.
                        if (!string.Equals(DisplayValue(before), value, StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(value))
                        {
                            comment.AppendLine($"{Label(field.Key)} has been updated to '{value}'");
                        }
                    }
                    break;

                case AuditLogChangeType.Deleted:
                    comment.AppendLine("The record was deleted.");
                    break;
            }

            // TrimEnd removes the trailing new line left by the last AppendLine.
            return comment.ToString().TrimEnd();
        }

        /// <summary>
        /// Logs the change like LogAuditAsync and, when it gives a comment, keeps that comment in
        /// audit_log_history under the request's module, entity and organisation, where TrackHistory
        /// reads it. additionalComment, when given, goes on its own line after the generated one.
        /// </summary>
        public async Task<int> LogGenericAuditAsync(LogGenericAuditRequest request, string additionalComment = null)
        {
            // request must not be null.
            var audit = await LogAuditAsync(request.EntityId, request.EntityTypeEnum, request.ChangeType,
                request.OldValue, request.NewValue, new AuditLogUser(request.UserId, request.ChangedByName)).ConfigureAwait(false);

            var comment = GenerateAuditComment(audit);
            if (!string.IsNullOrWhiteSpace(additionalComment))
            {
                // When the generated comment is empty, Trim leaves only the additional text.
                comment = (comment + "\n" + additionalComment).Trim();
            }
            // Nothing is stored and 0 is returned when both texts are blank, for example an update
            // whose fields all keep their display values.
            if (string.IsNullOrWhiteSpace(comment))
            {
                return 0;
            }

            // The history row keeps the request's raw old and new values, serialised with
            // JsonConvert rather than in the wrapped token form. The repo insert's result is
            // returned.
            return await new AuditLogHistoryRepo(_connectionString).InsertAuditLogAsync(new AuditLogHistoryDbo
            {
                ModuleId = request.ModuleId,
                EntityId = request.EntityId,
                EntityType = request.EntityTypeEnum.ToString(),
                OrganisationId = request.OrganisationId,
                Comments = comment,
                OldValue = request.OldValue == null ? null : JsonConvert.SerializeObject(request.OldValue),
                NewValue = request.NewValue == null ? null : JsonConvert.SerializeObject(request.NewValue),
                CreatedBy = request.UserId,
                CreatedOn = DateTime.UtcNow,
                Status = (int)RecordStatus.Active
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// One keyset page of an entity's audit logs, newest first, with the cursors of the pages
        /// before and after it.
        /// </summary>
        public async Task<AuditLogBaseResponse<List<AuditLogResponseDTO>>> GetAuditLogsAsync(AuditLogDTO request)
        {
            // The response starts as Fail. Only a completed read sets Success, and any exception
            // sets Error with a generic message after logging.
            var response = new AuditLogBaseResponse<List<AuditLogResponseDTO>>(ResponseStatus.Fail);
            try
            {
                int maxPageSize;
                // A missing, non-numeric, zero or negative MAX_PAGE_LIMIT falls back to 100.
                if (!int.TryParse(AppConfig.Get("MAX_PAGE_LIMIT"), out maxPageSize) || maxPageSize <= 0)
                {
                    maxPageSize = 100;
                }
                // With a limit of 100: PageSize 0 gives 10, 25 gives 25, and 500 gives 100.
                int pageSize = request.PageSize <= 0 ? DefaultPageSize : Math.Min(request.PageSize, maxPageSize);
                // Only Prev passes true to the repo; every other direction passes false.
                bool previous = request.Direction == KeysetDirection.Prev;

                var repo = new AuditLogRepo(_connectionString);
                var rows = await repo.GetAuditLogsPageAsync(request.EntityTypeId, request.EntityId, request.CursorTimestamp, previous, pageSize).ConfigureAwait(false);
                // The total counts all rows of the entity, not just this page.
                int total = await repo.CountAuditLogsAsync(request.EntityTypeId, request.EntityId).ConfigureAwait(false);

                var pagination = new PaginationResponse { PageSize = pageSize, TotalCount = total };
                // An empty page leaves both cursors unset.
                if (rows.Count > 0)
                {
                    // Rows come newest first, so the first row bounds the page at the new end and
                    // the last row at the old end.
                    var newest = rows.First().Timestamp;
                    var oldest = rows.Last().Timestamp;
                    // Each cursor is a page boundary timestamp itself, and it is set only when the
                    // repo reports rows beyond that boundary in its direction.
                    if (await repo.HasAuditLogsBeyondAsync(request.EntityTypeId, request.EntityId, newest, true).ConfigureAwait(false))
                    {
                        pagination.PrevCursor = newest;
                    }
                    if (await repo.HasAuditLogsBeyondAsync(request.EntityTypeId, request.EntityId, oldest, false).ConfigureAwait(false))
                    {
                        pagination.NextCursor = oldest;
                    }
                }

                // A missing ChangedById becomes 0. Null or empty stored JSON gives null values and
                // null Changes, and the stored int is cast back to the change type.
                response.Data = rows.Select(r => new AuditLogResponseDTO
                {
                    Id = r.Id,
                    Timestamp = r.Timestamp,
                    EntityTypeId = r.EntityTypeId,
                    EntityId = r.EntityId,
                    ApplicationId = r.ApplicationId,
                    ChangedBy = new AuditLogUser(r.ChangedById ?? 0, r.ChangedByName),
                    ChangeType = (AuditLogChangeType)r.ChangeType,
                    OldValue = ToDictionary(ParseObject(r.OldValue)),
                    NewValue = ToDictionary(ParseObject(r.NewValue)),
                    Changes = string.IsNullOrEmpty(r.Changes) ? null : JsonConvert.DeserializeObject<Dictionary<string, List<ChangeResponseDetail>>>(r.Changes)
                }).ToList();
                response.Pagination = pagination;
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                NLog.LogManager.GetCurrentClassLogger().Error(ex, nameof(GetAuditLogsAsync));
            }

            return response;
        }

        private static JObject ToObjectToken(object value)
        {
            if (value == null)
            {
                return null;
            }
            var token = value as JToken ?? JToken.FromObject(value);
            // For example, the string "Closed" becomes {"Value":"Closed"}.
            return token as JObject ?? new JObject { ["Value"] = token };
        }

        private static JObject ParseObject(string json)
        {
            return string.IsNullOrEmpty(json) ? null : JObject.Parse(json);
        }

        private static Dictionary<string, object> ToDictionary(JObject token)
        {
            return token?.Properties().ToDictionary(p => p.Name, p => (object)p.Value);
        }

        /// <summary>
        /// Leaf values by path (e.g. "Sites[0].Name"); an empty array or object counts as a leaf.
        /// </summary>
        private static Dictionary<string, JToken> Flatten(JToken token)
        {
            var leaves = new Dictionary<string, JToken>();
            if (token == null)
            {
                return leaves;
            }
            // "$..*" selects every descendant. Keeping only tokens without children leaves
            // primitives, nulls, and empty arrays or objects. Paths are unique, so no entry is
            // overwritten.
            foreach (var leaf in token.SelectTokens("$..*").Where(t => !t.HasValues))
            {
                leaves[leaf.Path] = leaf;
            }
            return leaves;
        }

        private static string DisplayValue(object value)
        {
            // Arrays are rendered recursively and blank items are dropped, so ["a", null, "b"]
            // gives "a, b". An empty array gives "", which callers treat as blank.
            var token = value as JToken ?? (value == null ? null : JToken.FromObject(value));
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
            {
                return null;
            }
            if (token.Type == JTokenType.Array)
            {
                return string.Join(", ", token.Children().Select(DisplayValue).Where(v => !string.IsNullOrWhiteSpace(v)));
            }
            if (token.Type == JTokenType.Object)
            {
                // A non-empty object is shown as compact JSON, and an empty one counts as blank.
                return token.HasValues ? token.ToString(Formatting.None) : null;
            }
            if (token.Type == JTokenType.Date)
            {
                // Dates use a fixed 24-hour format without a time zone.
                return token.Value<DateTime>().ToString("yyyy-MM-dd HH:mm:ss");
            }
            return token.ToString();
        }

        /// <summary>
        /// "HiraStatus" gives "Hira Status", "site_name" gives "Site Name".
        /// </summary>
        private static string Label(string name)
        {
            // A space is added only before a capital that follows a lowercase letter or digit.
            // "Level2Name" becomes "Level2 Name", while "PTWStatus" stays as it is.
            var spaced = Regex.Replace(name.Replace('_', ' '), "(?<=[a-z0-9])(?=[A-Z])", " ").Trim();
            // A name made only of underscores or spaces trims to nothing, so the raw name is
            // returned.
            return spaced.Length == 0 ? name : char.ToUpperInvariant(spaced[0]) + spaced.Substring(1);
        }
    }
}
