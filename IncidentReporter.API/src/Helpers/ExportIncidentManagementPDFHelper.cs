/*
 * Renders an investigation export to a PDF by building HTML fragments and handing a template to an
 * external PDF generator. ExportInvestigationPDF reads paths and settings from app configuration,
 * merges chosen sections and checks from the incident's check configuration into the
 * investigation's, and renders those sections, the attachments, the history and the approver team
 * as HTML, each paired with a template placeholder. When dynamic config is allowed, it fills the
 * template into a temporary HTML file and generates the PDF from that. Otherwise the generator
 * gets the template path and the placeholder list. The two static fields are read once from
 * configuration and shared by every call.
 */
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Text;

namespace IncidentReporter.API.Helpers
{
    public partial class ExportIncidentManagementPDFHelper
    {
        /// <summary>
        /// Fallback text for missing values, used across the placeholders and the photo count; it
        /// is "N/A" when the DEFAULT_NA_VALUE key is absent.
        /// </summary>
        private static readonly string DefaultNaValue = ConfigurationManager.AppSettings["DEFAULT_NA_VALUE"] ?? "N/A";

        /// <summary>
        /// Comma-separated suffixes, trimmed and lower-cased, with empty entries dropped: ", .bmp
        /// ,.TIF" gives [".bmp", ".tif"]. They are matched with EndsWith against full attachment
        /// URLs. With the key absent the array is empty, so no image counts as unsupported.
        /// </summary>
        private static readonly string[] PdfUnsupportedImageTypes =
            (ConfigurationManager.AppSettings["PDF_UNSUPPORTED_IMAGE_TYPES"] ?? string.Empty)
                .Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim().ToLowerInvariant()).ToArray();

        /// <summary>
        /// Writes the PDF to outputAbsoluteFilePath. The banner path is appended to
        /// MEDIA_SERVER_URL, timeZone drives every date conversion, isTwoColumnQaEnabled is only
        /// forwarded to FormatSectionContent, and allowDynamicConfig picks which generation path
        /// runs at the end.
        /// </summary>
        public static void ExportInvestigationPDF(InvestigationExportDBO investigation, string organisationBannerRelativePath, string organisationName, string outputAbsoluteFilePath, string timeZone, bool isTwoColumnQaEnabled, bool allowDynamicConfig)
        {
            // Path.Combine below throws ArgumentNullException if any of these path settings is
            // missing from configuration.
            var apiBaseFolder = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
            var executableFilePath = ConfigurationManager.AppSettings["EXPORT_PDF_EXECUTABLE_FILEPATH"];
            // If the executable setting is already a rooted path, Path.Combine returns it
            // unchanged and the base folder is ignored.
            var executableAbsoluteFilePath = System.IO.Path.Combine(apiBaseFolder, executableFilePath);
            var pdfTemplatesRootFolder = ConfigurationManager.AppSettings["PDF_TEMPLATES_ROOT_FOLDER"];
            var templateName = ConfigurationManager.AppSettings["EXPORT_INVESTIGATION_PDF_TEMPLATE"];

            //Get organisation specific template absolute file path
            var templateAbsoluteFilePath = System.IO.Path.Combine(apiBaseFolder, pdfTemplatesRootFolder, investigation.InvestigationDetails.OrganisationId.ToString(), templateName);
            // Passed into the template as-is, with no encoding.
            var productLogo = ConfigurationManager.AppSettings["PRODUCT_LOGO"];
            var mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];
            //Get default template absolute file path provided by us in root folder
            var templatesFolder = ConfigurationManager.AppSettings["TEMPLATES_FOLDER"];

            // An organisation with no template of its own falls back to the shared template of the
            // same name under TEMPLATES_FOLDER.
            if (!System.IO.File.Exists(templateAbsoluteFilePath))
            {
                templateAbsoluteFilePath = System.IO.Path.Combine(apiBaseFolder, templatesFolder, templateName);
            }

