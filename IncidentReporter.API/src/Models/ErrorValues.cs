using System.Globalization;

namespace IncidentReporter.API.Models
{
    /// <summary>
    /// Validation error codes (the ErrorMessage of the models' validation attributes, and the codes the
    /// BLLs check by hand) and the readable message shown beside each code in an ErrorResponse.
    /// </summary>
    public static class ErrorValues
    {
        public const string COURSE_NAME_MAX_LENGTH_EXCEEDED = "COURSE_NAME_MAX_LENGTH_EXCEEDED";
        public const string DESCRIPTION_MAX_LENGTH_EXCEEDED = "DESCRIPTION_MAX_LENGTH_EXCEEDED";
        public const string CERTIFICATION_MAX_LENGTH_EXCEEDED = "CERTIFICATION_MAX_LENGTH_EXCEEDED";
        public const string PREREQUISITES_MAX_LENGTH_EXCEEDED = "PREREQUISITES_MAX_LENGTH_EXCEEDED";
        public const string LINK_MAX_LENGTH_EXCEEDED = "LINK_MAX_LENGTH_EXCEEDED";

        private const string MaxLengthSuffix = "_MAX_LENGTH_EXCEEDED";
        private const string TooLongSuffix = "_TOO_LONG";
        private const string RequiredSuffix = "_REQUIRED";

        /// <summary>
        /// A code such as COURSE_NAME_MAX_LENGTH_EXCEEDED reads "Course name exceeds the maximum
        /// length."; a value that is not such a code (already a sentence) is returned as it is.
        /// </summary>
        public static string GetMessage(string errorCode)
        {
            if (string.IsNullOrWhiteSpace(errorCode) || errorCode.ToUpperInvariant() != errorCode || errorCode.Contains(" "))
                return errorCode;

            if (errorCode.EndsWith(MaxLengthSuffix))
                return Field(errorCode, MaxLengthSuffix) + " exceeds the maximum length.";
            if (errorCode.EndsWith(TooLongSuffix))
                return Field(errorCode, TooLongSuffix) + " is too long.";
            if (errorCode.EndsWith(RequiredSuffix))
                return Field(errorCode, RequiredSuffix) + " is required.";

            return errorCode;
        }

        private static string Field(string errorCode, string suffix)
        {
            var words = errorCode.Substring(0, errorCode.Length - suffix.Length).Replace('_', ' ').ToLowerInvariant();
            return words.Length == 0 ? "Value" : CultureInfo.InvariantCulture.TextInfo.ToUpper(words[0]) + words.Substring(1);
        }
    }
}
