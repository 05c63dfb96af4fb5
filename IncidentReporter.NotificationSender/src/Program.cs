/*
 * Starts the notification sender: it loads environment variables from a .env file in
 * DIRECTORY_PATH and forces TLS 1.2. It then runs NotificationTestHarness when the first argument
 * is --test, or otherwise starts the service through ConfigureService.Configure. The mode also
 * picks the unhandled-exception handler: normal runs log and exit with code 1, while test runs
 * only log.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.Service;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using NLog;

namespace IncidentReporter.NotificationSender
{
    public class Program : PelrivoHelper
    {
        private static Logger _objLogger = LogManager.GetCurrentClassLogger();
        private static Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");
        public static void Main(string[] args)
        {
            // Load .env file from DIRECTORY_PATH
            var envLocation = ConfigurationManager.AppSettings["DIRECTORY_PATH"];
            var envFile = ".env";
            // This runs before the handlers are registered and outside the try, so a failure here
            // is not logged by them.
            DotEnvLoader.Load(Path.Combine(envLocation, envFile));
            
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            // Only the first argument is checked, case-insensitively, so "--TEST" also selects
            // test mode.
            var isTestMode = args != null && args.Length > 0 && args[0].Equals("--test", StringComparison.OrdinalIgnoreCase);
            if (!isTestMode)
            {
                AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionTrapper;
            }
            else
            {
                AppDomain.CurrentDomain.UnhandledException += (sender, e) => { LogError((Exception)e.ExceptionObject, null, "Main"); };
            }
            try
            {
                LogInfo("### Start Notification Sender Program.cs Execution ###", null, "Main");
                if (isTestMode)
                {
                    LogInfo("### Running NotificationTestHarness instead of the queue listener ###", null, "Main");
                    NotificationTestHarness.Run(args);
                    return;
                }

                LogInfo("### Calling ConfigureService.Configure() function ###", null, "Main");
                ConfigureService.Configure();
            }
            catch (Exception ex)
            {
                LogError(ex.Message, null, "Main");
                LogError(ex, null, "Main");
                // Rethrowing after logging leaves the exception unhandled, so in normal mode
                // UnhandledExceptionTrapper logs it again and exits with code 1.
                throw;
            }
        }

        static void UnhandledExceptionTrapper(object sender, UnhandledExceptionEventArgs e)
        {
            LogError((Exception)e.ExceptionObject, null, "UnhandledExceptionTrapper");
            Environment.Exit(1);
        }
    }
}
