using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using WelriFen.Extension.Contracts;
using WelriFen.Resources;

namespace WelriFen.Extension.Utilities
{
    public class HttpUtilties : IDisposable
    {
        /// <summary>
        /// One HttpClient is shared by every call, which reuses connections instead of opening a
        /// new client per request.
        /// </summary>
        private static readonly Lazy<HttpClient> Client =
            new Lazy<HttpClient>(() =>
            {
                return new HttpClient();
            });

        /// <summary>
        /// Returns the response only for 2xx codes; any other status throws CustomHttpException
        /// with its code and reason. The caller owns the returned response.
        /// </summary>
        public static async Task<HttpResponseMessage> GetResponseAsync(
            string url,
            Dictionary<string, string> queryParameters = null,
            Dictionary<string, string> headers = null,
            CancellationToken cancellationToken = default(CancellationToken)
        )
        {
            var client = Client.Value;
            // Lazy never yields null here, so this branch does not run. The wrappers call .Content
            // on the result and would fail if it were null.
            if (client == null)
            {
                return null;
            }

            // ref lets the builder replace url with the version that carries the query string.
            var request = CreateGetRequest(ref url, queryParameters, headers);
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

        public static async Task<string> GetAsync(string url,
            Dictionary<string, string> queryParameters = null,
            Dictionary<string, string> headers = null,
            CancellationToken cancellationToken = default(CancellationToken)
        )
        {
            var response = await GetResponseAsync(url, queryParameters, headers, cancellationToken);
            // Reads the body as a string; the response itself is not disposed here.
            return await response.Content.ReadAsStringAsync();
        }

        public static async Task<JsonResponse<T>> GetAsync<T>(string url,
            Dictionary<string, string> queryParameters = null,
            Dictionary<string, string> headers = null,
            CancellationToken cancellationToken = default(CancellationToken)
        ) where T : class
        {
            var content = await GetAsync(url, queryParameters, headers, cancellationToken);
            // Expects the standard code/msg/requestId/data envelope; HTTP success does not mean
            // Code reports success.
            return JsonUtilities.DeserializeObject<JsonResponse<T>>(content);
        }

        public static async Task<byte[]> GetByteArrayAsync(string url,
            Dictionary<string, string> queryParameters = null,
            Dictionary<string, string> headers = null,
            CancellationToken cancellationToken = default(CancellationToken)
        )
        {
            var response = await GetResponseAsync(url, queryParameters, headers, cancellationToken);
            // Reads the whole body into memory at once.
            return await response.Content.ReadAsByteArrayAsync();
        }

        public static async Task<System.IO.Stream> GetStreamAsync(string url,
            Dictionary<string, string> queryParameters = null,
            Dictionary<string, string> headers = null,
            CancellationToken cancellationToken = default(CancellationToken)
        )
        {
            var response = await GetResponseAsync(url, queryParameters, headers, cancellationToken);
            // Stream reading is left to the caller, who should dispose the stream.
            return await response.Content.ReadAsStreamAsync();
        }

        /// <summary>
        /// Same status handling as GetResponseAsync: only 2xx codes are returned, anything else
        /// throws.
        /// </summary>
        public static async Task<HttpResponseMessage> PostResponseAsync(string url,
            string content,
            Dictionary<string, string> queryParameters = null,
            Dictionary<string, string> headers = null,
            CancellationToken cancellationToken = default(CancellationToken)
        )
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

        public static async Task<string> PostAsync(string url,
            string content,
            Dictionary<string, string> queryParameters = null,
            Dictionary<string, string> headers = null,
            CancellationToken cancellationToken = default(CancellationToken)
        )
        {
            var response = await PostResponseAsync(url, content, queryParameters, headers, cancellationToken);
            return await response.Content.ReadAsStringAsync();
        }

        public static async Task<JsonResponse<T>> PostAsync<T>(string url,
            string content,
            Dictionary<string, string> queryParameters = null,
            Dictionary<string, string> headers = null,
            CancellationToken cancellationToken = default(CancellationToken)
        ) where T : class
        {
            var response = await PostAsync(url, content, queryParameters, headers, cancellationToken);
            // Same envelope as the GET form; check Code as well as the HTTP status.
            return JsonUtilities.DeserializeObject<JsonResponse<T>>(response);
        }

        public static async Task<byte[]> PostByteArrayAsync(string url,
            string content,
            Dictionary<string, string> queryParameters = null,
            Dictionary<string, string> headers = null,
            CancellationToken cancellationToken = default(CancellationToken)
        )
        {
            var response = await PostResponseAsync(url, content, queryParameters, headers, cancellationToken);
            return await response.Content.ReadAsByteArrayAsync();
        }

        public static async Task<System.IO.Stream> PostStreamAsync(string url,
            string content,
            Dictionary<string, string> queryParameters = null,
            Dictionary<string, string> headers = null,
            CancellationToken cancellationToken = default(CancellationToken)
        )
        {
            var response = await PostResponseAsync(url, content, queryParameters, headers, cancellationToken);
            return await response.Content.ReadAsStreamAsync();
        }

        private static HttpRequestMessage CreateGetRequest(ref string url,
            Dictionary<string, string> queryParameters,
            Dictionary<string, string> headers)
        {
            url = AppendQueryParameters(url, queryParameters);

            var request = new HttpRequestMessage(HttpMethod.Get, url);

            if (headers != null && headers.Count > 0)
            {
                foreach (var header in headers)
                {
                    // Headers.Add rejects content headers such as Content-Type and throws on an
                    // invalid name; only request headers belong here.
                    request.Headers.Add(header.Key, header.Value);
                }
            }

            return request;
        }

        private static HttpRequestMessage CreatePostRequest(ref string url,
            string content,
            Dictionary<string, string> queryParameters,
            Dictionary<string, string> headers)
        {
            url = AppendQueryParameters(url, queryParameters);
            // A null or whitespace body sends a POST with no content; otherwise the body is sent
            // as UTF-8 JSON.
            var stringContent = string.IsNullOrWhiteSpace(content)
                ? null
                : new StringContent(content, Encoding.UTF8, "application/json");

            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = stringContent
            };

            if (headers != null && headers.Count > 0)
            {
                foreach (var header in headers)
                {
                    request.Headers.Add(header.Key, header.Value);
                }
            }

            return request;
        }

        private static string AppendQueryParameters(string url,
            Dictionary<string, string> queryParameters)
        {
            // With no parameters the url is returned untouched, so it is not normalized by
            // UriBuilder.
            if (queryParameters == null || queryParameters.Count == 0)
            {
                return url;
            }

            var uriBuilder = new UriBuilder(url);
            // Parameters already in the url are kept; a key given again is overwritten, not added
            // twice.
            var query = HttpUtility.ParseQueryString(uriBuilder.Query);
            foreach (var parameter in queryParameters)
            {
                query[parameter.Key] = parameter.Value;
            }

            uriBuilder.Query = query.ToString();
            // UriBuilder may add a default port or a trailing slash to the url.
            return uriBuilder.ToString();
        }

        public void Dispose()
        {
            // This disposes the shared static client, so any later request made through any
            // instance fails.
            Client.Value?.Dispose();
        }
    }
}
