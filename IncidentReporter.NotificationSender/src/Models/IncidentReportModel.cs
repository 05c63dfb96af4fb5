/*
 * Flattens an incident, its reporter and its attachments into display strings and media URL lists
 * for a report, then packs those lists into fixed three-slot MediaLink rows. Either constructor
 * builds the full URL of each attachment from the MEDIA_SERVER_URL setting and keeps at most three
 * per media type. The Get...ForReport methods read those lists, so a constructor with data must
 * have run first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Configuration;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.NotificationSender.Models
{
	public class IncidentReportModel
	{

		public string IncidentUID { get; set; }
		public string Description { get; set; }
		public string IncidentType { get; set; }
		public string Organisation { get; set; }
		public string ReportedBy { get; set; }
		public string MobileNumber { get; set; }
		public List<string> IncidentVideos { get; set; }
		public List<string> IncidentAudios { get; set; }
		public List<string> IncidentImages { get; set; }
		public string Created { get; set; }
		public string Modified { get; set; }

		/// <summary>
		/// Needs division non-null, and user non-null unless the incident is flagged anonymous,
		/// because the user's fields are read only on the non-anonymous branch.
		/// </summary>
		public IncidentReportModel(IncidentDBO incident, DivisionDBO division, UserDBO user, List<IncidentAttachmentDBO> attachments)
		{
			var mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];
			this.IncidentUID = incident.IncidentUid;
			this.Description = incident.IncidentDescription;
			this.IncidentType = division.DivisionName;
			this.Organisation = division.OrganisationName;
			// Any value of AnonymouslyReported other than true shows the reporter; when it is
			// true, both name and number become the literal Anonymous.
			this.ReportedBy = incident.AnonymouslyReported == true ? "Anonymous" : user.DisplayName;
			this.MobileNumber = incident.AnonymouslyReported == true ? "Anonymous" : user.MobileNumber;
			this.Created = incident.CreatedOn.ToString();
			this.Modified = incident.ModifiedOn.ToString();
			this.IncidentAudios = new List<string>();
			this.IncidentVideos = new List<string>();
			this.IncidentImages = new List<string>();

			if (attachments != null && attachments.Count > 0)
			{
				// Type is matched exactly, so a differently cased value is dropped. Backslashes
				// anywhere in base plus path become forward slashes, so base + uploads\a.mp3
				// becomes base + uploads/a.mp3, and only the first three matches in list order are
				// kept.
				this.IncidentAudios = attachments.Where(a => a.Type == "Audio").Select(a => (mediaServerUrl + a.MediaUrl).Replace("\\", "/")).Take(3).ToList();
				this.IncidentVideos = attachments.Where(a => a.Type == "Video").Select(a => (mediaServerUrl + a.MediaUrl).Replace("\\", "/")).Take(3).ToList();
				this.IncidentImages = attachments.Where(a => a.Type == "Image").Select(a => (mediaServerUrl + a.MediaUrl).Replace("\\", "/")).Take(3).ToList();
			}
		}

		/// <summary>
		/// Same mapping as above, but names, numbers and division come straight from the incident
		/// row instead of separate division and user objects.
		/// </summary>
		public IncidentReportModel(IncidentDBO incident, List<IncidentAttachmentDBO> attachments)
		{
			var mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];
			this.IncidentUID = incident.IncidentUid;
			this.Description = incident.IncidentDescription;
			this.IncidentType = incident.DivisionName;
			this.Organisation = incident.OrganisationName;
			this.ReportedBy = incident.AnonymouslyReported == true ? "Anonymous" : incident.ReportedBy;
			this.MobileNumber = incident.AnonymouslyReported == true ? "Anonymous" : incident.MobileNumber;
			this.Created = incident.CreatedOn.ToString();
			this.Modified = incident.ModifiedOn.ToString();
			this.IncidentAudios = new List<string>();
			this.IncidentVideos = new List<string>();
			this.IncidentImages = new List<string>();

			if (attachments != null && attachments.Count > 0)
			{
				this.IncidentAudios = attachments.Where(a => a.Type == "Audio").Select(a => (mediaServerUrl + a.MediaUrl).Replace("\\", "/")).Take(3).ToList();
				this.IncidentVideos = attachments.Where(a => a.Type == "Video").Select(a => (mediaServerUrl + a.MediaUrl).Replace("\\", "/")).Take(3).ToList();
				this.IncidentImages = attachments.Where(a => a.Type == "Image").Select(a => (mediaServerUrl + a.MediaUrl).Replace("\\", "/")).Take(3).ToList();
			}
		}

		/// <summary>
		/// Leaves the media lists null, so the report methods throw until those lists are assigned.
		/// </summary>
		public IncidentReportModel()
		{

		}
        public List<MediaLink> GetImagesForReport()
        {
            var images = new MediaLink() { Title = "Incident image(s)" };

            var count = this.IncidentImages.Count;

            // Two images fill Url1 and Url2 and leave Url3 empty. With none, the URLs stay null
            // rather than empty, and a list longer than three, which the constructors never
            // produce, also leaves them null.
            if (count > 0 && count <= 3)
            {
                images.Url1 = this.IncidentImages[0];
                images.Url2 = count >= 2 ? this.IncidentImages[1] : string.Empty;
                images.Url3 = count == 3 ? this.IncidentImages[2] : string.Empty;
            }

            return new List<MediaLink>() { images };
        }

		public List<MediaLink> GetVideoAndAudioForReport()
		{
			// Always returns two rows, audio first and video second, even when both are empty.
			return new List<MediaLink>() { GetAudiosForReport(), GetVideosForReport() };
		}

		private MediaLink GetAudiosForReport()
		{
			var audios = new MediaLink() { Title = "Incident audio(s)" };

			var count = this.IncidentAudios.Count;

			if (count > 0 && count <= 3)
			{
				audios.Url1 = this.IncidentAudios[0];
				audios.Url2 = count >= 2 ? this.IncidentAudios[1] : string.Empty;
				audios.Url3 = count == 3 ? this.IncidentAudios[2] : string.Empty;
			}

			return audios;
		}

		private MediaLink GetVideosForReport()
		{
			var videos = new MediaLink() { Title = "Incident video(s)" };

			var count = this.IncidentVideos.Count;

			if (count > 0 && count <= 3)
			{
				videos.Url1 = this.IncidentVideos[0];
				videos.Url2 = count >= 2 ? this.IncidentVideos[1] : string.Empty;
				videos.Url3 = count == 3 ? this.IncidentVideos[2] : string.Empty;
			}

			return videos;
		}

	}

	public class MediaLink
	{
		public string Title { get; set; }
		public string Url1 { get; set; }
		public string Url2 { get; set; }
		public string Url3 { get; set; }
	}
}
