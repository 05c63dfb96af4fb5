/*
 * Changes the workflow state of one record in whichever table module_table_configs maps a module
 * id to, with the state column names taken from ModuleAssociationConstants and spliced into the
 * SQL through Quote. UpdateStatusAsync reads the mapping, locks the record inside a transaction,
 * runs the request's guards in a fixed order, writes the new state and, when the mapping names a
 * checks table, appends to its JSON history before committing. SupportsModule is static, so it
 * cannot reach an instance's connection string and uses the one the most recent constructor stored
 * in a static field shared by all instances.
 */
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ModuleStatus;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Sets the workflow state of one record of a state-machine module (the tables of
    /// ModuleAssociationConstants), found through module_table_configs, and appends the change to
    /// the transition_history of the record's checks row.
    /// </summary>
    public class ModuleStatusRepo : BaseRepo
    {
        /// <summary>
        /// The connection string SupportsModule reads the table mapping with: the last one a
        /// repository was made with, else the CONNECTION_STRING environment value the API loads.
        /// </summary>
        private static string _lastConnectionString;

        public ModuleStatusRepo(string connectionString) : base(connectionString)
        {
            // Every new instance overwrites the shared value, so with several connection strings
            // in one process SupportsModule uses whichever repository was built last.
            _lastConnectionString = connectionString;
        }

        /// <summary>
        /// One active module_table_configs row; when ChecksTable or ChecksIdColumn is blank, no
        /// transition history is written.
        /// </summary>
        private class TableMapping
        {
            public string TableName { get; set; }
            public string ChecksTable { get; set; }
            public string ChecksIdColumn { get; set; }
        }

        private class RecordState
        {
            public int? StateTypeId { get; set; }
            public string State { get; set; }
        }

        /// <summary>
        /// True when the module's records live in a table whose state columns are known.
        /// </summary>
        public static bool SupportsModule(int moduleId)
        {
            // Ids of zero or below return false without touching the database.
            if (moduleId <= 0)
            {
                return false;
            }
            string connectionString = _lastConnectionString ?? Environment.GetEnvironmentVariable("CONNECTION_STRING");
            if (string.IsNullOrEmpty(connectionString))
            {
                return false;
            }
            // The connection is not opened here; Dapper opens a closed connection for the query
            // and closes it afterwards.
            using (var conn = new MySqlConnection(connectionString))
            {
                var mapping = GetMapping(conn, moduleId);
                // Only STATE_TYPE_COLUMN_MAP is checked here, while UpdateStatusAsync also needs
                // the table in STATUS_COLUMN_MAP.
                return mapping != null && ModuleAssociationConstants.STATE_TYPE_COLUMN_MAP.ContainsKey(mapping.TableName);
            }
        }

        private static TableMapping GetMapping(System.Data.IDbConnection conn, int moduleId)
        {
            // With no ORDER BY, LIMIT 1 picks an unspecified row when a module has several active
            // configs; none gives null.
            return conn.QueryFirstOrDefault<TableMapping>(@"
                SELECT table_name AS TableName, checks_table AS ChecksTable, checks_id_column AS ChecksIdColumn
                FROM module_table_configs
                WHERE mimeto_module_id = @ModuleId AND status = 1
                LIMIT 1;", new { ModuleId = moduleId });
        }

        /// <summary>
        /// Table and column names cannot be bound as parameters, so they are wrapped in backticks
        /// with inner backticks doubled: a`b becomes `a``b`.
        /// </summary>
        private static string Quote(string identifier)
        {
            return "`" + identifier.Replace("`", "``") + "`";
        }

        /// <summary>
        /// Applies the request's guards (current state, end date elapsed, already in the state) and,
        /// when they pass, writes the new state name and type id and one transition history entry.
        /// A guard that stops the update gives Updated = false and the reason in Message.
        /// </summary>
        public async Task<UpdateModuleStatusResultDto> UpdateStatusAsync(int orgId, int moduleId, int recordId, UpdateModuleStatusRequestDto request)
        {
            // The result carries the request's ids and target state from the start, so every early
            // return still tells the caller what was asked.
            var result = new UpdateModuleStatusResultDto
            {
                OrganisationId = orgId,
                ModuleId = moduleId,
                RecordId = recordId,
                NewStateTypeId = request.NewStateTypeId,
                NewState = request.NewState
            };

            using (var conn = new MySqlConnection(_connectionString))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                var mapping = GetMapping(conn, moduleId);
                // The mapping is read before the transaction begins; a module with no config, or
                // whose table is missing from either column map, stops here.
                if (mapping == null
                    || !ModuleAssociationConstants.STATE_TYPE_COLUMN_MAP.TryGetValue(mapping.TableName, out var stateTypeColumn)
                    || !ModuleAssociationConstants.STATUS_COLUMN_MAP.TryGetValue(mapping.TableName, out var stateColumn))
                {
                    result.Message = "The module does not support status updates.";
                    return result;
                }

                string table = Quote(mapping.TableName);

                // Each early return below leaves this block without Commit, and disposing an
                // uncommitted transaction rolls it back and releases the row lock; an exception
                // does the same.
                using (var transaction = conn.BeginTransaction())
                {
                    // FOR UPDATE locks the record until commit or rollback, so two concurrent
                    // updates of one record run one after the other, and the second checks its
                    // guards against the first's result. Only active records of orgId are found.
                    var current = await conn.QueryFirstOrDefaultAsync<RecordState>($@"
                        SELECT {Quote(stateTypeColumn)} AS StateTypeId, {Quote(stateColumn)} AS State
                        FROM {table}
                        WHERE id = @RecordId AND organisation_id = @OrgId AND status = @Status
                        FOR UPDATE;",
                        new { RecordId = recordId, OrgId = orgId, Status = RecordStatus.Active }, transaction).ConfigureAwait(false);

                    if (current == null)
                    {
                        result.Message = "Record not found.";
                        return result;
                    }

                    result.PreviousStateTypeId = current.StateTypeId;
                    result.PreviousState = current.State;
                    // CurrentEndDateTime echoes the request and is set before the guards, so a
                    // refused update still reports it.
                    result.CurrentEndDateTime = request.ExpectedEndDateTime;

                    // This guard applies only when the caller names an expected state; a null
                    // stored state type never equals a given value, so such a record fails it.
                    if (request.CurrentStateTypeId.HasValue && current.StateTypeId != request.CurrentStateTypeId)
                    {
                        result.Message = "The record is no longer in the expected state.";
                        return result;
                    }

                    // Without this flag, moving a record to the state it already holds still
                    // writes and appends a history entry.
                    if (request.SkipWhenAlreadyInState && current.StateTypeId == request.NewStateTypeId)
                    {
                        result.Message = "The record is already in the requested state.";
                        return result;
                    }

                    // The end date is compared with DateTime.UtcNow, so it must be in UTC, and a
                    // missing date also stops the update. Example: with an end of 10:00 UTC, a
                    // call at 09:59 UTC is refused and one at 10:01 proceeds.
                    if (request.RequireEndDateElapsed && (!request.ExpectedEndDateTime.HasValue || request.ExpectedEndDateTime.Value > DateTime.UtcNow))
                    {
                        result.Message = "The record's end date has not passed yet.";
                        return result;
                    }

                    string newState = request.NewState;
                    if (string.IsNullOrWhiteSpace(newState))
                    {
                        // A blank NewState is looked up by id in workflow_state_types, limited to
                        // this organisation, this module and active types, so an id belonging to
                        // another module yields null.
                        newState = await conn.QueryFirstOrDefaultAsync<string>(@"
                            SELECT name FROM workflow_state_types
                            WHERE id = @Id AND organisation_id = @OrgId AND module_id = @ModuleId AND status = @Status;",
                            new { Id = request.NewStateTypeId, OrgId = orgId, ModuleId = moduleId, Status = RecordStatus.Active }, transaction).ConfigureAwait(false);
                    }
                    if (string.IsNullOrWhiteSpace(newState))
                    {
                        result.Message = "Unknown state type for this module.";
                        return result;
                    }

                    // One timestamp serves both the record's modified_on and the history entry's
                    // TransitionedAt, so the two match exactly.
                    var modifiedOn = DateTime.UtcNow;
                    // The row was found active and locked above, so this WHERE needs only the id
                    // and organisation.
                    await conn.ExecuteAsync($@"
                        UPDATE {table}
                        SET {Quote(stateColumn)} = @NewState, {Quote(stateTypeColumn)} = @NewStateTypeId,
                            modified_on = @ModifiedOn, modified_by = @ModifiedBy
                        WHERE id = @RecordId AND organisation_id = @OrgId;",
                        new
                        {
                            NewState = newState,
                            request.NewStateTypeId,
                            ModifiedOn = modifiedOn,
                            request.ModifiedBy,
                            RecordId = recordId,
                            OrgId = orgId
                        }, transaction).ConfigureAwait(false);

                    // The history goes onto the record's checks row, where the module keeps it.
                    if (!string.IsNullOrWhiteSpace(mapping.ChecksTable) && !string.IsNullOrWhiteSpace(mapping.ChecksIdColumn))
                    {
                        string checksTable = Quote(mapping.ChecksTable);
                        string checksIdColumn = Quote(mapping.ChecksIdColumn);
                        // The checks row is locked too, so concurrent history appends to it are
                        // serialised.
                        var checksRow = (await conn.QueryAsync<string>($@"
                            SELECT transition_history FROM {checksTable}
                            WHERE {checksIdColumn} = @RecordId
                            FOR UPDATE;", new { RecordId = recordId }, transaction).ConfigureAwait(false)).AsList();
                        // When there is no checks row, the state change is still committed and
                        // TransitionHistoryUpdated stays false.
                        if (checksRow.Count > 0)
                        {
                            // Blank text starts a new list, and JSON null deserialises to null,
                            // which the ?? also turns into an empty list; malformed JSON throws
                            // and rolls back the whole update.
                            var history = string.IsNullOrWhiteSpace(checksRow[0])
                                ? new List<TransitionHistoryDbo>()
                                : JsonConvert.DeserializeObject<List<TransitionHistoryDbo>>(checksRow[0]) ?? new List<TransitionHistoryDbo>();
                            // HistoryComment takes precedence over Comments when it is not blank.
                            history.Add(new TransitionHistoryDbo
                            {
                                StateName = newState,
                                StateTypeId = request.NewStateTypeId,
                                Trigger = request.TriggerName,
                                UserId = request.ModifiedBy,
                                Comments = string.IsNullOrWhiteSpace(request.HistoryComment) ? request.Comments : request.HistoryComment,
                                TransitionedAt = modifiedOn
                            });
                            // The whole history array is serialised and written back, so the
                            // column grows by one entry per change.
                            await conn.ExecuteAsync($@"
                                UPDATE {checksTable} SET transition_history = @TransitionHistory
                                WHERE {checksIdColumn} = @RecordId;",
                                new { TransitionHistory = JsonConvert.SerializeObject(history), RecordId = recordId }, transaction).ConfigureAwait(false);
                            result.TransitionHistoryUpdated = true;
                        }
                    }

                    // The result fields are set only after Commit returns, so Updated is true only
                    // for a committed change.
                    transaction.Commit();

                    result.NewState = newState;
                    result.ModifiedOn = modifiedOn;
                    result.Updated = true;
                    result.Message = "Status updated successfully.";
                    return result;
                }
            }
        }
    }
}
