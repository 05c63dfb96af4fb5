/*
 * Builds a permit-to-work PDF by turning a permit record into HTML fragments, pairing each
 * fragment with a template placeholder name, and handing the list to PdfDocumentGenerator together
 * with an executable path and an HTML template. ExportPtwPDF is the driver: it renders the banner,
 * users involved, dynamic check sections, history entries, extensions and closure checks, and
 * calls private formatters for each block. Those formatters share no state; they read only their
 * arguments and the configured not-available text. ExportPtwPDFAsByteArray rebuilds the grouping
 * input from the permit, calls ExportPtwPDF, reads the produced file back as bytes and uploads it.
 */
namespace IncidentReporter.API.Helpers
{
    using DocumentService.Pdf;
    using DocumentService.Pdf.Models;
    using IncidentReporter.DAL.Helpers;
    using IncidentReporter.DAL.Models;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    public class ExportPtwPDFHelper
    {
        /// <summary>
        /// Text shown wherever a value is missing. It is read once from app settings when the class
        /// is first used, so a change to DEFAULT_NA_VALUE needs a restart. Some fields in
        /// ExportPtwPDF re-read the same key on each call instead.
        /// </summary>
        private static readonly string DefaultNaValue = ConfigurationManager.AppSettings["DEFAULT_NA_VALUE"];

        /// <summary>
        /// Writes the PDF to outputAbsoluteFilePath and returns nothing. timeZone must be a system
        /// time zone id, because FindSystemTimeZoneById throws for an unknown id whenever a start
        /// or end time is set. userExistsData must not be null, since its flags are always read.
        /// ptwOrgPreference is optional; when it is null, the users-involved rows are left out.
        /// </summary>
        public static void ExportPtwPDF(PermitToWorkExportDBO ptw, string organisationBannerRelativePath, string organisationName, string outputAbsoluteFilePath, string templateFile, string timeZone, UserExistsInSiteAndCompanyDBO userExistsData, List<JobTypeSectionsDTO> sectionsGroupedByJobType, PtwPreferences ptwOrgPreference = null)
        {
            // Both the PDF tool and the template are resolved under API_BASE_FOLDER. Path.Combine
            // returns the second part unchanged if it is already rooted.
            var basepath = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
            var physicalExecutablePath = ConfigurationManager.AppSettings["EXPORT_PDF_EXECUTABLE_FILEPATH"];
            var executablePath = Path.Combine(basepath, physicalExecutablePath);
            // templateFile is a name relative to the Templates folder under the base folder. It is
            // not a full path.
            var physicalTemplatePath = "Templates/" + templateFile;
            var templatePath = Path.Combine(basepath, physicalTemplatePath);
            var productLogo = ConfigurationManager.AppSettings["PRODUCT_LOGO"];

            var mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];
            var bannerHtml = string.Empty;

            // With a banner path, the banner is a clickable image. The URL is built by appending
            // the relative path directly to MEDIA_SERVER_URL, so any separator between them must
            // come from one of the two values.
            if (!string.IsNullOrWhiteSpace(organisationBannerRelativePath))
            {
                var bannerUrl = HtmlEncode(string.Format("{0}{1}", mediaServerUrl, organisationBannerRelativePath));
                bannerHtml = "<a href='" + bannerUrl + "' target='_blank'><img src='" + bannerUrl + "' alt='Organisation Banner'></a>";
            }
            else
            {
                // Without a banner, the encoded organisation name is used as a heading, so the
                // placeholder is never left empty.
                bannerHtml = string.Format("<h2>{0}</h2>", HtmlEncode(organisationName));
            }

            var usersInvolvedData = new StringBuilder();
            var otherUsersInvolvedData = new StringBuilder();

            // Names are de-duplicated and blanks dropped before joining. For example, users shown
            // as "Ann", "", "Ann" and "Raj" render as "Ann, Raj". A null or empty list gives an
            // empty string.
            var usersInvolvedNames = ptw.PtwUsersInvolved != null && ptw.PtwUsersInvolved.Any() ? string.Join(", ", ptw.PtwUsersInvolved.Select(u => u.UserDisplayName).Where(name => !string.IsNullOrEmpty(name)).Distinct()) : "";
            var otherUsersInvolvedNames = ptw.PtwOtherUsersInvolved != null && ptw.PtwOtherUsersInvolved.Any() ? string.Join(", ", ptw.PtwOtherUsersInvolved.Select(u => u.WorkerName).Where(name => !string.IsNullOrEmpty(name)).Distinct()) : "";

            // The rows are emitted only when the preference flag is exactly true. Otherwise both
            // builders stay empty, and the PtwUsersInvolved and PtwOtherUsersInvolved placeholders
            // later receive empty strings.
            if (ptwOrgPreference != null && ptwOrgPreference.EnableUserInvolvedAssociation == true)
            {
                usersInvolvedData.Append(string.Format("<tr><td class='key'>Users involved</td><td class='value'>{0}</td></tr>", HtmlEncode(usersInvolvedNames)));
                otherUsersInvolvedData.Append(string.Format("<tr><td class='key'>Other users involved</td><td class='value'>{0}</td></tr>", HtmlEncode(otherUsersInvolvedNames)));
            }

            var dynamicSections = new StringBuilder();
            // Flattens every job type's sections and merges the checks of same-named sections into
            // one list keyed by section name. GroupBy guarantees ToDictionary sees each name once.
            var sectionNameToChecksMap = sectionsGroupedByJobType
                .SelectMany(jobTypeGroup => jobTypeGroup.Sections)
                .GroupBy(section => section.SectionName)
                .ToDictionary(
                    group => group.Key,
                    group => group.SelectMany(s => s.Checks).ToList()
                );
            // Sections are rendered in the permit's own order, each under an h4 with its encoded
            // name. All of them go into the single DynamicSections placeholder.
            foreach (var section in ptw.PermitToWorkChecks)
            {
                dynamicSections.AppendFormat("<h4>{0}</h4>", HtmlEncode(section.SectionName));

                // Check if any check in the section is of type "matrix" or SectionTypes.Matrix
                var sectionData = string.Empty;
                // A section is treated as a matrix if any check has type "matrix" (case-sensitive)
                // or the section type says so. In the second case the section may have no matrix
                // check, and FormatMatrixSection then returns a message string instead of a table.
                var isMatrixSection = section.Checks.Any(c => c.Type == "matrix") ||
                                      section.SectionType == SectionTypes.Matrix;

                if (isMatrixSection)
                {
                    sectionData = FormatMatrixSection(section);
                }
                else
                {
                    sectionData = FormatSectionContent(section, mediaServerUrl);
                }

                dynamicSections.Append(sectionData);
            }
            // The header cell and the value cell are set together, so the template's department
            // column either appears fully or not at all.
            var departmentRow = string.Empty;
            var departmentName = string.Empty;

            if (!string.IsNullOrWhiteSpace(ptw.DepartmentName))
            {
                departmentRow = "<th>Department</th>";
                departmentName = string.Format("<td>{0}</td>", HtmlEncode(ptw.DepartmentName));
            }

            // Each entry maps a template placeholder to ready-made HTML. Text fields are
            // HTML-encoded, with the NA text substituted for null. Start and end dates are
            // formatted as stored with PTW_PDF_DATE_FORMAT, while the requested, issued, approved
            // and reviewed timestamps are first converted with TimeConverter.LocalTime and then
            // formatted with DATE_FORMAT. The four display-name fields get no NA fallback, so a
            // null name yields null Content. The location link is built only when both latitude
            // and longitude are present.
            var ptwFields = new List<ContentMetaData>()
            {
                new ContentMetaData() { Placeholder = "JobTypeName", Content = HtmlEncode(ptw.JobTypeNames ?? DefaultNaValue) },
                new ContentMetaData() { Placeholder = "DocumentNumber", Content = HtmlEncode(ptw.DocumentNumber ?? DefaultNaValue) },
                new ContentMetaData() { Placeholder = "SiteName", Content = HtmlEncode(ptw.SiteName ?? DefaultNaValue) },
                new ContentMetaData() { Placeholder = "CompanyName", Content = HtmlEncode(ptw.CompanyName ?? DefaultNaValue) },
                new ContentMetaData() { Placeholder = "RequestedByName", Content = HtmlEncode(ptw.RequestedByName ?? DefaultNaValue) },
                new ContentMetaData() { Placeholder = "WorkLocation", Content = HtmlEncode(ptw.WorkLocation ?? DefaultNaValue) },
                new ContentMetaData() { Placeholder = "ScopeOfWork", Content = HtmlEncode(ptw.ScopeOfWork ?? DefaultNaValue) },
                new ContentMetaData() { Placeholder = "PermitToWorkStartDate", Content = ptw.PermitToWorkStartDate?.ToString(ConfigurationManager.AppSettings["PTW_PDF_DATE_FORMAT"]) ?? ConfigurationManager.AppSettings["DEFAULT_NA_VALUE"] },
                new ContentMetaData() { Placeholder = "PermitToWorkEndDate",Content = ptw.PermitToWorkEndDate?.ToString(ConfigurationManager.AppSettings["PTW_PDF_DATE_FORMAT"]) ?? ConfigurationManager.AppSettings["DEFAULT_NA_VALUE"]},
                new ContentMetaData() { Placeholder = "PtwStartTime",Content =  ptw.PtwStartTime.HasValue ? ConvertToLocalTime(DateTime.UtcNow,ptw.PtwStartTime.Value,TimeZoneInfo.FindSystemTimeZoneById(timeZone)).ToString(ConfigurationManager.AppSettings["PTW_TIME_FORMAT"]) :  ConfigurationManager.AppSettings["DEFAULT_NA_VALUE"]},
                new ContentMetaData() { Placeholder = "PtwEndTime", Content = ptw.PtwEndTime.HasValue ? ConvertToLocalTime(DateTime.UtcNow,ptw.PtwEndTime.Value,TimeZoneInfo.FindSystemTimeZoneById(timeZone)).ToString(ConfigurationManager.AppSettings["PTW_TIME_FORMAT"]) : ConfigurationManager.AppSettings["DEFAULT_NA_VALUE"] },
                new ContentMetaData() { Placeholder = "NoOfWorkers", Content = ptw.NoOfWorkers?.ToString() ?? DefaultNaValue },
                new ContentMetaData() { Placeholder = "ToolsUsed", Content = HtmlEncode(ptw.ToolsUsed ?? DefaultNaValue) },
                new ContentMetaData() { Placeholder = "WorkDescription", Content =  HtmlEncode(ptw.WorkDescription ?? DefaultNaValue) },
                new ContentMetaData() { Placeholder = "ReferencePermitNumber", Content = HtmlEncode(ptw.ReferencePermitNumber ?? DefaultNaValue) },
                new ContentMetaData() { Placeholder = "RequestedByName", Content = HtmlEncode(ptw.RequestedByName ?? DefaultNaValue) },
                new ContentMetaData() { Placeholder = "IssuedByName", Content = HtmlEncode(ptw.IssuedByName ?? DefaultNaValue) },
                new ContentMetaData() { Placeholder = "ApprovedByName", Content = HtmlEncode(ptw.ApprovedByName ?? DefaultNaValue) },
                new ContentMetaData() { Placeholder = "ReviewedByName", Content = HtmlEncode(ptw.ReviewedByName ?? DefaultNaValue) },
                new ContentMetaData() { Placeholder = "RequestedOn", Content = ptw.RequestedOn.HasValue ? TimeConverter.LocalTime(ptw.RequestedOn.Value, timeZone).ToString(ConfigurationManager.AppSettings["DATE_FORMAT"]) : DefaultNaValue },
                new ContentMetaData() { Placeholder = "IssuedOn", Content = ptw.IssuedOn.HasValue ? TimeConverter.LocalTime(ptw.IssuedOn.Value, timeZone).ToString(ConfigurationManager.AppSettings["DATE_FORMAT"]) : DefaultNaValue },
                new ContentMetaData() { Placeholder = "ApprovedOn", Content = ptw.ApprovedOn.HasValue ? TimeConverter.LocalTime(ptw.ApprovedOn.Value, timeZone).ToString(ConfigurationManager.AppSettings["DATE_FORMAT"]) : DefaultNaValue },
                new ContentMetaData() { Placeholder = "ReviewedOn", Content = ptw.ReviewedOn.HasValue ? TimeConverter.LocalTime(ptw.ReviewedOn.Value, timeZone).ToString(ConfigurationManager.AppSettings["DATE_FORMAT"]) : DefaultNaValue },
                new ContentMetaData() { Placeholder = "RequestedByMobileNumber", Content = HtmlEncode(ptw.RequestedByMobileNumber ?? DefaultNaValue) },
                new ContentMetaData() { Placeholder = "IssuedByMobileNumber", Content = HtmlEncode(ptw.IssuedByMobileNumber ?? DefaultNaValue) },
                new ContentMetaData() { Placeholder = "ApprovedByMobileNumber", Content = HtmlEncode(ptw.ApprovedByMobileNumber ?? DefaultNaValue) },
                new ContentMetaData() { Placeholder = "ReviewedByMobileNumber", Content = HtmlEncode(ptw.ReviewedByMobileNumber ?? DefaultNaValue) },
                new ContentMetaData() { Placeholder = "OrganisationBanner", Content = bannerHtml ?? "" },
                new ContentMetaData() { Placeholder = "PtwProductLogo", Content = productLogo ?? "" },
                new ContentMetaData() { Placeholder = "PtwUsersInvolved", Content = !string.IsNullOrWhiteSpace(usersInvolvedData.ToString()) ? usersInvolvedData.ToString() : ""},
                new ContentMetaData() { Placeholder = "PtwOtherUsersInvolved", Content = !string.IsNullOrWhiteSpace(otherUsersInvolvedData.ToString()) ? otherUsersInvolvedData.ToString() : ""},
                new ContentMetaData() { Placeholder = "PermitToWorkUId", Content = ptw.PermitToWorkUId?.ToString() ?? DefaultNaValue },
                new ContentMetaData()
                {
                    Placeholder = "Location",
                    Content = ptw.Latitude != null && ptw.Longitude != null
                        ? string.Format(
                            "<a href='https://www.google.com/maps/search/?api=1&query={0},{1}' target='_blank'>View on Google Maps</a>",
                            ptw.Latitude.Value, ptw.Longitude.Value)
                        : DefaultNaValue
                },
                new ContentMetaData() { Placeholder = "DynamicSections", Content = dynamicSections.ToString() },
                new ContentMetaData() { Placeholder = "RequesterDisplayName", Content = HtmlEncode(ptw.RequesterDisplayName) },
                new ContentMetaData() { Placeholder = "IssuerDisplayName", Content = HtmlEncode(ptw.IssuerDisplayName) },
                new ContentMetaData() { Placeholder = "ApproverDisplayName", Content = HtmlEncode(ptw.ApproverDisplayName) },
                new ContentMetaData() { Placeholder = "ReviewerDisplayName", Content = HtmlEncode(ptw.ReviewerDisplayName) },
                new ContentMetaData() { Placeholder = "DepartmentRow", Content = departmentRow ?? ""},
                new ContentMetaData() { Placeholder = "DepartmentName", Content = departmentName ?? "" }
            };

            // Stays empty unless there are history entries. An empty result makes the PtwHistory
            // placeholder fall back to the literal "NA" rather than the configured value.
            var ptwHistoryContent = string.Empty;
            var historySb = new StringBuilder();

            // Each history entry can add one table row: date, modifier and comment, followed by a
            // final cell for its attachments.
            if (ptw.WorkPermitHistory != null && ptw.WorkPermitHistory.Any())
            {
                foreach (var comment in ptw.WorkPermitHistory)
                {
                    bool containsHistoryData = false;
                    // CreatedOn is read with .Value, so every history entry must carry a creation
                    // time or this line throws InvalidOperationException.
                    var formattedCreatedDateTime = TimeConverter.LocalTime(comment.CreatedOn.Value, timeZone).ToString(ConfigurationManager.AppSettings["DATE_FORMAT"]);
                    // The row and its last cell are opened only for entries with a non-blank
                    // comment. containsHistoryData records this so that the closing tags further
                    // down match.
                    if (!string.IsNullOrWhiteSpace(comment.Comments))
                    {
                        containsHistoryData = true;
                        historySb.Append("<tr>");
                        historySb.Append(string.Format("<td>{0}</td><td>{1}</td><td>{2}</td><td>", formattedCreatedDateTime, HtmlEncode(comment.ModifiedByName), HtmlEncode(comment.Comments)));
                    }

                    // Attachment markup is appended whether or not a row was opened above. It
                    // therefore lands inside the open cell only when the entry has a comment.
                    if (comment.PtwHistoryAttachments != null && comment.PtwHistoryAttachments.Any())
                    {
                        // Attachments are sorted into buckets by comparing their type name with
                        // the enum member names. Each URL is the media server prefix plus the
                        // stored path, with every backslash turned into a forward slash. For
                        // example, "uploads\a.mp3" becomes "uploads/a.mp3". Types matching none of
                        // the four names are not rendered.
                        var audioFiles = comment.PtwHistoryAttachments
                            .Where(a => a.AttachmentTypeName == AttachmentTypeDBO.Audio.ToString())
                            .Select(a => string.Format("{0}{1}", mediaServerUrl, a.Path).Replace("\\", "/"))
                            .ToList();

                        var videoFiles = comment.PtwHistoryAttachments
                            .Where(a => a.AttachmentTypeName == AttachmentTypeDBO.Video.ToString())
                            .Select(a => string.Format("{0}{1}", mediaServerUrl, a.Path).Replace("\\", "/"))
                            .ToList();

                        var imageFiles = comment.PtwHistoryAttachments
                            .Where(a => a.AttachmentTypeName == AttachmentTypeDBO.Image.ToString())
                            .Select(a => string.Format("{0}{1}", mediaServerUrl, a.Path).Replace("\\", "/"))
                            .ToList();

                        var otherFiles = comment.PtwHistoryAttachments
                            .Where(a => a.AttachmentTypeName == AttachmentTypeDBO.File.ToString())
                            .Select(a => string.Format("{0}{1}", mediaServerUrl, a.Path).Replace("\\", "/"))
                            .ToList();

                        // Audio, video and other files appear as numbered links inside one div.
                        // Each kind counts from 1 on its own, giving labels such as "Audio 1",
                        // "Audio 2" and "Video 1".
                        historySb.Append("<div>");
                        // Link for Audio file
                        if (audioFiles != null && audioFiles.Any())
                        {
                            // The post-increment in the append uses the current number and then
                            // advances it, so the first link reads 1.
                            int audioIndex = 1;
                            foreach (var audio in audioFiles)
                            {
                                historySb.Append("<a href='" + HtmlEncode(audio) + "' class='history-audio-video-file' target='_blank'>Audio " + audioIndex++ + "</a>");
                            }
                        }

                        // Link for Video file
                        if (videoFiles != null && videoFiles.Any())
                        {
                            int videoIndex = 1;
                            foreach (var video in videoFiles)
                            {
                                historySb.Append("<a href='" + HtmlEncode(video) + "' class='history-audio-video-file' target='_blank'>Video " + videoIndex++ + "</a>");
                            }
                        }

                        // Link for File
                        if (otherFiles != null && otherFiles.Any())
                        {
                            int fileIndex = 1;
                            foreach (var file in otherFiles)
                            {
                                historySb.Append("<a href='" + HtmlEncode(file) + "' class='history-audio-video-file' target='_blank'>File " + fileIndex++ + "</a>");
                            }
                        }
                        historySb.Append("</div>");

                        // Images
                        historySb.Append("<div class='image-grid-container'>");
                        // Images are rendered after the links in their own grid div. Each image is
                        // wrapped in a link to the same URL, and its alt text carries its
                        // position, for example "Image - 2".
                        if (imageFiles != null && imageFiles.Any())
                        {
                            int imageIndex = 1;
                            foreach (var image in imageFiles)
                            {
                                historySb.Append(string.Format("<a href='{0}' target='_blank'><img src='{1}' alt='Image - {2}' class='image-grid' /></a>",HtmlEncode(image), HtmlEncode(image),imageIndex++));
                            }
                        }
                        historySb.Append("</div>");
                    }

                    // Closes the row only if it was opened for this entry, which keeps the tags
                    // balanced for entries that have attachments but no comment.
                    if (containsHistoryData)
                    {
                        historySb.Append("</td></tr>");
                    }
                }

                // All entries are concatenated into one string of table rows for the template's
                // history table.
                ptwHistoryContent = historySb.ToString();
            }

            // Added after the main list because the history markup is only known at this point.
            ptwFields.Add(new ContentMetaData { Placeholder = "PtwHistory", Content = string.IsNullOrWhiteSpace(ptwHistoryContent) ? "NA" : ptwHistoryContent });

            // Each flag is the string "true" or "false". A role counts as existing if either its
            // site-level flag or its same-company flag is set.
            var userExistsFields = new List<ContentMetaData>()
            {
                new ContentMetaData() {Placeholder = "IssuerExistsFlag",Content=userExistsData.IssuerExists || userExistsData.IssuerExistsInSameCompany ? "true":"false"},
                new ContentMetaData() {Placeholder = "ApproverExistsFlag",Content=userExistsData.ApproverExists || userExistsData.ApproverExistsInSameCompany ? "true":"false"},
                new ContentMetaData() {Placeholder = "ReviewerExistsFlag",Content=userExistsData.ReviewerExists || userExistsData.ReviewerExistsInSameCompany ? "true":"false"},
            };
            ptwFields.AddRange(userExistsFields);

            // Each section is also exposed under its own name as a placeholder. It always uses the
            // non-matrix formatter, even for sections that DynamicSections rendered as matrices.
            foreach (var section in ptw.PermitToWorkChecks)
            {
                ptwFields.Add(new ContentMetaData() { Placeholder = section.SectionName, Content = FormatSectionContent(section, mediaServerUrl) });
            }

            // Add extension details if the PTW has been extended
            if (ptw.Extensions != null && ptw.Extensions.Any())
            {
                // Extensions are rendered only when the list is non-empty. Otherwise the
                // placeholder is set to an empty string, so the template still receives a value.
                ptwFields.Add(new ContentMetaData() { Placeholder = "Extensions", Content = FormatExtensionContent(ptw, timeZone, userExistsData) });
            }
            else
            {
                ptwFields.Add(new ContentMetaData() { Placeholder = "Extensions", Content = string.Empty });
            }

            //Permit to work closure details added
            if (ptw.PermitToWorkStatus == WorkPermitStatus.Closed && ptw.PtwClosureChecks != null && ptw.PtwClosureChecks.Any())
            {
                // Add section header "Permit To Work Closure"
                StringBuilder closureContent = new StringBuilder();
                // The closure block is filled only for a closed permit that has at least one
                // closure check. In every other case the placeholder is set to an empty string.
                closureContent.AppendFormat("<h4>{0}</h4>", "Permit To Work Closure");

                // Format the closure checks content
                var formattedClosureContent = FormatClosureSectionContent(ptw.PtwClosureChecks);

                // Append the formatted closure content
                closureContent.Append(formattedClosureContent);

                // The header and the table are joined into one fragment under PtwClosureSections.
                ptwFields.Add(new ContentMetaData() { Placeholder = "PtwClosureSections", Content = closureContent.ToString() });
            }
            else
            {
                ptwFields.Add(new ContentMetaData() { Placeholder = "PtwClosureSections", Content = string.Empty });
            }

            // Generation happens only after every placeholder has been added, so the field list
            // must be complete by this point.
            PdfDocumentGenerator.GeneratePdfByTemplate(executablePath, templatePath, ptwFields, outputAbsoluteFilePath);
        }


