using Dapper;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Text;

namespace IncidentReporter.DAL.Repositories
{
    public sealed partial class PtwRepo
    {
        /// <summary>
        /// Writes the PTW history rows of the auto close and auto suspend jobs and returns the number
        /// of rows inserted. historyRows is the jobs' list of row tuples joined by commas, each
        /// (entity id, entity type name, comment, created on, modified on, created by, modified by,
        /// ptw status, commented by) with the text values quoted and escaped as MySqlHelper.EscapeString
        /// does. Each tuple's values are read back and inserted as parameters; the entity type is
        /// stored as its PtwEntityType number, and a permit's row also names the permit.
        /// </summary>
        public int BulkPtwHistoryInsertionForPtw(string historyRows)
        {
            var rows = new List<object>();
            foreach (List<string> values in ParseHistoryTuples(historyRows))
            {
                if (values.Count != 9)
                {
                    throw new FormatException("A PTW history row needs 9 values, got " + values.Count);
                }

                var entityType = (PtwEntityType)Enum.Parse(typeof(PtwEntityType), values[1]);
                int? entityId = ToNullableInt(values[0]);
                rows.Add(new
                {
                    EntityId = entityId,
                    PermitToWorkId = entityType == PtwEntityType.Ptw ? entityId : null,
                    EntityType = (int)entityType,
                    Comments = values[2],
                    CreatedOn = values[3],
                    ModifiedOn = values[4],
                    CreatedBy = ToNullableInt(values[5]),
                    ModifiedBy = ToNullableInt(values[6]),
                    PtwStatus = ToNullableInt(values[7]),
                    CommentedBy = ToNullableInt(values[8])
                });
            }

            if (rows.Count == 0)
            {
                return 0;
            }

            bool isOpened = false;
            try
            {
                const string sql = @"INSERT INTO ptw_history
                                        (entity_id, permit_to_work_id, entity_type, comments, created_on, modified_on,
                                         created_by, modified_by, ptw_status, commented_by)
                                     VALUES
                                        (@EntityId, @PermitToWorkId, @EntityType, @Comments, @CreatedOn, @ModifiedOn,
                                         @CreatedBy, @ModifiedBy, @PtwStatus, @CommentedBy);";

                isOpened = OpenConnection();
                // Dapper runs the insert once per row and returns the rows affected in total.
                return _conn.Execute(sql, rows);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        private static int? ToNullableInt(string value)
        {
            return value == null ? (int?)null : int.Parse(value);
        }

        /// <summary>
        /// Reads "(v,'text',...),(...)" into one list of values per tuple. A quoted value loses its
        /// quotes and backslash escapes; an empty or NULL bare value is null.
        /// </summary>
        private static List<List<string>> ParseHistoryTuples(string historyRows)
        {
            var tuples = new List<List<string>>();
            List<string> current = null;
            var token = new StringBuilder();
            bool quoted = false;
            int i = 0;
            string text = historyRows ?? string.Empty;

            while (i < text.Length)
            {
                char c = text[i];
                if (current == null)
                {
                    if (c == '(')
                    {
                        current = new List<string>();
                    }
                    else if (c != ',' && !char.IsWhiteSpace(c))
                    {
                        throw new FormatException("Unexpected '" + c + "' between PTW history rows at " + i);
                    }
                    i++;
                    continue;
                }

                if (c == '\'')
                {
                    // A quoted value runs to the next quote that is neither escaped nor doubled.
                    i++;
                    while (i < text.Length)
                    {
                        char q = text[i];
                        if (q == '\\' && i + 1 < text.Length)
                        {
                            token.Append(text[i + 1]);
                            i += 2;
                        }
                        else if (q == '\'' && i + 1 < text.Length && text[i + 1] == '\'')
                        {
                            token.Append('\'');
                            i += 2;
                        }
                        else if (q == '\'')
                        {
                            i++;
                            break;
                        }
                        else
                        {
                            token.Append(q);
                            i++;
                        }
                    }
                    quoted = true;
                    continue;
                }

                if (c == ',' || c == ')')
                {
                    string value = token.ToString();
                    if (!quoted)
                    {
                        value = value.Trim();
                        if (value.Length == 0 || value.Equals("NULL", StringComparison.OrdinalIgnoreCase))
                        {
                            value = null;
                        }
                    }
                    current.Add(value);
                    token.Clear();
                    quoted = false;
                    if (c == ')')
                    {
                        tuples.Add(current);
                        current = null;
                    }
                }
                else if (!quoted)
                {
                    token.Append(c);
                }
                i++;
            }

            if (current != null)
            {
                throw new FormatException("A PTW history row is not closed");
            }
            return tuples;
        }
    }
}
