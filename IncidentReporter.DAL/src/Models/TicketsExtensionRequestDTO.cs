/*
 * Holds a request to move a ticket's due date, with a comment.
 */
using System;
using System.Web;

namespace IncidentReporter.DAL.Models
{
    public class TicketsExtensionRequestDTO
    {
        /// <summary>
        /// Nullable, so a request can arrive with no new date.
        /// </summary>
        public DateTime? NewDueDate { get; set; }

        public string Comment { get; set; }
    }
}
