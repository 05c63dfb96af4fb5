namespace IncidentReporter.API.Models
{
    /// <summary>BaseResponse.Data holding the id of the record a route created or changed.</summary>
    public class ResIdDto<T>
    {
        public ResIdDto(T id)
        {
            Id = id;
        }

        public T Id { get; set; }
    }
}
