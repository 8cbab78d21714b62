using System;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Lotr.Updater.Core.Net
{
    /// <summary>A request the server answered with an error, or that did not reach it.</summary>
    public sealed class HttpFetchException : Exception
    {
        /// <summary>A failed request.</summary>
        public HttpFetchException(int? statusCode, string message, TimeSpan? retryAfter = null, Exception inner = null)
            : base(message, inner)
        {
            StatusCode = statusCode;
            RetryAfter = retryAfter;
        }

        /// <summary>The HTTP status, or null when no answer came.</summary>
        public int? StatusCode { get; }

        /// <summary>How long the server asked to wait (429/503 with Retry-After).</summary>
        public TimeSpan? RetryAfter { get; }
    }

    /// <summary>The updater's HTTP client: plain GET and POST, every failure as <see cref="HttpFetchException"/>.</summary>
    public class HttpFetch
    {
        private readonly HttpClient _http;

        /// <summary>A client with its own connection pool.</summary>
        public HttpFetch()
        {
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(100) };
        }

        /// <summary>The body of a GET.</summary>
        public virtual async Task<byte[]> GetBytesAsync(string url, CancellationToken ct)
        {
            using (var resp = await Send(new HttpRequestMessage(HttpMethod.Get, url), ct).ConfigureAwait(false))
                return await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        }

        /// <summary>The body of a GET as UTF-8 text.</summary>
        public async Task<string> GetStringAsync(string url, CancellationToken ct)
            => Encoding.UTF8.GetString(await GetBytesAsync(url, ct).ConfigureAwait(false));

        /// <summary>The body of a GET, or null when the server has nothing there (404).</summary>
        public async Task<string> GetStringOrNullAsync(string url, CancellationToken ct)
        {
            try { return await GetStringAsync(url, ct).ConfigureAwait(false); }
            catch (HttpFetchException e) when (e.StatusCode == 404) { return null; }
        }

        /// <summary>POSTs <paramref name="body"/> and returns the answer as text.</summary>
        public async Task<string> PostStringAsync(string url, string body, string mediaType, CancellationToken ct)
        {
            var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body, Encoding.UTF8, mediaType) };
            using (var resp = await Send(req, ct).ConfigureAwait(false))
                return await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        private async Task<HttpResponseMessage> Send(HttpRequestMessage req, CancellationToken ct)
        {
            var url = req.RequestUri.ToString();
            HttpResponseMessage resp;
            try
            {
                resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            }
            catch (HttpRequestException e)
            {
                throw new HttpFetchException(null, "The server could not be reached (" + e.Message + ").", null, e);
            }
            catch (TaskCanceledException e) when (!ct.IsCancellationRequested)
            {
                // HttpClient reports its own timeout as a cancellation; only the caller's token means "cancelled".
                throw new HttpFetchException(null, "The server did not answer in time.", null, e);
            }
            if (resp.IsSuccessStatusCode) return resp;
            int code = (int)resp.StatusCode;
            TimeSpan? retry = resp.Headers.RetryAfter?.Delta;
            resp.Dispose();
            throw new HttpFetchException(code, "The server answered " + code.ToString(CultureInfo.InvariantCulture) + " " + resp.ReasonPhrase + " for " + url + ".", retry);
        }
    }
}
