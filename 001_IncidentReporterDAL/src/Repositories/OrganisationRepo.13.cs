using Dapper;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.DAL.Repositories
{
    public partial class OrganisationRepo : BaseRepo
    {

    }
}
