/*
 * Holds a named event with an ordered list of key/value arguments. Add keeps at most one entry per
 * key by removing an earlier entry with the same key before it appends the new pair at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IncidentReporter.DAL.Models
{
    public class Event
    {
        public string EventName { get; set; }
        public IList<KeyValuePair<string, object>> EventArgs { get; set; }
        
        public Event(string eventName)
        {
            this.EventName = eventName;
        }

        public void Add(string strKey, object objValue)
        {
            // EventArgs stays null until the first Add, so readers of a new Event see null rather
            // than an empty list.
            if (EventArgs == null)
            {
                EventArgs = new List<KeyValuePair<string, object>>();
            }

            // The scan leaves iCount at the index of the first matching key, or at Count when none
            // matches. For example, with keys [a, b], Add("a", x) removes index 0, which leaves
            // [b, a].
            int iCount;
            for (iCount = 0; iCount < EventArgs.Count; iCount++)
            {
                if (EventArgs[iCount].Key.Equals(strKey))
                {
                    break;
                }
            }

            if (iCount != EventArgs.Count)
            {
                EventArgs.RemoveAt(iCount);
            }

            EventArgs.Add(new KeyValuePair<string, object>(strKey, objValue));

        }
        
    }
}
