// Stand-in for Microsoft.Reporting.WebForms (the RDLC ReportViewer). The RDLC layout is not
// interpreted: LocalReport.Render("PDF") writes a plain PDF that names the report file, lists the
// parameters, then every row of every data source as "Property: value" lines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Microsoft.Reporting.WebForms
{
    public class ReportViewer
    {
        private readonly LocalReport _localReport = new LocalReport();

        public LocalReport LocalReport
        {
            get { return _localReport; }
        }
    }

    public class ReportDataSource
    {
        public ReportDataSource(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class ReportParameter
    {
        public ReportParameter(string name, string value, bool visible)
        {
            Name = name;
            Values = new List<string> { value };
            Visible = visible;
        }

        public string Name { get; set; }
        public List<string> Values { get; private set; }
        public bool Visible { get; set; }
    }

    public class LocalReport
    {
        private readonly Collection<ReportDataSource> _dataSources = new Collection<ReportDataSource>();
        private readonly List<ReportParameter> _parameters = new List<ReportParameter>();

        public string ReportPath { get; set; }
        public bool EnableExternalImages { get; set; }
        public bool EnableHyperlinks { get; set; }

        public Collection<ReportDataSource> DataSources
        {
            get { return _dataSources; }
        }

        /// <summary>Nothing is cached between renders, so there is nothing to refresh.</summary>
        public void Refresh()
        {
        }

        /// <summary>
        /// Names are not checked here; the library throws for a parameter the report definition
        /// does not declare.
        /// </summary>
        public void SetParameters(IEnumerable<ReportParameter> parameters)
        {
            foreach (var parameter in parameters)
            {
                _parameters.RemoveAll(p => p.Name == parameter.Name);
                _parameters.Add(parameter);
            }
        }

        public byte[] Render(string format)
        {
            // The library also renders formats such as Excel, Word and Image; this stub accepts
            // only PDF.
            if (!string.Equals(format, "PDF", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("render format " + format);
            }

            var lines = new List<string>();
            lines.Add("Report: " + System.IO.Path.GetFileName(ReportPath ?? string.Empty));
            foreach (var parameter in _parameters)
            {
                lines.Add(parameter.Name + ": " + string.Join(", ", parameter.Values));
            }
            foreach (var source in _dataSources)
            {
                lines.Add(string.Empty);
                lines.Add("[" + source.Name + "]");
                var rows = source.Value as IEnumerable;
                // A DataTable, which the library takes as a source, is not IEnumerable, so here it
                // is read as one row of the table object's own properties.
                if (rows == null || source.Value is string)
                {
                    rows = new[] { source.Value };
                }
                foreach (var row in rows)
                {
                    if (row == null)
                    {
                        continue;
                    }
                    foreach (var property in row.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0))
                    {
                        object value = property.GetValue(row, null);
                        if (value is byte[])
                        {
                            value = "(" + ((byte[])value).Length + " bytes)";
                        }
                        lines.Add(property.Name + ": " + value);
                    }
                    lines.Add(string.Empty);
                }
            }
            return PlainPdf.Write(lines);
        }
    }
}
