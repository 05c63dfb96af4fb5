/*
 * Wraps BCrypt for hashing and checking passwords, and produces random passwords either from fixed
 * constants or shaped to fit a validation pattern. GeneratePasswordFromRegex looks for exact
 * lookahead fragments to choose character classes and reads the first {n} or {n,m} quantifier for
 * the length. It then draws characters with NextRandomIndex, which uses a cryptographic generator
 * with rejection sampling so every index is equally likely.
 */
using IncidentReporter.API.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;


namespace IncidentReporter.DAL.Helpers
{
    public class PasswordHelper
    {
        public static bool VerifyPassword(string passwordText, string passwordHash)
        {
            return BCrypt.Net.BCrypt.Verify(passwordText, passwordHash);
        }

        public static string HashPassword(string passwordText)
        {
            return BCrypt.Net.BCrypt.HashPassword(passwordText);
        }

        public static bool IsHashedPassword(string passwordText)
        {
            // Null or blank text is reported as not hashed without calling BCrypt.
            if (string.IsNullOrWhiteSpace(passwordText))
                return false;

            try
            {
                // InterrogateHash throws HashInformationException for text not in a BCrypt hash
                // format, and only that exception is turned into false.
                BCrypt.Net.BCrypt.InterrogateHash(passwordText);
                return true;
            }
            catch (BCrypt.Net.HashInformationException)
            {
                return false;
            }
        }

        public static string GenerateRandomPassword()
        {
            return RandomGenerationHelper.GenerateRandomString(Constants.RANDOM_PASSWORD_LENGTH, Constants.PASSWORD_CHARACTER_SET);
        }

        public static bool IsPasswordValid(string password, string regex)
        {
            if (!string.IsNullOrWhiteSpace(regex))
            {
                // A null password is tested as the empty string. An empty or blank pattern accepts
                // any password.
                return System.Text.RegularExpressions.Regex.IsMatch(password ?? string.Empty, regex);
            }
            return true;
        }

        public static string GeneratePasswordFromRegex(string regex)
        {
            // Only these literal fragments are recognised, so an equivalent spelling such as
            // (?=.*[0-9]) leaves the flag unset.
            bool hasDigit = regex.Contains("(?=.*\\d)");
            bool hasUpper = regex.Contains("(?=.*[A-Z])");
            bool hasLower = regex.Contains("(?=.*[a-z])");
            bool hasSpecial = regex.Contains("(?=.*[@$!%*?&])");

            var characterSets = new List<string>();
            if (hasLower) characterSets.Add("abcdefghijklmnopqrstuvwxyz");
            if (hasUpper) characterSets.Add("ABCDEFGHIJKLMNOPQRSTUVWXYZ");
            if (hasDigit) characterSets.Add("0123456789");
            if (hasSpecial) characterSets.Add("@$!%*?&");

            int length = Constants.RANDOM_PASSWORD_LENGTH;
            // Only the minimum of the first quantifier is used. For ^(?=.*\d)(?=.*[A-Z]).{8,16}$
            // the length becomes 8 and the 16 is ignored.
            var lengthMatch = System.Text.RegularExpressions.Regex.Match(regex, @"{(\d+)(?:,(\d+))?}");
            if (lengthMatch.Success)
            {
                length = int.Parse(lengthMatch.Groups[1].Value);
            }

            string allChars = string.Join("", characterSets);
            // With no recognised fragment the constant character set is used for every position.
            if (string.IsNullOrEmpty(allChars)) allChars = Constants.PASSWORD_CHARACTER_SET;

            var passwordChars = new List<char>();
            using (var rand = RandomNumberGenerator.Create())
            {
                // One character from each required set is guaranteed. If there are more sets than
                // the length, the loop below adds nothing and the result has one character per
                // set, for example 4 characters when length is 2 and all four sets apply.
                foreach (var set in characterSets)
                {
                    passwordChars.Add(set[NextRandomIndex(rand, set.Length)]);
                }

                while (passwordChars.Count < length)
                {
                    passwordChars.Add(allChars[NextRandomIndex(rand, allChars.Length)]);
                }

                // Sorting by a fresh random key per character shuffles the guaranteed characters
                // away from the front. OrderBy computes each key once.
                return new string(passwordChars.OrderBy(_ => NextRandomIndex(rand, int.MaxValue)).ToArray());
            }
        }

        /// <summary>
        /// A range of 0 or 1 returns 0 without drawing any bytes.
        /// </summary>
        private static int NextRandomIndex(RandomNumberGenerator rand, int maxExclusive)
        {
            if (maxExclusive <= 1)
                return 0;

            var buffer = new byte[4];
            var range = (uint)maxExclusive;
            // The limit is the largest multiple of range not above uint.MaxValue. For range 10,
            // 4294967295 % 10 = 5, so limit is 4294967290 and the six values above are redrawn,
            // leaving each remainder 0 to 9 equally likely.
            var limit = uint.MaxValue - (uint.MaxValue % range);
            uint value;
            do
            {
                rand.GetBytes(buffer);
                value = BitConverter.ToUInt32(buffer, 0);
            }
            while (value >= limit);

            return (int)(value % range);
        }
    }
}
