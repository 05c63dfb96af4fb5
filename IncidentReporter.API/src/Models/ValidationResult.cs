namespace IncidentReporter.API.Models
{
    /// <summary>Outcome of a check in a BLL: valid, or not valid with the message to answer with.</summary>
    public class ValidationResult
    {
        public bool IsValid { get; private set; }
        public string Message { get; private set; }

        public static ValidationResult Success()
        {
            return new ValidationResult { IsValid = true };
        }

        public static ValidationResult Fail(string message)
        {
            return new ValidationResult { IsValid = false, Message = message };
        }
    }
}
