namespace IncidentReporter.DAL.Models.DTOs.Precast
{
    // Answer shape that only the API names (PrecastColumnsBll maps a column registry row to it), in the
    // namespace where its caller looks for it.

    /// <summary>
    /// One column of an element type's grid: its key, label, data type, display class, visibility
    /// and position.
    /// </summary>
    public class PrecastColumnResponseDto
    {
        public int Id { get; set; }
        public string Key { get; set; }
        public string Label { get; set; }
        public string DataType { get; set; }
        public string ColumnClass { get; set; }
        public bool Visible { get; set; }
        public int SortOrder { get; set; }
    }
}
