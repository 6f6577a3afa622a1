/*
 * Holds task data, a message and a URL for checking status.
 */
namespace Zenlatro.Common.Entities.Rest
{
    public class AsyncTaskResponse<T>
    {
        public T Data { get; set; }
        public string Message { get; set; }
        public string StatusUrl { get; set; }
    }
}
