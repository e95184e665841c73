using System;
using System.IO;
using System.Net.Http;

namespace Unbroken.ValtaLor
{
    /// <summary>
    /// Downloads a file with progress and cancellation; a failed or cancelled download leaves no
    /// file behind.
    /// </summary>
    public static class RushDownloader
    {
        /// <summary>
        /// Progress gives the bytes done and the total (-1 when the server doesn't say). Errors go to
        /// onError and give false.
        /// </summary>
        public static bool Download(string url, string file, Action<long, long> progress, Func<bool> cancel, Action<Exception> onError)
        {
            var client = HttpClientPool.GetClient();
            try
            {
                using (var response = client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                {
                    response.EnsureSuccessStatusCode();
                    var total = response.Content.Headers.ContentLength ?? -1L;
                    using var source = response.Content.ReadAsStream();
                    using var destination = File.Create(file);
                    var buffer = new byte[81920];
                    var done = 0L;
                    int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (cancel?.Invoke() == true)
                            throw new OperationCanceledException();
                        destination.Write(buffer, 0, read);
                        done += read;
                        progress?.Invoke(done, total);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                if (e is not OperationCanceledException)
                    onError?.Invoke(e);
                try
                {
                    File.Delete(file);
                }
                catch (Exception deleteException)
                {
                    Logging.Instance?.PublishIgnoredException(deleteException);
                }
                return false;
            }
            finally
            {
                HttpClientPool.ReturnToPool(client);
            }
        }
    }
}
