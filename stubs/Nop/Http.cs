// Stand-in of the platform's HTTP defaults, and the handler of its named HttpClient that sends requests
// for the hosts listed under the configuration section "HostRedirects" (host -> base address) to the
// stand-ins on this machine. The original host travels in the Host header. Also the session extensions
// (values kept as JSON).
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace Nop.Core.Http
{
    public static class NopHttpDefaults
    {
        public static string DefaultHttpClient => "default";
    }

    public class HostRedirectHandler : DelegatingHandler
    {
        private readonly IConfiguration _redirects;

        public HostRedirectHandler(IConfiguration redirects) => _redirects = redirects;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var target = _redirects[request.RequestUri.Host];
            if (!string.IsNullOrEmpty(target))
            {
                var original = request.RequestUri;
                request.Headers.Host = original.Authority;
                request.RequestUri = new Uri(new Uri(target), original.PathAndQuery);
            }

            return base.SendAsync(request, cancellationToken);
        }
    }
}

namespace Nop.Core.Http.Extensions
{
    public static class SessionExtensions
    {
        public static async Task<T> GetAsync<T>(this ISession session, string key)
        {
            await session.LoadAsync();
            var json = session.GetString(key);
            return string.IsNullOrEmpty(json) ? default : JsonSerializer.Deserialize<T>(json);
        }

        public static async Task SetAsync<T>(this ISession session, string key, T value)
        {
            await session.LoadAsync();
            session.SetString(key, JsonSerializer.Serialize(value));
        }

        public static async Task RemoveAsync(this ISession session, string key)
        {
            await session.LoadAsync();
            session.Remove(key);
        }
    }
}
