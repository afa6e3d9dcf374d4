// Stand-in for the maker's Evvovik.Net.Http library.
using System.Net.Http;

namespace Evvovik.Net.Http;

public interface IHttpClientFactory
{
    HttpClient Create();
}

public class HttpClientFactory : IHttpClientFactory
{
    public HttpClient Create() => new HttpClient();
}
