/*
 * Manages a course's pre- and post-training quiz questions: bulk import from an Excel template,
 * export back into that template, a blank-template download, and helpers that keep or clear
 * question reference images. Import checks the upload and saves it to a temporary file. It parses
 * and validates the file, and only when nothing is wrong does it open the connection and a
 * transaction, soft-delete questions missing from the file and upsert the rest for each quiz type.
 * Export and template download both find a template, with the organisation's copy tried before the
 * shared one. They write a timestamped file under the configured exports folder, upload it and
 * return its relative path.
 */
using AutoMapper;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Constants;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Microsoft.Reporting.WebForms;
using MySql.Data.MySqlClient;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using OfficeOpenXml.Table;
using OfficeOpenXml.Table.PivotTable;
using System;
using OfficeOpenXml.DataValidation;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.BLL
{
    public partial class CoursesBLL : BaseBLL
    {
        /// <summary>
        /// Identify existing question IDs no longer present in the incoming questions and soft-delete them along with their options.
        /// </summary>
        private void SoftDeleteObsoleteQuizQuestions(int courseId, List<CourseQuizQuestionDBO> incomingQuestions, CourseQuizType type)
        {
            // Incoming questions without an Id are new rows and never protect an existing one. A
            // null incoming list gives an empty id list, so every existing question of this type
            // becomes stale. Example: existing 10, 11 and 12, incoming 10, 12 and one new
            // question, gives stale [11].
            var existingIds = _repo.GetCourseQuizQuestionsByCourseId(courseId, type);
            var incomingIds = incomingQuestions?.Where(q => q.Id.HasValue).Select(q => q.Id.Value).ToList() ?? new List<int>();

            var staleIds = existingIds
                .Where(e => !incomingIds.Contains(e.Id.Value))
                .Select(e => e.Id.Value)
                .ToList();

            // Both repository calls are skipped when nothing is stale.
            if (staleIds.Any())
            {
                // Questions and their options are soft-deleted by the same id list, so a removed
                // question leaves no active options behind.
                _repo.SoftDeleteCourseQuizQuestionsByIds(staleIds);
                _repo.SoftDeleteCourseQuizOptionsByQuestionIds(staleIds);
            }
        }

        /// <summary>
        /// Preserve existing reference image values for retained pre/post quiz questions
        /// when the course-details edit payload does not explicitly resend/clear them.
        /// </summary>
        private void PreserveExistingReferenceImagesForQuizQuestions(CoursesDBO course, int courseId)
        {
            // Both quiz types are loaded once up front, and each incoming question is matched only
            // against the existing list of its own type.
            var existingPreQuestions = _repo.GetCourseQuizQuestionsByCourseId(courseId, CourseQuizType.PreTraining);
            var existingPostQuestions = _repo.GetCourseQuizQuestionsByCourseId(courseId, CourseQuizType.PostTraining);

            foreach (var newQuestion in (course.PreTrainingQuizQuestions ?? new List<CourseQuizQuestionDBO>()))
            {
                // A question without an Id is new and has no stored image to keep.
                if (newQuestion.Id.HasValue)
                {
                    // An id that does not belong to this course and type finds no match, and its
                    // question is left as sent.
                    var existing = existingPreQuestions.FirstOrDefault(x => x.Id == newQuestion.Id.Value);
                    if (existing != null)
                    {
                        // An explicit removal request wins even when an image value was also sent.
                        if (newQuestion.RemoveReferenceImage)
                        {
                            newQuestion.ReferenceImage = null;
                        }
                        else if (string.IsNullOrWhiteSpace(newQuestion.ReferenceImage) && string.IsNullOrWhiteSpace(newQuestion.ReferenceImageKey))
                        {
                            // The stored image is copied back only when both ReferenceImage and
                            // ReferenceImageKey are blank. A non-blank key alone leaves
                            // ReferenceImage blank.
                            newQuestion.ReferenceImage = existing.ReferenceImage;
                        }
                    }
                }
            }

            // The same rules as the pre-training loop, matched against the post-training
            // questions.
            foreach (var newQuestion in (course.PostTrainingQuizQuestions ?? new List<CourseQuizQuestionDBO>()))
            {
                if (newQuestion.Id.HasValue)
                {
                    var existing = existingPostQuestions.FirstOrDefault(x => x.Id == newQuestion.Id.Value);
                    if (existing != null)
                    {
                        if (newQuestion.RemoveReferenceImage)
                        {
                            newQuestion.ReferenceImage = null;
                        }
                        else if (string.IsNullOrWhiteSpace(newQuestion.ReferenceImage) && string.IsNullOrWhiteSpace(newQuestion.ReferenceImageKey))
                        {
                            newQuestion.ReferenceImage = existing.ReferenceImage;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Upsert quiz questions and their options for a given course and quiz type.
        /// Questions with Id = null are inserted; questions with Id > 0 are updated on question-level fields and
        /// have their option rows replaced (soft-deleted then re-inserted).
        /// </summary>
        private void UpdateCourseQuizQuestions(int courseId, int userId, List<CourseQuizQuestionDBO> questions, CourseQuizType quizType)
        {
            // A null or empty list returns without any repository call. Removing questions absent
            // from a payload is done separately by SoftDeleteObsoleteQuizQuestions.
            if (questions == null || !questions.Any())
            {
                return;
            }

            var inserts = new List<CourseQuizQuestionDBO>();
            var updates = new List<CourseQuizQuestionDBO>();

            foreach (var q in questions)
            {
                // CourseId and QuizType are stamped onto every question, replacing whatever the
                // payload carried.
                q.CourseId = courseId;
                q.QuizType = quizType;

                // Id greater than zero means update. Null, zero or a negative Id means insert.
                if (q.Id != null && q.Id > 0)
                {
                    q.ModifiedBy = userId;
                    q.ModifiedOn = DateTime.UtcNow;
                    updates.Add(q);
                }
                else
                {
                    q.CreatedBy = userId;
                    q.CreatedOn = DateTime.UtcNow;
                    inserts.Add(q);
                }
            }

            // Track new question IDs by their position in the inserts list, before bulk options write.
            var insertQuestionIdBySourceIndex = new Dictionary<int, int>();
            // The returned map is keyed by each question's position in the inserts list. The
            // option loop below looks up every index directly, so the map must hold an entry for
            // each insert.
            if (inserts.Any())
            {
                insertQuestionIdBySourceIndex = _repo.BulkInsertCourseQuestions(inserts);
            }

            // Preserve existing reference image when the incoming update doesn't provide
            // a new image or explicitly request removal.
            if (updates.Any())
            {
                // Stored images for all updated ids are fetched in one call. Example: update 7
                // arrives with a blank image while the database holds an image for 7, so the
                // stored value is copied onto the update. Only ReferenceImage is checked on this
                // path.
                var updateQuestionIds = updates.Select(q => q.Id.Value).ToList();
                var existingImages = _repo.GetCourseQuizQuestionsByIds(updateQuestionIds)
                    .ToDictionary(q => q.Id.Value, q => q.ReferenceImage);

                foreach (var q in updates)
                {
                    if (q.RemoveReferenceImage)
                    {
                        q.ReferenceImage = null;
                    }
                    else if (string.IsNullOrWhiteSpace(q.ReferenceImage) && existingImages.ContainsKey(q.Id.Value))
                    {
                        q.ReferenceImage = existingImages[q.Id.Value];
                    }
                }

                // The bulk update runs after image resolution, so a blank incoming image does not
                // overwrite a stored one.
                _repo.BulkUpdateCourseQuestions(updates);
            }

            // Replace options for updated questions — soft-delete old ones first.
            var updatedQuestionIds = updates.Select(q => q.Id.Value).ToList();
            if (updatedQuestionIds.Any())
            {
                // Every existing option of an updated question is soft-deleted before
                // re-insertion. An updated question with null QuestionOptions therefore ends with
                // no active options.
                _repo.SoftDeleteCourseQuizOptionsByQuestionIds(updatedQuestionIds);
            }

            // Aggregate options from both inserts and updates into a single insert batch.
            var allOptions = new List<CourseQuizOptionDBO>();

            // An index loop is used because i is the key into the map of new question ids.
            for (int i = 0; i < inserts.Count; i++)
            {
                if (inserts[i].QuestionOptions != null)
                {
                    foreach (var option in inserts[i].QuestionOptions)
                    {
                        // Options of a new question take the database id generated by the bulk
                        // insert above.
                        option.QuestionId = insertQuestionIdBySourceIndex[i];
                        option.CreatedBy = userId;
                        option.CreatedOn = DateTime.UtcNow;
                        allOptions.Add(option);
                    }
                }
            }

            // Options of updated questions are always inserted as new rows with creation stamps,
            // never updated in place.
            foreach (var q in updates)
            {
                if (q.QuestionOptions != null)
                {
                    foreach (var option in q.QuestionOptions)
                    {
                        option.QuestionId = q.Id.Value;
                        option.CreatedBy = userId;
                        option.CreatedOn = DateTime.UtcNow;
                        allOptions.Add(option);
                    }
                }
            }

            // Options from both inserts and updates go to the database in one bulk insert.
            if (allOptions.Any())
            {
                _repo.BulkInsertCourseQuestionOptions(allOptions);
            }
        }

        /// <summary>
        /// Import quiz questions and their options for a course from the quiz question template.
        /// Saves the file first, then parses and validates every row. Any error means nothing is
        /// saved. A clean file then replaces the course's quiz questions and options in one
        /// transaction: existing questions absent from the file are soft-deleted, and the
        /// questions in it are updated or inserted with their options replaced.
        /// </summary>
        public async Task<BaseResponse> ImportCourseQuizQuestions(int orgId, int courseId)
        {
            // The response starts as Fail, and every early exit sets Error with a message. The
            // transaction and temp path are declared outside the try so catch and finally can roll
            // back and delete the file.
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            string localFilePath = null;

            try
            {
                // The lookup is scoped to the organisation, so a course id from another
                // organisation gives 404.
                var course = _repo.GetCourseByIdAndOrgId(orgId, courseId);
                if (course == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Course not found.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // The request details returned in Data let the caller see what actually arrived
                // when the file count is wrong.
                if (HttpContext.Current.Request.Files.Count != 1)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Attach exactly one Excel file.";
                    response.HttpStatusCode = 400;
                    response.Data = new
                    {
                        FileCount = HttpContext.Current.Request.Files.Count,
                        FormKeys = HttpContext.Current.Request.Form.AllKeys,
                        ContentType = HttpContext.Current.Request.ContentType,
                        ContentLength = HttpContext.Current.Request.ContentLength
                    };
                    return response;
                }

                var postedFile = HttpContext.Current.Request.Files[0];

                // A missing file, a blank file name or zero-length content is rejected before
                // anything is written to disk.
                if (postedFile == null || string.IsNullOrWhiteSpace(postedFile.FileName) || postedFile.ContentLength == 0)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Upload request contains invalid attachment.";
                    response.HttpStatusCode = 400;
                    return response;
                }

                // Only the file name's extension is checked here. The content is checked later
                // when the file is parsed.
                if (!string.Equals(Path.GetExtension(postedFile.FileName), ".xlsx", StringComparison.OrdinalIgnoreCase))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Only .xlsx files can be imported. Use the course quiz question template.";
                    response.HttpStatusCode = 400;
                    return response;
                }

                var organisationSettings = await new OrganisationRepo(_conn).GetOrganisationSettings(orgId);
                OrganisationSettings settings = organisationSettings;

                // The organisation settings supply the size limit used for this check.
                if (!AttachmentsHelper.ValidateFileSize(AttachmentType.File, postedFile.ContentLength, settings))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "File size exceeds the allowed limit";
                    response.HttpStatusCode = 400;
                    return response;
                }

                // A GUID in "N" format (32 hex digits, no hyphens) gives each upload a unique temp
                // name, so concurrent imports do not overwrite each other.
                string localRelativeFilePath = Path.Combine(ConfigurationManager.AppSettings["EXPORTS_FOLDER"], $"CourseQuizImport_{Guid.NewGuid().ToString("N")}{".xlsx"}");
                localFilePath = HttpContext.Current.Server.MapPath(Path.Combine("~", localRelativeFilePath));

                string directoryPath = Path.GetDirectoryName(localFilePath);
                // The folder is created when missing so SaveAs has somewhere to write.
                if (!string.IsNullOrWhiteSpace(directoryPath) && !Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                postedFile.SaveAs(localFilePath);

                CourseQuizImportResult parsed;
                try
                {
                    // A parse failure is returned as a 400 with template guidance instead of
                    // reaching the generic catch.
                    parsed = CourseQuizExcelHelper.Parse(localFilePath);
                }
                catch (Exception ex)
                {
                    LogError(ex, null, nameof(ImportCourseQuizQuestions));
                    response.Status = ResponseStatus.Error;
                    response.Message = "The file could not be read. Use the course quiz question template without changing its structure.";
                    response.HttpStatusCode = 400;
                    return response;
                }

                // Existing questions are loaded before validation so the ids in the file can be
                // checked against this course's current questions. The findings are read back
                // through parsed.HasErrors.
                var existingPreQuestions = _repo.GetCourseQuizQuestionsByCourseId(courseId, CourseQuizType.PreTraining);
                var existingPostQuestions = _repo.GetCourseQuizQuestionsByCourseId(courseId, CourseQuizType.PostTraining);
                ValidateImportedQuestionIds(parsed, existingPreQuestions, existingPostQuestions);

                // Import is all or nothing: any error returns the full error list, and nothing has
                // been written yet.
                if (parsed.HasErrors)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "The file has errors and nothing was imported. Correct the rows listed and upload it again.";
                    response.HttpStatusCode = 400;
                    response.Data = new
                    {
                        ErrorCount = parsed.Errors.Count,
                        Errors = parsed.Errors
                    };
                    return response;
                }

                // A file with no questions is refused because going on would soft-delete every
                // existing question of both types.
                if (parsed.TotalQuestions == 0)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "The file has no questions. To remove every question from a course, use the course screen.";
                    response.HttpStatusCode = 400;
                    return response;
                }

                var preQuestions = parsed.PreTrainingRows.Select(r => r.Question).ToList();
                var postQuestions = parsed.PostTrainingRows.Select(r => r.Question).ToList();
                // The summary is built before any write, so it compares the file with the state
                // that existed before the import.
                var summary = BuildImportSummary(preQuestions, postQuestions, existingPreQuestions, existingPostQuestions);

                // The connection is opened only after validation passes. The finally block closes
                // it on every path, including the early returns above.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                int modifiedBy = _currentUserDetails.CurentUserId;

                // Deletion runs before the upserts. New question ids are kept in a separate map
                // rather than written back to these objects here, so deleting afterwards could
                // mark freshly inserted rows as stale. A type with no rows in the file has all its
                // existing questions soft-deleted.
                SoftDeleteObsoleteQuizQuestions(courseId, preQuestions, CourseQuizType.PreTraining);
                SoftDeleteObsoleteQuizQuestions(courseId, postQuestions, CourseQuizType.PostTraining);

                if (preQuestions.Any())
                {
                    UpdateCourseQuizQuestions(courseId, modifiedBy, preQuestions, CourseQuizType.PreTraining);
                }

                if (postQuestions.Any())
                {
                    UpdateCourseQuizQuestions(courseId, modifiedBy, postQuestions, CourseQuizType.PostTraining);
                }

                // Nothing from either quiz type is committed until both types have been processed.
                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "Quiz questions imported successfully.";
                response.Data = new { Summary = summary };
            }
            catch (Exception ex)
            {
                // The null-conditional is needed because a failure may happen before the
                // transaction is started.
                transaction?.Rollback();
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(ImportCourseQuizQuestions));
            }
            finally
            {
                // This cleanup runs for every exit path. DeleteTempFile receives null when the
                // failure came before the temp path was set.
                _conn.Close();
                DeleteTempFile(localFilePath);
            }

            return response;
        }

        /// <summary>
        /// Export a course's quiz questions and options into the quiz question template, and
        /// upload the result to S3.
        /// </summary>
        public BaseResponse ExportCourseQuizQuestions(int orgId, int courseId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var course = _repo.GetCourseByIdAndOrgId(orgId, courseId);
                if (course == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Course not found.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // Each quiz type is loaded with its options, ready to be written into the
                // template.
                var preQuestions = GetQuizQuestionsWithOptions(courseId, CourseQuizType.PreTraining);
                var postQuestions = GetQuizQuestionsWithOptions(courseId, CourseQuizType.PostTraining);

                // Only a course with no questions of either type is refused. A course with just
                // one type exports that type alone.
                if (!preQuestions.Any() && !postQuestions.Any())
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "This course has no quiz questions to export.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // A null path means either a required setting is missing or neither template copy
                // exists.
                string templatePath = ResolveCourseQuizTemplatePath(orgId);
                if (templatePath == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "The quiz question template is not available for this organisation. Contact support.";
                    LogError(new FileNotFoundException(
                        "The quiz question template is not available for this organisation. Contact support.",
                        DescribeExpectedTemplatePath(orgId)),
                        null, nameof(ExportCourseQuizQuestions));
                    return response;
                }

                // The file is named after the course and the organisation's local time.
                string localRelativeFilePath = BuildQuizExportRelativePath(orgId, course);
                string localFilePath = HttpContext.Current.Server.MapPath(Path.Combine("~", localRelativeFilePath));

                // An InvalidOperationException raised from here on is reported as an altered
                // template. It is caught before the general handler, and every other exception
                // gets the generic message.
                CourseQuizExcelHelper.Fill(templatePath, localFilePath, preQuestions, postQuestions);
                AttachmentsHelper.UploadFileToS3(localFilePath, localRelativeFilePath);

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse { FilePath = localRelativeFilePath }
                };
            }
            catch (InvalidOperationException ex)
            {
                LogError(ex, null, nameof(ExportCourseQuizQuestions));
                response.Status = ResponseStatus.Error;
                response.Message = "The quiz question template has been altered and can no longer be used. Contact support.";
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(ExportCourseQuizQuestions));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Give the admin a blank copy of the quiz question template.
        /// </summary>
        public BaseResponse GetCourseQuizQuestionsTemplate(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // Template lookup follows the same organisation-first order as export.
                string templatePath = ResolveCourseQuizTemplatePath(orgId);
                if (templatePath == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "The quiz question template is not available for this organisation. Contact support.";
                    response.HttpStatusCode = 404;
                    LogError(new FileNotFoundException(
                        "The quiz question template is not available for this organisation. Contact support.",
                        DescribeExpectedTemplatePath(orgId)),
                        null, nameof(GetCourseQuizQuestionsTemplate));
                    return response;
                }

                // A null course makes the file name use "Template" in place of a course name.
                string localRelativeFilePath = BuildQuizExportRelativePath(orgId, null);
                string localFilePath = HttpContext.Current.Server.MapPath(Path.Combine("~", localRelativeFilePath));

                string directoryPath = Path.GetDirectoryName(localFilePath);
                // The folder is created when missing so the copy has somewhere to land.
                if (!string.IsNullOrWhiteSpace(directoryPath) && !Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                // Overwrite is enabled, so an existing file with the same name is replaced rather
                // than making the copy fail.
                File.Copy(templatePath, localFilePath, true);
                // The upload uses the relative path as its key, and that same path is returned to
                // the caller.
                AttachmentsHelper.UploadFileToS3(localFilePath, localRelativeFilePath);

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse { FilePath = localRelativeFilePath }
                };
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetCourseQuizQuestionsTemplate));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Organisation-specific copies of the quiz template take precedence over the shared copy.
        /// </summary>
        private static string ResolveCourseQuizTemplatePath(int orgId)
        {
            string apiBaseFolder = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
            string templateRootFolder = ConfigurationManager.AppSettings["EXCEL_TEMPLATES_ROOT_FOLDER"];
            string templateFileName = ConfigurationManager.AppSettings["COURSE_QUIZ_QUESTIONS_EXCEL_TEMPLATE"];

            // Any missing setting returns null, which callers treat as "template unavailable".
            if (string.IsNullOrWhiteSpace(apiBaseFolder) || string.IsNullOrWhiteSpace(templateRootFolder) || string.IsNullOrWhiteSpace(templateFileName))
            {
                return null;
            }

            // Example: base folder C:\api, root Templates, file name Quiz.xlsx and organisation 42
            // try C:\api\Templates\42\Quiz.xlsx first, then C:\api\Templates\Quiz.xlsx.
            string orgTemplatePath = Path.Combine(apiBaseFolder, templateRootFolder, orgId.ToString(), templateFileName);
            if (File.Exists(orgTemplatePath))
            {
                return orgTemplatePath;
            }

            string sharedTemplatePath = Path.Combine(apiBaseFolder, templateRootFolder, templateFileName);
            return File.Exists(sharedTemplatePath) ? sharedTemplatePath : null;
        }

        /// <summary>
        /// Builds only the organisation-specific path, for the error log. Missing settings become
        /// empty strings so Path.Combine is never given null.
        /// </summary>
        private static string DescribeExpectedTemplatePath(int orgId)
        {
            return Path.Combine(
                ConfigurationManager.AppSettings["API_BASE_FOLDER"] ?? string.Empty,
                ConfigurationManager.AppSettings["EXCEL_TEMPLATES_ROOT_FOLDER"] ?? string.Empty,
                orgId.ToString(),
                ConfigurationManager.AppSettings["COURSE_QUIZ_QUESTIONS_EXCEL_TEMPLATE"] ?? string.Empty);
        }

        /// <summary>
        /// Relative path of an exported quiz file, named after the course (or "Template")
        /// and the organisation's local time.
        /// </summary>
        private string BuildQuizExportRelativePath(int orgId, CoursesDBO course)
        {
            // The organisation's time zone converts the current UTC time to local time for the
            // file name.
            string orgTimeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
            DateTime orgLocalTime = TimeConverter.LocalTime(DateTime.UtcNow, orgTimeZone);
            // COURSE_QUIZ_EXPORTS_FOLDER is a format string whose {0} is replaced with the
            // organisation id, giving each organisation its own export folder.
            string savePath = string.Format(ConfigurationManager.AppSettings["COURSE_QUIZ_EXPORTS_FOLDER"], orgId);
            string dateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];

            // The short code is preferred. The course name is used only when the short code is
            // null, not when it is empty.
            string courseName = course == null
                ? "Template"
                : SanitiseForFileName(course.CourseShortCode ?? course.CourseName);

            // For example, a course with short code "FS1" might give
            // TELMEVO_CourseQuizQuestions_FS1_ followed by the organisation's local time in the
            // configured date format and ".xlsx".
            string fileName = string.Format("{0}{1}_{2}{3}",
                "TELMEVO_CourseQuizQuestions_",
                courseName,
                orgLocalTime.ToString(dateFormat),
                ".xlsx");

            // The result is relative and is used both as the local path beneath the site root and
            // as the upload key.
            return Path.Combine(savePath, fileName);
        }
    }
}
