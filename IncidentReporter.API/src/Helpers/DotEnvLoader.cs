/*
 * Reads KEY=VALUE lines from a file into process environment variables, silently skipping a
 * missing file, blank lines and lines starting with "#".
 */
using System;
using System.IO;
using System.Web;

namespace IncidentReporter.API.Helpers
{
    public static class DotEnvLoader
    {
        public static void Load(string filePath)
        {
            if (!File.Exists(filePath)) return;

            foreach (var line in File.ReadAllLines(filePath))
            {
                if (line.StartsWith("#") || string.IsNullOrWhiteSpace(line)) continue;

                // Splits at the first '=' only, so "A=b=c" sets A to "b=c"; a line with no '=' is
                // ignored.
                var parts = line.Split(new[] { '=' }, 2);
                if (parts.Length == 2)
                {
                    var key = parts[0].Trim();
                    var value = parts[1].Trim().Trim('"');  // Remove quotes if any
                    Environment.SetEnvironmentVariable(key, value);
                }
            }
        }
    }

}
