using NLog;
using NsqSharp;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models;
using IncidentReporter.API.BLL;
using IncidentReporter.API.Models;

namespace IncidentReporter.RenewalReminder.Helpers
{
    /// <summary>
    /// Holds only loggers for now; it defines no job logic. CRON_EXECUTE calls its execution
    /// method, which only logs the run.
    /// </summary>
    public class PTWAutoStatusChangeHelper : PelrivoHelper
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private static NLog.Logger _exceptionLogger = NLog.LogManager.GetLogger("ExceptionLogger");

        public void PTWAutoStatusChangeExecution()
        {
            _logger.Debug("## Started PTW auto status change Execution ##");
            _logger.Debug("## Ended PTW auto status change Execution ##");
        }
    }
}
