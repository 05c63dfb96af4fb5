/*
 * Describes one configurable column per organisation and element type, with its key, label, data
 * type, class, visibility and sort position.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class PrecastColumnDbo
    {
        public int OrgId { get; set; }
        public string ElementType { get; set; }
        public string Key { get; set; }
        public string Label { get; set; }
        public string DataType { get; set; }
        public string ColumnClass { get; set; }
        /// <summary>
        /// Visible has no initializer, so a column built without setting it reads false.
        /// </summary>
        public bool Visible { get; set; }
        /// <summary>
        /// SortOrder is a plain int, and nothing here stops two columns sharing a value.
        /// </summary>
        public int SortOrder { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public int Id { get; set; }
    }
}
