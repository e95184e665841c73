using System.Collections.Concurrent;
using System.Net.Http;

namespace Unbroken.ValtaLor
{
    /// <summary>
    /// Reuses HTTP clients between requests; a client taken out is handed back when done.
    /// </summary>
    public static class HttpClientPool
    {
        private static readonly ConcurrentBag<HttpClient> clients = new ConcurrentBag<HttpClient>();

        public static HttpClient GetClient()
        {
            return clients.TryTake(out var client) ? client : new HttpClient();
        }

        public static void ReturnToPool(HttpClient client)
        {
            if (client != null)
                clients.Add(client);
        }
    }
}
