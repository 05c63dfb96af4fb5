/*
 * Renders incident reports to PDF with the local RDLC report engine. Both GenerateIncidentReport
 * overloads follow the same steps for a different model type and report file. Each wraps the
 * single incident in a list for the DSIncidents dataset, adds its image rows and audio/video rows
 * as DSImages and DSAudioVideo, sets ProductLogo and ProductSupportEmail from appSettings, and
 * renders. These dataset and parameter names must match those defined in the files named by
 * INCIDENT_REPORT_RDLC and NEW_INCIDENT_REPORT_RDLC.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.Models;
using Microsoft.Reporting.WebForms;
using System.Configuration;
using System.Collections.Generic;
using System.IO;

namespace IncidentReporter.NotificationSender
{
    public class ReportHelper
    {
        public static Stream GenerateIncidentReport(IncidentReportModel incident)
        {
            // A report data source takes a collection, so the one incident becomes a one-row list.
            var incidents = new List<IncidentReportModel>() { incident };
            var incidentImages = incident.GetImagesForReport();
            ReportDataSource incidentReportSource =
            new ReportDataSource("DSIncidents", incidents);
            ReportDataSource incidentImagesSource =
            new ReportDataSource("DSImages", incidentImages);
            ReportDataSource incidentAVSource =
            new ReportDataSource("DSAudioVideo", incident.GetVideoAndAudioForReport());

            // Both parameters are built with false as the third argument, which marks them hidden
            // in the viewer.
            ReportParameter[] parameters = new ReportParameter[2];

            //Adding Parameters
            parameters[0] = new ReportParameter("ProductLogo", ConfigurationManager.AppSettings["PRODUCT_LOGO"], false);
            parameters[1] = new ReportParameter("ProductSupportEmail", ConfigurationManager.AppSettings["PRODUCT_SUPPORT_EMAIL"], false);
            
            var rv = new ReportViewer();
            rv.LocalReport.Refresh();
            // Lets the report show images referenced by path or URL instead of embedded in it.
            rv.LocalReport.EnableExternalImages = true;
            rv.LocalReport.EnableHyperlinks = true;
            rv.LocalReport.ReportPath = ConfigurationManager.AppSettings["INCIDENT_REPORT_RDLC"];
            rv.LocalReport.DataSources.Add(incidentReportSource);
            rv.LocalReport.DataSources.Add(incidentImagesSource);
            rv.LocalReport.DataSources.Add(incidentAVSource);

            rv.LocalReport.SetParameters(parameters);
            
            // Render("PDF") returns the whole document as bytes; the MemoryStream wraps them at
            // position 0 and belongs to the caller.
            return new MemoryStream(rv.LocalReport.Render("PDF"));
        }
        
        /// <summary>
        /// Reads NewIncidentReportModel data and renders the file named by
        /// NEW_INCIDENT_REPORT_RDLC; the datasets and parameters are the same as in the other
        /// overload.
        /// </summary>
        public static Stream GenerateIncidentReport(NewIncidentReportModel incident)
        {
            var incidents = new List<NewIncidentReportModel>() { incident };
            var incidentImages = incident.GetImagesForReport();
            ReportDataSource incidentReportSource =
            new ReportDataSource("DSIncidents", incidents);
            ReportDataSource incidentImagesSource =
            new ReportDataSource("DSImages", incidentImages);
            ReportDataSource incidentAVSource =
            new ReportDataSource("DSAudioVideo", incident.GetVideoAndAudioForReport());

            ReportParameter[] parameters = new ReportParameter[2];

            //Adding Parameters
            parameters[0] = new ReportParameter("ProductLogo", ConfigurationManager.AppSettings["PRODUCT_LOGO"], false);
            parameters[1] = new ReportParameter("ProductSupportEmail", ConfigurationManager.AppSettings["PRODUCT_SUPPORT_EMAIL"], false);

            var rv = new ReportViewer();
            rv.LocalReport.Refresh();
            rv.LocalReport.EnableExternalImages = true;
            rv.LocalReport.EnableHyperlinks = true;
            rv.LocalReport.ReportPath = ConfigurationManager.AppSettings["NEW_INCIDENT_REPORT_RDLC"];
            rv.LocalReport.DataSources.Add(incidentReportSource);
            rv.LocalReport.DataSources.Add(incidentImagesSource);
            rv.LocalReport.DataSources.Add(incidentAVSource);

            rv.LocalReport.SetParameters(parameters);

            return new MemoryStream(rv.LocalReport.Render("PDF"));
        }
    }
}
