using System;
using Newtonsoft.Json;
using NLog;
using NsqSharp;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.DAL.Enums;
using IncidentReporter.NotificationSender.DAL.Events;
using IncidentReporter.API;
using IncidentReporter.NotificationSender.DAL.Factory;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class EventHandler : PelrivoHelper, IHandler
    {
        /// <summary>
        /// Activity messages go to this class's own logger; failures go to the separately named
        /// "ExceptionLogger" so the NLog configuration can route errors apart.
        /// </summary>
        Logger _objLogger = LogManager.GetCurrentClassLogger();
        Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");

        public EventHandler()
        {
        }
    }
}
