/*
 * Plain data carriers for notification payloads: contact-form and suggestion submissions, a nested
 * WhatsApp template message, and the values filled into the batch-completion e-mail. The types
 * hold no logic. A WhatsAppRequest is built from the outside in: a TemplateRequest carries a
 * language and a list of components, and each component holds its own list of text parameters.
 */
using System.Collections.Generic;

namespace IncidentReporter.NotificationSender.Models
{
	/// <summary>
	/// Country, country code and phone number are kept as separate strings, and nothing here joins
	/// the code to the number.
	/// </summary>
	public class DemoRequest
	{
		public string Name { get; set; }
		public string Email { get; set; }
		public string Message { get; set; }
		public string Country { get; set; }
		public string CountryCode { get; set; }
		public string PhoneNumber { get; set; }
		public string IndustryType { get; set; }
	}

	public class SuggestionRequest
	{
		public int OrganisationId { get; set; }
		public int SuggestionId { get; set; }
		public string OrganisationName { get; set; }
		public string Name { get; set; }
		public string PhoneNumber { get; set; }
		public string Department { get; set; }
		public string Site { get; set; }
		public string Suggestion { get; set; }
		public string SubmittedOn { get; set; }
	}

	/// <summary>
	/// The lower-case members are kept as written, unlike the rest of the file, so renaming them
	/// changes the member names any serializer sees.
	/// </summary>
	public class WhatsAppRequest
	{
		public string to { get; set; }
		public string type { get; set; }
		public TemplateRequest template { get; set; }
	}

    public class TemplateRequest
    {
        public string Namespace { get; set; }
        /// <summary>
        /// The template name is picked from the WhatsAppEvents enum rather than given as free text.
        /// </summary>
        public WhatsAppEvents name { get; set; }
        public LanguageRequest language { get; set; }
        public List<ComponentsRequest> components { get; set; }
    }

    public class LanguageRequest
    {
        public string policy { get; set; }
        public string code { get; set; }
    }

    public class ComponentsRequest
    {
        public string type { get; set; }
        public string sub_type { get; set; }
        public List<ParametersRequest> parameters { get; set; }
    }

    public class ParametersRequest
    {
        public string type { get; set; }
        public string text { get; set; }
    }

	/// <summary>
	/// Values of the batch-completion e-mail sent to each participant of a completed batch.
	/// </summary>
	public class BatchParticipantTemplate
	{
		public string ParticipantName { get; set; }
		public string BatchName { get; set; }
		public string CourseName { get; set; }
		public string OrganisationName { get; set; }
		public string CourseDuration { get; set; }
		public string Faculties { get; set; }
		public string StartDate { get; set; }
		public string BatchPartnerUrl { get; set; }
		public string EmailFooter { get; set; }
	}
}
