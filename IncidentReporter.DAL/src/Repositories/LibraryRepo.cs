/*
 * Reads and writes the document library in MySQL through Dapper: categories, documents, their
 * stored files, the links that tie documents to categories, the comment history and its
 * attachments. Most public methods build SQL with bound parameters, run it on the shared _conn
 * inside try/finally, and hand the flag from OpenConnection back to CloseConnection. The methods
 * that take a MySqlTransaction run their commands inside the caller's transaction.
 * CreateLibraryDocumentAsync returns the new document id, which the file and link rows written by
 * InsertDocumentFilesAsync and InsertLibraryCategoryDocumentsAsync refer to. Deletion is soft,
 * setting RecordStatus.Inactive, and most reads filter on active status and organisation id. The
 * two list methods build their SQL from fixed fragments plus mapped sort columns, and read their
 * totals through FOUND_ROWS.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Helpers;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using System.Text;
using Newtonsoft.Json;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Repository for library categories, documents, their files, category links, comment history
    /// and history attachments. Each method opens the shared connection through BaseRepo and closes
    /// it in finally according to the flag returned by OpenConnection.
    /// </summary>
    public class LibraryRepo : BaseRepo
    {
        /// <summary>
        /// Takes a connection the caller already holds. Transactions passed to the methods below
        /// are attached to commands on this connection, so they have to come from it.
        /// </summary>
        public LibraryRepo(MySqlConnection conn) : base(conn)
        {

        }

        /// <summary>
        /// Passes only a connection string on to BaseRepo instead of an existing connection.
        /// </summary>
        public LibraryRepo(string connectionString) : base(connectionString)
        {

        }


        /// <summary>
        /// Returns true only when a row with this id exists in the given organisation. The
        /// organisation filter stops edits across organisations.
        /// </summary>
        public async Task<bool> UpdateLibraryCategoryAsync(LibraryCategoryDBO libraryCategory, int orgId)
        {
            // isOpened starts false so the finally block still has a defined flag to pass to
            // CloseConnection if OpenConnection throws.
            bool isOpened = false;
            try
            {
                isOpened = this.OpenConnection();
                // Every column in the SET list is overwritten from the DTO, so a null Description
                // or ConfigChecks writes NULL rather than keeping the stored value. Creation, by
                // contrast, turns those nulls into empty strings.
                var parameters = new
                {
                    Id = libraryCategory.Id,
                    Name = libraryCategory.Name,
                    Description = libraryCategory.Description,
                    AllowMultipleUpload = libraryCategory.AllowMultipleUpload,
                    ModifiedOn = libraryCategory.ModifiedOn,
                    ModifiedBy = libraryCategory.ModifiedBy,
                    ShortCode = libraryCategory.ShortCode,
                    OrgId = orgId,
                    ConfigChecks = libraryCategory.ConfigChecks

                };
                // Status, CreatedOn, CreatedBy and organisation_id are not in the SET list, and
                // the WHERE has no status condition. An inactive category's fields can therefore
                // still be changed while it stays inactive.
                const string updateQuery = @"UPDATE library_categories
                                SET 
                                name = @Name,
                                description = @Description,
                                allow_multiple_upload = @AllowMultipleUpload,
                                modified_on = @ModifiedOn,
                                modified_by = @ModifiedBy,
                                checks = @ConfigChecks,
                                short_code = @ShortCode
                            WHERE id = @Id AND organisation_id = @OrgId";
                var rowsAffected = await _conn.ExecuteAsync(updateQuery, parameters);
                return rowsAffected > 0;
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        public async Task<LibraryCategoryDBO> GetLibraryCategoryByIdAsync(int categoryId, int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = this.OpenConnection();
                // Status is cast to int here. Other methods pass the enum itself, which Dapper
                // also sends as its underlying number.
                var parameters = new { Id = categoryId, OrgId = orgId, Status = (int)RecordStatus.Active };
                // Aliases map the snake_case columns onto the DBO's property names. For example,
                // the checks column fills ConfigChecks.
                const string selectQuery = @"SELECT 
                        id AS Id,
                        name AS Name,
                        description AS Description,
                        allow_multiple_upload AS AllowMultipleUpload,
                        created_on AS CreatedOn,
                        created_by AS CreatedBy,
                        modified_on AS ModifiedOn,
                        modified_by AS ModifiedBy,
                        status AS Status,
                        organisation_id AS OrganisationId,
                        short_code AS ShortCode,
                        checks AS ConfigChecks
                    FROM library_categories
                    WHERE id = @Id AND organisation_id = @OrgId AND status = @Status";
                // Returns null when no active category with this id exists in the organisation.
                return await _conn.QueryFirstOrDefaultAsync<LibraryCategoryDBO>(selectQuery, parameters);
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// CreatedOn defaults to the current UTC time. The flag is stored as 1 or 0, and null
        /// description or checks become empty strings.
        /// </summary>
        public async Task<int> CreateLibraryCategoryAsync(LibraryCategoryDBO libraryCategory, int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = this.OpenConnection();

                // Status is taken from the DTO as given, so the caller decides whether the new
                // category starts active.
                var parameters = new
                {
                    Name = libraryCategory.Name,
                    Description = libraryCategory.Description ?? string.Empty,
                    AllowMultipleUpload = libraryCategory.AllowMultipleUpload ? 1 : 0,
                    OrganisationId = orgId,
                    CreatedBy = libraryCategory.CreatedBy,
                    CreatedOn = libraryCategory.CreatedOn ?? DateTime.UtcNow,
                    Status = libraryCategory.Status,
                    ShortCode = libraryCategory.ShortCode,
                    ConfigChecks = libraryCategory.ConfigChecks ?? string.Empty
                };

                const string insertQuery = @"
                            INSERT INTO library_categories
                                (name, description, allow_multiple_upload,
                                 organisation_id, created_by, created_on,
                                 status, short_code, checks)
                            VALUES
                                (@Name, @Description, @AllowMultipleUpload,
                                 @OrganisationId, @CreatedBy, @CreatedOn,
                                 @Status, @ShortCode, @ConfigChecks);
                            SELECT LAST_INSERT_ID();";

                // The INSERT and LAST_INSERT_ID run as one batch on one connection, so the
                // returned value is the new category id.
                return await _conn.ExecuteScalarAsync<int>(insertQuery, parameters);

            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns one page of active categories together with the total count. Search, access and
        /// sort clauses are appended to a fixed base query in that order, and paging comes last.
        /// </summary>
        public async Task<LibraryCategoryListDTO> GetAllLibraryCategoriesAsync(
            LibraryCategoryFilterParams filterParams, int orgId)
        {
            bool isOpened = false;

            try
            {
                // The query text is built in pieces. Search, user and paging values enter only as
                // parameters, and sort columns and directions are reduced to known values before
                // they are concatenated.
                var sql = new StringBuilder();

                // SQL_CALC_FOUND_ROWS is added when either paging value is positive, so
                // TotalRecords holds the full filtered count rather than the size of one page.
                if (filterParams.PageNumber > 0 || filterParams.PageLimit > 0)
                    sql.Append("SELECT SQL_CALC_FOUND_ROWS ");
                else
                    sql.Append("SELECT ");

                // The LEFT JOIN keeps categories whose creator has no users row, in which case
                // CreatedByName is null. The base WHERE already limits the list to active
                // categories of the organisation.
                sql.Append(@"
                            lc.id AS Id,
                            lc.name AS Name,
                            lc.organisation_id As OrganisationId,
                            lc.created_on AS CreatedOn,
                            lc.created_by AS CreatedBy,
                            u.display_name AS CreatedByName,
                            lc.modified_on AS ModifiedOn,
                            lc.modified_by AS ModifiedBy
                            FROM library_categories lc
                            LEFT JOIN users u ON lc.created_by = u.id
                            WHERE lc.organisation_id = @OrgId
                            AND lc.status = @IsActive");

                if (filterParams.Status.HasValue)
                    sql.Append(" AND lc.status = @Status");

                // Matches the search text anywhere in the category name or in the creator's
                // display name. For example, "fin" matches a category named "Finance".
                if (!string.IsNullOrWhiteSpace(filterParams.SearchTerm))
                {
                    sql.Append(@" AND (
                                lc.name LIKE CONCAT('%', @SearchTerm, '%')
                                OR u.display_name LIKE CONCAT('%', @SearchTerm, '%'))");
                }
                // The access clause is appended only for a positive UserId, so a null or zero user
                // sees every active category of the organisation.
                if (filterParams.UserId != null && filterParams.UserId > 0)
                    sql.Append(UserAccessSqlHelper.BuildModuleTypeAccessClause("lc.id",
                        "(SELECT id FROM mimeto_modules WHERE name = @ModuleName LIMIT 1)",
                        "@IsActive",
                        "@OrgId"
                    ));

                // Sorting applies only when both lists are non-null and non-empty. Otherwise the
                // else branch orders by name.
                if (filterParams.SortingColumn != null && filterParams.SortingOrder != null &&
                    filterParams.SortingColumn.Count > 0 && filterParams.SortingOrder.Count > 0)
                {
                    var orderByClauses = new List<string>();

                    for (int i = 0; i < filterParams.SortingColumn.Count; i++)
                    {
                        // Columns with no matching sort order at the same index are skipped.
                        if (i < filterParams.SortingColumn.Count && i < filterParams.SortingOrder.Count)
                        {
                            string sortOrder = filterParams.SortingOrder[i];
                            // Any order other than Asc or Desc, compared case-insensitively, falls
                            // back to ASC. This means only ASC or DESC ever reaches the SQL text.
                            if (!string.Equals(sortOrder, "Asc", StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(sortOrder, "Desc", StringComparison.OrdinalIgnoreCase))
                            {
                                sortOrder = "ASC";
                            }
                            else
                            {
                                sortOrder = sortOrder.ToUpper();
                            }

                            // Sort names go through a fixed map, so only known column expressions
                            // are concatenated into ORDER BY. Unknown names map to empty and are
                            // dropped.
                            var dbColumnName = ReturnDBColumnName(filterParams.SortingColumn[i]);

                            if (!string.IsNullOrEmpty(dbColumnName))
                            {
                                // Example: columns ["CreatedOn","Name"] with orders ["desc","x"]
                                // give "lc.created_on DESC, name ASC". Here "desc" is upper-cased
                                // and "x" falls back to ASC.
                                orderByClauses.Add($"{dbColumnName} {sortOrder}");
                            }
                        }
                    }

                    if (orderByClauses.Count > 0)
                    {
                        sql.Append($" ORDER BY {string.Join(", ", orderByClauses)}");
                    }
                    else
                    {
                        // All requested sort columns were unknown, so newest first is used.
                        sql.Append(" ORDER BY created_on DESC ");
                    }
                }
                else
                {
                    // With no sort requested, the list is ordered alphabetically by name.
                    sql.Append(" ORDER BY name ASC ");
                }

                // LIMIT is added only when both PageNumber and PageLimit are positive. Otherwise
                // every matching category is returned.
                if (filterParams.PageNumber > 0 && filterParams.PageLimit > 0)
                    sql.Append(" LIMIT @PageOffset, @PageLimit");

                // The connection is opened only after the SQL is built, so it is held just for the
                // list query and the FOUND_ROWS query.
                isOpened = this.OpenConnection();

                // PageOffset counts the rows to skip. PageNumber 3 with PageLimit 10 gives (3 - 1)
                // * 10 = 20, so rows 21 to 30 come back. UserId and ModuleName feed the access
                // clause, and IsActive feeds both the status condition and that clause.
                var parameters = new
                {
                    filterParams.Status,
                    filterParams.SearchTerm,
                    PageOffset = (filterParams.PageNumber > 0) ? (filterParams.PageNumber - 1) * filterParams.PageLimit : 0,
                    filterParams.PageLimit,
                    OrgId = orgId,
                    filterParams.UserId,
                    ModuleName = "Library",
                    IsActive = RecordStatus.Active
                };

                var result = new LibraryCategoryListDTO();
                // QueryAsync is awaited and turned into a list before FOUND_ROWS is issued, so the
                // count query follows the finished list query on the same connection.
                result.Categories = (await _conn.QueryAsync<LibraryCategoryDBO>(sql.ToString(), parameters)).ToList();
                // FOUND_ROWS reports on the previous SELECT on this same connection, so it must
                // run straight after the list query. With SQL_CALC_FOUND_ROWS it gives the total
                // ignoring LIMIT. Without it, it gives the number of rows that SELECT returned.
                result.TotalRecords = await _conn.ExecuteScalarAsync<int>("SELECT FOUND_ROWS();");

                return result;
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Maps a UI sort key to a column expression. Returns an empty string for any other key,
        /// which the caller treats as "skip".
        /// </summary>
        private string ReturnDBColumnName(string sortColumn)
        {
            // Each check is an exact, case-sensitive comparison. For example, "name" or "NAME"
            // stay empty and are skipped by the caller.
            var ReturnString = string.Empty;

            if (sortColumn == "Name")
                ReturnString = "name";

            if (sortColumn == "ShortCode")
                ReturnString = "short_code";

            // CreatedBy sorts by the creator's display name from the users join, not by the
            // numeric user id.
            if (sortColumn == "CreatedBy")
                ReturnString = "u.display_name";

            if (sortColumn == "CreatedOn")
                ReturnString = "lc.created_on";

            return ReturnString;
        }

        // Library Documents
        public async Task<List<LibraryDocumentsDTO>> GetDocumentsForCategory(int categoryId, int organisationId)
        {
            bool isOpened = false;
            try
            {
                isOpened = this.OpenConnection();

                // The INNER JOINs drop documents that lack an active link to this category or an
                // active file, and a document with several active files appears once per file.
                // UploadedByName falls back to first name plus last name when display_name is null
                // or empty. MySQL's CONCAT yields null if either name part is null.
                const string selectQuery = @"
                                SELECT 
                                d.id AS Id,
                                d.name AS Name, 
                                f.path AS FilePath,
                                f.file_name AS FileName,
                                f.attachment_type AS FileType,
                                d.uploaded_on AS UploadedOn,
                                d.uploaded_by AS UploadedBy,
                                COALESCE(NULLIF(u.display_name, ''), CONCAT(u.first_name, ' ', u.last_name)) AS UploadedByName
                                FROM library_documents d
                                INNER JOIN library_category_documents lcd ON lcd.document_id = d.id AND lcd.status = @Status
                                INNER JOIN library_document_files f ON f.library_document_id = d.id AND f.status = @Status
                                LEFT JOIN users u ON u.id = d.uploaded_by
                                WHERE lcd.library_category_id = @CategoryId
                                AND d.organisation_id = @OrgId
                                AND d.status = @Status
                                AND d.is_active = @IsActive";
                // Status and IsActive both carry RecordStatus.Active and are checked against the
                // separate status and is_active columns.
                var parameters = new { CategoryId = categoryId, OrgId = organisationId, Status = RecordStatus.Active, IsActive = RecordStatus.Active };
                var documents = await _conn.QueryAsync<LibraryDocumentsDTO>(selectQuery, parameters);
                return documents.ToList();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        public async Task<bool> IsDuplicateDocumentName(string documentName, int orgId)
        {
            bool isOpened = false;
            try
            {
                // Counts only documents that are active in both columns and belong to this
                // organisation. A name used only by soft-deleted or deactivated documents is
                // therefore free to reuse.
                var query = @"SELECT COUNT(*) FROM library_documents WHERE name = @DocumentName AND organisation_id = @OrgId AND is_active = @Status AND status = @Status";
                var parameters = new { DocumentName = documentName, OrgId = orgId, Status = RecordStatus.Active };
                var count = await _conn.ExecuteScalarAsync<int>(query, parameters);
                return count > 0;
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        public async Task<int> CreateLibraryDocumentAsync(LibraryDocumentDTO document, MySqlTransaction transaction)
        {
            bool isOpened = false;
            try
            {
                // The upload time and an active status are always set here, overriding whatever
                // the caller supplied.
                document.UploadedOn = DateTime.UtcNow;
                document.Status = 1;
                // ConfigChecksJson is stored as JSON text in the checks column.
                document.ConfigChecks = JsonConvert.SerializeObject(document.ConfigChecksJson);

                // Values are read from the document's properties by name, so Uid, Keywords,
                // UploadedBy, OrganisationId and EnableTemporaryBlock come straight from the DTO.
                // The is_active and modified columns are not written.
                const string insertQuery = @"
                                INSERT INTO library_documents (uid, name, keywords, uploaded_by, 
                                uploaded_on, organisation_id, status, checks, enable_temp_block)
                                VALUES (@Uid, @Name, @Keywords, @UploadedBy, @UploadedOn, 
                                @OrganisationId, @Status, @ConfigChecks, @EnableTemporaryBlock);
                                SELECT LAST_INSERT_ID();";

                // Runs inside the caller's transaction. LAST_INSERT_ID in the same batch returns
                // the new document id for linking files and categories.
                return await _conn.ExecuteScalarAsync<int>(insertQuery, document, transaction);

            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        public async Task InsertDocumentFilesAsync(List<LibraryDocumentFileDBO> fileAttachments, MySqlTransaction transaction)
        {
            bool isOpened = false;
            try
            {
                isOpened = this.OpenConnection();


                // Each element carries its own LibraryDocumentId, which is how the files are tied
                // to the document id returned by CreateLibraryDocumentAsync. The status column is
                // not listed, so it takes the table's default.
                const string insertQuery = @"
                                INSERT INTO library_document_files 
                                (library_document_id, attachment_type, path, uploaded_on, 
                                uploaded_by, file_name)
                                VALUES (@LibraryDocumentId, @AttachmentType, @Path, @UploadedOn, 
                                @UploadedBy, @FileName);";

                // Dapper runs the INSERT once per list element. An empty list inserts nothing.
                await _conn.ExecuteAsync(insertQuery, fileAttachments, transaction);

            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        public async Task InsertLibraryCategoryDocumentsAsync(List<LibraryCategoryDocumentDBO> categoryDocuments,
            MySqlTransaction transaction)
        {
            bool isOpened = false;
            try
            {
                // Only the two ids are written, so the link's status comes from the column
                // default. Reads in this class return only links whose status is Active.
                const string insertQuery = @"INSERT INTO library_category_documents 
                     (library_category_id, document_id) 
                     VALUES (@LibraryCategoryId, @DocumentId);";
                // One link row is inserted per element, inside the caller's transaction.
                await _conn.ExecuteAsync(insertQuery, categoryDocuments, transaction);
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns only those ids that exist as categories, of any organisation or status. The
        /// caller can compare the result with its input.
        /// </summary>
        public async Task<List<int>> ValidateLibraryCategoryIdsAsync(List<int> categoryIds)
        {
            // Returns early for null or empty input, so no IN clause is built from an empty list.
            if (categoryIds == null || !categoryIds.Any())
            {
                return new List<int>();
            }
            bool isOpened = false;
            try
            {
                // Dapper expands IN @CategoryIds into one parameter per element, so [3, 9] becomes
                // IN (@CategoryIds1, @CategoryIds2). Each matching category row comes back once,
                // so the input [3, 3] yields [3].
                const string selectQuery = @"SELECT id FROM library_categories lc 
                        WHERE lc.id IN @CategoryIds";
                var parameters = new { CategoryIds = categoryIds };
                var libraryCategoryIds = await _conn.QueryAsync<int>(selectQuery, parameters);
                return libraryCategoryIds.ToList();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        public async Task<bool> ValidateLibraryDocumentById(int orgId, int documentId)
        {
            bool isOpened = false;
            try
            {
                isOpened = this.OpenConnection();
                // Unlike LibraryDocumentExists, this also requires is_active to be Active, so a
                // document that is merely deactivated reports false.
                const string selectQuery = @"
                                SELECT 
                                id
                                FROM library_documents 
                                WHERE id = @DocumentId
                                AND organisation_id = @OrgId
                                AND status = @Status
                                AND is_active = @IsActive;";
                var parameters = new { DocumentId = documentId, OrgId = orgId, Status = RecordStatus.Active, IsActive = RecordStatus.Active };
                // QueryFirstOrDefault<int> yields 0 when no row matches, so "> 0" means an active
                // document exists.
                var id = await _conn.QueryFirstOrDefaultAsync<int>(selectQuery, parameters);
                // Document ids are positive, so 0 is used to mean "not found".
                return id > 0 ? true : false;
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }


        public async Task<List<LibraryDocumentFileDBO>> GetDocumentsByIdsAsync(List<int> documentFileIds,
          MySqlTransaction transaction)
        {
            bool isOpened = false;
            // Starts as an empty list, so a query that finds nothing still returns an empty list
            // rather than null.
            List<LibraryDocumentFileDBO> documents = new List<LibraryDocumentFileDBO>();
            try
            {
                isOpened = this.OpenConnection();
                // The ids here are library_document_files ids, not document ids. Rows of any
                // status are returned.
                const string selectQuery = @"
                        SELECT
                            id AS Id,
                            library_document_id AS LibraryDocumentId, 
                            attachment_type AS AttachmentType, 
                            path AS Path, 
                            uploaded_on AS UploadedOn, 
                            uploaded_by AS UploadedBy, 
                            file_name AS FileName 
                        FROM library_document_files
                        WHERE id IN @DocumentIds";

                var parameters = new { DocumentIds = documentFileIds };
                // Passing the transaction lets the read see rows written earlier in the same
                // uncommitted transaction.
                documents = (await _conn.QueryAsync<LibraryDocumentFileDBO>(selectQuery, parameters, transaction)).ToList();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
            return documents;
        }

        public async Task DeleteDocumentsByIdsAsync(List<int> documentIds, MySqlTransaction transaction)
        {
            bool isOpened = false;
            try
            {
                isOpened = this.OpenConnection();
                // Marks the listed file rows Inactive without removing them. The ids refer to
                // library_document_files.
                const string updateQuery = @"
                                UPDATE library_document_files
                                SET Status = @Status
                                WHERE id IN @DocumentIds";

                var parameters = new { Status = RecordStatus.Inactive, DocumentIds = documentIds };
                await _conn.ExecuteAsync(updateQuery, parameters, transaction);
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }
        public async Task DeleteDocumentCategoriesAsync(int documentId, MySqlTransaction transaction)
        {
            // Deactivates every category link of the document inside the caller's transaction.
            // This method does not open or close the connection itself, so it relies on the
            // connection that already carries the transaction.
            const string updateQuery = @"
                            UPDATE library_category_documents
                            SET Status = @InactiveStatus
                            WHERE document_id = @DocumentId";

            // The status is cast to int here to match the integer status column.
            var parameters = new { DocumentId = documentId, InactiveStatus = (int)RecordStatus.Inactive };
            await _conn.ExecuteAsync(updateQuery, parameters, transaction);
        }
        public async Task UpdateLibraryDocuments(UpdateLibraryDocumentDTO document,
          MySqlTransaction transaction)
        {
            bool isOpened = false;
            try
            {
                isOpened = this.OpenConnection();
                // The row is matched by id only. Name, Keywords, ConfigChecks, IsActive and the
                // other values come from the DTO's properties of the same names. The uid,
                // uploaded_by and uploaded_on columns are left unchanged.
                const string updateQuery = @"
                        UPDATE library_documents
                        SET name = @Name,
                            keywords = @Keywords,
                            checks = @ConfigChecks,
                            modified_on = @ModifiedOn,
                            modified_by = @ModifiedBy,
                            is_active = @IsActive,
                            enable_temp_block = @EnableTemporaryBlock
                        WHERE id = @Id";

                await _conn.ExecuteAsync(updateQuery, document, transaction);
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Same duplicate check as for creation, but the document being edited is excluded so it
        /// does not clash with its own name.
        /// </summary>
        public async Task<bool> IsDuplicateDocumentNameForUpdateDocument(string documentName, int orgId, int documentId)
        {
            bool isOpened = false;
            try
            {
                var parameters = new { DocumentName = documentName, OrgId = orgId, Status = RecordStatus.Active, DocumentId = documentId };

                isOpened = this.OpenConnection();
                // Example: renaming document 12 to its current name counts 0, because the id !=
                // @DocumentId condition removes document 12 itself, so the name is not reported as
                // a duplicate.
                const string query = @"
                        SELECT COUNT(*) 
                        FROM library_documents 
                        WHERE name = @DocumentName 
                        AND organisation_id = @OrgId 
                        AND is_active = @Status 
                        AND status = @Status 
                        AND id != @DocumentId";
                var count = await _conn.ExecuteScalarAsync<int>(query, parameters);
                return count > 0;
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }
        public async Task<LibraryDocumentDetailsDTO> GetLibraryDocumentByIdAsync(int documentId, int organisationId)
        {
            bool isOpened = false;

            try
            {
                isOpened = this.OpenConnection();

                // d.id is selected twice, as Id and as DocumentId, and the returned DTO takes its
                // Id from DocumentId. The users join also requires the uploader to be active;
                // otherwise UploadedBy is null.
                const string selectQuery = @"
                                SELECT 
                                d.id AS Id,
                                d.uid AS Uid,
                                d.id AS DocumentId,
                                d.name AS Name,
                                d.keywords AS Keywords,
                                c.name AS CategoryName,
                                f.id AS AttachmentId,
                                f.path AS FilePath,
                                d.uploaded_by AS UploadedById,
                                f.file_name AS FileName,
                                f.attachment_type AS FileType,
                                d.uploaded_on AS UploadedOn,
                                u.display_name AS UploadedBy,
                                d.checks AS ConfigChecks,
                                d.enable_temp_block AS EnableTemporaryBlock
                                FROM library_documents d
                                LEFT JOIN library_category_documents lcd ON lcd.document_id = d.id AND lcd.status = @Status
                                LEFT JOIN library_categories c ON c.id = lcd.library_category_id AND c.status = @Status
                                LEFT JOIN library_document_files f ON f.library_document_id = d.id AND f.status = @Status
                                LEFT JOIN users u ON u.id = d.uploaded_by AND u.status = @Status 
                                WHERE d.id = @DocumentId
                                AND d.organisation_id = @OrgId
                                AND d.status = @Status
                                AND d.is_active = @IsActive;";

                var parameters = new { DocumentId = documentId, OrgId = organisationId, Status = RecordStatus.Active, IsActive = RecordStatus.Active };

                // The LEFT JOINs return one row per category and file combination, so document
                // fields are taken from the first row.
                var result = (await _conn.QueryAsync<LibraryDocumentDetailsDBO>(selectQuery, parameters)).ToList();

                // Returns null when the document is missing, belongs to another organisation or is
                // inactive.
                if (result.Count == 0)
                    return null;

                // result is non-empty at this point, so First cannot throw.
                var first = result.First();

                // Keywords are stored as one comma-separated string. Each part is trimmed, so "a,
                // b" gives ["a","b"]. Null or blank gives an empty list.
                var keywords = string.IsNullOrWhiteSpace(first.Keywords)
                    ? new List<string>()
                    : first.Keywords.Split(',').Select(k => k.Trim()).ToList();

                // Category names are gathered across all joined rows. Nulls from unmatched LEFT
                // JOINs are removed, along with duplicates caused by several file rows.
                var categories = result.Select(r => r.CategoryName).Where(c => !string.IsNullOrEmpty(c)).Distinct().ToList();

                // Only the first file row becomes the attachment. Its fields are null when the
                // document has no active file.
                var attachment = new AttachmentDTO
                {
                    AttachmentId = first.AttachmentId,
                    FilePath = first.FilePath,
                    FileName = first.FileName,
                    FileType = first.FileType,
                };

                // Document-level fields are identical on every joined row, so the first row
                // supplies them all.
                return new LibraryDocumentDetailsDTO
                {
                    Uid = first.Uid,
                    Id = first.DocumentId,
                    Name = first.Name,
                    Keywords = keywords,
                    Categories = categories,
                    Attachment = attachment,
                    UploadedBy = first.UploadedBy,
                    UploadedById = first.UploadedById,
                    UploadedOn = first.UploadedOn,
                    ConfigChecks = first.ConfigChecks,
                    EnableTemporaryBlock = first.EnableTemporaryBlock
                };
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Runs synchronously, returning the page of documents and giving the total through
        /// recordCount. Paged calls read both the rows and the count from one batch.
        /// </summary>
        public List<LibraryDocumentDetailsDBO> GetAllDocumentsAsync(LibraryDocumentFilterParam filterParams,
            out int recordCount, int orgId, int currentUserId)
        {
            bool isOpened = false;
            try
            {
                var sql = new StringBuilder();

                List<LibraryDocumentDetailsDBO> libraryDocumentDetails = new List<LibraryDocumentDetailsDBO>();

                // SQL_CALC_FOUND_ROWS is added under the same condition as the LIMIT further down,
                // so the FOUND_ROWS total ignores paging.
                if (filterParams.PageNumber > 0 || filterParams.PageLimit > 0)
                    sql.Append("SELECT SQL_CALC_FOUND_ROWS ");
                else
                    sql.Append("SELECT ");

                // Visibility rule: the current user always sees documents they uploaded, and other
                // users' documents appear only while enable_temp_block is 0. For example, with
                // UserId 7, a blocked document uploaded by user 7 is listed but one uploaded by
                // user 8 is not.
                sql.Append(@"
                              d.id AS Id,
                              d.uid AS Uid,
                              d.id AS DocumentId,
                              d.name AS Name,
                              d.keywords AS Keywords,
                              GROUP_CONCAT(DISTINCT c.name ORDER BY c.name SEPARATOR ', ') AS CategoryName,
                              d.uploaded_on AS UploadedOn,
                              d.uploaded_by AS UploadedById,
                              u.display_name AS UploadedBy
                              FROM library_documents d
                              INNER JOIN library_category_documents lcd ON lcd.document_id = d.id AND lcd.status = @IsActive
                              INNER JOIN library_categories c ON c.id = lcd.library_category_id AND c.status = @IsActive
                              LEFT JOIN users u ON u.id = d.uploaded_by
                              WHERE d.organisation_id = @OrgId
                              AND d.status = @Status
                              AND d.is_active = @IsActive
                              AND (
                                d.uploaded_by = @UserId
                                OR (d.enable_temp_block = 0 AND (d.uploaded_by IS NULL OR d.uploaded_by <> @UserId))
                                )
                            ");

                // Filters are inserted after the fixed WHERE and before GROUP BY, because each one
                // is a plain row condition that starts with AND.
                ApplyDocumentFilters(sql, filterParams);

                // The category joins yield one row per linked category. GROUP BY d.id folds them
                // into one row per document, with GROUP_CONCAT giving the names sorted and
                // separated by ", ".
                sql.Append(" GROUP BY d.id ");

                if (filterParams.SortingColumn != null && filterParams.SortingOrder != null &&
                filterParams.SortingColumn.Count > 0 && filterParams.SortingOrder.Count > 0)
                {
                    var orderByClauses = new List<string>();

                    for (int i = 0; i < filterParams.SortingColumn.Count; i++)
                    {
                        // Columns with no sort order at the same index are ignored.
                        if (i < filterParams.SortingOrder.Count)
                        {
                            // Any value other than DESC, in any case, becomes ASC.
                            string sortOrder = filterParams.SortingOrder[i].ToUpper() == "DESC" ? "DESC" : "ASC";
                            // Example: columns ["UploadedOn","Foo"] with orders ["desc","desc"]
                            // give ORDER BY d.uploaded_on DESC. "Foo" has no mapping and is
                            // dropped.
                            var dbColumnName = ReturnDocumentDBColumnName(filterParams.SortingColumn[i]);

                            if (!string.IsNullOrEmpty(dbColumnName))
                            {
                                orderByClauses.Add($"{dbColumnName} {sortOrder}");
                            }
                        }
                    }

                    // If every requested column was unknown, the newest uploads come first, the
                    // same as when no sort is requested.
                    sql.Append(orderByClauses.Any()
                        ? $" ORDER BY {string.Join(", ", orderByClauses)}"
                        : " ORDER BY d.uploaded_on DESC");
                }
                else
                {
                    sql.Append(" ORDER BY d.uploaded_on DESC");
                }


                if (filterParams.PageNumber > 0 || filterParams.PageLimit > 0)
                {
                    sql.Append(" LIMIT @PageOffset, @PageLimit;");
                    // The count is a second statement in the same batch. QueryMultiple must read
                    // the document grid first and the FOUND_ROWS grid second.
                    sql.Append(" SELECT FOUND_ROWS();");
                }

                // Opened only after the SQL is fully assembled.
                isOpened = this.OpenConnection();

                DateTime? fromDate = null;
                DateTime? toDate = null;

                if (!string.IsNullOrWhiteSpace(filterParams.SearchTerm))
                {
                    string[] formats = { "dd-MMM-yyyy", "d-MMM-yyyy", "dd-MMM-yy", "d-MMM-yy" };

                    if (DateTime.TryParseExact(filterParams.SearchTerm.Trim(), formats,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out DateTime parsedDate))
                    {
                        fromDate = parsedDate.Date;
                        toDate = parsedDate.Date.AddDays(1).AddTicks(-1);
                    }
                }

                // PageNumber 2 with PageLimit 25 gives PageOffset (2 - 1) * 25 = 25. FromDate is
                // sent as "yyyy-MM-dd HH:mm:ss" text. ToDate is moved to the last tick of its day,
                // so a midnight ToDate lets the <= filter include that whole day.
                var parameters = new
                {
                    OrgId = orgId,
                    Status = RecordStatus.Active,
                    IsActive = RecordStatus.Active,
                    CategoryIds = filterParams.CategoryIds,
                    SearchTerm = filterParams.SearchTerm,
                    PageNumber = filterParams.PageNumber,
                    PageOffset = (filterParams.PageNumber > 0) ? (filterParams.PageNumber - 1) * filterParams.PageLimit : 0,
                    PageLimit = filterParams.PageLimit,
                    UploadedBy = filterParams.UploadedBy,
                    FromDate = filterParams.FromDate?.ToString("yyyy-MM-dd HH:mm:ss"),
                    ToDate = filterParams.ToDate?.AddDays(1).AddTicks(-1),
                    UserId = currentUserId,
                    FromDateCheck = fromDate,
                    ToDateCheck = toDate
                };

                if (filterParams.PageNumber > 0 || filterParams.PageLimit > 0)
                {
                    var queryResults = _conn.QueryMultiple(sql.ToString(), parameters);
                    libraryDocumentDetails = queryResults.Read<LibraryDocumentDetailsDBO>(true).ToList();
                    // FirstOrDefault yields 0 if the count grid has no row.
                    recordCount = queryResults.Read<int>(true).FirstOrDefault();
                }
                else
                {
                    libraryDocumentDetails = _conn.Query<LibraryDocumentDetailsDBO>(sql.ToString(), parameters, buffered: true).ToList();
                    // When unpaged, the total is simply the number of rows returned.
                    recordCount = libraryDocumentDetails.Count;
                }

                return libraryDocumentDetails;
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Appends optional AND conditions to the document query. Each condition is added only when
        /// its filter value is present, and all values are bound as parameters.
        /// </summary>
        private void ApplyDocumentFilters(StringBuilder query, LibraryDocumentFilterParam filterParams)
        {
            // The search also matches any linked category name, whatever the link's status, and
            // the upload date written as day, abbreviated month and four-digit year. Part of a
            // date, such as a month abbreviation, therefore matches uploads in that month.
            if (!string.IsNullOrWhiteSpace(filterParams.SearchTerm))
            {
                query.Append(@" AND (
                    d.name LIKE CONCAT('%', @SearchTerm, '%')
                    OR d.keywords LIKE CONCAT('%', @SearchTerm, '%')
                    OR u.display_name LIKE CONCAT('%', @SearchTerm, '%')
                    OR d.uid LIKE CONCAT('%', @SearchTerm, '%')
                    OR EXISTS (
                        SELECT 1 FROM library_categories lc
                        JOIN library_category_documents lcd ON lcd.library_category_id = lc.id
                        WHERE lcd.document_id = d.id
                          AND lc.name LIKE CONCAT('%', @SearchTerm, '%')
                    )
                     OR DATE_FORMAT(d.uploaded_on, '%d-%b-%Y') LIKE CONCAT('%', @SearchTerm, '%')
                )");
            }

            if (filterParams.CategoryIds != null && filterParams.CategoryIds.Any())
            {
                // EXISTS filters on category membership without adding join rows. A document
                // linked to any of the given ids passes.
                query.Append(@"
                            AND EXISTS (
                            SELECT 1 
                            FROM library_category_documents lcd
                            WHERE lcd.document_id = d.id 
                            AND status = @Status
                            AND lcd.library_category_id IN @CategoryIds)");
            }

            // UploadedBy is a list of user ids, which Dapper expands into an IN list.
            if (filterParams.UploadedBy != null && filterParams.UploadedBy.Any())
            {
                query.Append(" AND d.uploaded_by IN @UploadedBy ");
            }

            // FromDate arrives as formatted text, and MySQL compares it with the uploaded_on
            // datetime.
            if (filterParams.FromDate.HasValue)
            {
                query.Append(@" AND d.uploaded_on >= @FromDate");
            }

            if (filterParams.ToDate.HasValue)
            {
                query.Append(" AND d.uploaded_on <= @ToDate");
            }

            if (filterParams.Status.HasValue)
            {
                query.Append(" AND d.status = @Status ");
            }
        }

        /// <summary>
        /// Maps a UI sort key to a column expression. Returns null for unknown keys, which the
        /// caller skips.
        /// </summary>
        private string ReturnDocumentDBColumnName(string input)
        {
            // Unlike ReturnDBColumnName, unknown keys give null. The caller's IsNullOrEmpty check
            // covers both cases.
            string ReturnString = null;
            if (input == "Name")
            {
                ReturnString = "d.name";
            }
            else if (input == "Keywords")
            {
                ReturnString = "d.keywords";
            }
            else if (input == "Categories")
            {
                // Sorts on the concatenated category alias, so a document is ordered by its
                // alphabetically first category name.
                ReturnString = "CategoryName";
            }
            else if (input == "UploadedBy")
            {
                ReturnString = "u.display_name";
            }
            else if (input == "UploadedOn")
            {
                ReturnString = "d.uploaded_on";
            }
            else if (input == "Uid")
            {
                ReturnString = "d.uid";
            }
            return ReturnString;
        }

        public async Task<string> GetLibraryCategoryShortCodeById(int orgId, int categoryId)
        {
            bool isOpened = false;
            try
            {
                var parameters = new { CategoryId = categoryId, OrganisationId = orgId, Status = (int)RecordStatus.Active };
                isOpened = this.OpenConnection();
                const string selectQuery = @"SELECT short_code 
                         FROM library_categories 
                         WHERE id = @CategoryId 
                         AND organisation_id = @OrganisationId 
                         AND status = @Status";
                // QueryFirstOrDefault<string> returns null when no active category matches, and
                // also when the stored short code is NULL.
                return await _conn.QueryFirstOrDefaultAsync<string>(selectQuery, parameters);
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns uids of all documents in the organisation whatever their status, so a newly
        /// generated uid can be checked against every one ever issued.
        /// </summary>
        public async Task<List<string>> GetExistingLibraryUids(int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = this.OpenConnection();
                const string selectQuery = @"SELECT uid FROM library_documents 
                    WHERE organisation_id = @OrgId";

                var parameters = new { OrgId = orgId };
                return (await _conn.QueryAsync<string>(selectQuery, parameters)).ToList();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Includes categories of every status, for short-code lookups.
        /// </summary>
        public List<LibraryCategoryDBO> GetLibraryCategoryNamesByOrgId(int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = this.OpenConnection();
                const string selectQuery = @"SELECT id AS Id, name AS Name, short_code AS ShortCode
                         FROM library_categories
                         WHERE organisation_id = @OrgId";

                var parameters = new { OrgId = orgId };
                return _conn.Query<LibraryCategoryDBO>(selectQuery, parameters).ToList();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }


        public bool UpdateLibraryCategoryShortCode(int categoryId, string shortCode, int modifiedBy)
        {
            bool isOpened = false;
            try
            {
                isOpened = this.OpenConnection();

                // The category is matched by id alone, with no organisation or status condition.
                // modified_on is stamped with the current UTC time.
                var query = @"UPDATE library_categories 
                         SET short_code = @ShortCode, 
                             modified_by = @ModifiedBy, 
                             modified_on = @ModifiedOn 
                         WHERE id = @CategoryId";

                var rowsAffected = _conn.Execute(query, new
                {
                    ShortCode = shortCode,
                    ModifiedBy = modifiedBy,
                    ModifiedOn = DateTime.UtcNow,
                    CategoryId = categoryId
                });

                return rowsAffected > 0;
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        public async Task SoftDeleteLibraryDocument(int orgId, int documentId)
        {
            bool isOpened = false;
            try
            {
                // One parameter object serves all three statements below. Status here is Inactive,
                // which is the value each statement writes.
                var parms = new { OrgId = orgId, DocumentId = documentId, Status = RecordStatus.Inactive };

                isOpened = this.OpenConnection();

                // Soft delete marks the document, its category links and its files Inactive. No
                // rows are removed.
                await _conn.ExecuteAsync(@"UPDATE library_documents
                            SET status = @Status
                            WHERE organisation_id = @OrgId AND id = @DocumentId", parms);

                // The join to library_documents applies the organisation check to the links
                // through their document.
                await _conn.ExecuteAsync(@"UPDATE library_category_documents lcd
                            INNER JOIN library_documents d ON d.id = lcd.document_id
                            SET lcd.status = @Status
                            WHERE lcd.document_id = @DocumentId AND d.organisation_id = @OrgId", parms);

                // Every file of the document is deactivated, whichever categories the document was
                // listed under.
                await _conn.ExecuteAsync(@"UPDATE library_document_files f
                             INNER JOIN library_documents d ON d.id = f.library_document_id
                             SET f.status = @Status
                             WHERE f.library_document_id = @DocumentId AND d.organisation_id = @OrgId", parms);
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        public async Task SoftDeleteLibraryCategory(int orgId, int categoryId)
        {
            bool isOpened = false;
            try
            {
                // ActiveStatus is used only by the last statement. Example: when category 5 is
                // deleted, a document linked to 5 and 7 keeps its files, because the join finds
                // its active link to 7. A document linked only to 5 finds no such link, so
                // o.document_id is NULL and its files become Inactive.
                var parms = new { OrgId = orgId, CategoryId = categoryId, Status = RecordStatus.Inactive, ActiveStatus = RecordStatus.Active };
                isOpened = this.OpenConnection();

                // Deactivates the category row itself, limited to the given organisation.
                await _conn.ExecuteAsync(@"UPDATE library_categories
                                 SET status = @Status
                                 WHERE organisation_id = @OrgId AND id = @CategoryId", parms);

                // Links are deactivated by category id alone, without an organisation filter,
                // since the link table has no organisation column.
                await _conn.ExecuteAsync(@"UPDATE library_category_documents
                                SET status = @Status
                                WHERE library_category_id = @CategoryId", parms);

                // Marks inactive the files of documents linked to this category, except documents
                // that are still linked to other categories through active links.
                await _conn.ExecuteAsync(@" UPDATE library_document_files f
                                            INNER JOIN library_category_documents lcd ON lcd.document_id = f.library_document_id
                                            LEFT JOIN library_category_documents o ON o.document_id = f.library_document_id
                                                AND o.library_category_id <> @CategoryId AND o.status = @ActiveStatus
                                            SET f.status = @Status
                                            WHERE lcd.library_category_id = @CategoryId
                                            AND o.document_id IS NULL", parms);

            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }
        public async Task<LibraryCategoryDBO> GetLibraryCategoryById(int orgId, int categoryId)
        {
            bool isOpened = false;
            try
            {
                var parms = new { OrgId = orgId, CategoryId = categoryId, Status = RecordStatus.Active };

                isOpened = this.OpenConnection();

                // Columns are selected without aliases, so Dapper fills only those properties
                // whose names match column names under its mapping rules.
                const string query = @"SELECT * FROM library_categories 
                     WHERE id = @CategoryId 
                     AND organisation_id = @OrgId 
                     AND status = @Status";

                return await _conn.QueryFirstOrDefaultAsync<LibraryCategoryDBO>(query, parms);
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        public async Task<LibraryDocumentDTO> GetLibraryDocumentBasicByIdAsync(int orgId, int documentId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // The LEFT JOIN keeps a document that has no active file, leaving the file fields
                // null. LIMIT 1 keeps one row when there are several files, and no ORDER BY
                // decides which one.
                const string query = @"
                        SELECT 
                            d.id AS Id,
                            d.name AS Name,
                            d.keywords AS Keywords,
                            f.path AS FilePath,
                            f.file_name AS FileName,
                            f.attachment_type AS FileType
                        FROM library_documents d
                        LEFT JOIN library_document_files f ON f.library_document_id = d.id AND f.status = @Status
                        WHERE d.id = @DocumentId
                        AND d.organisation_id = @OrgId
                        AND d.status = @Status
                        AND d.is_active = @IsActive
                        LIMIT 1";

                var parms = new { OrgId = orgId, DocumentId = documentId, Status = RecordStatus.Active, IsActive = RecordStatus.Active };

                return await _conn.QueryFirstOrDefaultAsync<LibraryDocumentDTO>(query, parms);
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        public async Task<LibraryDocumentDBO> GetExistingDocumentById(int orgId, int documentId)
        {
            bool isOpened = false;
            try
            {
                isOpened = this.OpenConnection();
                // Reads the document row alone, without files or categories. The KeyWords alias
                // still fills a Keywords property, because Dapper matches names
                // case-insensitively.
                const string query = @"
                                SELECT 
                                d.id AS Id,
                                d.name AS Name,
                                d.keywords AS KeyWords,
                                d.checks AS ConfigChecks,
                                d.uploaded_by AS UploadedBy,
                                d.uploaded_on AS UploadedOn,
                                d.modified_by AS ModifiedBy,
                                d.modified_on AS ModifiedOn,
                                d.organisation_id AS OrganisationId,
                                d.status AS Status
                                FROM library_documents d
                                WHERE d.id = @DocumentId
                                AND d.organisation_id = @OrgId
                                AND d.status = @Status
                                AND d.is_active = @IsActive";

                var parms = new { OrgId = orgId, DocumentId = documentId, Status = RecordStatus.Active, IsActive = RecordStatus.Active };

                return await _conn.QueryFirstOrDefaultAsync<LibraryDocumentDBO>(query, parms);
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns active history comments for one entity, newest first. The total comes back
        /// through recordCount only when paging is requested.
        /// </summary>
        public List<LibraryHistoryDBO> GetLibraryHistoryByEntityAndType(
                   LibraryHistoryFilterDTO filter,
                   int entityId,
                   LibraryCommentEntityType type,
                   out int recordCount)
        {
            bool isOpened = false;
            try
            {
                var sql = new StringBuilder();

                // This prefix makes FOUND_ROWS report the full count of matching comments rather
                // than the page size.
                if (filter.PageNumber > 0 || filter.PageLimit > 0)
                    sql.Append("SELECT SQL_CALC_FOUND_ROWS ");
                else
                    sql.Append("SELECT ");

                // Three separate joins to users resolve the creator, the last editor and the
                // commenter, and a missing user leaves that name null.
                sql.Append(@"
                          lh.id AS Id,
                          lh.entity_id AS EntityId,
                          lh.entity_type AS EntityType,
                          lh.comments AS Comments,
                          lh.created_on AS CreatedOn,
                          lh.modified_on AS ModifiedOn,
                          lh.created_by AS CreatedBy,
                          lh.modified_by AS ModifiedBy,
                          u.display_name AS CreatedByName,
                          um.display_name AS ModifiedByName,
                          lh.status AS Status,
                          lh.commented_by AS CommentedBy,
                          uc.display_name AS CommentedByDisplayName,
                          uc.photo AS CommentedByPicture
                      FROM library_history lh
                      LEFT JOIN users u  ON lh.created_by   = u.id
                      LEFT JOIN users um ON lh.modified_by  = um.id
                      LEFT JOIN users uc ON lh.commented_by = uc.id
                     WHERE lh.entity_id    = @EntityId
                       AND lh.entity_type  = @EntityType
                       AND lh.status       = @Status
                     ORDER BY lh.created_on DESC");

                // LIMIT and the FOUND_ROWS statement are added together, so the paged branch below
                // always has two grids to read.
                if (filter.PageNumber > 0 || filter.PageLimit > 0)
                {
                    sql.Append(" LIMIT @Offset, @PageLimit;");
                    sql.Append(" SELECT FOUND_ROWS();");
                }

                // Because EntityType is sent as the enum's name, entity_type is compared as text.
                // PageNumber 2 with PageLimit 20 gives Offset 20.
                var parms = new
                {
                    EntityId = entityId,
                    EntityType = type.ToString(),   // <-- convert enum to string for SQL
                    Status = (int)RecordStatus.Active,
                    Offset = (filter.PageNumber - 1) * filter.PageLimit,
                    PageLimit = filter.PageLimit
                };

                isOpened = OpenConnection();

                if (filter.PageNumber > 0 || filter.PageLimit > 0)
                {
                    var queryResults = _conn.QueryMultiple(sql.ToString(), parms);
                    var historyList = queryResults.Read<LibraryHistoryDBO>(true).ToList();
                    // Single throws if the count grid is empty. The FOUND_ROWS statement always
                    // returns exactly one row.
                    recordCount = queryResults.Read<int>(true).Single();
                    return historyList;
                }
                else
                {
                    // The unpaged call does not report a total, so callers get 0 here.
                    recordCount = 0;
                    return _conn.Query<LibraryHistoryDBO>(sql.ToString(), parms, buffered: true).ToList();
                }
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        public int InsertLibraryHistory(LibraryHistoryDBO history)
        {
            // Opened before the try block, so the finally runs only once OpenConnection has
            // returned its flag.
            bool isOpened = OpenConnection();
            try
            {
                // Every column value, including the timestamps and the status, comes from the
                // history object's properties, and nothing is defaulted here.
                var insert = @"
                        INSERT INTO library_history
                            (entity_id, entity_type, comments,
                             created_on, created_by, modified_on, modified_by,
                             status, commented_by)
                        VALUES
                            (@EntityId, @EntityType, @Comments,
                             @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy,
                             @Status, @CommentedBy);
                        SELECT LAST_INSERT_ID();";

                // Returns the id of the new history row via LAST_INSERT_ID on the same connection.
                return _conn.ExecuteScalar<int>(insert, history);
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        public bool LibraryDocumentExists(int documentId, int organisationId)
        {
            bool isOpened = OpenConnection();
            try
            {
                // Selects the constant 1, so ExecuteScalar yields either 1 or null. Unlike
                // ValidateLibraryDocumentById, is_active is not checked.
                const string SQL = @"
                        SELECT 1
                          FROM library_documents
                         WHERE id = @DocumentId
                           AND organisation_id = @OrgId
                           AND status = @Status
                         LIMIT 1";

                int? exists = _conn.ExecuteScalar<int?>(
                    SQL,
                    new { DocumentId = documentId, OrgId = organisationId, Status = (int)RecordStatus.Active });

                // ExecuteScalar gives null when no row matches, so HasValue means the active
                // document exists.
                return exists.HasValue;
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        public bool LibraryCategoryExists(int categoryId, int organisationId)
        {
            bool isOpen = OpenConnection();
            try
            {
                // Same pattern as LibraryDocumentExists, applied to active categories in the
                // organisation.
                const string SQL = @"
                            SELECT 1
                              FROM library_categories
                             WHERE id = @CategoryId
                               AND organisation_id = @OrgId
                               AND status = @Status
                             LIMIT 1";

                int? exists = _conn.ExecuteScalar<int?>(
                    SQL,
                    new { CategoryId = categoryId, OrgId = organisationId, Status = (int)RecordStatus.Active });

                // Null from ExecuteScalar means no active category with this id in the
                // organisation.
                return exists.HasValue;
            }
            finally
            {
                this.CloseConnection(isOpen);
            }
        }
        public LibraryCategoryDBO GetLibraryCategoryByName(int orgId, string name)
        {
            bool isOpen = false;
            try
            {
                var selectQuery = @"SELECT 
                                                            lc.id as Id
                                                          FROM library_categories as lc 
                                                          WHERE lc.organisation_id = @OrgId AND
                                                                lc.name = @Name AND 
                                                                lc.status = @Status";
                var parms = new { OrgId = orgId, Name = name, Status = RecordStatus.Active };

                isOpen = OpenConnection();
                // Exact name match among active categories. When names repeat, the first row wins,
                // and only Id is filled.
                return _conn.Query<LibraryCategoryDBO>(selectQuery, parms).FirstOrDefault();
            }
            finally
            {
                this.CloseConnection(isOpen);
            }
        }

        public async Task<List<string>> GetCategoryNamesByDocumentId(int documentId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // Only the link status is checked, as the literal 1, so category names are
                // returned whatever the category's own status is.
                const string SQL = @"SELECT lc.name 
                   FROM library_category_documents lcd
                   JOIN library_categories lc ON lcd.library_category_id = lc.id
                   WHERE lcd.document_id = @documentId AND lcd.status = 1";

                var results = await _conn.QueryAsync<string>(SQL, new { documentId = documentId });

                return results.ToList();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        public async Task<List<string>> GetCategoryNamesByIdsAsync(List<int> categoryIds)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();
                // Here the category status must be 1, and ids are matched without an organisation
                // condition. Each matching category gives one name even if its id is repeated in
                // the input.
                const string query = @"SELECT name FROM library_categories 
                    WHERE id IN @categoryIds AND status = 1";
                var results = await _conn.QueryAsync<string>(query, new { categoryIds = categoryIds });
                return results.ToList();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        public LibraryDocumentFileDBO GetFirstAttachmentByDocumentId(int documentId)
        {
            bool isOpen = false;
            try
            {
                isOpen = OpenConnection();
                // Ordering by uploaded_on ascending picks the earliest active file, and no other
                // column breaks ties.
                const string sql = @"
                            SELECT 
                                id,
                                library_document_id AS LibraryDocumentId,
                                attachment_type AS AttachmentType,
                                path AS Path,
                                file_name AS FileName,
                                uploaded_on AS UploadedOn,
                                uploaded_by AS UploadedBy
                            FROM library_document_files
                            WHERE library_document_id = @DocumentId
                              AND status = @Status
                            ORDER BY uploaded_on ASC
                            LIMIT 1;";

                // Returns null when the document has no active file.
                return _conn.QueryFirstOrDefault<LibraryDocumentFileDBO>(
                    sql,
                    new { DocumentId = documentId, Status = (int)RecordStatus.Active });
            }
            finally
            {
                this.CloseConnection(isOpen);
            }
        }

        public LibraryHistoryDBO GetLibraryHistoryCommentById(int entityId, int libraryHistoryId, LibraryCommentEntityType entityType)
        {
            bool isOpen = false;
            try
            {
                isOpen = OpenConnection();
                const string sql = @"
                            SELECT
                                lh.id AS Id,
                                lh.entity_id AS EntityId,
                                lh.entity_type AS EntityType,
                                lh.comments AS Comments,
                                lh.created_on AS CreatedOn,
                                lh.modified_on AS ModifiedOn,
                                lh.created_by AS CreatedBy,
                                lh.modified_by AS ModifiedBy,
                                lh.status AS Status,
                                lh.commented_by AS CommentedBy,
                                u.display_name AS CommentedByDisplayName,
                                u.photo AS CommentedByPicture
                            FROM library_history lh
                            LEFT JOIN users u ON lh.commented_by = u.id
                            WHERE lh.id = @LibraryHistoryId
                              AND lh.entity_id = @EntityId
                              AND lh.entity_type = @EntityType";

                // EntityType is sent as the enum's name, as in GetLibraryHistoryByEntityAndType,
                // so both methods compare the same text.
                var parms = new
                {
                    LibraryHistoryId = libraryHistoryId,
                    EntityId = entityId,
                    EntityType = entityType.ToString()
                };

                // The history row must match the id, the entity and the type together. Status is
                // not checked, so inactive comments are returned too.
                return _conn.QueryFirstOrDefault<LibraryHistoryDBO>(sql, parms);
            }
            finally
            {
                this.CloseConnection(isOpen);
            }
        }

        public int InsertLibraryHistoryAttachments(List<LibraryHistoryAttachmentDBO> attachments)
        {
            bool isopened = false;
            // res accumulates rows affected across all inserts and stays 0 for an empty list.
            MySqlCommand cmd = null;
            int res = 0;
            try
            {
                isopened = OpenConnection();
                // The command is created once and its text set once. Its parameters and connection
                // are set inside the loop before each execution.
                cmd = new MySqlCommand();
                cmd.CommandText = @"INSERT INTO attachments(entity_type,entity_id,attachment_type,path,created,created_by,file_name)
                                        VALUES(@EntityType,@EntityId,@AttachmentType,@Path,@Created,@CreatedBy,@FileName);";
                // One command is reused. Parameters are cleared before each row and one INSERT
                // runs per attachment. The result is the sum of rows affected.
                for (int i = 0; i < attachments.Count; i++)
                {
                    cmd.Parameters.Clear();
                    // Value throws when EntityType is null, so every attachment needs an entity
                    // type.
                    cmd.Parameters.AddWithValue("EntityType", attachments[i].EntityType.Value);
                    cmd.Parameters.AddWithValue("EntityId", attachments[i].EntityId);
                    // AttachmentTypeName is the value written to attachment_type.
                    // GetAttachmentsByEntityIdAndType reads that column back into both
                    // AttachmentTypeName and AttachmentType.
                    cmd.Parameters.AddWithValue("AttachmentType", attachments[i].AttachmentTypeName);
                    cmd.Parameters.AddWithValue("Path", attachments[i].Path);
                    cmd.Parameters.AddWithValue("Created", attachments[i].Created);
                    cmd.Parameters.AddWithValue("CreatedBy", attachments[i].CreatedBy);
                    cmd.Parameters.AddWithValue("FileName", attachments[i].FileName);
                    cmd.Connection = _conn;
                    // Each single-row INSERT returns 1, so three attachments that all succeed give
                    // res = 3.
                    res += cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                this.CloseConnection(isopened);
            }
            return res;
        }

        public async Task<List<LibraryHistoryAttachmentDBO>> GetAttachmentsByEntityIdAndType(int entityId, EntityType entityType)
        {
            // The entity type is passed as the enum itself, so Dapper sends its numeric value,
            // unlike the history queries, which send the name.
            var parms = new { EntityId = entityId, EntityType = entityType };
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Attachments are matched only by entity id and numeric entity type. No status or
                // organisation condition applies, and no ORDER BY fixes the row order.
                string qry = @"SELECT a.id as Id, 
                                        a.entity_type as EntityType, 
                                        a.entity_id as EntityId,
                                        a.attachment_type as AttachmentTypeName,
                                        a.attachment_type AS AttachmentType,
                                        a.path as Path,
                                        a.created as Created,
                                        a.created_by as CreatedBy,
                                        a.file_name as FileName
                                 FROM attachments as a 
                                 WHERE a.entity_id=@EntityId and a.entity_type=@EntityType";
                return (await _conn.QueryAsync<LibraryHistoryAttachmentDBO>(qry, parms)).ToList();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }
    }
}
