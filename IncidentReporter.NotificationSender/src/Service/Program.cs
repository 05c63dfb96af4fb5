/*
 * Runs the notification consumers: Start opens one NSQ consumer per configured topic and channel
 * pair, all found through the same lookupd address in HOST_ADDRESS, and Stop shuts them down. Each
 * consumer passes messages to its own EventHandler instance. The list of consumers is the only
 * state shared between the two calls.
 */
using System;
using Topshelf;

namespace IncidentReporter.NotificationSender.Service
{
	public class Service
	{
		/// <summary>
		/// Holds only the consumers that connected, in registration order; Stop walks this list.
		/// </summary>
		private readonly System.Collections.Generic.List<NsqSharp.Consumer> _consumers =
				new System.Collections.Generic.List<NsqSharp.Consumer>();

		public void Start()
		{
			// Nine pairs are registered. Any pair whose topic or channel setting is blank or
			// absent is skipped, so a feed is switched off by leaving its setting empty.
			Register(System.Configuration.ConfigurationManager.AppSettings["TOPIC_NAME"],
			System.Configuration.ConfigurationManager.AppSettings["CHANNEL_NAME"],
			System.Configuration.ConfigurationManager.AppSettings["HOST_ADDRESS"]);

			Register(System.Configuration.ConfigurationManager.AppSettings["INSPECTION_NOTIFICATION_TOPIC_NAME"],
			System.Configuration.ConfigurationManager.AppSettings["INSPECTION_NOTIFICATION_CHANNEL_NAME"],
			System.Configuration.ConfigurationManager.AppSettings["HOST_ADDRESS"]);

			Register(System.Configuration.ConfigurationManager.AppSettings["OTP_NOTIFICATIONS_TOPIC_NAME"],
			System.Configuration.ConfigurationManager.AppSettings["OTP_CHANNEL_NAME"],
			System.Configuration.ConfigurationManager.AppSettings["HOST_ADDRESS"]);

			Register(System.Configuration.ConfigurationManager.AppSettings["LOW_PRIORITY_NOTIFICATIONS_TOPIC"],
			System.Configuration.ConfigurationManager.AppSettings["LOW_PRIORITY_CONSUMER"],
			System.Configuration.ConfigurationManager.AppSettings["HOST_ADDRESS"]);

			Register(System.Configuration.ConfigurationManager.AppSettings["PTW_CLOSURE_NOTIFICATION_TOPIC_NAME"],
			System.Configuration.ConfigurationManager.AppSettings["CLOSURE_SIGNATURE_CHANNEL_NAME"],
			System.Configuration.ConfigurationManager.AppSettings["HOST_ADDRESS"]);

			// Notifications for mobile app

			Register(System.Configuration.ConfigurationManager.AppSettings["TASK_ASSIGNEE_NOTIFICATIONS_TOPIC_NAME"],
			System.Configuration.ConfigurationManager.AppSettings["TASK_ASSIGNEE_NOTIFICATIONS_CHANNEL_NAME"],
			System.Configuration.ConfigurationManager.AppSettings["HOST_ADDRESS"]);

			Register(System.Configuration.ConfigurationManager.AppSettings["PPE_NOTIFICATION_TOPIC_NAME"],
			System.Configuration.ConfigurationManager.AppSettings["PPE_NOTIFICATION_CHANNEL_NAME"],
			System.Configuration.ConfigurationManager.AppSettings["HOST_ADDRESS"]);

			Register(System.Configuration.ConfigurationManager.AppSettings["PTW_REMINDER_FOR_CLOSURE_TOPIC_NAME"],
				System.Configuration.ConfigurationManager.AppSettings["PTW_REMINDER_FOR_CLOSURE_CHANNEL_NAME"],
				System.Configuration.ConfigurationManager.AppSettings["HOST_ADDRESS"]);

			Register(System.Configuration.ConfigurationManager.AppSettings["ESCALATE_NOTIFICATION_TOPIC_NAME"],
				System.Configuration.ConfigurationManager.AppSettings["ESCALATE_NOTIFICATION_CHANNEL_NAME"],
				System.Configuration.ConfigurationManager.AppSettings["HOST_ADDRESS"]);
		}

		/// <summary>
		/// Calling Stop before Start, or with no feeds configured, does nothing because the list is
		/// empty.
		/// </summary>
		public void Stop()
		{
			foreach (var consumer in this._consumers)
			{
				consumer.Stop();
			}
		}

		private void Register(string topic, string channel, string lookupd)
		{
			if(string.IsNullOrWhiteSpace(topic) || string.IsNullOrWhiteSpace(channel))
			{
				return;
			}

			var consumer = new NsqSharp.Consumer(topic, channel);

			// Each consumer gets a separate handler instance, registered with a count of one.
			consumer.AddHandler(new IncidentReporter.NotificationSender.DAL.Events.EventHandler(), 1);

			// If connecting throws, the exception leaves Start before this consumer is recorded,
			// and the later pairs in Start are not registered.
			consumer.ConnectToNsqLookupd(lookupd);

			this._consumers.Add(consumer);
		}
	}

}
