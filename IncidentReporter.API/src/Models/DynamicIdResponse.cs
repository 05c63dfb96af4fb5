namespace IncidentReporter.API.Models
{
    /// <summary>The id of the record a request created or changed, as an answer's data ({ "Id": ... }).</summary>
    public class DynamicIdResponse<T>
    {
        public DynamicIdResponse(T id)
        {
            Id = id;
        }

        public T Id { get; set; }
    }
}
