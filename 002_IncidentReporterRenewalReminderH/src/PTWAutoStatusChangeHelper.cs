using NLog;
using NsqSharp;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models;
using IncidentReporter.API.Models.FileIO;
using IncidentReporter.API.BLL;
using IncidentReporter.API.Utilities;
using IncidentReporter.API.Models;
using IncidentReporter.API.Exceptions;

namespace IncidentReporter.RenewalReminder.Helpers
{
    /// <summary>
    /// Holds only loggers for now; it defines no job logic.
    /// </summary>
    public class PTWAutoStatusChangeHelper : PelrivoHelper
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private static NLog.Logger _exceptionLogger = NLog.LogManager.GetLogger("ExceptionLogger");

    }
}
