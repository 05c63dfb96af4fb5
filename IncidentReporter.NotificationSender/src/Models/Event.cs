/*
 * Data carriers for escalation cron rows and send results, plus Event, a named message whose
 * arguments are a list of key/value pairs looked up by exact key. Add keeps each key unique and
 * Get reads it back, returning null for a missing key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IncidentReporter.NotificationSender.Models
{
	public class CronDBO
	{
		public CronDBO() { }
		public long IncidentId { get; set; }
		public long UserId { get; set; }
		public string UserIds { get; set; }
		public string IncidentUID { get; set; }
		public string IncidentDescription { get; set; }
		public string LocationName { get; set; }
		public long OrganisationId { get; set; }
		public string OrganisationName { get; set; }
		public string DivisionName { get; set; }
		public string ReportedBy { get; set; }
		public string DateOfEscalation { get; set; }
		public long EscalateCronId { get; set; }
		public string EscalateCronType { get; set; }
		public long attachmentCount { get; set; }
	}

    public class ResponseDBO
    {
        public bool isSent { get; set; }
        public string Response { get; set; }
        public string TemplateContent { get; set; }
    }

	public class Event
	{
		public string EventName { get; set; }
		public IList<KeyValuePair<string, object>> EventArgs { get; set; }

		public object this[string strKey]
		{
			get
			{
				return this.Get(strKey);
			}
		}

		/// <summary>
		/// Replacing a key removes the old pair and appends the new one, so that key moves to the
		/// end of the list; keys match only by exact, case-sensitive Equals.
		/// </summary>
		public void Add(string strKey, object objValue)
		{
			if(EventArgs == null)
			{
				this.EventArgs = new List<KeyValuePair<string, object>>();
			}

			int index = 0;

			for(; index < this.EventArgs.Count; index ++)
			{
				if(this.EventArgs[index].Key.Equals(strKey))
				{
					break;
				}
			}

			if(index != this.EventArgs.Count)
			{
				this.EventArgs.RemoveAt(index);
			}

			this.EventArgs.Add(new KeyValuePair<string, object>(strKey, objValue));
		}

		public object Get(string strKey)
		{
			if(EventArgs == null)
				return null;

			// A missing key makes Find return a default pair, whose Value is null.
			return this.EventArgs.ToList().Find(k => k.Key.Equals(strKey)).Value;
		}

		public T Get<T>(string strKey)
		{
			var objValue = this.Get(strKey);

			if(objValue != null)
			{
				// This is a direct cast, so a value boxed as int and read as Get<long> throws
				// InvalidCastException rather than converting.
				return (T)objValue;
			}

			return default(T);
		}
	}
}
