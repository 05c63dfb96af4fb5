/*
 * Builds UID prefixes and serial numbers for safety alerts, soft-deletes an alert with its checks
 * and assignees in one MySQL transaction, and reads values out of the JSON checks document, whose
 * shape is Sections → Checks → Check/Value/DisplayValue. The value helpers build on each other.
 * GetCheckValueFromChecksInternal finds the first check with a matching label, the Resolve helpers
 * prefer request checks over stored checks, and the OrNa and AssignedTo variants add fallbacks. A
 * nested column type links an export header to a row selector and to the keys matched against the
 * columns a caller picks. The delete opens the shared _conn itself and closes it in its finally
 * block.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Repositories;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using IncidentReporter.DAL.Models.DTOs.SafetyAlerts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Transactions;
using MySql.Data.MySqlClient;


namespace IncidentReporter.API.BLL
{
    public partial class SafetyAlertsBll : BaseBLL
    {

        /// <summary>
        /// Falls back to "SA" when the module name yields no usable words, for example a null name
        /// or "123 456".
        /// </summary>
        private string GetSafetyAlertShortCodePrefix(string customModuleName)
        {
            var prefix = GenerateSafetyAlertPrefixFromModuleName(customModuleName);
            return string.IsNullOrWhiteSpace(prefix) ? "SA" : prefix;
        }

        /// <summary>
        /// Uppercases the name, splits it on spaces, hyphens, underscores and parentheses, and
        /// keeps only all-letter words. A single word gives its first two letters ("alerts" →
        /// "AL"). Two or more words give the initials of the first two ("Near-Miss Reports" →
        /// "NM").
        /// </summary>
        private static string GenerateSafetyAlertPrefixFromModuleName(string customModuleName)
        {
            if (string.IsNullOrWhiteSpace(customModuleName))
            {
                return string.Empty;
            }

            var words = customModuleName
                .ToUpperInvariant()
                .Split(new[] { ' ', '-', '_', '(', ')' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(x => x.All(char.IsLetter))
                .ToList();

            if (words.Count == 0)
            {
                return string.Empty;
            }

            if (words.Count == 1)
            {
                return new string(words[0].Take(2).ToArray());
            }

            return string.Concat(words.Take(2).Select(x => x[0]));
        }

        /// <summary>
        /// Uppercases the value and strips every character that is not a letter or digit, so "a-1
        /// b" becomes "A1B". A null or blank input, or one left empty after stripping such as "--",
        /// returns the fallback.
        /// </summary>
        private string CleanUidPart(string value, string fallbackValue)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return fallbackValue;
            }

            var upperValue = value.ToUpperInvariant();
            var cleanValue = new string(upperValue.Where(char.IsLetterOrDigit).ToArray());

            return !string.IsNullOrWhiteSpace(cleanValue) ? cleanValue : fallbackValue;
        }

        /// <summary>
        /// Counts only UIDs shaped as prefix, slash and integer, with the prefix matched ignoring
        /// case, and returns the highest serial plus one. For example, prefix "SA" with ["SA/3",
        /// "sa/7", "SA/x", "XY/9"] gives serials 3 and 7, so the result is 8. Gaps are never
        /// reused, and an empty list returns 1.
        /// </summary>
        private int GetNextUidSerial(List<string> existingUids, string prefix)
        {
            if (existingUids == null || existingUids.Count == 0)
            {
                return 1;
            }

            var serials = new List<int>();

            foreach (var uid in existingUids)
            {
                if (string.IsNullOrWhiteSpace(uid))
                {
                    continue;
                }

                if (!uid.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // All text after the slash must parse as a whole int, so "SA/12/A" is ignored.
                var serialText = uid.Substring(prefix.Length + 1);

                if (int.TryParse(serialText, out var serial))
                {
                    serials.Add(serial);
                }
            }

            return serials.Count == 0 ? 1 : serials.Max() + 1;
        }

        /// <summary>
        /// Checks first, outside any transaction, that the organisation and the alert exist,
        /// returning Fail with a message if either is missing. It then soft-deletes the checks, the
        /// assignees and finally the alert, each stamped with the current user id. Only the alert's
        /// row count decides success. Any exception rolls back, returns Error with a generic
        /// message and logs the exception.
        /// </summary>
        public async Task<BaseResponse> DeleteSafetyAlertByIdAsync(int orgId, int alertId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            // Declared outside the try block so the catch can roll back. It stays null when the
            // failure happens before BeginTransaction, so the null-conditional rollback is
            // skipped.
            MySqlTransaction transaction = null;

            try
            {
                var orgRepo = new OrganisationRepo(_connectionString);
                var org = await orgRepo.GetOrgById(orgId).ConfigureAwait(false);

                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                var alert = await _safetyAlertsRepo.GetSafetyAlertByIdAsync(orgId, alertId).ConfigureAwait(false);

                if (alert == null)
                {
                    response.Message = "Safety alert not found by given ID";
                    return response;
                }

                var currentUserId = _currentUserDetails.CurentUserId;
                var taltetorRepo = new TaltetorRepo(_connectionString);
                var safetyAlertsModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Safety Alerts");

                _conn.Open();
                transaction = _conn.BeginTransaction();

                // This repo is built on the shared connection, and the same transaction is passed
                // to every soft-delete, so all three succeed or fail together.
                var transactionRepo = new SafetyAlertsRepo(_conn);

                await transactionRepo.SoftDeleteSafetyAlertChecksByAlertIdAsync(orgId, alertId, currentUserId, transaction)
                    .ConfigureAwait(false);

                await transactionRepo.SoftDeleteSafetyAlertAssigneesByAlertIdAsync(alertId, currentUserId, transaction)
                    .ConfigureAwait(false);

                var affectedRows = await transactionRepo.SoftDeleteSafetyAlertByIdAsync(orgId, alertId, currentUserId, transaction)
                    .ConfigureAwait(false);

                // If the alert row itself is not updated, the rollback also undoes the check and
                // assignee soft-deletes already made.
                if (affectedRows <= 0)
                {
                    transaction.Rollback();
                    response.Message = "Safety alert delete failed";
                    return response;
                }

                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "Safety alert deleted successfully.";
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(DeleteSafetyAlertByIdAsync));
            }
            finally
            {
                // Runs on every path, including the early returns that happen before the
                // connection was opened; the state check means only an open connection is closed.
                if (_conn.State == ConnectionState.Open)
                {
                    _conn.Close();
                }
            }

            return response;
        }

        /// <summary>
        /// Walks the Sections, then each section's Checks, in order. The first check whose trimmed
        /// "Check" label equals any non-blank requested label, ignoring case, wins. A root that is
        /// not an object, or missing Sections, gives an empty string, and so do errors, which are
        /// logged.
        /// </summary>
        private string GetCheckValueFromChecksInternal(JToken checksToken, params string[] labels)
        {
            if (checksToken == null || labels == null || labels.Length == 0)
                return string.Empty;

            try
            {
                var sections = (checksToken as JObject)?["Sections"] as JArray;

                if (sections == null)
                    return string.Empty;

                foreach (var section in sections)
                {
                    var checks = section["Checks"] as JArray;

                    if (checks == null)
                        continue;

                    foreach (var check in checks)
                    {
                        var checkLabel = check["Check"]?.ToString();

                        if (string.IsNullOrWhiteSpace(checkLabel))
                            continue;

                        if (!labels.Any(l =>
                                !string.IsNullOrWhiteSpace(l) &&
                                string.Equals(checkLabel.Trim(), l.Trim(), StringComparison.OrdinalIgnoreCase)))
                            continue;

                        // DisplayValue is preferred; the raw Value is used only when the formatted
                        // DisplayValue is blank.
                        var displayValue = FormatCheckDisplayValueInternal(check["DisplayValue"]);

                        if (!string.IsNullOrWhiteSpace(displayValue))
                            return displayValue;

                        // Returns even when this is empty, so a later check with the same label is
                        // never looked at.
                        return FormatCheckDisplayValueInternal(check["Value"]);
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetCheckValueFromChecksInternal));
            }

            return string.Empty;
        }

        /// <summary>
        /// Stored checks are searched only when the request checks give no non-blank value for any
        /// label. For example, a blank request value with a stored "High" gives "High".
        /// </summary>
        private string ResolveCheckValueInternal(
            JToken requestChecks,
            JToken storedChecks,
            params string[] labels)
        {
            var value = GetCheckValueFromChecksInternal(requestChecks, labels);
            if (!string.IsNullOrWhiteSpace(value))
                return value;

            return GetCheckValueFromChecksInternal(storedChecks, labels);
        }

        /// <summary>
        /// Substitutes "NA" for a blank result, which suits display or export fields that must not
        /// be empty.
        /// </summary>
        private string GetCheckValueOrNaInternal(JToken checksToken, params string[] labels)
        {
            var value = GetCheckValueFromChecksInternal(checksToken, labels);
            return string.IsNullOrWhiteSpace(value) ? "NA" : value;
        }

        private string ResolveCheckValueOrNaInternal(JToken requestChecks, JToken storedChecks, params string[] labels)
        {
            var value = ResolveCheckValueInternal(requestChecks, storedChecks, labels);
            return string.IsNullOrWhiteSpace(value) ? "NA" : value;
        }

        /// <summary>
        /// A matching check value beats the assignee list. Otherwise the names are joined, so ["A",
        /// "B"] gives "A, B", and a null or empty list gives an empty string.
        /// </summary>
        private string ResolveAssignedToInternal(JToken requestChecks, JToken storedChecks,
    List<string> assigneeNames, params string[] labels)
        {
            var checkValue = ResolveCheckValueInternal(requestChecks, storedChecks, labels);
            if (!string.IsNullOrWhiteSpace(checkValue))
                return checkValue;

            if (assigneeNames == null || !assigneeNames.Any())
                return string.Empty;

            return string.Join(", ", assigneeNames);
        }

        /// <summary>
        /// Turns null or JSON null into an empty string and an empty array into an empty string. An
        /// array whose elements are all non-blank scalars becomes comma-joined, so ["a", "b"] gives
        /// "a, b". An object gives its first non-blank preferred key, or compact JSON if it has
        /// none. Other scalars use ToString.
        /// </summary>
        private static string FormatCheckDisplayValueInternal(JToken valueToken)
        {
            if (valueToken == null || valueToken.Type == JTokenType.Null)
                return string.Empty;

            if (valueToken is JArray valueArray)
            {
                if (!valueArray.Any())
                    return string.Empty;

                var values = valueArray
                    .Where(v => v.Type != JTokenType.Object && v.Type != JTokenType.Array)
                    .Select(v => v.ToString())
                    .Where(v => !string.IsNullOrWhiteSpace(v))
                    .ToList();

                // The count comparison notices any element that was filtered out, such as a nested
                // object or a blank string. In that case the whole array is returned as compact
                // JSON rather than a partial list.
                if (values.Count == valueArray.Count)
                    return string.Join(", ", values);

                return valueArray.ToString(Formatting.None);
            }

            if (valueToken.Type == JTokenType.Object)
            {
                var objectValue = (JObject)valueToken;
                var preferredKeys = new[] { "Name", "name", "Label", "label", "DisplayName", "Text" };

                foreach (var key in preferredKeys)
                {
                    var value = objectValue[key]?.ToString();
                    if (!string.IsNullOrWhiteSpace(value))
                        return value;
                }

                return objectValue.ToString(Formatting.None);
            }

            return valueToken.ToString();
        }

        /// <summary>
        /// Returns the Value of the first check whose label equals one of four description labels
        /// exactly, ignoring case. Unlike the labelled lookup, the label is not trimmed here. If no
        /// check matches, it falls back to a top-level "Description" property. Errors are logged
        /// and give an empty string.
        /// </summary>
        private string GetDescriptionFromChecksInternal(JToken checksToken)
        {
            if (checksToken == null)
                return string.Empty;

            try
            {
                var sectionsToken = (checksToken as JObject)?["Sections"] as JArray;

                if (sectionsToken != null)
                {
                    foreach (var section in sectionsToken)
                    {
                        var checksArray = section["Checks"] as JArray;

                        if (checksArray == null)
                            continue;

                        foreach (var check in checksArray)
                        {
                            var checkLabel = check["Check"]?.ToString();

                            if (checkLabel == null)
                                continue;

                            if (checkLabel.Equals("Incident description", StringComparison.OrdinalIgnoreCase) ||
                                checkLabel.Equals("Alert Description", StringComparison.OrdinalIgnoreCase) ||
                                checkLabel.Equals("Description", StringComparison.OrdinalIgnoreCase) ||
                                checkLabel.Equals("Short Description of Incident", StringComparison.OrdinalIgnoreCase))
                            {
                                // Uses the raw Value with no DisplayValue or formatting, so an
                                // array or object value comes back as indented JSON text. A match
                                // with a missing Value still ends the search and returns an empty
                                // string.
                                return check["Value"]?.ToString() ?? string.Empty;
                            }
                        }
                    }
                }

                var parsedChecks = checksToken as JObject;

                if (parsedChecks != null && parsedChecks.ContainsKey("Description"))
                    return parsedChecks["Description"]?.ToString() ?? string.Empty;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetDescriptionFromChecksInternal));
            }

            return string.Empty;
        }

        /// <summary>
        /// Keys act as aliases for one export column. IsSelected is true when any chosen name
        /// matches any key, ignoring case. A column built with no keys is never selected.
        /// </summary>
        private sealed class SafetyAlertExportColumn
        {
            private readonly Func<SafetyAlertExportRow, string> _valueSelector;
            private readonly string[] _keys;

            public SafetyAlertExportColumn(string header, Func<SafetyAlertExportRow, string> valueSelector, params string[] keys)
            {
                Header = header;
                _valueSelector = valueSelector;
                _keys = keys;
            }

            public string Header { get; }

            public bool IsSelected(ICollection<string> selectedColumns)
            {
                return selectedColumns.Any(selected => _keys.Any(key => string.Equals(key, selected, StringComparison.OrdinalIgnoreCase)));
            }

            public string GetValue(SafetyAlertExportRow row)
            {
                // The selector runs each time it is called, per row, so values are computed lazily
                // during export.
                return _valueSelector(row);
            }
        }
    }
}
