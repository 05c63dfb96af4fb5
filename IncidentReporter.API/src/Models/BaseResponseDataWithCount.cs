namespace IncidentReporter.API.Models
{
    /// <summary>BaseResponse.Data holding a page of records under Response and, when paged, the full match count.</summary>
    public class BaseResponseData<T, TCount>
    {
        public BaseResponseData(T response, TCount recordCount)
        {
            Response = response;
            RecordCount = recordCount;
        }

        public T Response { get; set; }
        public TCount RecordCount { get; set; }
    }
}
