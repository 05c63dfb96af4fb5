namespace IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow
{
    /// <summary>
    /// One workflow state type of a module as the State Router lists it: its id and name. Not in the
    /// first commit; written from EntityStateWorkflowHandler.GetStateTypesAsync and
    /// DependencyRuleEvaluator.GetStateNamesSafeAsync, which read Id and Name.
    /// </summary>
    public class WorkflowStateTypeDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
