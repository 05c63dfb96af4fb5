/*
 * Shared fixed values: two refusal messages for password changes, a status code number, a table
 * name, lengths and character sets for generated uids, passwords and one-time codes, and a map
 * from dialling prefix to country name.
 */
using IncidentReporter.DAL.Models.DTOs.Admin;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Helpers
{
    public static class Constants
    {
        /// <summary>Messages of a refused password change (UsersBLL.UpdatePasswordAsync).</summary>
        public static readonly string CannotReusePreviousPasswordException = "The new password cannot be one of your previous passwords.";
        public static readonly string IncorrectPasswordException = "The old password is incorrect.";

        /// <summary>HTTP status codes as the responses' HttpStatusCode numbers.</summary>
        public static class HttpStatusCode
        {
            public const int BadRequest = 400;
        }

        /// <summary>
        /// Table name as plain text, spelled with an "s".
        /// </summary>
        public static readonly string ORG_TABLE_NAME = "organisations";
        /// <summary>
        /// Each length counts characters. If a 4-character code takes every character from the ten
        /// digits of OTP_CHARACTER_SET, there are 10^4 = 10,000 possible codes.
        /// </summary>
        public static readonly int RANDOM_UID_LENGTH = 6;
        public static readonly int RANDOM_PASSWORD_LENGTH = 8;
        public static readonly int RANDOM_OTP_LENGTH = 4;
        /// <summary>
        /// 40 characters in all: 26 upper-case letters, 10 digits and 4 symbols. There are no
        /// lower-case letters, so 8 characters drawn from it give 40^8 combinations.
        /// </summary>
        public static string PASSWORD_CHARACTER_SET = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789@#$!";
        public static readonly string OTP_CHARACTER_SET = "0123456789";

        /// <summary>
        /// Keys are dialling prefixes that include the leading "+", and the names have no spaces.
        /// The lookup uses the default ordinal comparer, so "91" without the plus finds nothing.
        /// Keys run from one to three digits, so "+1" and "+7" each map to exactly one country.
        /// </summary>
        public static Dictionary<string, string> COUNTRIES_DATA = new Dictionary<string, string>
        {
            { "+91", "India" },
            { "+44", "UnitedKingdom" },
            { "+966", "SaudiArabia" },
            { "+1", "UnitedStates" },
            { "+86", "China" },
            { "+61", "Australia" },
            { "+43", "Austria" },
            { "+32", "Belgium" },
            { "+45", "Denmark" },
            { "+358", "Finland" },
            { "+33", "France" },
            { "+49", "Germany" },
            { "+30", "Greece" },
            { "+36", "Hungary" },
            { "+353", "Ireland" },
            { "+39", "Italy" },
            { "+356", "Malta" },
            { "+31", "Netherlands" },
            { "+47", "Norway" },
            { "+48", "Poland" },
            { "+351", "Portugal" },
            { "+7", "Russia" },
            { "+34", "Spain" },
            { "+46", "Sweden" },
            { "+971", "UnitedArabEmirates" }
            };
    }
}
