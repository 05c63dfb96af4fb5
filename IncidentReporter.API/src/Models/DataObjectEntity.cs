namespace IncidentReporter.API.Models
{
    /// <summary>
    /// The answer data of a create or update that names the record it wrote: { "Id": value }, the
    /// shape the other V2 modules answer with.
    /// </summary>
    public class DataObjectEntity<T>
    {
        public DataObjectEntity(T id)
        {
            Id = id;
        }

        public T Id { get; }
    }
}
