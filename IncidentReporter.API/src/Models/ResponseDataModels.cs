namespace IncidentReporter.API.Models
{
    /// <summary>BaseResponse.Data holding one value of any type, under Response.</summary>
    public class BaseResponseData<T>
    {
        public BaseResponseData()
        {
        }

        public BaseResponseData(T response)
        {
            Response = response;
        }

        public T Response { get; set; }
    }

    /// <summary>BaseResponse.Data holding a message for the caller.</summary>
    public class ResponseMessage<T>
    {
        public ResponseMessage(T message)
        {
            Message = message;
        }

        public T Message { get; set; }
    }

    /// <summary>What the sign-in page of an organisation needs before sign-in (OrganisationTokenInfo).</summary>
    public class OrganisationInfoByTokenResponse
    {
        public bool IsCaptchaRequiredForApp { get; set; }
        public bool IsCaptchaRequiredForPortal { get; set; }
        public string AppPasswordRegExp { get; set; }
        public string PortalPasswordRegExp { get; set; }
        public string AppPassswordRequirements { get; set; }
        public string PortalPassswordRequirements { get; set; }
    }

    /// <summary>
    /// Ways of signing in with a mobile number; each value is also the default number of minutes the
    /// OTP stays disabled for a number (OTP_DISABLE_DURATION_IN_MIN overrides it).
    /// </summary>
    public static class MobileNumberLogin
    {
        public const int LOGIN_WITH_MOBILE_NUMBER_AND_PASSWORD = 2;
    }
}
