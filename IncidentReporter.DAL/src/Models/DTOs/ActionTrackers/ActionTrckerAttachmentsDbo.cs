/*
 * Links one action tracker id to a list of file index numbers.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.ActionTrackers
{
    public class ActionTrckerAttachmentsDbo
    {
        public int ActionTrackerId { get; set; }
        public List<int> FileIndexes { get; set; }
    }
}
