using IncidentReporter.DAL;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using IncidentReporter.DAL.Repositories;

namespace IncidentReporter.API.BLL
{
    public partial class RiskAssessmentBLL : BaseBLL
    {
    }
}
