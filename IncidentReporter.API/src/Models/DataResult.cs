namespace IncidentReporter.API.Models
{
    /// <summary>
    /// A response's payload: the record a call created or read.
    /// </summary>
    public class DataResult<T>
    {
        public DataResult(T data)
        {
            Data = data;
        }

        public T Data { get; set; }
    }

    /// <summary>
    /// A response's payload as Data, the shape DataResult has.
    /// </summary>
    public class Data<T> : DataResult<T>
    {
        public Data(T data) : base(data)
        {
        }
    }

    /// <summary>
    /// A response's error detail.
    /// </summary>
    public class ErrorResult<T>
    {
        public ErrorResult(T error)
        {
            Error = error;
        }

        public T Error { get; set; }
    }
}
