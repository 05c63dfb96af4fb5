/*
 * Builds a DescribeImageRequestDTO from a multipart form body. It collects every "Paths" form
 * value, every uploaded file whose field name is "Files" (ignoring case), and the ModuleKey and
 * Language fields. A null context or a null request yields null.
 */
using System.Collections.Generic;
using System.Web;
using IncidentReporter.API.Models;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Helpers for reading LorviRio Intel endpoint request data from
    /// multipart/form-data body.
    /// </summary>
    public static class OblaLioFormReader
    {
        public const string PathsField = "Paths";
        public const string FilesField = "Files";

        /// <summary>
        /// Reads an LorviRio Intel endpoint request from the multipart body.
        /// </summary>
        public static DescribeImageRequestDTO Read(HttpContext context)
        {
            HttpRequest request = context == null ? null : context.Request;
            if (request == null)
            {
                return null;
            }

            return new DescribeImageRequestDTO
            {
                Paths = ReadPaths(request),
                Files = ReadFiles(request),
                ModuleKey = request.Form["ModuleKey"],
                Language = request.Form["Language"]
            };
        }

        private static List<string> ReadPaths(HttpRequest request)
        {
            var paths = new List<string>();
            // GetValues returns null when the field is absent, and the method then returns an
            // empty list instead of null.
            var values = request.Form.GetValues(PathsField);
            if (values != null)
            {
                paths.AddRange(values);
            }
            return paths;
        }

        private static List<HttpPostedFile> ReadFiles(HttpRequest request)
        {
            var files = new List<HttpPostedFile>();
            var formFiles = request.Files;
            var keys = formFiles.AllKeys;
            // The files are walked by index because several files can share one field name, and
            // reading by position is the way to reach each of them.
            for (int i = 0; i < keys.Length; i++)
            {
                if (string.Equals(keys[i], FilesField, System.StringComparison.OrdinalIgnoreCase))
                {
                    files.Add(formFiles[i]);
                }
            }

            return files;
        }

    }
}
