using IncidentReporter.DAL.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public partial class RiskAssessmentBLL
    {
        /// <summary>
        /// Sets PendingWith on each assessment of a list: the names of its active approvers still to
        /// approve at the current step (its LevelOne approvers while it has any, else those of the
        /// lowest pending sequence), by the same rule the repository's "pending with me" filter uses.
        /// </summary>
        public async Task<List<RiskAssessmentResponseDTO>> GetAllPendingWithForHira(List<RiskAssessmentResponseDTO> riskAssessments, int orgId, RiskAssessmentFilterDTO filter)
        {
            if (riskAssessments == null || !riskAssessments.Any())
            {
                return riskAssessments;
            }
            List<RiskAssessmentApproverDBO> approvers = await _repo.GetApproversByRiskAssessmentIds(riskAssessments.Select(ra => ra.Id).ToList());
            foreach (RiskAssessmentResponseDTO riskAssessment in riskAssessments)
            {
                var own = approvers.Where(a => a.RiskAssessmentId == riskAssessment.Id).ToList();
                var pending = own.Where(a => !a.IsApproved).ToList();
                var current = own.Any(a => a.LevelOfApprover == RiskAssessmentApproverLevel.LevelOne)
                    ? pending.Where(a => a.LevelOfApprover == RiskAssessmentApproverLevel.LevelOne)
                    : pending.Where(a => a.Sequence == pending.Min(p => p.Sequence));
                riskAssessment.PendingWith = string.Join(", ", current.Select(a => a.UserName).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct());
            }
            return riskAssessments;
        }
    }
}
