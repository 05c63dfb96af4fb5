/*
 * Hosts Service as a Windows service through Topshelf. Starting and stopping the service calls
 * Start and Stop on the Service instance built by ConstructUsing, which runs under the LocalSystem
 * account with its name, display name and description taken from app settings.
 */
using System.Configuration;
using Topshelf;

namespace IncidentReporter.NotificationSender.Service
{
	public class ConfigureService
	{
		internal static void Configure()
		{
			HostFactory.Run(configure =>
			{
				configure.Service<IncidentReporter.NotificationSender.Service.Service>(service =>
				{
					service.ConstructUsing(s => new IncidentReporter.NotificationSender.Service.Service());
					service.WhenStarted(s => s.Start());
					service.WhenStopped(s => s.Stop());
				});

				//Setup Account that window service use to run. 
				configure.RunAsLocalSystem();
				configure.SetServiceName(ConfigurationManager.AppSettings["SERVICE_NAME"]);
				configure.SetDisplayName(ConfigurationManager.AppSettings["SERVICE_DISPLAY_NAME"]);
				configure.SetDescription(ConfigurationManager.AppSettings["SERVICE_DESCRIPTION"]);
			});
		}
	}
}
