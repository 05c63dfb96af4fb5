namespace IncidentReporter.API.Models
{
    /// <summary>
    /// Request body of POST Module-Id-Table-Mapping: the module id and the table (and its id
    /// column) that the module's records live in, the three values that
    /// ModuleIdTableMappingBLL.InsertModuleIdTableMappingRecord reads.
    /// </summary>
    public class ModuleIdTableMappingDTO
    {
        public int ModuleId { get; set; }
        public string TableName { get; set; }
        public string EntityIdColumnName { get; set; }
    }
}
