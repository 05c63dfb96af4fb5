/*
 * Folder and file entity kinds for LibraryV2, plus a folder-name pattern and its error message.
 */
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Web;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.API.Models
{
    public enum LibraryV2EntityType
    {
        Folder = 0,
        File = 1
    }

    public static class ValidationConstants
    {
        /// <summary>
        /// At least one character, with no backslash, slash, question mark, pipe, colon or dot
        /// anywhere.
        /// </summary>
        public const string InvalidFolderNamePattern = @"^[^\\\/\?\|:\.]+$";
        public const string InvalidFolderNameMessage = @"Folder name cannot contain any of the following characters: . \ / ? | :";
    }
}
