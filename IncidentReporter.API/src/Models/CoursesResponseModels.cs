using IncidentReporter.DAL.Models;
using System.Collections.Generic;

namespace IncidentReporter.API.Models
{
    // The response shapes of the Courses routes (CoursesBLL).

    /// <summary>A response's data wrapped under one name, as the Courses routes answer it.</summary>
    public class Payload<T>
    {
        public Payload(T data)
        {
            Data = data;
        }

        public T Data { get; set; }
    }

    /// <summary>The batches a user takes part in, and those the user teaches.</summary>
    public class UserOwnedBatches
    {
        public List<CourseBatchesDBO> UserBatchesAsParticipant { get; set; }
        public List<CourseBatchesDBO> UserBatchesAsFaculty { get; set; }
    }
}
