using System.Web;
using WebApiThrottle;

namespace IncidentReporter.API
{
}
