namespace IncidentReporter.API.Models
{
    /// <summary>
    /// Request body of POST Module-Id-Table-Mapping: the module id and the table (and its id
    /// column) that the module's records live in. Not in the first commit; written from
    /// ModuleIdTableMappingBLL.InsertModuleIdTableMappingRecord, which reads these three values.
    /// </summary>
    public class ModuleIdTableMappingDTO
    {
        public int ModuleId { get; set; }
        public string TableName { get; set; }
        public string EntityIdColumnName { get; set; }
    }
}
