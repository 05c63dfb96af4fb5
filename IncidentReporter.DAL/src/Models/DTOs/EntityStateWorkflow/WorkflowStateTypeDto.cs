namespace IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow
{
    /// <summary>
    /// One workflow state type of a module as the State Router lists it: its id and name.
    /// </summary>
    public class WorkflowStateTypeDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
