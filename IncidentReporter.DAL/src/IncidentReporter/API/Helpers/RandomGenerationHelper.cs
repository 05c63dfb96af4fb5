/*
 * Builds random strings by drawing each character from a caller-supplied set with a cryptographic
 * random generator; GenerateRandomUID uses uppercase letters and digits at the configured length.
 */
using System.Linq;
using System.Security.Cryptography;
using IncidentReporter.DAL.Helpers;

namespace IncidentReporter.API.Helpers
{
    public class RandomGenerationHelper
    {
        public static string GenerateRandomUID()
        {
            string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

            return GenerateRandomString(Constants.RANDOM_UID_LENGTH, chars);
        }

        public static string GenerateRandomString(int length, System.Collections.Generic.IEnumerable<char> characterSet)
        {
            // Duplicates are removed so a repeated character gets no extra weight, and an empty
            // set throws before any index is taken.
            var distinctCharacters = characterSet.Distinct().ToArray();
            if (distinctCharacters.Length == 0)
            {
                throw new System.ArgumentException("characterSet must not be empty", nameof(characterSet));
            }

            // Eight random bytes go to each output character and are read as one unsigned 64-bit
            // value; a length of zero returns an empty string.
            var bytes = new byte[length * 8];
            var result = new char[length];
            using (var cryptoProvider = new RNGCryptoServiceProvider())
            {
                cryptoProvider.GetBytes(bytes);
            }
            for (int i = 0; i < length; i++)
            {
                ulong value = System.BitConverter.ToUInt64(bytes, i * 8);
                // With the 36-character UID set, a value of 100 gives 100 % 36 = 28, which picks
                // '2'.
                result[i] = distinctCharacters[value % (uint)distinctCharacters.Length];
            }
            return new string(result);
        }
    }
}
