/*
 * Resolves configuration values and connection strings by key, with environment variables taking
 * precedence over the application config file.
 */
using System;
using System.Configuration;

namespace IncidentReporter.API.Handlers
{
    public static class AppConfig
    {
        public static string Get(string key)
        {
            string val = Environment.GetEnvironmentVariable(key);
            // An environment variable that is set, even to an empty string, wins over AppSettings.
            return val ?? ConfigurationManager.AppSettings[key];
        }

        public static string Conn(string key)
        {
            string val = Environment.GetEnvironmentVariable(key);
            return val ?? ConfigurationManager.ConnectionStrings[key].ConnectionString;
        }
    }
}
