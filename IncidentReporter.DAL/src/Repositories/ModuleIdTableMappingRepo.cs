/*
 * Reads and writes module_id_table_mapping rows, each tying a module id to a table name and to the
 * column in that table that holds the entity id. Every method opens the connection, runs one
 * command and closes it in a finally block. Both readers return only rows with status = 1. The
 * insert writes no status column, so new rows take the table's default.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public class ModuleIdTableMappingRepo : BaseRepo
    {
        public ModuleIdTableMappingRepo(string connectionString) : base(connectionString)
        {
        }

        public async Task<int> InsertModuleIdTableMappingRecord(ModuleIdTableMappingDbo record)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                
                // The record's Id and Status are not passed; the id comes from the database and
                // status from its column default.
                var parameters = new 
                { 
                    ModuleId = record.ModuleId,
                    TableName = record.TableName,
                    EntityIdColumnName = record.EntityIdColumnName,
                    CreatedOn = record.CreatedOn,
                    CreatedBy = record.CreatedBy,
                    ModifiedOn = record.ModifiedOn,
                    ModifiedBy = record.ModifiedBy
                };

                return await _conn.ExecuteScalarAsync<int>(@"
                    INSERT INTO module_id_table_mapping
                    (
                        module_id, table_name, entity_id_column_name, 
                        created_on, created_by, modified_on, modified_by
                    ) 
                    VALUES 
                    (
                        @ModuleId, @TableName, @EntityIdColumnName, 
                        @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy
                    );
                    SELECT LAST_INSERT_ID();", parameters)
                    .ConfigureAwait(false);
            }
            finally
            {
                // Runs even when the insert throws, handing back what OpenConnection returned.
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Selects only three columns, so the returned object's Id, audit fields and Status keep
        /// their defaults. It returns the default when no active mapping exists, and one of the
        /// matching rows if several share the module id.
        /// </summary>
        public async Task<ModuleIdTableMappingDbo> GetModuleIdTableMappingByModuleId(int moduleId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var parameters = new { ModuleId = moduleId };

                return await _conn.QueryFirstOrDefaultAsync<ModuleIdTableMappingDbo>(@"
                    SELECT 
                        module_id AS ModuleId, 
                        table_name AS TableName, 
                        entity_id_column_name AS EntityIdColumnName
                    FROM module_id_table_mapping
                    WHERE module_id = @ModuleId AND status = 1;", parameters)
                    .ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<List<ModuleIdTableMappingDbo>> GetAllModuleIdTableMappings()
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Maps every column of each active mapping and returns an empty list when there
                // are none.
                return (await _conn.QueryAsync<ModuleIdTableMappingDbo>(@"
                    SELECT 
                        id AS Id,
                        module_id AS ModuleId, 
                        table_name AS TableName, 
                        entity_id_column_name AS EntityIdColumnName,
                        created_on AS CreatedOn,
                        created_by AS CreatedBy,
                        modified_on AS ModifiedOn,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM module_id_table_mapping
                    WHERE status = 1;")
                    .ConfigureAwait(false)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}