            string logoContent = string.Empty;
            // The banner is a linked image when a relative path exists. Otherwise the organisation
            // name is shown as a heading.
            if (!string.IsNullOrWhiteSpace(organisationBannerRelativePath))
            {
                // HtmlEncode escapes quotes as well as angle brackets, so the URL cannot close the
                // single-quoted href and src attributes.
                var fullPath = WebUtility.HtmlEncode($"{mediaServerUrl}{organisationBannerRelativePath}");
                logoContent = $"<a href='{fullPath}' target='_blank'><img src='{fullPath}' alt='Organisation Banner'></a>";
            }
            else
            {
                logoContent = $"<h2>{WebUtility.HtmlEncode(organisationName)}</h2>";
            }

            var DynamicSectionContent = new StringBuilder();
            // Both configs are deserialised from their JSON tokens; a missing token leaves the
            // config null rather than throwing.
            var backendConfig = investigation.InvestigationDetails.ConfigChecksJson?
                .ToObject<InvestigationCheckConfig>();

            var incidentConfig = investigation.IncidentDetails?.ConfigChecksJson?
                .ToObject<InvestigationCheckConfig>();

            // Everything merged below comes from the incident config and is added by reference
            // into backendConfig, which is the only config rendered. With no incident sections,
            // nothing is merged.
            if (incidentConfig?.Sections != null)
            {
                // Injured Person section
                var injuredPersonSection = incidentConfig.Sections
                    .FirstOrDefault(s => s.SectionName?.IndexOf("Injured Person Details", StringComparison.OrdinalIgnoreCase) >= 0);

                if (injuredPersonSection != null)
                {
                    // Each merge step creates backendConfig and its Sections list on demand, so
                    // the incident parts render even when the investigation has no config of its
                    // own.
                    if (backendConfig == null)
                        backendConfig = new InvestigationCheckConfig { Sections = new List<InvestigationSection>() };

                    if (backendConfig.Sections == null)
                        backendConfig.Sections = new List<InvestigationSection>();

                    backendConfig.Sections.Add(injuredPersonSection);
                }

                // Inject Level of Injury check into backend config
                InvestigationSectionCheck incidentLevelOfInjuryCheck = null;
                // Takes the first matching check in section order and stops there, so only one
                // Level of Injury check is carried over even if several sections have one.
                foreach (var section in incidentConfig.Sections)
                {
                    incidentLevelOfInjuryCheck = section.Checks?
                        .FirstOrDefault(c => c.Check?.IndexOf("Level of Injury", StringComparison.OrdinalIgnoreCase) >= 0);
                    if (incidentLevelOfInjuryCheck != null) break;
                }

                if (incidentLevelOfInjuryCheck != null)
                {
                    if (backendConfig == null)
                        backendConfig = new InvestigationCheckConfig { Sections = new List<InvestigationSection>() };
                    if (backendConfig.Sections == null)
                        backendConfig.Sections = new List<InvestigationSection>();
                    // A section counts as standalone if its name contains "StandAlone" anywhere,
                    // in any case.
                    var standAloneSection = backendConfig.Sections.FirstOrDefault(s =>
                        s.SectionName?.IndexOf("StandAlone", StringComparison.OrdinalIgnoreCase) >= 0);
                    // When no standalone section exists, one named "StandAlone Checks" is created.
                    // The Incident Description step below then finds this same section, so both
                    // injected checks share it.
                    if (standAloneSection == null)
                    {
                        standAloneSection = new InvestigationSection
                        {
                            SectionName = "StandAlone Checks",
                            Checks = new List<InvestigationSectionCheck>()
                        };
                        backendConfig.Sections.Add(standAloneSection);
                    }
                    if (standAloneSection.Checks == null) standAloneSection.Checks = new List<InvestigationSectionCheck>();
                    standAloneSection.Checks.Add(incidentLevelOfInjuryCheck);
                }

                // Inject Incident Description check into backend config
                InvestigationSectionCheck incidentDescriptionCheck = null;
                // Same first-match-then-break search as for Level of Injury, for the Incident
                // Description check.
                foreach (var section in incidentConfig.Sections)
                {
                    incidentDescriptionCheck = section.Checks?
                        .FirstOrDefault(c => c.Check?.IndexOf("Incident Description", StringComparison.OrdinalIgnoreCase) >= 0);
                    if (incidentDescriptionCheck != null) break;
                }

                if (incidentDescriptionCheck != null)
                {
                    if (backendConfig == null)
                        backendConfig = new InvestigationCheckConfig { Sections = new List<InvestigationSection>() };
                    if (backendConfig.Sections == null)
                        backendConfig.Sections = new List<InvestigationSection>();
                    var standAloneSection = backendConfig.Sections.FirstOrDefault(s =>
                        s.SectionName?.IndexOf("StandAlone", StringComparison.OrdinalIgnoreCase) >= 0);
                    if (standAloneSection == null)
                    {
                        standAloneSection = new InvestigationSection
                        {
                            SectionName = "StandAlone Checks",
                            Checks = new List<InvestigationSectionCheck>()
                        };
                        backendConfig.Sections.Add(standAloneSection);
                    }
                    if (standAloneSection.Checks == null) standAloneSection.Checks = new List<InvestigationSectionCheck>();
                    standAloneSection.Checks.Add(incidentDescriptionCheck);
                }
            }

