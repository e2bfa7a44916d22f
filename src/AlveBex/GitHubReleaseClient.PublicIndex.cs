/*
 * Fetches release metadata for a repository tag and caches it per repository and tag.
 * GetPublicReleaseAsync finds or creates that pair's cache entry under MetadataLock, then lets one
 * load at a time run through the entry's gate. Each load first tries a published index asset,
 * using ReadPublicIndexAsync and ReadPublicIndexAssetAsync, and falls back to the release API only
 * when no index exists. Downloads go through ReadNetworkAsync, which puts a timeout on each read.
 * Rate-limit exceptions are stored and rethrown until their retry time passes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Linq;
using Brinevan;

namespace AlveBex
{
    internal sealed partial class GitHubReleaseClient : IDisposable
    {
        /// <summary>
        /// Reads up to count bytes, with NetworkReadTimeout applied to each call. The linked token
        /// fires on either the caller's cancellation or the timeout.
        /// </summary>
        private static async Task<int> ReadNetworkAsync(Stream input, byte[] buffer, int count, CancellationToken cancellationToken)
        {
            using (CancellationTokenSource readToken =
                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                readToken.CancelAfter(NetworkReadTimeout);
                // Disposing the stream on cancellation ends a read that ignores the token. That
                // read then fails with IOException or ObjectDisposedException, which the catches
                // below turn into timeout errors.
                using (CancellationTokenRegistration cancellationRegistration =
                    readToken.Token.Register(
                        delegate { input.Dispose(); }))
                {
                    try
                    {
                        int read = await input.ReadAsync(buffer, 0, count, readToken.Token)
                            .ConfigureAwait(false);
                        // A read that completes after the timeout has fired still counts as a
                        // timeout, because the stream may already be disposed.
                        readToken.Token.ThrowIfCancellationRequested();
                        return read;
                    }
                    catch (OperationCanceledException)
                    {
                        // The caller's own cancellation takes priority and surfaces as
                        // OperationCanceledException. Only the timer's cancellation becomes an
                        // HttpRequestException.
                        cancellationToken.ThrowIfCancellationRequested();
                        throw new HttpRequestException(Locale.T(
                            "Сервер загрузки не ответил вовремя."));
                    }
                    catch (IOException exception)
                    {
                        // If the linked token fired, the IOException came from the timed-out
                        // disposal. Otherwise the connection itself dropped.
                        cancellationToken.ThrowIfCancellationRequested();
                        throw new HttpRequestException(Locale.T(
                            readToken.IsCancellationRequested
                                ? "Сервер загрузки не ответил вовремя."
                                : "Соединение при загрузке прервано."),
                            exception);
                    }
                    catch (ObjectDisposedException exception)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // If neither token fired, the stream was disposed for some other reason,
                        // so the original exception is rethrown unchanged.
                        if (!readToken.IsCancellationRequested)
                            throw;
                        throw new HttpRequestException(Locale.T(
                            "Сервер загрузки не ответил вовремя."), exception);
                    }
                }
            }
        }

        /// <summary>
        /// Returns an empty string when there is no content, so EnsureSuccess always receives a
        /// string.
        /// </summary>
        private static async Task<string> ReadBodyAsync(HttpResponseMessage response)
        {
            if (response.Content != null)
                return await response.Content.ReadAsStringAsync()
                    .ConfigureAwait(false);
            return string.Empty;
        }

        private async Task<GitHubRelease> GetPublicReleaseAsync(
            RepositoryRef repository,
            string tag,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // Each distinct repository-and-tag pair maps to its own cache entry.
            string cacheKey = repository.FullName + "/" + tag;
            MetadataCache cache;
            bool held = false;
            try
            {
                // The held flag makes sure the lock is released only if it was taken. Creating the
                // entry under the lock lets concurrent callers for the same key share one entry.
                Monitor.Enter(MetadataLock, ref held);
                if (!Metadata.TryGetValue(cacheKey, out cache))
                    Metadata.Add(cacheKey, cache = new MetadataCache());
            }
            finally
            {
                if (held) Monitor.Exit(MetadataLock);
            }
            // Only one load per key runs at a time. Callers that were waiting then find the cache
            // already filled.
            await cache.Gate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                DateTimeOffset now = MetadataClock();
                if (cache.Loaded && cache.Expires > now)
                    return CopyRelease(cache.Release);
                // Once a rate limit has been hit for this key, it is rethrown without any network
                // call until RetryAt passes.
                if (cache.Limit != null && cache.Limit.RetryAt > now)
                    throw cache.Limit;
                try
                {
                    GitHubRelease release = await ReadPublicIndexAsync(
                        repository, tag, token).ConfigureAwait(false);
                    bool indexLoaded = release != null;
                    if (release == null)
                    {
                        // The anonymous API limit is shared by all keys, so it is checked under
                        // the global lock before the API is called.
                        bool anonymousRequestHeld = false;
                        try
                        {
                            Monitor.Enter(MetadataLock, ref anonymousRequestHeld);
                            if (AnonymousLimit != null &&
                                AnonymousRetryAt > MetadataClock())
                            {
                                throw AnonymousLimit;
                            }
                        }
                        finally
                        {
                            if (anonymousRequestHeld)
                            {
                                Monitor.Exit(MetadataLock);
                            }
                        }
                        release = await GetReleaseApiAsync(
                            repository, tag, null, token, true)
                            .ConfigureAwait(false);
                    }
                    cache.Release = CopyRelease(release);
                    cache.Loaded = true;
                    cache.Limit = null;
                    // An index result stays fresh for 5 minutes and an API result for 15. For
                    // example, an API load at time t is served from cache until t plus 15 minutes.
                    cache.Expires = MetadataClock().AddMinutes(
                        indexLoaded ? 5 : 15);
                    return CopyRelease(cache.Release);
                }
                catch (GitHubRateLimitException exception)
                {
                    // Only rate-limit failures are remembered. Other errors leave the entry as it
                    // was, so the next call tries again. The expired release is not returned
                    // because Expires has already passed.
                    cache.Limit = exception;
                    throw;
                }
            }
            finally { cache.Gate.Release(); }
        }

        private async Task<GitHubRelease> ReadPublicIndexAsync(
            RepositoryRef repository,
            string tag,
            CancellationToken token)
        {
            // Holds the first failure only. Later failures are dropped.
            Exception last = null;
            string[] names = new[] {
                ReleaseIndexName, ReleaseIndexPreviousName };
            // Tries the current name, then the previous one, and returns the first non-null
            // release. If both return 404 the result is null and the caller uses the API. If one
            // fails and the other returns 404, the failure is rethrown and the API is not tried.
            for (int nameIndex = 0; nameIndex < names.Length; nameIndex++)
            {
                string name = names[nameIndex];
                try
                {
                    GitHubRelease release =
                        await ReadPublicIndexAssetAsync(
                            repository, tag, name, token).ConfigureAwait(false);
                    if (release != null) return release;
                }
                catch (HttpRequestException exception)
                {
                    if (last == null) last = exception;
                }
                catch (InvalidDataException exception)
                {
                    if (last == null) last = exception;
                }
                catch (IOException exception)
                {
                    if (last == null) last = exception;
                }
            }
            if (last != null) throw last;
            return null;
        }

        private async Task<GitHubRelease> ReadPublicIndexAssetAsync(
            RepositoryRef repository,
            string tag,
            string name,
            CancellationToken token)
        {
            // Only the headers are awaited, so status and declared length are checked before the
            // body is read.
            string url = AssetUrl(repository, tag, name);
            using (HttpResponseMessage response = await SendAsync(
                HttpMethod.Get,
                url,
                null,
                HttpCompletionOption.ResponseHeadersRead,
                null,
                token).ConfigureAwait(false))
            {
                // A missing asset returns null so the next name can be tried.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    return null;
                if (!response.IsSuccessStatusCode)
                {
                    EnsureSuccess(
                        response, await ReadBodyAsync(response).ConfigureAwait(false));
                }
                // ContentLength is null when the header is absent. The lifted comparison is then
                // false, and the loop below enforces the cap instead.
                if (response.Content.Headers.ContentLength > MaximumIndexBytes)
                {
                    throw InvalidIndex();
                }
                using (Stream input = await response.Content
                    .ReadAsStreamAsync().ConfigureAwait(false))
                using (MemoryStream buffer = new MemoryStream())
                {
                    byte[] chunk = new byte[16 * 1024];
                    int read;
                    while ((read = await ReadNetworkAsync(
                        input, chunk, chunk.Length, token).ConfigureAwait(false)) > 0)
                    {
                        // The cap is checked before each write. A body of exactly
                        // MaximumIndexBytes is accepted, and one more byte throws.
                        if (buffer.Length + read > MaximumIndexBytes)
                        {
                            throw InvalidIndex();
                        }
                        buffer.Write(chunk, 0, read);
                    }
                    PublicReleaseIndex index;
                    try
                    {
                        // The body is decoded as UTF-8 and deserialized. The serializer's
                        // ArgumentException and InvalidOperationException are reported as an
                        // invalid index.
                        index = JsonStore.Deserialize<PublicReleaseIndex>(
                            Encoding.UTF8.GetString(buffer.ToArray()));
                    }
                    catch (ArgumentException)
                    {
                        throw InvalidIndex();
                    }
                    catch (InvalidOperationException)
                    {
                        throw InvalidIndex();
                    }
                    // The index must match the requested repository and tag before its release is
                    // returned.
                    ValidateIndex(index, repository, tag);
                    return index.Release;
                }
            }
        }
    }
}
