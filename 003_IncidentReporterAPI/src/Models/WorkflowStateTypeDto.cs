namespace IncidentReporter.API.Models
{
    /// <summary>
    /// A workflow state type of a module as the workflow state service lists it
    /// (EntityStateWorkflowHandler.GetStateTypesAsync): its id and its name.
    /// </summary>
    public class WorkflowStateTypeDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
