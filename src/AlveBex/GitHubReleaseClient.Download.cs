/*
 * Talks to the GitHub release API and its asset download URLs, for reading a release by tag,
 * creating one, and fetching asset contents whole, to a file, or as a byte range. OpenRangeAsync
 * turns throttling and server errors into HttpRequestException types, so RunWithTransferRetryAsync
 * can back off and try again. DownloadAssetAsync gives a whole-file download one extra try.
 * Release metadata calls return a release whose asset list is never null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Brinevan;

namespace AlveBex
{
    internal sealed partial class GitHubReleaseClient : IDisposable
    {
        public async Task<HttpResponseMessage> OpenRangeAsync(GitHubAsset asset, long offset, long length, CancellationToken token)
        {
            // Checking offset > size - length, rather than offset + length > size, avoids long
            // overflow. For example, with size 100 and length 10, offset 90 passes and asks for
            // bytes 90..99, while offset 91 is rejected.
            if (offset < 0 || length <= 0 || length > asset.size || offset > asset.size - length)
            {
                throw new InvalidDataException(Locale.T("Некорректный диапазон части: ") + asset.name);
            }
            HttpResponseMessage response;
            using (var attempt = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The 30-second limit covers only sending the request and reading the headers,
                // because ResponseHeadersRead returns before the body arrives. The linked source
                // is disposed as soon as the headers are in.
                attempt.CancelAfter(TimeSpan.FromSeconds(30));
                try
                {
                    response = await SendAsync(
                        HttpMethod.Get,
                        asset.browser_download_url,
                        null,
                        HttpCompletionOption.ResponseHeadersRead,
                        null,
                        attempt.Token,
                        offset,
                        offset + length - 1)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // If the caller cancelled, the cancellation goes up unchanged. Otherwise only
                    // the 30-second limit fired, and it is reported as an HttpRequestException so
                    // the retry loop treats it like a failed transfer.
                    token.ThrowIfCancellationRequested();
                    throw new HttpRequestException(Locale.T("Сервер загрузки не ответил вовремя."));
                }
            }
            if (response.StatusCode == (HttpStatusCode)429 || response.StatusCode == HttpStatusCode.ServiceUnavailable)
            {
                var retryAfter = response.Headers.RetryAfter;
                // A Retry-After date in the past gives a negative delay. The retry loop then
                // raises it to at least its own backoff.
                var delay = retryAfter == null
                    ? TimeSpan.Zero
                    : retryAfter.Delta ?? (retryAfter.Date == null
                        ? TimeSpan.Zero
                        : retryAfter.Date.Value - DateTimeOffset.UtcNow);
                var statusCode = (int)response.StatusCode;
                // The response is disposed before each throw, because once an exception is raised
                // the caller never receives it to dispose.
                response.Dispose();
                throw new BusyDownloadException(statusCode, delay);
            }
            if (response.StatusCode == HttpStatusCode.InternalServerError ||
                response.StatusCode == HttpStatusCode.BadGateway ||
                response.StatusCode == HttpStatusCode.GatewayTimeout)
            {
                var statusCode = (int)response.StatusCode;
                response.Dispose();
                throw new HttpRequestException("GitHub download: HTTP " + statusCode);
            }
            var range = response.Content.Headers.ContentRange;
            // The answer must be a 206 whose Content-Range matches exactly the requested bytes and
            // the asset's full size. A server that ignored the Range header and sent 200 with the
            // whole file is rejected here.
            if (response.StatusCode != HttpStatusCode.PartialContent || range == null ||
                range.From != offset || range.To != offset + length - 1 ||
                range.Length != asset.size ||
                (response.Content.Headers.ContentLength != null && response.Content.Headers.ContentLength.Value != length))
            {
                var statusCode = (int)response.StatusCode;
                response.Dispose();
                throw new InvalidDataException(Locale.T("GitHub вернул неверный диапазон для ") + asset.name + " (HTTP " + statusCode + ").");
            }
            // The caller owns the returned response and must dispose it after reading the body
            // stream.
            return response;
        }

        public async Task<T> RunWithTransferRetryAsync<T>(Func<Task<T>> action, CancellationToken token)
        {
            const int maxAttempts = 3;
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    return await action().ConfigureAwait(false);
                }
                catch (HttpRequestException ex)
                {
                    token.ThrowIfCancellationRequested();
                    Transfers.Congested();
                    var serverRequestedBackoff = ex as BusyDownloadException;
                    // The wait doubles from 1 second, but a busy server's Retry-After wins if it
                    // is longer. For example, attempt 1 with Retry-After 5 waits 5 seconds, and
                    // Retry-After 45 exceeds 30, so the error is rethrown at once.
                    var delay = TimeSpan.FromSeconds(Math.Max(1 << attempt, serverRequestedBackoff == null ? 0 : serverRequestedBackoff.Delay.TotalSeconds));
                    // With three attempts, the waits are 1 and 2 seconds, and a failure on attempt
                    // 2 propagates. Errors that are not HttpRequestException are never retried.
                    if (attempt >= maxAttempts - 1 || delay.TotalSeconds > 30)
                    {
                        throw;
                    }
                    await Task.Delay(delay, token).ConfigureAwait(false);
                }
            }
        }

        private async Task<GitHubRelease> GetReleaseApiAsync(RepositoryRef repository, string tag, string token, CancellationToken cancellationToken, bool publicMetadata)
        {
            string path = "https://api.github.com/repos/" + Escape(repository.Owner) + "/" + Escape(repository.Name) +
                          "/releases/tags/" + Escape(tag);
            using (HttpResponseMessage response = await SendAsync(HttpMethod.Get, path, null, null, token, cancellationToken).ConfigureAwait(false))
            {
                // A missing tag returns null before the body is read, so callers must handle a
                // null release.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    return null;
                }

                string body = await ReadBodyAsync(response).ConfigureAwait(false);
                if (publicMetadata)
                {
                    // The rate-limit check runs before EnsureSuccess, so it also sees failed
                    // responses, such as an exhausted anonymous quota.
                    ObserveAnonymousRateLimit(response, body);
                }
                EnsureSuccess(response, body);
                GitHubRelease release = JsonStore.Deserialize<GitHubRelease>(body);
                if (release == null)
                {
                    throw new InvalidDataException(Locale.T("GitHub вернул пустой release."));
                }
                if (release.assets == null)
                {
                    // A missing assets array is replaced with an empty list, so callers can
                    // enumerate it without a null check.
                    release.assets = new List<GitHubAsset>();
                }
                return release;
            }
        }

        public async Task<GitHubRelease> CreateReleaseAsync(RepositoryRef repository, string tag, string token, CancellationToken cancellationToken)
        {
            // The token is checked before anything is built or sent, so a missing token fails
            // without a network call.
            RequireToken(token);
            var payload = new Dictionary<string, object>();
            payload["tag_name"] = tag;
            payload["name"] = "Client updates";
            payload["body"] = "Published by AlveBex";
            // The release is published right away, as neither a draft nor a prerelease, under the
            // given tag.
            payload["draft"] = false;
            payload["prerelease"] = false;
            string json = JsonStore.Serialize(payload);
            string path = "https://api.github.com/repos/" + Escape(repository.Owner) + "/" + Escape(repository.Name) + "/releases";
            using (HttpResponseMessage response = await SendAsync(
                HttpMethod.Post,
                path,
                new StringContent(json, Encoding.UTF8, "application/json"),
                null,
                token,
                cancellationToken).ConfigureAwait(false))
            {
                string body = await ReadBodyAsync(response).ConfigureAwait(false);
                EnsureSuccess(response, body);
                GitHubRelease release = JsonStore.Deserialize<GitHubRelease>(body);
                if (release == null)
                {
                    throw new InvalidDataException(Locale.T("GitHub не вернул созданный release."));
                }
                if (release.assets == null)
                {
                    release.assets = new List<GitHubAsset>();
                }
                return release;
            }
        }

        public async Task<byte[]> DownloadAssetBytesAsync(GitHubAsset asset, string token = null, CancellationToken cancellationToken = default)
        {
            if (asset == null || string.IsNullOrWhiteSpace(asset.browser_download_url))
            {
                throw new InvalidDataException(Locale.T("У release asset отсутствует ссылка на скачивание."));
            }
            using (HttpResponseMessage response = await SendAsync(HttpMethod.Get, asset.browser_download_url, null, null, token, cancellationToken).ConfigureAwait(false))
            {
                // The whole body is buffered before the status is checked. On failure, only the
                // first 4096 bytes, read as UTF-8, are passed on as error text.
                byte[] bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                EnsureSuccess(response, Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 4096)));
                return bytes;
            }
        }

        public async Task DownloadAssetAsync(GitHubAsset asset, string token, string destination, Action<long, long> progress, CancellationToken cancellationToken)
        {
            if (asset == null || string.IsNullOrWhiteSpace(asset.browser_download_url))
            {
                throw new InvalidDataException(Locale.T("У release asset отсутствует ссылка на скачивание."));
            }

            // Only the first attempt's IOException or HttpRequestException is caught, so the
            // download runs at most twice, and a second failure of any kind propagates. Each
            // attempt calls DownloadAssetOnceAsync with the same destination.
            for (var transferAttempt = 0; ; transferAttempt++)
            {
                try
                {
                    await DownloadAssetOnceAsync(asset, token, destination, progress, cancellationToken).ConfigureAwait(false);
                    return;
                }
                catch (Exception ex) when (transferAttempt == 0 && (ex is IOException || ex is HttpRequestException))
                {
                    // If cancellation was requested, the error is rethrown instead of starting a
                    // second attempt.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        throw;
                    }
                }
            }
        }
    }
}
