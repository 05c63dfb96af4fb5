/*
 * Renders one incident as a PDF through a local RDLC report and returns it as a readable stream.
 * The incident, its images and its audio and video items are bound as three named data sources,
 * and two app-settings values are passed as report parameters before rendering.
 */
using IncidentReporter.API.Models;
using Microsoft.Reporting.WebForms;
using System.Collections.Generic;
using System.Configuration;
using System.IO;

namespace IncidentReporter.API.Helpers
{
    public class ReportHelper
    {
        /// <summary>
        /// Generate a report for an incident
        /// </summary>
        /// <param name="incident">incident</param>
        public static Stream GenerateIncidentReport(IncidentReportModel incident)
        {
            // Wrapping the incident in a one-item list gives the report's incident dataset exactly
            // one row.
            List<IncidentReportModel> list = new List<IncidentReportModel>();
            list.Add(incident);

            // These names must match the dataset names in the RDLC file named by
            // INCIDENT_REPORT_RDLC.
            ReportDataSource incidentSource = new ReportDataSource("DSIncidents", list);
            ReportDataSource imageSource = new ReportDataSource("DSImages", incident.GetImagesForReport());
            ReportDataSource audioVideoSource = new ReportDataSource("DSAudioVideo", incident.GetVideoAndAudioForReport());

            ReportParameter[] parameters = new ReportParameter[]
            {
                new ReportParameter("ProductLogo", ConfigurationManager.AppSettings["PRODUCT_LOGO"], false),
                new ReportParameter("ProductSupportEmail", ConfigurationManager.AppSettings["PRODUCT_SUPPORT_EMAIL"], false)
            };

            ReportViewer viewer = new ReportViewer();
            viewer.LocalReport.Refresh();
            viewer.LocalReport.EnableExternalImages = true;
            viewer.LocalReport.EnableHyperlinks = true;
            viewer.LocalReport.ReportPath = ConfigurationManager.AppSettings["INCIDENT_REPORT_RDLC"];
            viewer.LocalReport.DataSources.Add(incidentSource);
            viewer.LocalReport.DataSources.Add(imageSource);
            viewer.LocalReport.DataSources.Add(audioVideoSource);
            viewer.LocalReport.SetParameters(parameters);

            byte[] bytes = viewer.LocalReport.Render("PDF");

            // The stream starts at position zero over the rendered bytes, and the caller owns it
            // and must dispose it.
            Stream stream = new MemoryStream(bytes);

            return stream;
        }
    }
}
