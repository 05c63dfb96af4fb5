using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using IncidentReporter.DAL.Models;
using OfficeOpenXml;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Reads and writes the OLM quiz question workbook (.xlsx) with EPPlus.
    ///
    /// One workbook carries both quizzes - a Pre-Training sheet and a
    /// Post-Training sheet. The quiz type of a question is decided by the sheet
    /// it is on, never by a column the user edits.
    ///
    /// Every problem found is recorded on the result, so one bad row never
    /// hides the mistakes on the rest of the sheet.
    /// </summary>
    public static class CourseQuizExcelHelper
    {
        public const string PreTrainingSheetName = "Pre-Training Questions";
        public const string PostTrainingSheetName = "Post-Training Questions";
        public const string InstructionsSheetName = "Instructions";

        /// <summary>
        /// Shown in column A. A value here means the row updates an existing
        /// question; a blank value means a new question.
        /// </summary>
        public const string QuestionIdColumnName = "Question ID";

        public const int MaxQuestionsPerSheet = 500;

        public const int MinOptionsPerQuestion = 2;
        public const int MaxOptionsPerQuestion = 4;

        public const int QuestionMaxLength = 1000;
        public const int OptionMaxLength = 255;

        #region Column layout

        // Column layout (1-based, as EPPlus expects):
        //
        //   1 Question ID        2 Question *        3 Is Mandatory *
        //   4 Answer Type *      5 Option 1 *   6 Option 2 *   7 Option 3
        //   8 Option 4           9 Correct Option(s) *
        private const int ColQuestionId = 1;
        private const int ColQuestion = 2;
        private const int ColIsMandatory = 3;
        private const int ColAnswerType = 4;
        private const int ColFirstOption = 5;
        private const int ColCorrectOptions = MaxOptionsPerQuestion + ColFirstOption; // 9
        private const int TotalColumns = ColCorrectOptions; // 9

        private const int HeaderRow = 1;
        private const int FirstDataRow = 2;

        /// <summary>
        /// The expected headers, in column order.
        /// </summary>
        private static readonly string[] Headers = new[]
        {
            "Question ID (do not edit)", // col 1 - not "mandatory", so no asterisk
            "Question *",               // col 2
            "Is Mandatory *",           // col 3
            "Answer Type *",            // col 4
            "Option 1 *",               // cols 5-8
            "Option 2 *",
            "Option 3",
            "Option 4",
            "Correct Option(s) *"       // col 9
        };

        private const string SingleChoiceLabel = "Single Choice";
        private const string MultipleChoiceLabel = "Multiple Choice";

        // Question type set explicitly on every imported question.
        private const string QuestionTypeMcq = "MCQ";

        #endregion

        #region Parsing

        /// <summary>
        /// Parses an uploaded workbook into question rows for both quiz types.
        /// Nothing touches the database here; the caller decides what to write.
        /// </summary>
        public static CourseQuizImportResult Parse(string filePath)
        {
            CourseQuizImportResult result = new CourseQuizImportResult();


            using (ExcelPackage package = new ExcelPackage(new FileInfo(filePath)))
            {
                if (package.Workbook == null || package.Workbook.Worksheets.Count == 0)
                {
                    result.AddError(null, 0, null, "The file could not be read. Upload the .xlsx template without changing its structure.");
                    return result;
                }

                // A "Question ID" appears in exactly one place. If the same row
                // shows up on both sheets, which was intended? There is no right
                // answer, so the copy is rejected rather than applied twice.
                HashSet<int> seenQuestionIds = new HashSet<int>();

                ParseSheet(FindSheet(package, PreTrainingSheetName),
                    PreTrainingSheetName, CourseQuizType.PreTraining,
                    result.PreTrainingRows, result, seenQuestionIds);

                ParseSheet(FindSheet(package, PostTrainingSheetName),
                    PostTrainingSheetName, CourseQuizType.PostTraining,
                    result.PostTrainingRows, result, seenQuestionIds);
            }

            return result;
        }

        /// <summary>
        /// Sheets are matched by name, not position, so the user is free to add
        /// their own sheet or reorder the tabs.
        /// </summary>
        private static ExcelWorksheet FindSheet(ExcelPackage package, string name)
        {
            return package.Workbook.Worksheets
                .FirstOrDefault(w => string.Equals((w.Name ?? string.Empty).Trim(), name, StringComparison.OrdinalIgnoreCase));
        }

        private static void ParseSheet(ExcelWorksheet sheet, string sheetName,
            CourseQuizType quizType, List<CourseQuizQuestionImportRow> target,
            CourseQuizImportResult result, HashSet<int> seenQuestionIds)
        {
            if (sheet == null || sheet.Dimension == null)
            {
                return; // both sheets are optional; upload one quiz or both.
            }

            if (!ValidateHeaders(sheet, sheetName, result))
            {
                return;
            }

            int lastRow = LastPopulatedRow(sheet);

            if (lastRow < FirstDataRow)
            {
                return;
            }

            int rowCount = lastRow - FirstDataRow + 1;

            if (rowCount > MaxQuestionsPerSheet)
            {
                result.AddError(sheetName, 0, null,
                    string.Format("This sheet has more than {0} rows. Split the questions across more than one upload.", MaxQuestionsPerSheet));
                return;
            }

            // Question text must be unique within a sheet. Matching ignores
            // case and runs of whitespace: "What is PPE?" and "what is  ppe?"
            // count as the same question.
            HashSet<string> seenQuestionText = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int displayOrder = 0;

            for (int row = FirstDataRow; row <= lastRow; row++)
            {
                if (IsRowEmpty(sheet, row))
                {
                    // A blank row in the middle would silently shift which row
                    // a mistake points at, so it is reported rather than skipped.
                    result.AddError(sheetName, row, null,
                        "This row is empty. Remove blank rows from between the questions.");
                    continue;
                }

                displayOrder++;

                CourseQuizQuestionDBO parsed = ParseRow(sheet, sheetName, row, quizType, displayOrder, result, seenQuestionText, seenQuestionIds);

                if (parsed != null)
                {
                    target.Add(new CourseQuizQuestionImportRow
                    {
                        SheetName = sheetName,
                        RowNumber = row,
                        Question = parsed
                    });
                }
            }
        }

        private static bool ValidateHeaders(ExcelWorksheet sheet, string sheetName, CourseQuizImportResult result)
        {
            for (int col = 1; col <= TotalColumns; col++)
            {
                string found = Normalise(GetText(sheet, HeaderRow, col));
                string expected = Normalise(Headers[col - 1]);

                // A renamed or reordered header means every column after it is
                // read from the wrong place. That is reported once, with the
                // column that went wrong, instead of producing hundreds of
                // unrelated errors further down.
                if (!string.Equals(found, expected, StringComparison.OrdinalIgnoreCase))
                {
                    result.AddError(sheetName, HeaderRow, ColumnName(col),
                        string.Format("The column headers have been changed. Column {0} should read \"{1}\" but reads \"{2}\". Download the template again and re-enter the questions.",
                            ColumnLetter(col), Headers[col - 1], GetText(sheet, HeaderRow, col)));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads one row. Returns null - and records why - when the row cannot
        /// be used, so one bad row never throws away the rest of the sheet.
        /// </summary>
        private static CourseQuizQuestionDBO ParseRow(ExcelWorksheet sheet, string sheetName, int row,
            CourseQuizType quizType, int displayOrder, CourseQuizImportResult result, HashSet<string> seenQuestionText,
            HashSet<int> seenQuestionIds)
        {
            int errorsBefore = result.Errors.Count;

            // Column 1 - optional. Present only when updating an existing question.
            int? questionId = null;
            string idText = GetText(sheet, row, ColQuestionId);
            if (!string.IsNullOrWhiteSpace(idText))
            {
                int id;
                if (!int.TryParse(idText.Trim(), out id) || id <= 0)
                {
                    result.AddError(sheetName, row, ColumnName(ColQuestionId),
                        "Question ID must be left exactly as it was exported. Clear it to add a new question.");
                }
                else if (!seenQuestionIds.Add(id))
                {
                    result.AddError(sheetName, row, ColumnName(ColQuestionId),
                        string.Format("Question ID {0} is used on more than one row. A copied row must have its Question ID cleared.", id));
                }
                else
                {
                    questionId = id;
                }
            }
            string questionText = GetText(sheet, row, ColQuestion).Trim();

            if (string.IsNullOrWhiteSpace(questionText))
            {
                result.AddError(sheetName, row, ColumnName(ColQuestion), "Question is required.");
            }
            else if (questionText.Length > QuestionMaxLength)
            {
                result.AddError(sheetName, row, ColumnName(ColQuestion),
                    string.Format("Question is {0} characters. The limit is {1}.", questionText.Length, QuestionMaxLength));
            }
            else if (!seenQuestionText.Add(CollapseWhitespace(questionText)))
            {
                result.AddError(sheetName, row, ColumnName(ColQuestion),
                    "This question already appears earlier in the same sheet.");
            }

            // Is Mandatory - required, and must be a value the user chose.
            // Defaulting a blank to "No" would quietly mark mandatory questions
            // optional, so a blank is reported instead.
            int isMandatory = 0;
            string mandatoryText = GetText(sheet, row, ColIsMandatory);
            if (string.IsNullOrWhiteSpace(mandatoryText))
            {
                result.AddError(sheetName, row, ColumnName(ColIsMandatory), "Is Mandatory is required. Enter Yes or No.");
            }
            else
            {
                bool? mandatory = ParseYesNo(mandatoryText);
                if (!mandatory.HasValue)
                {
                    result.AddError(sheetName, row, ColumnName(ColIsMandatory),
                        string.Format("\"{0}\" is not valid for Is Mandatory. Enter Yes or No.", mandatoryText.Trim()));
                }
                else
                {
                    isMandatory = mandatory.Value ? 1 : 0;
                }
            }

            // Answer Type - required, single or multiple; anything else is an
            // error, never a guess.
            bool multiSelect = false;
            bool answerTypeValid = false;
            string answerTypeText = GetText(sheet, row, ColAnswerType);
            if (string.IsNullOrWhiteSpace(answerTypeText))
            {
                result.AddError(sheetName, row, ColumnName(ColAnswerType),
                    "Answer Type is required. Enter Single Choice or Multiple Choice.");
            }
            else
            {
                bool? type = ParseAnswerType(answerTypeText);
                if (!type.HasValue)
                {
                    result.AddError(sheetName, row, ColumnName(ColAnswerType),
                        string.Format("\"{0}\" is not valid for Answer Type. Enter Single Choice or Multiple Choice.", answerTypeText.Trim()));
                }
                else
                {
                    multiSelect = type.Value;
                    answerTypeValid = true;
                }
            }

            List<string> options = ReadOptions(sheet, sheetName, row, result);
            List<int> correct = ReadCorrectOptions(sheet, sheetName, row, options.Count, multiSelect, answerTypeValid, result);

            if (result.Errors.Count > errorsBefore)
            {
                return null;
            }

            CourseQuizQuestionDBO question = new CourseQuizQuestionDBO
            {
                Id = questionId,
                Question = questionText,
                QuizType = quizType,
                DisplayOrder = displayOrder,
                Status = (int)RecordStatus.Active,
                IsMandatory = isMandatory,
                QuestionType = QuestionTypeMcq,
                NoOfOptions = options.Count,
                MultiSelect = multiSelect,
                QuestionOptions = new List<CourseQuizOptionDBO>()
            };

            for (int i = 0; i < options.Count; i++)
            {
                question.QuestionOptions.Add(new CourseQuizOptionDBO
                {
                    Label = options[i],
                    DisplayOrder = i + 1,
                    ExpectedAnswer = correct.Contains(i + 1),
                    Status = RecordStatus.Active
                });
            }

            return question;
        }

        /// <summary>
        /// Reads the filled options. They must be filled left-to-right with
        /// nothing left blank in between, because the correct options are
        /// matched back by position.
        /// </summary>
        private static List<string> ReadOptions(ExcelWorksheet sheet, string sheetName, int row, CourseQuizImportResult result)
        {
            List<string> options = new List<string>();
            bool gapFound = false; // a blank option has been seen
            bool gapReported = false; // only the first filled option after a gap is reported

            for (int n = 0; n < MaxOptionsPerQuestion; n++)
            {
                int col = ColFirstOption + n;
                string value = GetText(sheet, row, col).Trim();

                if (string.IsNullOrWhiteSpace(value))
                {
                    gapFound = true;
                    continue;
                }

                if (gapFound && !gapReported)
                {
                    result.AddError(sheetName, row, ColumnName(col),
                        string.Format("Option {0} is filled in but an earlier option is blank. Fill the options from left to right with no gaps.", n + 1));
                    gapReported = true;
                }

                if (value.Length > OptionMaxLength)
                {
                    result.AddError(sheetName, row, ColumnName(col),
                        string.Format("Option {0} is {1} characters. The limit is {2}.", n + 1, value.Length, OptionMaxLength));
                    continue;
                }

                if (options.Any(o => string.Equals(o, value, StringComparison.OrdinalIgnoreCase)))
                {
                    result.AddError(sheetName, row, ColumnName(col),
                        string.Format("Option {0} repeats an earlier option on this row.", n + 1));
                    continue;
                }

                options.Add(value);
            }

            if (options.Count < MinOptionsPerQuestion)
            {
                result.AddError(sheetName, row, ColumnName(ColFirstOption),
                    string.Format("A question needs at least {0} options. This row has {1}.", MinOptionsPerQuestion, options.Count));
            }

            return options;
        }

        /// <summary>
        /// Reads "Correct Option(s)" - option numbers, not option text - and
        /// checks them against the number of options the row actually has.
        /// </summary>
        private static List<int> ReadCorrectOptions(ExcelWorksheet sheet, string sheetName, int row, int optionCount,
            bool multiSelect, bool answerTypeValid, CourseQuizImportResult result)
        {
            List<int> correct = new List<int>();

            string text = GetText(sheet, row, ColCorrectOptions).Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                result.AddError(sheetName, row, ColumnName(ColCorrectOptions),
                    "Correct Option(s) is required. Enter the option number, for example 2, or 1;3 for several.");
                return correct;
            }

            string[] tokens = text.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string token in tokens)
            {
                string trimmed = token.Trim();
                int number;

                if (!int.TryParse(trimmed, out number))
                {
                    result.AddError(sheetName, row, ColumnName(ColCorrectOptions),
                        string.Format("\"{0}\" is not an option number. Enter the number of the option, not its text.", trimmed));
                    continue;
                }

                if (number < 1 || number > optionCount)
                {
                    result.AddError(sheetName, row, ColumnName(ColCorrectOptions),
                        string.Format("Correct Option(s) refers to option {0}, but this row has {1} option(s) filled in.", number, optionCount));
                    continue;
                }

                if (!correct.Contains(number))
                {
                    correct.Add(number);
                }
            }

            if (correct.Count == 0)
            {
                return correct;
            }

            // With Answer Type already settled, a Single Choice question with
            // two correct options is the one inconsistency left to catch here.
            if (answerTypeValid && !multiSelect && correct.Count > 1)
            {
                result.AddError(sheetName, row, ColumnName(ColCorrectOptions),
                    string.Format("A Single Choice question can have only one correct option, but {0} are listed. Change Answer Type to Multiple Choice, or list a single option.", correct.Count));
            }

            return correct;
        }

        #endregion

        #region Filling the template

        /// <summary>
        /// Fills the template with existing questions. The template already has
        /// every header, so nothing here re-creates them - it opens the file and
        /// writes into it.
        /// </summary>
        public static void Fill(string templatePath, string outputPath,
            List<CourseQuizQuestionDBO> preTrainingQuestions,
            List<CourseQuizQuestionDBO> postTrainingQuestions)
        {

            if (!new FileInfo(templatePath).Exists)
            {
                throw new FileNotFoundException("Quiz question template not found.", templatePath);
            }

            FileInfo outputFile = new FileInfo(outputPath);
            if (outputFile.Directory != null && !outputFile.Directory.Exists)
            {
                outputFile.Directory.Create();
            }

            // Remove any earlier copy of the output first.
            if (outputFile.Exists)
            {
                outputFile.Delete();
            }

            using (FileStream stream = new FileStream(templatePath, FileMode.Open, FileAccess.Read))
            using (ExcelPackage package = new ExcelPackage(stream))
            {
                FillQuestionSheet(package, PreTrainingSheetName, preTrainingQuestions);
                FillQuestionSheet(package, PostTrainingSheetName, postTrainingQuestions);

                package.SaveAs(outputFile);
            }
        }

        private static void FillQuestionSheet(ExcelPackage package, string sheetName, List<CourseQuizQuestionDBO> questions)
        {
            ExcelWorksheet sheet = FindSheet(package, sheetName);

            if (sheet == null)
            {
                throw new InvalidOperationException(
                    string.Format("The template is missing the \"{0}\" sheet.", sheetName));
            }

            AssertHeadersMatch(sheet, sheetName);
            ClearDataRows(sheet);

            List<CourseQuizQuestionDBO> ordered = (questions ?? new List<CourseQuizQuestionDBO>())
                .OrderBy(q => q.DisplayOrder)
                .ThenBy(q => q.Id ?? 0)
                .ToList();

            int row = FirstDataRow;
            foreach (CourseQuizQuestionDBO question in ordered)
            {
                sheet.Cells[row, ColQuestionId].Value = question.Id;
                sheet.Cells[row, ColQuestion].Value = question.Question;
                sheet.Cells[row, ColIsMandatory].Value = question.IsMandatory == 1 ? "Yes" : "No";
                sheet.Cells[row, ColAnswerType].Value = question.MultiSelect ? MultipleChoiceLabel : SingleChoiceLabel;

                List<CourseQuizOptionDBO> options = (question.QuestionOptions ?? new List<CourseQuizOptionDBO>())
                    .OrderBy(o => o.DisplayOrder)
                    .ThenBy(o => o.Id ?? 0)
                    .Take(MaxOptionsPerQuestion)
                    .ToList();

                List<int> correct = new List<int>();
                for (int n = 0; n < options.Count; n++)
                {
                    sheet.Cells[row, ColFirstOption + n].Value = options[n].Label;
                    if (options[n].ExpectedAnswer)
                    {
                        correct.Add(n + 1);
                    }
                }

                // Text format keeps Excel from reinterpreting a list such as
                // "1;3"; the importer reads it back as text anyway.
                sheet.Cells[row, ColCorrectOptions].Value = string.Join(";", correct);
                sheet.Cells[row, ColCorrectOptions].Style.Numberformat.Format = "@";

                row++;
            }
        }

        /// <summary>
        /// Writes into the template's own header row, so it refuses to touch a
        /// file whose columns no longer line up with it.
        /// </summary>
        private static void AssertHeadersMatch(ExcelWorksheet sheet, string sheetName)
        {
            for (int col = 1; col <= TotalColumns; col++)
            {
                string found = Normalise(GetText(sheet, HeaderRow, col));
                string expected = Normalise(Headers[col - 1]);

                if (!string.Equals(found, expected, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        string.Format("The template sheet \"{0}\" has the wrong header in column {1}: expected \"{2}\" but found \"{3}\".",
                            sheetName, ColumnLetter(col), Headers[col - 1], GetText(sheet, HeaderRow, col)));
                }
            }
        }

        private static void ClearDataRows(ExcelWorksheet sheet)
        {
            if (sheet.Dimension == null)
            {
                return;
            }

            int lastRow = Math.Max(sheet.Dimension.End.Row, FirstDataRow);

            for (int row = FirstDataRow; row <= lastRow; row++)
            {
                for (int col = 1; col <= TotalColumns; col++)
                {
                    sheet.Cells[row, col].Value = null;
                }
            }
        }

        #endregion

        #region Cell helpers

        private static string GetText(ExcelWorksheet sheet, int row, int col)
        {
            object value = sheet.Cells[row, col].Value;
            return value == null ? string.Empty : value.ToString();
        }

        private static bool IsRowEmpty(ExcelWorksheet sheet, int row)
        {
            for (int col = 1; col <= TotalColumns; col++)
            {
                if (!string.IsNullOrWhiteSpace(GetText(sheet, row, col)))
                {
                    return false;
                }
            }

            return true;
        }

        private static int LastPopulatedRow(ExcelWorksheet sheet)
        {
            for (int row = sheet.Dimension.End.Row; row >= FirstDataRow; row--)
            {
                if (!IsRowEmpty(sheet, row))
                {
                    return row;
                }
            }

            return 0;
        }

        private static bool? ParseYesNo(string value)
        {
            switch (Normalise(value))
            {
                case "yes":
                case "y":
                case "true":
                case "1":
                    return true;
                case "no":
                case "n":
                case "false":
                case "0":
                    return false;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns true for Multiple Choice, false for Single Choice, and null
        /// for anything else. The export writes "Single Choice"/"Multiple
        /// Choice", but the shorter forms are accepted too since the user
        /// re-enters these by hand.
        /// </summary>
        private static bool? ParseAnswerType(string value)
        {
            switch (Normalise(value).Replace(" ", string.Empty))
            {
                case "singlechoice":
                case "single":
                case "singleselect":
                case "singleanswer":
                    return false;
                case "multiplechoice":
                case "multiple":
                case "multichoice":
                case "multiselect":
                case "multipleselect":
                case "multipleanswer":
                    return true;
                default:
                    return null;
            }
        }

        private static string Normalise(string value)
        {
            return CollapseWhitespace(value ?? string.Empty).Trim().ToLowerInvariant();
        }

        private static string CollapseWhitespace(string value)
        {
            return Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim();
        }

        /// <summary>
        /// The header without its " *" marker ("Question", "Option 1"), used as
        /// the Column on an error detail.
        /// </summary>
        private static string ColumnName(int col)
        {
            return Headers[col - 1].Replace(" *", string.Empty);
        }

        /// <summary>
        /// A1-notation column letter for a 1-based column number, used only in
        /// error messages (for example 5 - "E").
        /// </summary>
        private static string ColumnLetter(int col)
        {
            return ExcelCellBase.GetAddress(1, col).Replace("1", string.Empty);
        }

        #endregion
    }
}
