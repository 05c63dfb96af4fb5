/*
 * Requests that carry lists of employee recognitions, each a description and a path. The update
 * form adds a nullable Id on each item.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class CreateEmployeeRecognitionRequestDto
    {
        public List<EmployeeRecognitionItemDto> Recognitions { get; set; }
    }

    public class EmployeeRecognitionItemDto
    {
        public string Description { get; set; }
        public string Path { get; set; }
    }

    public class UpdateEmployeeRecognitionRequestDto
    {
        public List<UpdateEmployeeRecognitionItemDto> Recognitions { get; set; }
    }

    public class UpdateEmployeeRecognitionItemDto
    {
        /// <summary>
        /// Id is nullable, so an item may be sent with no Id at all.
        /// </summary>
        public int? Id { get; set; }
        public string Description { get; set; }
        public string Path { get; set; }
    }
}
