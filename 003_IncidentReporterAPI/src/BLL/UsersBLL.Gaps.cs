using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Members the other parts of UsersBLL call that the first commit does not hold, written from
    /// their callers: the user export's column helpers, a company's short code, and the module type
    /// helpers of the user's module associations.
    /// </summary>
    public sealed partial class UsersBLL
    {
        /// <summary>One column of the user export: its header and how a user's cell is read (the second argument is the organisation's time zone).</summary>
        private sealed class ColumnDefinition
        {
            public string Header { get; }
            public Func<UserDBO, string, object> Value { get; }

            public ColumnDefinition(string header, Func<UserDBO, string, object> value)
            {
                Header = header;
                Value = value;
            }
        }

        /// <summary>A date column shown in the organisation's local time in the export date format; empty when no date.</summary>
        private static ColumnDefinition CreateDateColumn(string header, Func<UserDBO, DateTime?> getDate, string dateFormat)
        {
            return new ColumnDefinition(header, (u, timeZone) =>
            {
                var date = getDate(u);
                if (!date.HasValue)
                    return string.Empty;
                var local = string.IsNullOrWhiteSpace(timeZone) ? date.Value : TimeConverter.LocalTime(date.Value, timeZone);
                return Utils.FormatDateTime(local, dateFormat);
            });
        }

        /// <summary>A name as exported: trimmed, inner runs of white space made one space.</summary>
        private static string CleanName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return string.Empty;
            return Regex.Replace(name.Trim(), @"\s+", " ");
        }

        private static string GetUserStatus(bool? isActiveUser)
        {
            return isActiveUser == true ? "Active" : "Inactive";
        }

        /// <summary>A company's short code from its name: the initials of its words, upper case (the first three letters for a one-word name).</summary>
        private static string CreateShortCode(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return string.Empty;
            var words = Regex.Split(name.Trim(), @"[^A-Za-z0-9]+").Where(w => w.Length > 0).ToList();
            if (words.Count == 0)
                return string.Empty;
            var code = words.Count == 1
                ? words[0].Substring(0, Math.Min(3, words[0].Length))
                : string.Concat(words.Select(w => w[0]));
            return code.ToUpperInvariant();
        }
    }
}
