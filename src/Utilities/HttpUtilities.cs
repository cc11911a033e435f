/*
 * Sends GET and POST requests through one lazily created HttpClient that the whole process shares.
 * Each public method goes through GetResponseAsync or PostResponseAsync. These build the request
 * by merging the query string, adding headers and, for POST, attaching a JSON body; they then send
 * it and throw CustomHttpException for any non-success status. The wrappers read the body as a
 * string, bytes or a stream, and the generic ones deserialize it into JsonResponse<T> with
 * JsonUtilities. Callers of the response methods receive the HttpResponseMessage undisposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace WelriFen.Extension.Utilities
{
    public class HttpUtilities : IDisposable
    {
        /// <summary>
        /// Built on first use under Lazy's default thread-safe mode, so concurrent first calls
        /// still create a single client, which then serves every request.
        /// </summary>
        private static readonly Lazy<HttpClient> Client = new Lazy<HttpClient>(() =>
        {
            return new HttpClient();
        });

        public static async Task<HttpResponseMessage> GetResponseAsync(string url, Dictionary<string, string> queryParameters = null, Dictionary<string, string> headers = null, CancellationToken cancellationToken = default)
        {
            var client = Client.Value;
            if (client == null)
            {
                return null;
            }

            // url is passed by ref and comes back with the query parameters merged in.
            var request = CreateGetRequest(ref url, queryParameters, headers);

            var response = await client.SendAsync(request, cancellationToken);

            // A non-success code such as 404 becomes a CustomHttpException carrying the numeric
            // status and reason phrase, and no response is returned.
            if (response.IsSuccessStatusCode)
            {
                return response;
            }
            else
            {
                throw new CustomHttpException((int)response.StatusCode, response.ReasonPhrase);
            }
        }

        public static async Task<string> GetAsync(string url, Dictionary<string, string> queryParameters = null, Dictionary<string, string> headers = null, CancellationToken cancellationToken = default)
        {
            var response = await GetResponseAsync(url, queryParameters, headers, cancellationToken);
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// The whole body is deserialized as JsonResponse&lt;T&gt;, not as T itself.
        /// </summary>
        public static async Task<JsonResponse<T>> GetAsync<T>(string url, Dictionary<string, string> queryParameters = null, Dictionary<string, string> headers = null, CancellationToken cancellationToken = default) where T : class
        {
            string content = await GetAsync(url, queryParameters, headers, cancellationToken);
            return JsonUtilities.DeserializeObject<JsonResponse<T>>(content);
        }

        public static async Task<byte[]> GetByteArrayAsync(string url, Dictionary<string, string> queryParameters = null, Dictionary<string, string> headers = null, CancellationToken cancellationToken = default)
        {
            var response = await GetResponseAsync(url, queryParameters, headers, cancellationToken);
            return await response.Content.ReadAsByteArrayAsync();
        }

        /// <summary>
        /// The stream reads from the response content, and the response object is neither kept nor
        /// disposed here.
        /// </summary>
        public static async Task<Stream> GetStreamAsync(string url, Dictionary<string, string> queryParameters = null, Dictionary<string, string> headers = null, CancellationToken cancellationToken = default)
        {
            var response = await GetResponseAsync(url, queryParameters, headers, cancellationToken);
            return await response.Content.ReadAsStreamAsync();
        }

        /// <summary>
        /// Follows the same flow as GetResponseAsync, except that CreatePostRequest attaches the
        /// body as JSON.
        /// </summary>
        public static async Task<HttpResponseMessage> PostResponseAsync(string url, string content, Dictionary<string, string> queryParameters = null, Dictionary<string, string> headers = null, CancellationToken cancellationToken = default)
        {
            var client = Client.Value;
            if (client == null)
            {
                return null;
            }

            var request = CreatePostRequest(ref url, content, queryParameters, headers);

            var response = await client.SendAsync(request, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                return response;
            }
            else
            {
                throw new CustomHttpException((int)response.StatusCode, response.ReasonPhrase);
            }
        }

        public static async Task<string> PostAsync(string url, string content, Dictionary<string, string> queryParameters = null, Dictionary<string, string> headers = null, CancellationToken cancellationToken = default)
        {
            var response = await PostResponseAsync(url, content, queryParameters, headers, cancellationToken);
            return await response.Content.ReadAsStringAsync();
        }

        public static async Task<JsonResponse<T>> PostAsync<T>(string url, string content, Dictionary<string, string> queryParameters = null, Dictionary<string, string> headers = null, CancellationToken cancellationToken = default) where T : class
        {
            var result = await PostAsync(url, content, queryParameters, headers, cancellationToken);
            return JsonUtilities.DeserializeObject<JsonResponse<T>>(result);
        }

        public static async Task<byte[]> PostByteArrayAsync(string url, string content, Dictionary<string, string> queryParameters = null, Dictionary<string, string> headers = null, CancellationToken cancellationToken = default)
        {
            var response = await PostResponseAsync(url, content, queryParameters, headers, cancellationToken);
            return await response.Content.ReadAsByteArrayAsync();
        }

        public static async Task<Stream> PostStreamAsync(string url, string content, Dictionary<string, string> queryParameters = null, Dictionary<string, string> headers = null, CancellationToken cancellationToken = default)
        {
            var response = await PostResponseAsync(url, content, queryParameters, headers, cancellationToken);
            return await response.Content.ReadAsStreamAsync();
        }

        private static HttpRequestMessage CreateGetRequest(ref string url, Dictionary<string, string> queryParameters, Dictionary<string, string> headers)
        {
            url = AppendQueryParameters(url, queryParameters);
            var request = new HttpRequestMessage(HttpMethod.Get, url);

            if (headers != null && headers.Count > 0)
            {
                foreach (var pair in headers)
                {
                    // Headers go on the request, not on its content. Content headers such as
                    // Content-Type therefore make HttpRequestHeaders.Add throw
                    // InvalidOperationException, and so do badly formatted values.
                    request.Headers.Add(pair.Key, pair.Value);
                }
            }
            return request;
        }

        private static HttpRequestMessage CreatePostRequest(ref string url, string content, Dictionary<string, string> queryParameters, Dictionary<string, string> headers)
        {
            url = AppendQueryParameters(url, queryParameters);
            // Empty or whitespace content sends a POST with no body. Otherwise the text is sent
            // unchanged as UTF-8 with media type application/json.
            var httpContent = !string.IsNullOrWhiteSpace(content) ? new StringContent(content, Encoding.UTF8, "application/json") : null;
            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = httpContent,
            };

            if (headers != null && headers.Count > 0)
            {
                foreach (var pair in headers)
                {
                    request.Headers.Add(pair.Key, pair.Value);
                }
            }
            return request;
        }

        /// <summary>
        /// Merges parameters into any query already on the URL. A key with the same name is
        /// overwritten, other keys are kept, and values are URL-encoded when the collection is
        /// written back. For example, an existing query a=1 plus {a: "2", b: "x&amp;y"} becomes
        /// a=2&amp;b=x%26y.
        /// </summary>
        private static string AppendQueryParameters(string url, Dictionary<string, string> queryParameters)
        {
            // With nothing to add, the URL is returned exactly as given, so UriBuilder never
            // rewrites it.
            if (queryParameters == null || queryParameters.Count == 0)
            {
                return url;
            }

            var uriBuilder = new UriBuilder(url);
            var query = HttpUtility.ParseQueryString(uriBuilder.Query);

            foreach (var kvp in queryParameters)
            {
                query[kvp.Key] = kvp.Value;
            }

            uriBuilder.Query = query.ToString();
            return uriBuilder.ToString();
        }

        /// <summary>
        /// Disposes the static client that every caller shares; this instance holds no state of its
        /// own.
        /// </summary>
        public void Dispose()
        {
            Client.Value?.Dispose();
        }
    }
}
