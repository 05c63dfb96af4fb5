/*
 * Builds an incident's report as a PDF and mails it to the incident's organisation. The incident
 * and its attachments are loaded from the repository, and its site name is replaced with the
 * checklist-aware one. ReportHelper then renders the report model to a stream, which is copied
 * into a byte array, and EmailHelper sends it as an attachment from a template, using the
 * organisation's mapped sender address.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.Models;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {
        /// <summary>
        /// Mails the incident report (the incident report layout rendered to PDF, with links to the
        /// incident's images, audio and video) to the organisation's e-mail address. Sent for a new
        /// incident reported without attachments, and for INCIDENT_MEDIA_REPORT once the media of an
        /// incident is uploaded. Failures are logged, as in the other senders here.
        /// </summary>
        public void SendIncidentAttachmentsReport(long incidentId)
        {
            try
            {
                var incidentsRepo = new IncidentsRepo(_conn);
                // Convert.ToInt32 throws OverflowException for an id above int.MaxValue; the outer
                // catch logs that like any other failure.
                IncidentDBO incident = incidentsRepo.GetIncidentById(Convert.ToInt32(incidentId));
                // Without an organisation there is no recipient, so the method returns without
                // sending or logging anything.
                if (incident == null || !incident.OrganisationId.HasValue)
                {
                    return;
                }

                // GetOrgById is asynchronous; GetAwaiter().GetResult() blocks this thread until it
                // finishes and rethrows its exception directly rather than wrapped in an
                // AggregateException.
                OrganisationDBO organisation = new OrganisationRepo(_conn).GetOrgById(incident.OrganisationId.Value).GetAwaiter().GetResult();
                if (organisation == null || string.IsNullOrWhiteSpace(organisation.Email))
                {
                    PelrivoHelper.LogInfo("No organisation e-mail for the incident report of incident " + incidentId);
                    return;
                }

                // LocationName is overwritten before the report model and the mail data are built,
                // so both show the adjusted site.
                incident.LocationName = GetIncidentSiteWithChecklistLocation(incident, incident.LocationName);
                var attachments = incidentsRepo.GetIncidentAttachments(new List<int> { Convert.ToInt32(incident.Id) });

                byte[] report;
                // The attachment list takes bytes, so the rendered stream is copied into a buffer;
                // both streams are disposed once the copy is done.
                using (Stream reportStream = ReportHelper.GenerateIncidentReport(new IncidentReportModel(incident, attachments)))
                using (var buffer = new MemoryStream())
                {
                    reportStream.CopyTo(buffer);
                    report = buffer.ToArray();
                }

                var data = new
                {
                    IncidentID = incident.IncidentUid,
                    IncidentType = incident.DivisionName,
                    Site = incident.LocationName,
                    Description = incident.IncidentDescription
                };
                PelrivoHelper.LogInfo("Calling Send Email Function for the incident report");
                // The subject setting is a format string that receives IncidentUid, e.g. "Report
                // {0}" with "A12" gives "Report A12". The PDF is attached as IncidentUid + ".pdf".
                // The sender is the type's default when the organisation has no entry in the
                // mapping.
                EmailHelper.SendEmail(ConfigurationManager.AppSettings["INCIDENT_REPORT_EMAIL_TEMPLATE"],
                    string.Format(ConfigurationManager.AppSettings["INCIDENT_REPORT_EMAIL_SUBJECT"], incident.IncidentUid),
                    data,
                    organisation.Email,
                    "",
                    new List<KeyValuePair<string, byte[]>> { new KeyValuePair<string, byte[]>(incident.IncidentUid + ".pdf", report) },
                    organisationFromAddress: organisationEmailFromMappings.GetValueOrDefault(incident.OrganisationId.Value));
            }
            catch (Exception ex)
            {
                PelrivoHelper.LogError(ex);
            }
        }
    }
}