        /// <summary>
        /// Lays out a section's checks in a table of up to four cells per row, then adds an
        /// attachments table. The result feeds both the DynamicSections fragment and the
        /// per-section placeholders.
        /// </summary>
        private static string FormatSectionContent(PermitToWorkSection section, string mediaServerUrl)
        {
            var sb = new StringBuilder();

            // Determine the number of columns based on the number of checks (max 4 checks per section)
            int checkCount = section.Checks?.Count ?? 0;
            // Columns equal the number of checks, capped at four and at least one. So 0 checks
            // give 1 column, 2 give 2, 3 give 3, and 7 give 4.
            int columnCount = Math.Max(1, checkCount > 3 ? 4 : checkCount);

            // Cells share the row width equally. With 3 columns each cell is 100/3 ≈ 33.33%.
            double cellWidth = 100.0 / columnCount; // Each cell's width as a percentage

            // Start the table for Checks
            sb.Append("<table class='section-table'>");

            // Add checks in table rows, utilizing cell width based on the number of checks
            for (int i = 0; i < checkCount; i++)
            {
                // Start a new row after every 'columnCount' checks
                if (i % columnCount == 0)
                {
                    // With 6 checks and 4 columns, a row opens at i = 0 and again at i = 4. The
                    // first row closes at i = 3 because (3+1) % 4 == 0, and the second closes at i
                    // = 5 because that is the last check. With 0 checks the table has no rows.
                    sb.Append("<tr>");
                }

                var check = section.Checks[i];
                sb.Append(string.Format("<td style='width: {0}%;'>", cellWidth)); // Set the width for each cell

                // Handle different check types
                if (string.Equals(check.Type, "checkbox", StringComparison.OrdinalIgnoreCase))
                {
                    // A checkbox counts as ticked only when its value's text is exactly "1". It is
                    // drawn as a disabled input, so the PDF shows its state without allowing
                    // edits.
                    bool isChecked = check.Value?.ToString() == "1";
                    sb.AppendFormat("{0} <input type='checkbox' {1} disabled>", HtmlEncode(check.Check), isChecked ? "checked='checked'" : "");
                }
                else if (string.Equals(check.Type, "signature", StringComparison.OrdinalIgnoreCase) || string.Equals(check.Type, "signature with approval", StringComparison.OrdinalIgnoreCase))
                {
                    string signatureConfig = string.Empty;
                    // Signature text appears only when a signer name is present. Otherwise the
                    // cell shows the NA text after the check label.
                    if (!string.IsNullOrWhiteSpace(check.SignatureConfiguration?.SignedUserName))
                    {
                        signatureConfig = string.Format("Signed by {0} at {1}.",
                            HtmlEncode(check.SignatureConfiguration.SignedUserName),
                            HtmlEncode(check.SignatureConfiguration.SignedDateAndTime));
                    }
                    sb.AppendFormat("{0}: {1}", HtmlEncode(check.Check), !string.IsNullOrWhiteSpace(signatureConfig) ? signatureConfig : DefaultNaValue);
                }
                else
                {
                    // Every other type goes through ResolvePtwCheckValue. Its result is encoded
                    // because the value can come from user input.
                    var resolvedValue = ResolvePtwCheckValue(check.Type, check.Value?.ToString(), check.CheckOptions);
                    sb.AppendFormat("<strong>{0}</strong>: {1}", HtmlEncode(check.Check), HtmlEncode(resolvedValue));
                }


                sb.Append("</td>");

                // End row if it's the last check in the row or if it's the last check
                if ((i + 1) % columnCount == 0 || i == checkCount - 1)
                {
                    // A row closes either when it holds columnCount cells or at the last check.
                    // This keeps the final partial row closed, for example the third row when
                    // there are 9 checks.
                    sb.Append("</tr>");
                }
            }

            sb.Append("</table>");

            // Add attachments in a separate table
            if (section.SectionFiles != null && section.SectionFiles.Any())
            {
                // The attachments table is added only when the section has files. Images all go
                // into one grid cell, and every other file gets its own row below it.
                sb.Append("<table class='attachments'>");
                sb.Append("<tr><th>Attachments</th></tr>");

                // First, display all images in a grid layout
                sb.Append("<tr><td>");
                sb.Append("<div class='image-grid-container'>");

                // The first pass over the files picks out images, compared against "image"
                // regardless of case.
                foreach (var file in section.SectionFiles)
                {
                    // The URL is the media server prefix plus the stored value, with backslashes
                    // turned into forward slashes across the whole string.
                    var fileUrl = string.Format("{0}{1}", mediaServerUrl, file.Value).Replace("\\", "/");

                    // Check if the file type is an image
                    if (string.Equals(file.FileType, "image", StringComparison.OrdinalIgnoreCase))
                    {
                        // Display the image in a grid
                        sb.AppendFormat("<a href='{0}' target='_blank'><img src='{0}' alt='Image' class='section-img'></a>", HtmlEncode(fileUrl));
                        
                    }
                }

                sb.Append("</div>");
                sb.Append("</td></tr>");  // End of the first row for images

                // Now, display other attachments (videos, files) below the images
                foreach (var file in section.SectionFiles)
                {
                    // The second pass renders everything that is not an image, in the same order
                    // as the files list.
                    var fileUrl = string.Format("{0}{1}", mediaServerUrl, file.Value).Replace("\\", "/");

                    // If it's not an image (video, audio, etc.), show a clickable link
                    if (!string.Equals(file.FileType, "image", StringComparison.OrdinalIgnoreCase))
                    {
                        sb.Append("<tr><td>");
                        // The link text is the last segment of the URL taken by Path.GetFileName.
                        // For example, "docs/permit.pdf" shows as "permit.pdf".
                        sb.AppendFormat("<a href='{0}' target='_blank' class='attachment-link'>{1}</a>", HtmlEncode(fileUrl), HtmlEncode(Path.GetFileName(fileUrl)));
                        sb.Append("</td></tr>");
                    }
                }

                sb.Append("</table>");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Converts a stored check value into display text according to the check type. It returns
        /// the NA text for blank input and falls back to the raw value when no rule applies.
        /// </summary>
        private static string ResolvePtwCheckValue(string checkType, string value, List<CheckOption> checkOptions)
        {
            // A blank value wins over every type rule, so even a radio with options shows NA when
            // nothing was stored.
            if (string.IsNullOrWhiteSpace(value))
            {
                return DefaultNaValue;
            }

            // Without a type there is no rule to apply, so the value is shown as stored.
            if (string.IsNullOrWhiteSpace(checkType))
            {
                return value;
            }

            // The type is normalised by CheckValueProcessor and lower-cased before matching, so
            // the comparisons below are case-insensitive.
            var type = CheckValueProcessor.NormalizeCheckType(checkType).ToLowerInvariant();
            // For date, time and datetime, "0" means unset and shows the NA text. Any other value
            // is formatted by the matching CheckValueProcessor method.
            if (type == "date")
            {
                if (value == "0")
                {
                    return DefaultNaValue;
                }

                return CheckValueProcessor.FormatDate(value);
            }

            if (type == "time")
            {
                if (value == "0")
                {
                    return DefaultNaValue;
                }

                return CheckValueProcessor.FormatTime(value);
            }

            if (type == "datetime")
            {
                if (value == "0")
                {
                    return DefaultNaValue;
                }

                return CheckValueProcessor.FormatDateTime(value);
            }

            // A radio value is first matched against option ids by their text form. For example,
            // value "12" picks the option whose OptionId is 12 and shows its OptionText. Options
            // with blank text fall through to the Yes/No mapping.
            if (type == "radio")
            {
                if (checkOptions != null && checkOptions.Any())
                {
                    // If several options share an id, FirstOrDefault takes the first one.
                    var matchedOption = checkOptions.FirstOrDefault(o => o.OptionId.ToString() == value);
                    if (matchedOption != null && !string.IsNullOrWhiteSpace(matchedOption.OptionText))
                    {
                        return matchedOption.OptionText;
                    }
                }

                // With no matching option, "1" reads as Yes and "0" as No. Any other value is
                // returned unchanged.
                if (value == "1")
                {
                    return "Yes";
                }

                if (value == "0")
                {
                    return "No";
                }

                if (value == "0")
                {
                    return DefaultNaValue;
                }

                return value;
            }

            // Select values are resolved by CheckValueProcessor using the original, un-normalised
            // type. A blank result becomes the NA text.
            if (type == "select")
            {
                var resolved = CheckValueProcessor.ResolveCheckValueByType(checkType, value);
                if (!string.IsNullOrWhiteSpace(resolved))
                {
                    return resolved;
                }

                return DefaultNaValue;
            }

            // This is reached only when the raw type normalises to checkbox but does not equal
            // "checkbox" ignoring case. Exact matches are handled before this method is called.
            if (type == "checkbox")
            {
                var resolved = CheckValueProcessor.ResolveCheckValueByType(checkType, value);
                if (!string.IsNullOrWhiteSpace(resolved))
                {
                    return resolved;
                }

                return DefaultNaValue;
            }

            // The value is known to be non-blank here, so any other type shows its raw value.
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            return DefaultNaValue;
        }

        // Function to format matrix section content
        private static string FormatMatrixSection(PermitToWorkSection section)
        {
            // An absent or empty check list produces a plain message string instead of a table,
            // and that message is inserted into the PDF as is.
            var checks = section.Checks;
            if (checks == null || !checks.Any())
            {
                return "No data available";
            }

            // Only the first check typed "matrix" is used. Its value must be a JSON array of
            // MatrixValue, and JsonConvert throws on malformed JSON.
            var matrixCheck = checks.FirstOrDefault(c => c.Type == "matrix");
            if (matrixCheck == null || string.IsNullOrWhiteSpace(matrixCheck.Value?.ToString()))
            {
                return "Matrix data missing";
            }

            // Deserialize the CheckValue (list of MatrixValue) from JSON string
            List<MatrixValue> matrixValues = JsonConvert.DeserializeObject<List<MatrixValue>>(matrixCheck.Value.ToString());

            // Access CheckConfiguration instead of Checks
            var checkConfig = matrixCheck.CheckConfiguration;  // This is a CheckConfiguration object

            // Both axis lists must be present before either renderer runs. A missing one yields a
            // message string instead of a table.
            if (checkConfig == null || checkConfig.columnItems == null || checkConfig.rowItems == null)
            {
                return "Invalid matrix configuration";
            }

            // Separate StartTime Free Text (first case) and Remaining Free Texts (second case)
            var startTimeFreeText = checks.FirstOrDefault(c => c.Type == "freetext" && c.Check == "StartTime");
            // A free-text check named exactly "StartTime" with a non-blank value selects the
            // inline layout. Otherwise the layout with free text above the table is used.
            var startTimeValue = startTimeFreeText?.Value?.ToString();

            // Determine if we're rendering StartTime inside the table (first case) or above the table (second case)
            if (!string.IsNullOrWhiteSpace(startTimeValue))
            {
                // In this layout the start time takes the first data row's header, and the other
                // free-text checks are not shown.
                return RenderMatrixWithStartTime(checkConfig.columnItems, checkConfig.rowItems, matrixValues, startTimeValue);
            }

            // The full check list is passed on so that the renderer can pull out the free-text
            // entries itself.
            return RenderMatrixWithFreeTextAboveTable(checkConfig.columnItems, checkConfig.rowItems, matrixValues, checks);
        }

        // First case: Render Matrix with StartTime inline within the table
        private static string RenderMatrixWithStartTime(List<string> columnItems, List<string> rowItems, List<MatrixValue> values, string startTimeValue)
        {
            // rowItems supply the header row and columnItems supply the row labels. Each cell is
            // looked up by X (column item index) and Y (cell index within the row).
            var sb = new StringBuilder();
            sb.Append("<table class='section-table'>");

            // Add headers (row items)
            sb.Append("<tr>");
            // The header has one cell per row item, so the table is rowItems.Count columns wide.
            foreach (var row in rowItems)
            {
                sb.AppendFormat("<th>{0}</th>", HtmlEncode(row));
            }
            sb.Append("</tr>");

            // Add StartTime in the first column (above the matrix)
            if (!string.IsNullOrWhiteSpace(startTimeValue))
            {
                // This row stands in for column item 0. Its header is the start time, and its
                // cells take the values with X = 0.
                sb.Append("<tr>");
                sb.AppendFormat("<th>{0}</th>", HtmlEncode(startTimeValue));  // Display StartTime inline with the matrix
                // Each data row has rowItems.Count - 1 cells plus its header. For example,
                // rowItems ["Gas","O2","CO"] give cells for Y = 0 and Y = 1 under "O2" and "CO".
                for (int y = 0; y < rowItems.Count - 1; y++)
                {
                    var val = values.FirstOrDefault(v => v.X == 0 && v.Y == y);
                    sb.AppendFormat("<td>{0}</td>", HtmlEncode(val?.Val ?? ""));
                }
                sb.Append("</tr>");
            }

            // Fill in the matrix with column items (starting from y = 1 for actual matrix data)
            for (int x = 1; x < columnItems.Count; x++)
            {
                sb.Append("<tr>");
                // Starts at x = 1 because column item 0 was replaced by the start-time row above.
                sb.AppendFormat("<th>{0}</th>", HtmlEncode(columnItems[x])); // Column headers

                // A cell with no matching value renders as empty. If several values share an X and
                // Y, the first one is shown.
                for (int y = 0; y < rowItems.Count - 1; y++)
                {
                    var val = values.FirstOrDefault(v => v.X == x && v.Y == y);
                    sb.AppendFormat("<td>{0}</td>", HtmlEncode(val?.Val ?? ""));
                }
                sb.Append("</tr>");
            }

            sb.Append("</table>");
            return sb.ToString();
        }

        // Second case: Render Matrix with other Free Texts above the table
        private static string RenderMatrixWithFreeTextAboveTable(List<string> columnItems, List<string> rowItems, List<MatrixValue> values, List<PermitToWorkCheck> checks)
        {
            // Renders the other free-text checks as full-width rows, then a matrix table that uses
            // every column item as a row label.
            var sb = new StringBuilder();

            // Get all other free text values (that are not StartTime)
            var freeTexts = checks.Where(c => c.Type == "freetext" && c.Check != "StartTime").ToList();

            // The free-text rows sit inside the same table as the matrix, which is why each one
            // spans rowItems.Count columns.
            sb.Append("<table class='section-table'>");

            // Add other free text above the matrix table
            foreach (var freeText in freeTexts)
            {
                // Free-text values are encoded. A null value shows as an empty string, not the NA
                // text.
                sb.AppendFormat("<tr><td colspan='{0}'><strong>{1}:</strong> {2}</td></tr>", rowItems.Count, HtmlEncode(freeText.Check), HtmlEncode(freeText.Value ?? ""));
            }

            // Add headers (row items)
            sb.Append("<tr>");
            // rowItems must have at least one entry, since index 0 is read directly. Together with
            // the loop below, this emits every row item as a header in order.
            sb.AppendFormat("<th>{0}</th>", HtmlEncode(rowItems[0])); // X axis

            for (int i = 1; i < rowItems.Count; i++)
            {
                sb.AppendFormat("<th>{0}</th>", HtmlEncode(rowItems[i]));
            }
            sb.Append("</tr>");

            // Fill in the matrix with column items
            for (int x = 0; x < columnItems.Count; x++)
            {
                // Unlike the start-time layout, this one begins at x = 0, so every column item
                // gets its own row.
                sb.Append("<tr>");
                sb.AppendFormat("<th>{0}</th>", HtmlEncode(columnItems[x])); // Column headers

                // The cell count per row is rowItems.Count - 1, matching the header row minus its
                // first label column.
                for (int y = 0; y < rowItems.Count - 1; y++)
                {
                    var val = values.FirstOrDefault(v => v.X == x && v.Y == y);
                    sb.AppendFormat("<td>{0}</td>", HtmlEncode(val?.Val ?? ""));
                }
                sb.Append("</tr>");
            }

            sb.Append("</table>");

            return sb.ToString();
        }

        /// <summary>
        /// Renders closure checks in two groups within one table: all non-signature checks first,
        /// then all signature checks, each laid out up to four per row. Type comparisons here are
        /// case-sensitive.
        /// </summary>
        private static string FormatClosureSectionContent(List<PtwClosureChecksDBO> closureChecks)
        {
            var sb = new StringBuilder();

            // Separate signatures from the rest
            var signatures = closureChecks.Where(c => c.Type == "signature").ToList();
            // The two groups keep their original relative order, so signatures always come after
            // the other checks however they were stored.
            var nonSignatureChecks = closureChecks.Where(c => c.Type != "signature").ToList();


            sb.Append("<table class='closure-table'>");

            // Shared by both groups. The signature group keeps the width computed for the
            // non-signature group when there was one.
            double cellWidth = 0;

            if (nonSignatureChecks.Any())
            {
                // Determine the number of columns based on the number of checks (max 4 checks per section)
                int checkCount = nonSignatureChecks?.Count ?? 0;
                // The column rule matches FormatSectionContent: at most four per row and at least
                // one.
                int columnCount = Math.Max(1, checkCount > 3 ? 4 : checkCount);

                // For example, 2 non-signature checks give 50% cells.
                cellWidth = 100.0 / columnCount; // Each cell's width as a percentage

                for (int i = 0; i < checkCount; i++)
                {

                    if (i % columnCount == 0)
                    {
                        sb.Append("<tr>");
                    }

                    sb.Append(string.Format("<td style='width: {0}%;'>", cellWidth));

                    // Closure checks use "radiobutton", while section checks use a type resolved
                    // through the normaliser. A "1" value ticks the box.
                    if (nonSignatureChecks[i].Type == "checkbox")
                    {
                        var isChecked = nonSignatureChecks[i].Value?.ToString() == "1";
                        sb.AppendFormat("{0} <input type='checkbox' {1} disabled>", HtmlEncode(nonSignatureChecks[i].Check), isChecked ? "checked='checked'" : "");
                    }
                    else if (nonSignatureChecks[i].Type == "radiobutton")
                    {
                        // "1" shows Yes, "0" shows No, and anything else shows the literal "NA"
                        // rather than the configured text.
                        var radioValue = nonSignatureChecks[i].Value?.ToString() == "1" ? "Yes" : nonSignatureChecks[i].Value?.ToString() == "0" ? "No" : "NA";
                        sb.AppendFormat("{0}: <strong>{1}</strong>", HtmlEncode(nonSignatureChecks[i].Check), radioValue);
                    }
                    else if (nonSignatureChecks[i].Type == "signature")
                    {
                        string signatureConfig = string.Empty;
                        if (!string.IsNullOrWhiteSpace(nonSignatureChecks[i].SignatureConfiguration?.SignedUserName))
                        {
                            signatureConfig = string.Format("Signed by {0} at {1} towards pending closure.",
                                HtmlEncode(nonSignatureChecks[i].SignatureConfiguration.SignedUserName),
                                HtmlEncode(nonSignatureChecks[i].SignatureConfiguration.SignedDateAndTime));
                        }
                        sb.AppendFormat("{0}: {1}", HtmlEncode(nonSignatureChecks[i].Check), !string.IsNullOrWhiteSpace(signatureConfig) ? signatureConfig : DefaultNaValue);
                    }
                    else
                    {
                        sb.AppendFormat("{0}: {1}", HtmlEncode(nonSignatureChecks[i].Check), HtmlEncode(nonSignatureChecks[i].Value ?? DefaultNaValue));
                    }
                    sb.Append("</td>");

                    // End row if it's the last check in the row or if it's the last check
                    if ((i + 1) % columnCount == 0 || i == checkCount - 1)
                    {
                        sb.Append("</tr>");
                    }
                }
            }

            // Signature rows start after the last non-signature row. Because each group closes its
            // final row, no row mixes the two groups.
            if (signatures.Any())
            {
                // Determine the number of columns based on the number of checks (max 4 checks per section)
                int checkCount = signatures?.Count ?? 0;
                int columnCount = Math.Max(1, checkCount > 3 ? 4 : checkCount);

                // With 2 non-signature checks and 5 signatures, signatures still use 50% cells in
                // rows of four. With no non-signature checks, 5 signatures get 25% cells.
                cellWidth = cellWidth > 0 ? cellWidth : 100.0 / columnCount; // Each cell's width as a percentage

                for (var i = 0; i < checkCount; i++)
                {
                    // Start a new row after every 'columnCount' checks
                    if (i % columnCount == 0)
                    {
                        sb.Append("<tr>");
                    }
                    sb.Append(string.Format("<td style='width: {0}%;'>", cellWidth));

                    if (signatures[i].Type == "checkbox")
                    {
                        var isChecked = signatures[i].Value?.ToString() == "1";
                        sb.AppendFormat("{0} <input type='checkbox' {1} disabled>", HtmlEncode(signatures[i].Check), isChecked ? "checked='checked'" : "");
                    }
                    else if (signatures[i].Type == "radiobutton")
                    {
                        var radioValue = signatures[i].Value?.ToString() == "1" ? "Yes" : signatures[i].Value?.ToString() == "0" ? "No" : "NA";
                        sb.AppendFormat("{0}: <strong>{1}</strong>", HtmlEncode(signatures[i].Check), radioValue);
                    }
                    else if (signatures[i].Type == "signature")
                    {
                        string signatureConfig = string.Empty;
                        if (!string.IsNullOrWhiteSpace(signatures[i].SignatureConfiguration?.SignedUserName))
                        {
                            signatureConfig = string.Format("Signed by {0} at {1} towards pending closure.",
                                HtmlEncode(signatures[i].SignatureConfiguration.SignedUserName),
                                HtmlEncode(signatures[i].SignatureConfiguration.SignedDateAndTime));
                        }
                        sb.AppendFormat("{0}: {1}", HtmlEncode(signatures[i].Check), !string.IsNullOrWhiteSpace(signatureConfig) ? signatureConfig : DefaultNaValue);
                    }
                    else
                    {
                        sb.AppendFormat("{0}: {1}", HtmlEncode(signatures[i].Check), HtmlEncode(signatures[i].Value ?? DefaultNaValue));
                    }
                    sb.Append("</td>");

                    // End row if it's the last check in the row or if it's the last check
                    if ((i + 1) % columnCount == 0 || i == checkCount - 1)
                    {
                        sb.Append("</tr>");
                    }
                }
            }

            sb.Append("</table>");
            return sb.ToString();
        }

        /// <summary>
        /// Builds one block per extension: an optional conditions table, followed by a table with
        /// one column per participating role showing that role's stage details. Cell text is
        /// encoded, except for the fixed Yes/No/NA markup.
        /// </summary>
        private static string FormatExtensionContent(PermitToWorkExportDBO ptw, string timeZone, UserExistsInSiteAndCompanyDBO userExistsData)
        {
            var sb = new StringBuilder();

            // Blocks follow the order of ptw.Extensions, and each is wrapped in its own
            // extensions-section div.
            foreach (var extension in ptw.Extensions)
            {
                sb.Append("<div class='extensions-section'>");
                sb.AppendFormat("<h4>Extension UID: {0}</h4>", HtmlEncode(extension.ExtensionUid));

                // Each role's stage is found by comparing the stage status with the enum name.
                // Only the first stage with a given status is used.
                var requesterStage = extension.Stages.FirstOrDefault(s => s.Status == PTWTertiaryStatus.ExtRequested.ToString());
                var issuerStage = extension.Stages.FirstOrDefault(s => s.Status == PTWTertiaryStatus.ExtIssued.ToString());
                var approverStage = extension.Stages.FirstOrDefault(s => s.Status == PTWTertiaryStatus.ExtApproved.ToString());
                var reviewerStage = extension.Stages.FirstOrDefault(s => s.Status == PTWTertiaryStatus.ExtReviewed.ToString());

                // Prepare checks only once from the latest available stage
                object extensionChecks = null;

                // The conditions are taken from the latest stage that has them, trying reviewer,
                // then approver, then issuer, then requester.
                if (reviewerStage?.ExtensionChecks != null)
                    extensionChecks = reviewerStage.ExtensionChecks;
                else if (approverStage?.ExtensionChecks != null)
                    extensionChecks = approverStage.ExtensionChecks;
                else if (issuerStage?.ExtensionChecks != null)
                    extensionChecks = issuerStage.ExtensionChecks;
                else if (requesterStage?.ExtensionChecks != null)
                    extensionChecks = requesterStage.ExtensionChecks;

                if (extensionChecks != null)
                {
                    // The checks are used only if they are an IEnumerable of PtwExtensionChecks.
                    // Any other type is skipped without a table.
                    var checks = extensionChecks as IEnumerable<PtwExtensionChecks>;
                    if (checks != null && checks.Any())
                    {
                        sb.Append("<table class='extension-conditions'>");
                        sb.Append("<tr><th colspan='2'>Extension Conditions</th></tr>");

                        foreach (var check in checks)
                        {
                            // "1" renders as Yes, "0" as No, and any other value or null as NA.
                            // These strings are fixed markup, so they are not encoded.
                            var value = check.Value?.ToString();
                            var formattedValue = value == "1" ? "<strong class='yes'>Yes</strong>" :
                                                 value == "0" ? "<strong class='no'>No</strong>" :
                                                 "<strong>NA</strong>";
                            sb.AppendFormat("<tr><td>{0}</td><td class='check-value'>{1}</td></tr>", HtmlEncode(check.Check), formattedValue);
                        }

                        sb.Append("</table>");
                    }
                }

                // Prepare ordered stages with corresponding display names
                var stages = new List<Tuple<string, TertiaryStageDTO>>();
                // Requester and reviewer columns are always present. Their headers come from the
                // permit's display names, and a null name gives an empty header cell.
                stages.Add(new Tuple<string, TertiaryStageDTO>(ptw.RequesterDisplayName, requesterStage));
                // Issuer and approver columns appear only when that role exists at site or company
                // level, matching the flags ExportPtwPDF writes into the template.
                if (userExistsData.IssuerExists || userExistsData.IssuerExistsInSameCompany)
                {
                    stages.Add(new Tuple<string, TertiaryStageDTO>(ptw.IssuerDisplayName, issuerStage));
                }
                if (userExistsData.ApproverExists || userExistsData.ApproverExistsInSameCompany)
                {
                    stages.Add(new Tuple<string, TertiaryStageDTO>(ptw.ApproverDisplayName, approverStage));
                }
                // Column order is fixed as requester, issuer, approver, reviewer, with the
                // optional ones left out. The data row below follows the same order.
                stages.Add(new Tuple<string, TertiaryStageDTO>(ptw.ReviewerDisplayName, reviewerStage));

                if (stages.Any())
                {
                    sb.Append("<table class='extensions-table'>");

                    // Header row
                    sb.Append("<tr>");
                    foreach (var stage in stages)
                    {
                        sb.AppendFormat("<th>{0}</th>", HtmlEncode(stage.Item1));
                    }
                    sb.Append("</tr>");

                    // Data row
                    sb.Append("<tr>");
                    foreach (var stage in stages)
                    {
                        var stageData = stage.Item2;

                        // A role with a recorded stage shows name, mobile, time and duration, each
                        // replaced by NA when blank or unparseable.
                        if (stageData != null)
                        {
                            // Duration is shown as a number followed by "hour(s)", for example "4
                            // hour(s)". A missing duration shows the NA text.
                            string duration = stageData.Duration.HasValue ? stageData.Duration + " hour(s)" : DefaultNaValue;

                            sb.AppendFormat(
                                "<td><strong>Name</strong>: {0}<br><strong>Mobile</strong>: {1}<br><strong>{2}</strong>: {3}<br><strong>Duration</strong>: {4}</td>",
                                !string.IsNullOrWhiteSpace(stageData.UserName) ? HtmlEncode(stageData.UserName) : DefaultNaValue,
                                !string.IsNullOrWhiteSpace(stageData.MobileNumber) ? HtmlEncode(stageData.MobileNumber) : DefaultNaValue,
                                "Time",
                                ParseDateTime(stageData.Created, timeZone),
                                duration);
                        }
                        else
                        {
                            // A role without a stage still gets a cell, so the header and data
                            // rows keep the same number of columns.
                            sb.AppendFormat(
                                "<td><strong>Name</strong>: {0}<br><strong>Mobile</strong>: {0}<br><strong>{1}</strong>: {0}<br><strong>Duration</strong>: {0}</td>",
                                DefaultNaValue, "Time");
                        }
                    }

                    sb.Append("</tr>");
                    sb.Append("</table>");
                }
                sb.Append("</div>");
            }

            return sb.ToString();
        }


        /// <summary>
        /// Converts a stored timestamp string to local display text, or returns the NA text if the
        /// string cannot be parsed.
        /// </summary>
        private static string ParseDateTime(string dateTimeString, string timeZone)
        {
            // DateTime.TryParse uses the current culture, so the accepted input formats depend on
            // the server's culture settings.
            if (DateTime.TryParse(dateTimeString, out DateTime parsedDateTime))
            {
                return TimeConverter.LocalTime(parsedDateTime, timeZone).ToString(ConfigurationManager.AppSettings["DATE_FORMAT"]);
            }

            return DefaultNaValue;
        }

        #region Helper Methods

        /// <summary>
        /// A null input returns null rather than an empty string, so fields passed through here
        /// without a fallback can carry null content. WebUtility.HtmlEncode also encodes single
        /// quotes, which keeps the single-quoted attributes in this class intact.
        /// </summary>
        private static string HtmlEncode(object value)
        {
            return value == null ? null : WebUtility.HtmlEncode(value.ToString());
        }

        /// <summary>
        /// Treats timeOfDay as a UTC time on the date of utcDate and converts that moment to the
        /// target zone. For example, 14:30 UTC in a UTC+05:30 zone gives 20:00. Because today's
        /// date is used, daylight-saving offsets follow the current date, not the permit's date.
        /// </summary>
        public static DateTime ConvertToLocalTime(DateTime utcDate, TimeSpan timeOfDay, TimeZoneInfo targetTimeZone)
        {
            // SpecifyKind marks the value as UTC; ConvertTimeFromUtc would throw if the kind were
            // Local.
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcDate.Date.Add(timeOfDay), DateTimeKind.Utc), targetTimeZone);
        }

