/*
 * Reads and writes Library V2 folders, the JSON checks kept for folders and files, and the
 * documents stored as attachments of a folder, all through Dapper on MySQL. Stand-alone reads and
 * the document methods open and close the connection themselves. The create, update and
 * soft-delete methods that take a MySqlTransaction run on that transaction's connection, so the
 * caller decides when they commit. A folder's checks row is keyed by the folder id with entity
 * type Folder, and a file's checks row by the attachment id with entity type File. Checks stay
 * JSON text in the database and are parsed into JToken only when documents are listed.
 */
using Dapper;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Library V2: folders (libraries, nested by parent_library_id), their folder configuration and the checks of
    /// their documents (libraryv2_checks, one row per entity type and id), and their documents (attachments with
    /// entity type LibraryV2 and the folder's id). Methods given a transaction run on its connection.
    /// </summary>
    public class LibraryV2Repo : BaseRepo
    {
        public LibraryV2Repo(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// Shared folder SELECT. The site and category are LEFT JOINed, so a folder whose site or
        /// category row is missing still comes back, with null SiteName or CategoryName. The
        /// trailing space lets callers append a WHERE clause directly.
        /// </summary>
        const string LibrarySelect = @"SELECT l.id AS Id, l.name AS Name, l.organisation_id AS OrganisationId, l.site_id AS SiteId,
                   il.location_name AS SiteName, l.category_id AS CategoryId, cc.name AS CategoryName,
                   l.parent_library_id AS ParentLibraryId, l.created_on AS CreatedOn, l.modified_on AS ModifiedOn,
                   l.created_by AS CreatedBy, l.modified_by AS ModifiedBy, l.status AS Status
            FROM libraries l
            LEFT JOIN incident_locations il ON il.id = l.site_id
            LEFT JOIN category_configurations cc ON cc.id = l.category_id ";

        /// <summary>
        /// Shared document SELECT. entity_id fills both EntityId and LibraryId, and created fills
        /// both Created and CreatedOn. Only an active File checks row keyed by the attachment id is
        /// joined. The text already ends in a WHERE clause with a trailing space, so callers append
        /// "AND ..." conditions.
        /// </summary>
        const string AttachmentSelect = @"SELECT a.id AS Id, a.entity_id AS EntityId, a.entity_id AS LibraryId,
                   a.attachment_type AS AttachmentTypeName, a.path AS Path, a.file_name AS FileName,
                   a.created_by AS CreatedBy, a.created AS Created, a.created AS CreatedOn, a.status AS Status,
                   c.checks AS ChecksString
            FROM attachments a
            LEFT JOIN libraryv2_checks c ON c.entity_id = a.id AND c.entity_type = 'File' AND c.status = 1
            WHERE a.entity_type = 'LibraryV2' ";

        /// <summary>
        /// Only active folders count, and the name is matched across the whole organisation
        /// whatever the parent folder.
        /// </summary>
        public async Task<bool> LibraryNameExistsAsync(int orgId, string name)
        {
            // The flag from OpenConnectionAsync goes back to CloseConnectionAsync in the finally
            // block, so the close step runs even when the query throws.
            bool close = await OpenConnectionAsync();
            try
            {
                return await _conn.ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM libraries WHERE organisation_id = @orgId AND name = @name AND status = 1",
                    new { orgId, name }) > 0;
            }
            finally
            {
                await CloseConnectionAsync(close);
            }
        }

        public async Task<int> CreateLibraryAsync(LibraryDbo library, MySqlTransaction transaction)
        {
            // The INSERT and SELECT LAST_INSERT_ID() go as one command on the transaction's
            // connection, so the id returned is the id of the row just inserted.
            return await transaction.Connection.ExecuteScalarAsync<int>(
                @"INSERT INTO libraries (name, organisation_id, site_id, category_id, parent_library_id, created_on, modified_on, created_by, modified_by, status)
                  VALUES (@Name, @OrganisationId, @SiteId, @CategoryId, @ParentLibraryId, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);
                  SELECT LAST_INSERT_ID();", library, transaction);
        }

        public Task CreateLibraryV2ChecksAsync(LibraryV2ChecksDBO checks, MySqlTransaction transaction)
        {
            return transaction.Connection.ExecuteAsync(
                @"INSERT INTO libraryv2_checks (organisation_id, entity_id, entity_type, checks, created_on, modified_on, created_by, modified_by, status)
                  VALUES (@OrganisationId, @EntityId, @EntityType, @Checks, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status)", checks, transaction);
        }

        /// <summary>Inserts the entity's checks, or replaces them where the entity has some.</summary>
        public Task UpsertLibraryV2ChecksAsync(LibraryV2ChecksDBO checks, MySqlTransaction transaction)
        {
            // Which existing row counts as the entity's own depends on the table's unique keys. On
            // a clash only checks, modified_on, modified_by and status are overwritten, and the
            // created_* values stay as first written.
            return transaction.Connection.ExecuteAsync(
                @"INSERT INTO libraryv2_checks (organisation_id, entity_id, entity_type, checks, created_on, modified_on, created_by, modified_by, status)
                  VALUES (@OrganisationId, @EntityId, @EntityType, @Checks, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status)
                  ON DUPLICATE KEY UPDATE checks = VALUES(checks), modified_on = VALUES(modified_on), modified_by = VALUES(modified_by), status = VALUES(status)",
                checks, transaction);
        }

        public async Task<LibraryDbo> GetLibraryByIdAsync(int orgId, int libraryId)
        {
            bool close = await OpenConnectionAsync();
            try
            {
                // Returns null when the folder does not exist, is soft-deleted, or belongs to
                // another organisation.
                return await _conn.QueryFirstOrDefaultAsync<LibraryDbo>(
                    LibrarySelect + "WHERE l.id = @libraryId AND l.organisation_id = @orgId AND l.status = 1", new { orgId, libraryId });
            }
            finally
            {
                await CloseConnectionAsync(close);
            }
        }

        public Task UpdateLibraryAsync(UpdateLibraryDbo library, MySqlTransaction transaction)
        {
            // Only the name and parent change. The WHERE clause does not test status, so a
            // soft-deleted folder is also updated.
            return transaction.Connection.ExecuteAsync(
                @"UPDATE libraries SET name = @Name, parent_library_id = @ParentLibraryId, modified_on = @ModifiedOn, modified_by = @ModifiedBy
                  WHERE id = @Id AND organisation_id = @OrganisationId", library, transaction);
        }

        /// <summary>Replaces the folder's configuration (its checks row).</summary>
        public Task UpdateLibraryV2ChecksAsync(UpdateLibraryDbo library, MySqlTransaction transaction)
        {
            // Entity type is always Folder. When the folder has no checks row, no row is affected
            // and nothing is inserted.
            return transaction.Connection.ExecuteAsync(
                @"UPDATE libraryv2_checks SET checks = @FolderConfigurationJson, modified_on = @ModifiedOn, modified_by = @ModifiedBy
                  WHERE entity_id = @Id AND entity_type = @EntityType AND organisation_id = @OrganisationId",
                new { library.FolderConfigurationJson, library.ModifiedOn, library.ModifiedBy, library.Id, library.OrganisationId, EntityType = LibraryV2EntityType.Folder.ToString() },
                transaction);
        }

        public async Task<string> GetChecksByEntityIdAsync(int entityId, LibraryV2EntityType entityType, int orgId)
        {
            bool close = await OpenConnectionAsync();
            try
            {
                // Returns the raw JSON text of the first active matching row, or null when there
                // is none.
                return await _conn.ExecuteScalarAsync<string>(
                    "SELECT checks FROM libraryv2_checks WHERE entity_id = @entityId AND entity_type = @entityType AND organisation_id = @orgId AND status = 1 LIMIT 1",
                    new { entityId, entityType = entityType.ToString(), orgId });
            }
            finally
            {
                await CloseConnectionAsync(close);
            }
        }

        public async Task<List<LibraryDbo>> GetChildLibrariesAsync(int orgId, int libraryId)
        {
            bool close = await OpenConnectionAsync();
            try
            {
                // Only direct children are returned, ordered by name. Deeper descendants need
                // repeated calls.
                return (await _conn.QueryAsync<LibraryDbo>(
                    LibrarySelect + "WHERE l.parent_library_id = @libraryId AND l.organisation_id = @orgId AND l.status = 1 ORDER BY l.name",
                    new { orgId, libraryId })).ToList();
            }
            finally
            {
                await CloseConnectionAsync(close);
            }
        }

        public async Task<LibraryListDbo> GetAllLibrariesAsync(int orgId, GetAllLibrariesRequestDto request)
        {
            // The same WHERE text serves both the page query and the count, so TotalCount counts
            // every matching folder and not just the page. A null SiteId or CategoryId turns its
            // condition off.
            const string where = "WHERE l.organisation_id = @orgId AND l.status = 1 AND (@SiteId IS NULL OR l.site_id = @SiteId) AND (@CategoryId IS NULL OR l.category_id = @CategoryId) ";
            // A missing or non-positive PageLimit means int.MaxValue, which returns every row.
            int limit = request.PageLimit.GetValueOrDefault() > 0 ? request.PageLimit.Value : int.MaxValue;
            // Example: PageLimit 20 and PageNumber 3 give offset 40. Page 1, a missing page
            // number, or an unlimited page gives offset 0.
            int offset = request.PageNumber.GetValueOrDefault() > 1 && limit != int.MaxValue ? (request.PageNumber.Value - 1) * limit : 0;
            var parameters = new { orgId, request.SiteId, request.CategoryId, limit, offset };
            bool close = await OpenConnectionAsync();
            try
            {
                var libraries = (await _conn.QueryAsync<LibraryDbo>(LibrarySelect + where + "ORDER BY l.name LIMIT @limit OFFSET @offset", parameters)).ToList();
                int total = await _conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM libraries l " + where, parameters);
                return new LibraryListDbo { Libraries = libraries, TotalCount = total };
            }
            finally
            {
                await CloseConnectionAsync(close);
            }
        }

        /// <summary>Marks the folder, its configuration and its documents deleted.</summary>
        public async Task SoftDeleteLibraryAsync(int libraryId, int orgId, int userId, MySqlTransaction transaction)
        {
            // One UTC time stamps both the folder and its checks row, and all three updates run in
            // the caller's transaction.
            var parameters = new { libraryId, orgId, userId, now = DateTime.UtcNow, folder = LibraryV2EntityType.Folder.ToString() };
            await transaction.Connection.ExecuteAsync(
                "UPDATE libraries SET status = 0, modified_on = @now, modified_by = @userId WHERE id = @libraryId AND organisation_id = @orgId", parameters, transaction);
            await transaction.Connection.ExecuteAsync(
                "UPDATE libraryv2_checks SET status = 0, modified_on = @now, modified_by = @userId WHERE entity_id = @libraryId AND entity_type = @folder AND organisation_id = @orgId", parameters, transaction);
            // Documents are matched by folder id alone and get no modified stamp. Child folders
            // are not touched by this method.
            await transaction.Connection.ExecuteAsync(
                "UPDATE attachments SET status = 0 WHERE entity_type = 'LibraryV2' AND entity_id = @libraryId", parameters, transaction);
        }

        public List<LibraryV2AttachmentDBO> GetLibraryAttachments(int libraryId)
        {
            bool close = OpenConnection();
            try
            {
                // A synchronous query: it takes the folder's active documents in id order, along
                // with any active file checks.
                var attachments = _conn.Query<LibraryV2AttachmentDBO>(AttachmentSelect + "AND a.entity_id = @libraryId AND a.status = 1 ORDER BY a.id", new { libraryId }).ToList();
                // Only documents with non-blank checks text are parsed. Text that is not valid
                // JSON makes JToken.Parse throw, and no list is returned.
                foreach (var attachment in attachments.Where(a => !string.IsNullOrWhiteSpace(a.ChecksString)))
                    attachment.Checks = JToken.Parse(attachment.ChecksString);
                return attachments;
            }
            finally
            {
                CloseConnection(close);
            }
        }

        public async Task<LibraryV2AttachmentDBO> GetLibraryDocumentById(int attachmentId)
        {
            bool close = await OpenConnectionAsync();
            try
            {
                // Only ChecksString is filled here, while Checks stays unparsed. Returns null for
                // a missing or deleted document.
                return await _conn.QueryFirstOrDefaultAsync<LibraryV2AttachmentDBO>(AttachmentSelect + "AND a.id = @attachmentId AND a.status = 1", new { attachmentId });
            }
            finally
            {
                await CloseConnectionAsync(close);
            }
        }

        /// <summary>Stores the folder's documents and returns them with their new ids.</summary>
        public List<LibraryV2AttachmentDBO> InsertLibraryV2Documents(List<LibraryV2AttachmentDBO> documents)
        {
            bool close = OpenConnection();
            try
            {
                // Each document is inserted as a separate statement with no transaction. If a
                // later insert fails, the earlier rows remain.
                foreach (var document in documents)
                {
                    // The new id is written back onto the caller's object. The same list instance
                    // is returned.
                    document.Id = _conn.ExecuteScalar<int>(
                        @"INSERT INTO attachments (attachment_type, created, created_by, entity_id, entity_type, file_name, path, status)
                          VALUES (@AttachmentTypeName, @CreatedOn, @CreatedBy, @LibraryId, 'LibraryV2', @FileName, @Path, @Status);
                          SELECT LAST_INSERT_ID();",
                        new { document.AttachmentTypeName, document.CreatedOn, document.CreatedBy, document.LibraryId, document.FileName, document.Path, document.Status });
                    // The objects are brought in line with what was stored: entity id is the
                    // folder id and the entity type is LibraryV2.
                    document.EntityId = document.LibraryId;
                    document.EntityType = EntityType.LibraryV2;
                }
                return documents;
            }
            finally
            {
                CloseConnection(close);
            }
        }

        public void SoftDeleteLibraryV2Document(int attachmentId, int libraryId, int userId)
        {
            bool close = OpenConnection();
            try
            {
                // The attachment must belong to the given folder. The checks row below is keyed by
                // the attachment id with entity type File and is updated even when no attachment
                // matched.
                _conn.Execute("UPDATE attachments SET status = 0 WHERE id = @attachmentId AND entity_id = @libraryId AND entity_type = 'LibraryV2'", new { attachmentId, libraryId });
                _conn.Execute("UPDATE libraryv2_checks SET status = 0, modified_on = @now, modified_by = @userId WHERE entity_id = @attachmentId AND entity_type = @file",
                    new { attachmentId, userId, now = DateTime.UtcNow, file = LibraryV2EntityType.File.ToString() });
            }
            finally
            {
                CloseConnection(close);
            }
        }
    }
}
