/*
 * Application start-up and last-chance error logging for the Web API site. Application_Start loads
 * a .env file, sets up AutoMapper with MappingProfile, registers Web API through
 * WebApiConfig.Register, loads NLog settings and creates a shared in-memory cache.
 * Application_Error logs any unhandled exception and clears it.
 */
using NLog;
using System.Web.Http;
using System;
using System.IO;
using System.Configuration;
using System.Web;
using IncidentReporter.API.Helpers;
using System.Runtime.Caching;

namespace IncidentReporter.API
{
    public class WebApiApplication : System.Web.HttpApplication
    {
        private static readonly Logger generalLogger = LogManager.GetLogger("ndjsonFileTarget");
        private static readonly Logger exceptionLogger = LogManager.GetLogger("ExceptionLogger");

        public static MemoryCache AppCache;

        protected void Application_Start()
        {
            var envPath = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
            var fileName = ".env";

            // API_BASE_FOLDER must be set in app settings, because Path.Combine throws on a null
            // path. The .env file is loaded before anything else is configured.
            DotEnvLoader.Load(Path.Combine(envPath, fileName));

            AutoMapper.Mapper.Initialize(cfg =>
            {
                cfg.AllowNullCollections = true; // or false if you want to skip null assignments
                cfg.AddProfile<MappingProfile>();

            });

            GlobalConfiguration.Configure(WebApiConfig.Register);
            LogManager.LoadConfiguration("NLog.config");
            generalLogger.Info("Application started");


            // A public static field, so it stays null until start-up gets this far.
            AppCache = new MemoryCache("TelmevoApiCache");
        }

        protected void Application_Error(object sender, EventArgs e)
        {
            Exception exception = Server.GetLastError();

            exceptionLogger.Error(exception, "Unhandled Exception in Web Application");
            Server.ClearError();
        }
    }
}