        /// <summary>
        /// The outputAbsoluteFilePath argument is not used. The file goes to a fresh name under
        /// EXPORTS_FOLDER, so concurrent exports of the same permit do not overwrite each other.
        /// </summary>
        public static byte[] ExportPtwPDFAsByteArray(PermitToWorkExportDBO ptw, string organisationBannerRelativePath, string organisationName, string outputAbsoluteFilePath, string templateFile, string timeZone, UserExistsInSiteAndCompanyDBO userExistsData)
        {
            var basepath = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
            // The name combines the permit UID with a new GUID, and the relative form is kept for
            // use as the upload key.
            var physicalPath = Path.Combine(ConfigurationManager.AppSettings["EXPORTS_FOLDER"], string.Format("PTW_{0}_{1}.pdf", ptw.PermitToWorkUId, Guid.NewGuid()));
            var virtualPath = Path.Combine(basepath, physicalPath);

            // Rebuilds the grouping that ExportPtwPDF needs from the permit itself. Check values
            // are passed on as they are, numbers included. No org preference is
            // passed, so the users involved rows are left out.
            var sectionsGroupedByJobType = ptw.JobTypes.Select(jobType => new JobTypeSectionsDTO
            {
                JobType = jobType,
                Sections = ptw.PermitToWorkChecks
                    .Where(section => section.JobTypeId == jobType.JobTypeId)
                    .Select(section => new SectionDTO
                    {
                        SectionId = section.SectionId,
                        SectionName = section.SectionName,
                        Checks = section.Checks.Select(check => new CheckDTO
                        {
                            Id = check.Id,
                            Check = check.Check,
                            Type = check.Type,
                            Value = check.Value,
                            IsMandatory = check.IsMandatory
                        }).ToList()
                    }).ToList()
            }).ToList();

            // The file must exist before it is read. ExportPtwPDF returns only after calling the
            // generator, and any failure there propagates out of this method.
            ExportPtwPDF(ptw, organisationBannerRelativePath, organisationName, virtualPath, templateFile, timeZone, userExistsData, sectionsGroupedByJobType);
            // The bytes are read before the upload so that the caller gets the content even though
            // the file is also sent elsewhere.
            var pdfByteArray = File.ReadAllBytes(virtualPath);
            // The upload uses the local absolute file and the relative exports path as its
            // destination name. The local file is not deleted here.
            AttachmentsHelper.UploadFileToS3(virtualPath, physicalPath);
            return pdfByteArray;
        }

        #endregion
    }
}
