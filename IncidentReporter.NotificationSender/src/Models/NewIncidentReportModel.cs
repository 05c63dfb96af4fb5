/*
 * Does the same report flattening as IncidentReportModel, extended with ids, location, others
 * involved, status, a checklist summary and a link into the web portal. The two-argument
 * constructor fills all of these from the incident row. The four-argument one fills only the
 * fields the older model has, leaving ids, location, checklist, link and status unset. Media URLs
 * are built from MEDIA_SERVER_URL and capped at three per type, and the report methods lay them
 * out into three-slot NewMediaLink rows.
 */
using System.Collections.Generic;
using System.Linq;
using System.Configuration;
using IncidentReporter.DAL.Models;
using System.Text;

namespace IncidentReporter.NotificationSender.Models
{
	public class NewIncidentReportModel
	{
		public long IncidentId { get; set; }
		public int? OrganisationId { get; set; }
		public string IncidentUID { get; set; }
		public string Description { get; set; }
		public string IncidentType { get; set; }
		public string Organisation { get; set; }
		public string ReportedBy { get; set; }
		public string MobileNumber { get; set; }
		public string LocationName { get; set; }
		public string ChecklistData { get; set; }
		public string OthersInvolved { get; set; }
		public List<string> IncidentVideos { get; set; }
		public List<string> IncidentAudios { get; set; }
		public List<string> IncidentImages { get; set; }
		public string Created { get; set; }
		public string Modified { get; set; }
		public string Link { get; set; }

		public string Status { get; set; }

		/// <summary>
		/// Takes division and user for the names; user is read only when the incident is not
		/// anonymous.
		/// </summary>
		public NewIncidentReportModel(IncidentDBO incident, DivisionDBO division, UserDBO user, List<IncidentAttachmentDBO> attachments)
		{
			var mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];
			this.IncidentUID = incident.IncidentUid;
			this.Description = incident.IncidentDescription;
			this.IncidentType = division.DivisionName;
			this.Organisation = division.OrganisationName;
			this.ReportedBy = incident.AnonymouslyReported == true ? "Anonymous" : user.DisplayName;
			this.MobileNumber = incident.AnonymouslyReported == true ? "Anonymous" : user.MobileNumber;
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

		public NewIncidentReportModel(IncidentDBO incident, List<IncidentAttachmentDBO> attachments)
		{
			var mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];
			this.IncidentId = incident.Id;
			this.OrganisationId = incident.OrganisationId;
			this.IncidentUID = incident.IncidentUid;
			this.Description = incident.IncidentDescription;
			this.IncidentType = incident.DivisionName;
			this.LocationName = incident.LocationName;

			StringBuilder checkListOutput = new StringBuilder();
			// A null checklist leaves ChecklistData null, while an empty list yields an empty
			// string.
			if (incident.CheckListData != null)
			{
				foreach (CheckListDetails checkList in incident.CheckListData)
				{
					// With two or more entries, each one, the first included, is preceded by a
					// newline, so the text starts with a line break; a single entry gives one line
					// with none. Each entry reads Question:, the question, a tab, then Answer: and
					// the answer.
					if (incident.CheckListData.Count > 1)
					{
						checkListOutput.Append("\n");
					}
					checkListOutput.Append("Question:" + checkList.Question + "\t Answer:" + checkList.Answer);
				}
				this.ChecklistData = checkListOutput.ToString();
			}

			this.Organisation = incident.OrganisationName;
			this.ReportedBy = incident.AnonymouslyReported == true ? "Anonymous" : incident.ReportedBy;
			this.MobileNumber = incident.AnonymouslyReported == true ? "Anonymous" : incident.MobileNumber;
			this.OthersInvolved = incident.OthersInvolved;
			this.Created = incident.CreatedOn.ToString();
			this.Modified = incident.ModifiedOn.ToString();
			this.IncidentAudios = new List<string>();
			this.IncidentVideos = new List<string>();
			this.IncidentImages = new List<string>();

			// The portal base comes from TELMEVO_PORTAL_BASE_URL; if the setting is missing,
			// appending to null leaves just the relative path.
			var portalUrl = ConfigurationManager.AppSettings["TELMEVO_PORTAL_BASE_URL"];
			portalUrl += "/#/incidents/view/{0}/{1}";
			// Organisation id fills {0} and incident id fills {1}, so organisation 5 and incident
			// 42 give base + /#/incidents/view/5/42.
			portalUrl = string.Format(portalUrl, incident.OrganisationId, incident.Id);

			this.Link = "To view all Audio(s)/Video(s)/Photo(s)/File(s), Visit: " + portalUrl;

			this.Status = incident.IncidentStatus.ToString();

			// Attachments are filtered by exact type name and capped at three each; the portal
			// link above is where the full set can be viewed.
			if (attachments != null && attachments.Count > 0)
			{
				this.IncidentAudios = attachments.Where(a => a.Type == "Audio").Select(a => (mediaServerUrl + a.MediaUrl).Replace("\\", "/")).Take(3).ToList();
				this.IncidentVideos = attachments.Where(a => a.Type == "Video").Select(a => (mediaServerUrl + a.MediaUrl).Replace("\\", "/")).Take(3).ToList();
				this.IncidentImages = attachments.Where(a => a.Type == "Image").Select(a => (mediaServerUrl + a.MediaUrl).Replace("\\", "/")).Take(3).ToList();
			}
		}

		/// <summary>
		/// Leaves the media lists null; the report methods need them assigned first.
		/// </summary>
		public NewIncidentReportModel()
		{

		}

		public List<NewMediaLink> GetImagesForReport()
		{
			var images = new NewMediaLink() { Title = "Incident image(s)" };

			var count = this.IncidentImages.Count;

			// One image fills Url1 and leaves Url2 and Url3 empty; zero images leave all three
			// null.
			if (count > 0 && count <= 3)
			{
				images.Url1 = this.IncidentImages[0];
				images.Url2 = count >= 2 ? this.IncidentImages[1] : string.Empty;
				images.Url3 = count == 3 ? this.IncidentImages[2] : string.Empty;
			}

			return new List<NewMediaLink>() { images };
		}

		public List<NewMediaLink> GetVideoAndAudioForReport()
		{
			// Returns audio then video, always as two rows.
			return new List<NewMediaLink>() { GetAudiosForReport(), GetVideosForReport() };
		}

		private NewMediaLink GetAudiosForReport()
		{
			var audios = new NewMediaLink() { Title = "Incident audio(s)" };

			var count = this.IncidentAudios.Count;

			if (count > 0 && count <= 3)
			{
				audios.Url1 = this.IncidentAudios[0];
				audios.Url2 = count >= 2 ? this.IncidentAudios[1] : string.Empty;
				audios.Url3 = count == 3 ? this.IncidentAudios[2] : string.Empty;
			}

			return audios;
		}

		private NewMediaLink GetVideosForReport()
		{
			var videos = new NewMediaLink() { Title = "Incident video(s)" };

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

	/// <summary>
	/// Has three fixed slots per media type, matching the cap of three applied when the model is
	/// built; unused slots are empty or null as the report methods set them.
	/// </summary>
	public class NewMediaLink
	{
		public string Title { get; set; }
		public string Url1 { get; set; }
		public string Url2 { get; set; }
		public string Url3 { get; set; }
	}
}
