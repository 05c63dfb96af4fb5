/*
 * Inserts one suggestion row with Dapper and returns its generated key, handing the query to the
 * inherited ExecuteQueryAsync as a delegate that receives a connection.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public class SuggestionsRepo : BaseRepo
    {
        public SuggestionsRepo(string connectionString) : base(connectionString)
        {
        }

        public async Task<int> InsertSuggestionAsync(SuggestionDbo suggestion)
        {
            return await ExecuteQueryAsync(async connection =>
            {
                // Dapper fills each @ placeholder from the suggestion property of the same name;
                // ExecuteScalarAsync returns the first value of the SELECT, so LAST_INSERT_ID must
                // run in the same batch on the same connection to yield this insert's identifier.
                return await connection.ExecuteScalarAsync<int>(@"
                INSERT INTO suggestions
                    (organisation_id, name, phone_number, department, site, suggestion,
                     created_on, modified_on, status)
                VALUES
                    (@OrganisationId, @Name, @PhoneNumber, @Department, @Site, @Suggestion,
                     @CreatedOn, @ModifiedOn, @Status);
                SELECT LAST_INSERT_ID();", suggestion).ConfigureAwait(false);
            }).ConfigureAwait(false);
        }
    }
}
