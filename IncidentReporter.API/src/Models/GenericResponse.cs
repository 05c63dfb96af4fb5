namespace IncidentReporter.API.Models
{
    /// <summary>
    /// A typed payload for BaseResponse.Data (the dashboard ticket counts).
    /// </summary>
    public class GenericResponse<T>
    {
        public GenericResponse(T data)
        {
            Data = data;
        }

        public T Data { get; set; }
    }
}
