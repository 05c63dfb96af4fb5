namespace IncidentReporter.API.Models
{
    /// <summary>
    /// Answer data holding only the id of what was created, as text ({ "Id": "12" }).
    /// CategoryConfigurationsBll answers a create or update with it.
    /// </summary>
    public class StringIdDto<T>
    {
        public StringIdDto(T id)
        {
            Id = id?.ToString();
        }

        public string Id { get; set; }
    }

    /// <summary>
    /// Answer data wrapping one object under Data. CategoryConfigurationsBll answers a single
    /// category configuration with it.
    /// </summary>
    public class DataResponse<T>
    {
        public DataResponse(T data)
        {
            Data = data;
        }

        public T Data { get; set; }
    }
}
