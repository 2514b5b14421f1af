/*
 * Holds one process-wide base URL, which the callers shown set before registering.
 */
namespace RisServices.Proxy
{
    public static class RisServicesHttpClientProxy
    {
        public static string BaseURL { get; set; }
    }
}
