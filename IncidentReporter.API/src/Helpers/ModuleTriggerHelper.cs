/*
 * Sends module trigger events to an NSQ topic named in app settings, and turns an object's
 * non-empty property values into a column map keyed by snake_case names. Publishing is
 * fire-and-forget: any exception is logged and swallowed, so callers never see a failure.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models.DTOs.ModuleTrigger;
using NLog;

namespace IncidentReporter.API.Helpers
{
    public static class ModuleTriggerHelper
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Publishes a module trigger event to the configured NSQ topic.
        /// Logs errors without failing the main operation.
        /// </summary>
        public static void PublishTriggerEvent(ModuleTriggerEventDto triggerEvent)
        {
            try
            {
                // Read straight from AppSettings rather than through AppConfig, so an environment
                // variable of the same name does not override it.
                string topicName = ConfigurationManager.AppSettings["MODULE_TRIGGER_ENGINE_TOPIC_NAME"];
                if (string.IsNullOrEmpty(topicName))
                {
                    _logger.Warn("MODULE_TRIGGER_ENGINE_TOPIC_NAME is not configured. Skipping trigger event publishing.");
                    return;
                }

                NsqHelper.PublishRawJson(triggerEvent, topicName);
                _logger.Info("Published trigger event: OrgId={0}, SourceModuleId={1}, SourceRecordId={2}, Event={3}",
                    triggerEvent.OrgId, triggerEvent.SourceModuleId, triggerEvent.SourceRecordId, triggerEvent.TriggerEvent);
            }
            catch (Exception ex)
            {
                // The null-conditionals keep this log call from throwing when triggerEvent is
                // null, because dereferencing it on the success path fails first and lands here.
                _logger.Error(ex, "Failed to publish trigger event for OrgId={0}, SourceModuleId={1}, SourceRecordId={2}",
                    triggerEvent?.OrgId, triggerEvent?.SourceModuleId, triggerEvent?.SourceRecordId);
            }
        }

        /// <summary>
        /// Extracts column names and string values from an object using reflection.
        /// Automatically converts PascalCase to snake_case.
        /// </summary>
        public static Dictionary<string, string> ExtractDbColumns(object obj)
        {
            // Keys compare case-insensitively, so two properties that map to the same snake_case
            // name differing only in case keep the later value.
            var cols = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (obj == null) return cols;

            var props = obj.GetType().GetProperties();
            foreach (var prop in props)
            {
                var val = prop.GetValue(obj);
                if (val != null)
                {
                    string sVal = val.ToString();
                    // Properties whose ToString gives an empty string are left out, the same as
                    // null ones.
                    if (!string.IsNullOrEmpty(sVal))
                    {
                        // An underscore goes only between a lowercase letter and an uppercase one,
                        // so "SourceRecordId" becomes "source_record_id" and "OrgID" becomes
                        // "org_id", while a run of capitals stays joined: "HTTPCode" becomes
                        // "httpcode".
                        string snakeCase = Regex.Replace(prop.Name, "([a-z])([A-Z])", "$1_$2").ToLower();
                        cols[snakeCase] = sVal;
                    }
                }
            }
            return cols;
        }
    }
}
