/*
 * One check within an audit section: its text and type, an untyped answer value, selectable
 * options and an optional equation configuration.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class AuditCheck
    {
        public string Id { get; set; }
        public string Check { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// Typed as object, so its runtime type depends on whatever the serialiser or caller puts
        /// here.
        /// </summary>
        public object Value { get; set; }
        public int IsMandatory { get; set; }
        public List<AuditCheckOption> CheckOptions { get; set; }
        public EquationCheckConfiguration EquationCheckConfiguration { get; set; }

    }
}