            if (backendConfig?.Sections != null)
            {
                // Sorting descending on a boolean puts standalone sections first, and the sort is
                // stable, so the rest keep their order. Example: [A, StandAlone Checks,
                // Signatures] becomes [StandAlone Checks, A, Signatures]. Null sections are
                // dropped so the loop can dereference each one.
                backendConfig.Sections = backendConfig.Sections
                    .Where(s => s != null)
                    .OrderByDescending(s => s.SectionName?.IndexOf("StandAlone", StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToList();

                foreach (var section in backendConfig.Sections)
                {
                    // Photos
                    if (section?.Checks != null && section.SectionFiles != null && section.SectionFiles.Any())
                    {
                        var picCheck = section.Checks.FirstOrDefault(c => c.Check?.Equals("Photographs / Evidences", StringComparison.OrdinalIgnoreCase) ?? false);
                        if (picCheck != null)
                        {
                            // Counts only files typed "Image", in any case. Three images give "3";
                            // files with none give DefaultNaValue.
                            var imgCount = section.SectionFiles.Count(f => f.FileType?.Equals("Image", StringComparison.OrdinalIgnoreCase) ?? false);
                            picCheck.Value = (imgCount > 0) ? imgCount.ToString() : DefaultNaValue;
                        }
                    }

                    // Normal rendering for non Signature sections
                    var sectionName = section.SectionName?.Trim() ?? string.Empty;
                    // Sections whose names contain "Signature" are left out of the dynamic content
                    // entirely.
                    if (sectionName.IndexOf("Signature", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        var htmlString = "";

                        // Standalone checks are rendered without a heading, so they read as loose
                        // checks at the top of the dynamic content.
                        if (sectionName.IndexOf("StandAlone", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            htmlString = FormatSectionContent(section, isTwoColumnQaEnabled, investigation.PreventiveActionsData, timeZone, investigation.UserIdNameMap);
                        }
                        else
                        {
                            // AppendFormat writes a null section name as an empty string, giving
                            // an empty h4.
                            DynamicSectionContent.AppendFormat("<h4>{0}</h4>", section.SectionName);
                            htmlString = FormatSectionContent(section, isTwoColumnQaEnabled, investigation.PreventiveActionsData, timeZone, investigation.UserIdNameMap);
                        }
                        DynamicSectionContent.Append(htmlString);
                    }
                }
            }

            // Format contents
            string areaRow = string.Empty;
            // AreaRow is a header-and-cell pair for the template to place inside a row. It stays
            // empty when there is no area name, so no Area row appears.
            if (!string.IsNullOrWhiteSpace(investigation.IncidentDetails.AreaName))
            {
                var areaSb = new StringBuilder();
                areaSb.Append("<th>Area</th>");
                areaSb.Append(string.Format("<td>{0}</td>", WebUtility.HtmlEncode(investigation.IncidentDetails.AreaName)));
                areaRow = areaSb.ToString();
            }

            string assetNames = DefaultNaValue;
            if (investigation.IncidentDetails?.AssetLists != null && investigation.IncidentDetails.AssetLists.Any())
            {
                // Names are joined then encoded as one string: ["Pump", "Valve"] becomes "Pump,
                // Valve".
                assetNames = WebUtility.HtmlEncode(string.Join(", ", investigation.IncidentDetails.AssetLists.Select(a => a.AssetName)));
            }

            // Same join-or-fallback rule as the asset names.
            string processNames = DefaultNaValue;
            if (investigation.IncidentDetails?.ProcessLists != null && investigation.IncidentDetails.ProcessLists.Any())
            {
                processNames = WebUtility.HtmlEncode(string.Join(", ", investigation.IncidentDetails.ProcessLists.Select(p => p.ProcessName)));
            }
            // Placeholder names must match the tokens in the template. Dates are converted to
            // local time with timeZone and formatted with DATE_FORMAT. A null ModifiedOn gives
            // DefaultNaValue. Free-text fields are HTML-encoded before insertion;
            // WebUtility.HtmlEncode returns null for null input, so the ?? fallback still applies
            // after encoding.
            var templatePlaceholderMapping = new List<DocumentService.Pdf.Models.ContentMetaData>()
            {
                //Investigation variables
                new DocumentService.Pdf.Models.ContentMetaData { Placeholder = "InvestigationUID", Content = investigation.InvestigationDetails.InvestigationUid ?? DefaultNaValue},
                new DocumentService.Pdf.Models.ContentMetaData { Placeholder = "InvestigationCategoryName", Content = investigation.InvestigationDetails.InvestigationCategoryName ?? DefaultNaValue },
                new DocumentService.Pdf.Models.ContentMetaData { Placeholder = "StatusName", Content = investigation.InvestigationDetails.StatusPastTenseName ?? DefaultNaValue },
                new DocumentService.Pdf.Models.ContentMetaData { Placeholder = "CreatedOn", Content = DAL.Helpers.TimeConverter.LocalTime(investigation.InvestigationDetails.CreatedOn, timeZone).ToString(ConfigurationManager.AppSettings["DATE_FORMAT"]) },
                new DocumentService.Pdf.Models.ContentMetaData { Placeholder = "ModifiedOn", Content = investigation.InvestigationDetails.ModifiedOn.HasValue ? DAL.Helpers.TimeConverter.LocalTime(investigation.InvestigationDetails.ModifiedOn.Value, timeZone).ToString(ConfigurationManager.AppSettings["DATE_FORMAT"]) : DefaultNaValue },

                //Organisation banner
                new DocumentService.Pdf.Models.ContentMetaData { Placeholder = "OrganisationBanner", Content = logoContent ?? ""},
                new DocumentService.Pdf.Models.ContentMetaData { Placeholder = "ProductLogo", Content = productLogo ?? ""},

                //Checks
                new DocumentService.Pdf.Models.ContentMetaData { Placeholder = "DynamicSections", Content = DynamicSectionContent.ToString() },
                new DocumentService.Pdf.Models.ContentMetaData { Placeholder = "InvestigationApproverNames", Content = investigation.InvestigationDetails.InvestigationApproverNames != null && investigation.InvestigationDetails.InvestigationApproverNames.Any() ? WebUtility.HtmlEncode(string.Join(", ", investigation.InvestigationDetails.InvestigationApproverNames)): DefaultNaValue},

                //Incident details
                new DocumentService.Pdf.Models.ContentMetaData { Placeholder = "IncidentUID", Content = investigation.IncidentDetails.Uid ?? DefaultNaValue},
                new DocumentService.Pdf.Models.ContentMetaData { Placeholder = "IncidentCategoryName", Content = investigation.IncidentDetails.CategoryName ?? DefaultNaValue},
                new DocumentService.Pdf.Models.ContentMetaData { Placeholder = "IncidentStatusName", Content = investigation.IncidentDetails.StatusName ?? DefaultNaValue},
                new DocumentService.Pdf.Models.ContentMetaData { Placeholder = "IncidentCreatedOn", Content = DAL.Helpers.TimeConverter.LocalTime(investigation.IncidentDetails.CreatedOn, timeZone).ToString(ConfigurationManager.AppSettings["DATE_FORMAT"]) },
                new DocumentService.Pdf.Models.ContentMetaData { Placeholder = "SiteName", Content = WebUtility.HtmlEncode(investigation.IncidentDetails.SiteName) ?? DefaultNaValue},
                new DocumentService.Pdf.Models.ContentMetaData { Placeholder = "DepartmentName", Content = WebUtility.HtmlEncode(investigation.IncidentDetails.DepartmentName) ?? DefaultNaValue},
                new DocumentService.Pdf.Models.ContentMetaData { Placeholder = "ProcessNames", Content = processNames },
                new DocumentService.Pdf.Models.ContentMetaData { Placeholder = "AssetNames", Content = assetNames },
                new DocumentService.Pdf.Models.ContentMetaData { Placeholder = "TreatmentOfInjuryName", Content = WebUtility.HtmlEncode(investigation.IncidentDetails.TreatmentOfInjury) ?? DefaultNaValue},
                new DocumentService.Pdf.Models.ContentMetaData { Placeholder = "ReportedByName", Content = WebUtility.HtmlEncode(investigation.IncidentDetails.ReportedByName) ?? DefaultNaValue},
                new DocumentService.Pdf.Models.ContentMetaData { Placeholder = "AreaRow", Content = areaRow ?? ""},
                new DocumentService.Pdf.Models.ContentMetaData { Placeholder = "IncidentDescription", Content = string.IsNullOrWhiteSpace(investigation.IncidentDetails.IncidentDescription) ? DefaultNaValue : WebUtility.HtmlEncode(investigation.IncidentDetails.IncidentDescription)}
            };

            // Reused and replaced for each attachment list built below.
            var sbList = new StringBuilder();

            var investigationImages = string.Empty;
            var investigationAudios = string.Empty;
            var investigationVideos = string.Empty;
            var investigationFiles = string.Empty;

            // With no attachments, all four strings stay empty and each becomes "NA" further down.
            if (investigation.InvestigationAttachments != null && investigation.InvestigationAttachments.Any())
            {
                var imagesListAudio = new List<AttachmentView>();
                var audiosListAudio = new List<AttachmentView>();
                var filesListAudio = new List<AttachmentView>();

                var videosList = investigation.InvestigationAttachments
                    .Where(a => a.AttachmentTypeName == AttachmentTypeDBO.Audio.ToString())
                    .Select(a => new AttachmentView
                    {
                        Path = string.Format("{0}{1}", mediaServerUrl, a.Path).Replace("\\", "/"),
                        FileName = a.FileName
                    }).ToList();
                audiosListAudio = investigation.InvestigationAttachments
                    .Where(a => a.AttachmentTypeName == AttachmentTypeDBO.Video.ToString())
                    .Select(a => new AttachmentView
                    {
                        Path = string.Format("{0}{1}", mediaServerUrl, a.Path).Replace("\\", "/"),
                        FileName = a.FileName
                    }).ToList();
                imagesListAudio = investigation.InvestigationAttachments
                    .Where(a => a.AttachmentTypeName == AttachmentTypeDBO.Image.ToString())
                    .Select(a => new AttachmentView
                    {
                        Path = string.Format("{0}{1}", mediaServerUrl, a.Path).Replace("\\", "/"),
                        FileName = a.FileName
                    }).ToList();
                filesListAudio = investigation.InvestigationAttachments
                    .Where(a => a.AttachmentTypeName == AttachmentTypeDBO.File.ToString())
                    .Select(a => new AttachmentView
                    {
                        Path = string.Format("{0}{1}", mediaServerUrl, a.Path).Replace("\\", "/"),
                        FileName = a.FileName
                    }).ToList();

                // Separate images with supported extensions from unsupported ones
                var imagesAudio = imagesListAudio
                    .Where(p => !PdfUnsupportedImageTypes.Any(ext => p.Path.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
                    .ToList();

                var unsupportedImagesAudio = imagesListAudio
                    .Where(p => PdfUnsupportedImageTypes.Any(ext => p.Path.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
                    .ToList();

                sbList = new StringBuilder();

                // The counter advances only for unnamed entries, so [named "a.mp3", unnamed,
                // unnamed] gives "a.mp3", "Audio 1", "Audio 2". It is reset to 1 before each list.
                int counterAudio = 1;
                foreach (var videoAudio in videosList)
                {
                    var fileNameAudio = !string.IsNullOrWhiteSpace(videoAudio.FileName) ? videoAudio.FileName : $"Audio {counterAudio++}";
                    // Both the URL and the label are encoded, because either can hold quotes or
                    // markup taken from stored data.
                    sbList.Append($"<a href='{WebUtility.HtmlEncode(videoAudio.Path)}' class='incident-audio-video-file' target='_blank'>{WebUtility.HtmlEncode(fileNameAudio)}</a>");
                }

                investigationAudios = sbList.ToString();

                // Render Incident Videos
                sbList = new StringBuilder();
                counterAudio = 1;

                foreach (var videoAudio in audiosListAudio)
                {
                    // Same fallback-label rule as above, numbered separately as "Video n".
                    var fileNameAudio = !string.IsNullOrWhiteSpace(videoAudio.FileName) ? videoAudio.FileName : $"Video {counterAudio++}";

                    sbList.Append($"<a href='{WebUtility.HtmlEncode(videoAudio.Path)}' class='incident-audio-video-file' target='_blank'>{WebUtility.HtmlEncode(fileNameAudio)}</a>");
                }

                investigationVideos = sbList.ToString();

                // Render Investigation Files
                sbList = new StringBuilder();
                counterAudio = 1;

                foreach (var videoAudio in filesListAudio)
                {
                    // Unnamed files are labelled "File n", numbered from 1 within this list.
                    var fileNameAudio = !string.IsNullOrWhiteSpace(videoAudio.FileName) ? videoAudio.FileName : $"File {counterAudio++}";

                    sbList.Append($"<a href='{WebUtility.HtmlEncode(videoAudio.Path)}' class='incident-audio-video-file' target='_blank'>{WebUtility.HtmlEncode(fileNameAudio)}</a>");
                }

                investigationFiles = sbList.ToString();

                // Render Investigation Images
                sbList = new StringBuilder();
                counterAudio = 1;

                // Images with unsupported suffixes are shown only as links, ahead of the image
                // grid.
                foreach (var videoAudio in unsupportedImagesAudio)
                {
                    var fileNameAudio = !string.IsNullOrWhiteSpace(videoAudio.FileName) ? videoAudio.FileName : $"Image File {counterAudio++}";

                    sbList.Append($"<a href='{WebUtility.HtmlEncode(videoAudio.Path)}' class='history-audio-video-file' target='_blank'>{WebUtility.HtmlEncode(fileNameAudio)}</a>");
                }

                // The grid wrapper is written only when at least one supported image exists, so no
                // empty container is emitted.
                if (imagesAudio.Any())
                {
                    sbList.Append("<div class='image-grid-container'>");
                    foreach (var image in imagesAudio)
                    {
                        // The alt text falls back to "Image" when the attachment has no file name.
                        var altText = WebUtility.HtmlEncode(!string.IsNullOrWhiteSpace(image.FileName) ? image.FileName : "Image");
                        var imagePath = WebUtility.HtmlEncode(image.Path);
                        sbList.Append($"<a href='{imagePath}' target='_blank'><img src='{imagePath}' alt='{altText}' class='image-grid'></a>");
                    }
                    sbList.Append("</div>");
                }

                // Render Investigation Images
                investigationImages = sbList.ToString();
            }

            // Each empty attachment fragment becomes the literal "NA", not DefaultNaValue.
            templatePlaceholderMapping.AddRange(new List<DocumentService.Pdf.Models.ContentMetaData>()
            {
                new DocumentService.Pdf.Models.ContentMetaData { Placeholder = "InvestigationAudios", Content = string.IsNullOrWhiteSpace(investigationAudios) ? "NA" : investigationAudios },
                new DocumentService.Pdf.Models.ContentMetaData { Placeholder = "InvestigationVideos", Content = string.IsNullOrWhiteSpace(investigationVideos) ? "NA" : investigationVideos },
                new DocumentService.Pdf.Models.ContentMetaData { Placeholder = "InvestigationImages", Content = string.IsNullOrWhiteSpace(investigationImages) ? "NA" : investigationImages },
                new DocumentService.Pdf.Models.ContentMetaData { Placeholder = "InvestigationFiles", Content = string.IsNullOrWhiteSpace(investigationFiles) ? "NA" : investigationFiles },
            });

            // Format investigation history content

            var investigationHistory = string.Empty;
            StringBuilder sb = new StringBuilder();

            // Each history entry with a comment becomes a table row of date, author and comment,
            // plus an open fourth cell. AppendHistoryAttachments writes into the builder in
            // between, and the row is closed after it under the same flag.
            if (investigation.InvestigationHistoryDetails != null && investigation.InvestigationHistoryDetails.Any())
            {
                foreach (var history in investigation.InvestigationHistoryDetails)
                {
                    bool isCommentAvailable = false;
                    // The date is converted and formatted in the same way as the investigation
                    // dates, and then encoded.
                    var localTime = DAL.Helpers.TimeConverter.LocalTime(history.CreatedOn, timeZone).ToString(ConfigurationManager.AppSettings["DATE_FORMAT"]);

                    if (!string.IsNullOrWhiteSpace(history.Comments))
                    {
                        isCommentAvailable = true;
                        sb.Append("<tr>");
                        sb.Append(string.Format("<td>{0}</td><td>{1}</td><td>{2}</td><td>", WebUtility.HtmlEncode(localTime), WebUtility.HtmlEncode(history.CreatedByName), WebUtility.HtmlEncode(history.Comments)));
                    }

                    // Runs for every entry, whether or not it has a comment, with the same media
                    // URL and suffix list used for the investigation attachments.
                    AppendHistoryAttachments(sb, history.Attachments, mediaServerUrl, PdfUnsupportedImageTypes);

                    if (isCommentAvailable)
                    {
                        sb.Append("</td></tr>");
                    }
                }

                investigationHistory = sb.ToString();
            }

            templatePlaceholderMapping.Add(new DocumentService.Pdf.Models.ContentMetaData { Placeholder = "InvestigationHistory", Content = string.IsNullOrWhiteSpace(investigationHistory) ? "NA" : investigationHistory });

            // Keeps level-one approvers and level-two approvers with a Sequence above 3, ordered
            // by Sequence. Example: L1 seq 1, L2 seq 2, L2 seq 4 keeps seq 1 and seq 4. A null
            // incident or approver list gives an empty list.
            var filteredApprovers = investigation.IncidentDetails?.IncidentApprovers?
                .Where(a => a.LevelOfApprover == IncidentApproverLevel.LevelOne ||
                       (a.LevelOfApprover == IncidentApproverLevel.LevelTwo && a.Sequence > 3))
                .OrderBy(a => a.Sequence)
                .ToList() ?? new List<IncidentManagementIncidentResponseApproverDTO>();

            var investigationTeamHtml = string.Empty;
            if (filteredApprovers != null && filteredApprovers.Any())
            {
                // Names are trimmed before Distinct, so " Ann" and "Ann " count as one; the
                // comparison stays case-sensitive.
                var approverNames = filteredApprovers
                    .Where(a => !string.IsNullOrWhiteSpace(a.ApproverName))
                    .Select(a => a.ApproverName.Trim())
                    .Distinct()
                    .ToList();

                // If every approver name is blank, the table still appears, showing
                // DefaultNaValue.
                string teamNames = approverNames.Any() ? WebUtility.HtmlEncode(string.Join(", ", approverNames)) : DefaultNaValue;

                var teamTable = new StringBuilder();
                teamTable.AppendLine("<h4>Investigation Team</h4>");
                teamTable.AppendLine("<table class='section-table' style='width:100%'>");
                teamTable.AppendLine($"<tr><td style='padding:6px;'>{teamNames}</td></tr>");
                teamTable.AppendLine("</table>");

                investigationTeamHtml = teamTable.ToString();
            }

            // With no matching approvers this is an empty string, so no team table is rendered.
            templatePlaceholderMapping.Add(new DocumentService.Pdf.Models.ContentMetaData { Placeholder = "FIRTeamDetails", Content = investigationTeamHtml });

            if (allowDynamicConfig)
            {
                // The template is read as UTF-8 and filled in code, not by the generator's
                // placeholder substitution.
                var templateHtml = System.IO.File.ReadAllText(templateAbsoluteFilePath, Encoding.UTF8);
                // The incident and investigation config tokens are serialised back to JSON text so
                // that MergeConfigJsons can combine them. A missing config is passed as null.
                var investigationConfigJson = investigation.InvestigationDetails?.ConfigChecksJson != null
                    ? Newtonsoft.Json.JsonConvert.SerializeObject(investigation.InvestigationDetails.ConfigChecksJson)
                    : null;
                var incidentConfigJson = investigation.IncidentDetails?.ConfigChecksJson != null
                    ? Newtonsoft.Json.JsonConvert.SerializeObject(investigation.IncidentDetails.ConfigChecksJson)
                    : null;
                var incidentSectionMap = BuildIncidentSectionMap(MergeConfigJsons(investigationConfigJson, incidentConfigJson));

                var skeletonHtml = HydrateIncidentSkeleton(templateHtml, incidentSectionMap, investigation, timeZone);

                // A GUID in "N" format (32 hex digits, no hyphens) gives each call its own temp
                // file, so exports running at the same time do not overwrite each other's HTML.
                var hydratedPath = System.IO.Path.Combine(
                    System.IO.Path.GetTempPath(),
                    "inv_" + Guid.NewGuid().ToString("N") + ".html");
                System.IO.File.WriteAllText(hydratedPath, skeletonHtml, Encoding.UTF8);

                try
                {
                    // The filled-in HTML file is used as the template, with an empty placeholder
                    // list.
                    DocumentService.Pdf.PdfDocumentGenerator.GeneratePdfByTemplate(
                        executableAbsoluteFilePath, hydratedPath,
                        new List<DocumentService.Pdf.Models.ContentMetaData>(), outputAbsoluteFilePath);
                }
                finally
                {
                    // Runs in finally, so the temp file is removed even when PDF generation
                    // throws.
                    if (System.IO.File.Exists(hydratedPath)) System.IO.File.Delete(hydratedPath);
                }
            }
            else
            {
                // Here the generator receives the chosen template and the full placeholder list
                // built above, and fills in the placeholders itself.
                DocumentService.Pdf.PdfDocumentGenerator.GeneratePdfByTemplate(executableAbsoluteFilePath, templateAbsoluteFilePath, templatePlaceholderMapping, outputAbsoluteFilePath);
            }
        }
    }
}
