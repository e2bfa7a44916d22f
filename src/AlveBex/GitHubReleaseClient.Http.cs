/*
 * Sends requests to the GitHub REST API for release assets and copies response streams into local
 * output. RenameAssetAsync and DeleteAssetAsync build an asset URL and pass it to SendAsync.
 * SendAsync retries SendOnceAsync for some failures, and SendOnceAsync sets the headers, the
 * optional byte range and the bearer token on each request. The two copy helpers move data in 1
 * MiB chunks and report the running byte count to an optional progress callback.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AlveBex
{
    internal sealed partial class GitHubReleaseClient : IDisposable
    {
        public async Task<GitHubAsset> RenameAssetAsync(RepositoryRef repository, long assetId, string name, string token, CancellationToken cancellationToken)
        {
            RequireToken(token);
            // The owner and repository name pass through Escape, so they sit in the path as single
            // segments; the numeric asset id is appended as is.
            string url = "https://api.github.com/repos/" + Escape(repository.Owner) + "/" + Escape(repository.Name) + "/releases/assets/" + assetId;
            string payload = JsonStore.Serialize(new { name = name });
            using (StringContent content = new StringContent(payload, Encoding.UTF8, "application/json"))
            using (HttpResponseMessage response = await SendAsync(new HttpMethod("PATCH"), url, content, null, token, cancellationToken, null, null).ConfigureAwait(false))
            {
                string body = await ReadBodyAsync(response).ConfigureAwait(false);
                EnsureSuccess(response, body);
                GitHubAsset asset = JsonStore.Deserialize<GitHubAsset>(body);
                // A successful status alone is not enough: the returned asset must carry the same
                // id and exactly the requested name, or the call throws.
                if (asset == null || asset.id != assetId || asset.name != name) throw InvalidIndex();
                return asset;
            }
        }

        public async Task DeleteAssetAsync(RepositoryRef repository, long assetId, string token, CancellationToken cancellationToken)
        {
            RequireToken(token);
            string url = "https://api.github.com/repos/" + Escape(repository.Owner) + "/" + Escape(repository.Name) + "/releases/assets/" + assetId;
            using (HttpResponseMessage response = await SendAsync(HttpMethod.Delete, url, null, null, token, cancellationToken, null, null).ConfigureAwait(false))
            {
                // A 404 is accepted without reading or checking the body, so deleting an asset
                // that is already gone completes normally.
                if (response.StatusCode != HttpStatusCode.NotFound)
                {
                    string body = await ReadBodyAsync(response).ConfigureAwait(false);
                    EnsureSuccess(response, body);
                }
            }
        }

        private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, HttpContent content, HttpCompletionOption? completionOption, string token, CancellationToken cancellationToken, long? rangeFrom = null, long? rangeTo = null)
        {
            // Only a GET with no Range header is retried, and only when IsNameResolutionFailure
            // accepts the exception. Attempts 0, 1 and 2 give three tries, with waits of 1 << 0 =
            // 1 s and 1 << 1 = 2 s between them; a failure on attempt 2 is rethrown.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return await SendOnceAsync(method, url, content, completionOption, token, cancellationToken, rangeFrom, rangeTo).ConfigureAwait(false);
                }
                catch (HttpRequestException exception)
                {
                    if (method != HttpMethod.Get || rangeFrom.HasValue || attempt >= 2 || !IsNameResolutionFailure(exception)) throw;
                    // Stops the retry loop as soon as the caller cancels, instead of starting
                    // another wait.
                    cancellationToken.ThrowIfCancellationRequested();
                }
                await Task.Delay(TimeSpan.FromSeconds(1 << attempt), cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task<HttpResponseMessage> SendOnceAsync(HttpMethod method, string url, HttpContent content, HttpCompletionOption? completionOption, string token, CancellationToken cancellationToken, long? rangeFrom, long? rangeTo)
        {
            // The request is disposed once the send finishes, but the response is returned to the
            // caller, who must dispose it.
            using (HttpRequestMessage request = new HttpRequestMessage(method, url))
            {
                request.Headers.UserAgent.ParseAdd("AlveBex/1.0");
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
                request.Headers.Add("X-GitHub-Api-Version", "2022-11-28");
                // A null rangeTo leaves the range open-ended, asking for every byte from rangeFrom
                // onward.
                if (rangeFrom.HasValue) request.Headers.Range = new RangeHeaderValue(rangeFrom.Value, rangeTo);
                Uri uri = new Uri(url);
                if (uri.Scheme != "https") throw new InvalidDataException("GitHub download must use HTTPS.");
                // The token is sent only to the two GitHub API hosts, so a URL on any other host
                // gets no Authorization header.
                if (!string.IsNullOrWhiteSpace(token) && (uri.Host == "api.github.com" || uri.Host == "uploads.github.com"))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim());
                }
                request.Content = content;
                // A completion option given by the caller, such as ResponseHeadersRead, lets the
                // body be streamed instead of buffered.
                if (completionOption.HasValue) return await _http.SendAsync(request, completionOption.Value, cancellationToken).ConfigureAwait(false);
                return await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
        }

        private static async Task CopyToAsync(Stream input, Stream output, long totalBytes, Action<long, long> progress, CancellationToken cancellationToken)
        {
            // Copies until a read returns zero; totalBytes is only passed on to progress and never
            // limits the copy.
            byte[] buffer = new byte[1024 * 1024]; long copied = 0; while (true) { int read = await ReadNetworkAsync(input, buffer, buffer.Length, cancellationToken).ConfigureAwait(false); if (read <= 0) break; await output.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false); copied += read; if (progress != null) progress(copied, totalBytes); }
        }
        internal static async Task CopyExactAsync(Stream input, Stream output, long bytesToCopy, Action<long, long> progress, CancellationToken cancellationToken, bool network)
        {
            byte[] buffer = new byte[1024 * 1024]; long copied = 0;
            while (copied < bytesToCopy)
            {
                // Each read is capped at the bytes still owed. With 2.5 MiB to copy, the reads ask
                // for 1 MiB, 1 MiB and then 0.5 MiB.
                int count = (int)Math.Min(buffer.Length, bytesToCopy - copied);
                int read = network ? await ReadNetworkAsync(input, buffer, count, cancellationToken).ConfigureAwait(false) : await input.ReadAsync(buffer, 0, count, cancellationToken).ConfigureAwait(false);
                // A stream that ends early raises HttpRequestException for network input and
                // EndOfStreamException otherwise, so callers can tell the two cases apart.
                if (network && read <= 0) throw new HttpRequestException(Brinevan.Locale.T("Сервер закончил передачу раньше конца запрошенного диапазона."));
                if (read <= 0) throw new EndOfStreamException(Brinevan.Locale.T("Сервер закончил передачу раньше конца запрошенного диапазона."));
                await output.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                copied += read; if (progress != null) progress(copied, bytesToCopy);
            }
        }
    }
}
