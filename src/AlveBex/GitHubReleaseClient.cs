/*
 * Fetches GitHub release metadata and downloads whole assets or byte ranges over HTTP. Anonymous
 * metadata reads can go through a public-index path backed by a process-wide cache, while reads
 * with a token go to the REST API path. A rate-limit response records a cooldown shared by every
 * instance under MetadataLock and then surfaces as GitHubRateLimitException. A published index is
 * checked so that each asset has a unique name and id and a download URL whose path matches the
 * releases path built from repository, tag and name. Range downloads resume by appending to a
 * partial file and report byte deltas to Transfers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Brinevan;
namespace AlveBex {
  internal sealed partial class GitHubReleaseClient : IDisposable {
    /// <summary>
    /// Carries the HTTP status in its message and a Delay chosen by whoever throws it.
    /// </summary>
    private sealed class BusyDownloadException : HttpRequestException {
      internal readonly TimeSpan Delay;
      internal BusyDownloadException(int status, TimeSpan delay)
        : base("GitHub download: HTTP " + status) { Delay = delay; }
    }
    /// <summary>
    /// Static and writable, so a change applies to every instance in the process.
    /// </summary>
    internal static TimeSpan NetworkReadTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Single-slot semaphore shared by all instances, so only one holder can be inside at a time.
    /// </summary>
    private static readonly SemaphoreSlim IndexPublicationGate =
      new SemaphoreSlim(1, 1);
    /// <summary>
    /// Guards Metadata and the anonymous cooldown fields; both ResetMetadataCache and
    /// ObserveAnonymousRateLimit take it.
    /// </summary>
    private static readonly object MetadataLock = new object();
    /// <summary>
    /// Keyed ignoring case, so keys that differ only in letter case share one entry.
    /// </summary>
    private static readonly Dictionary<string, MetadataCache> Metadata =
      new Dictionary<string, MetadataCache>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Loaded is kept apart from Release, so a null Release alone does not show whether a fetch
    /// already happened; Gate is a per-entry single-slot semaphore.
    /// </summary>
    private sealed class MetadataCache {
      internal GitHubRelease Release;
      internal bool Loaded;
      internal DateTimeOffset Expires;
      internal GitHubRateLimitException Limit;
      internal readonly SemaphoreSlim Gate =
        new SemaphoreSlim(1, 1);
    }
    /// <summary>
    /// The message shows the retry time in local clock time, while RetryAt keeps the absolute
    /// instant.
    /// </summary>
    private sealed class GitHubRateLimitException : HttpRequestException {
      internal readonly DateTimeOffset RetryAt;
      internal GitHubRateLimitException(DateTimeOffset retryAt)
        : base(Locale.T("GitHub временно ограничил проверки обновлений. " +
          "Следующая попытка после ") +
          retryAt.ToLocalTime().ToString("HH:mm:ss") + ".") {
          RetryAt = retryAt;
        }
    }
    /// <summary>
    /// Throws InvalidDataException unless the index has schema 1, names the same repository
    /// ignoring case, has a positive release id, an exactly equal tag and a non-null asset list of
    /// at most SyncService.MaximumReleaseAssets entries.
    /// </summary>
    private static void ValidateIndex(PublicReleaseIndex index,
      RepositoryRef repository, string tag) {
      if (index == null || index.Schema != 1 ||
          !string.Equals(index.Repository, repository.FullName,
            StringComparison.OrdinalIgnoreCase) || index.Release == null ||
          index.Release.id <= 0 || index.Release.tag_name != tag ||
          index.Release.assets == null || index.Release.assets.Count > SyncService.MaximumReleaseAssets)
        throw InvalidIndex();
      // Names compare ordinally, so "App.zip" and "app.zip" count as distinct; a repeated name or
      // id makes Add return false and rejects the index.
      var names = new HashSet<string>(StringComparer.Ordinal);
      var ids = new HashSet<long>();
      foreach (var asset in index.Release.assets) {
        // A slash or backslash in a name is rejected so the name stays a single path segment; a
        // size of zero is accepted.
        if (asset == null || asset.id <= 0 || asset.size < 0 ||
            string.IsNullOrWhiteSpace(asset.name) ||
            asset.name.IndexOfAny(new[] { '/', '\\' }) >= 0 ||
            !names.Add(asset.name) || !ids.Add(asset.id))
          throw InvalidIndex();
        Uri uri;
        // The URL must be https on github.com with the default port and no user info, query or
        // fragment, and its path must equal AssetUrl's; for tag "v1" and asset "app.zip" in
        // owner/repo that path is /owner/repo/releases/download/v1/app.zip.
        if (!Uri.TryCreate(asset.browser_download_url,
            UriKind.Absolute, out uri) || uri.Scheme != "https" ||
            uri.Host != "github.com" ||
            !string.IsNullOrEmpty(uri.UserInfo) || !uri.IsDefaultPort ||
            !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment) ||
            !string.Equals(uri.AbsolutePath,
              new Uri(AssetUrl(repository, tag, asset.name))
                .AbsolutePath, StringComparison.Ordinal))
          throw InvalidIndex();
      }
    }
    /// <summary>
    /// Returns normally unless the response is a 429, or a 403 whose remaining quota is "0" or
    /// whose body mentions "rate limit"; otherwise it records a shared cooldown and always throws.
    /// </summary>
    private void ObserveAnonymousRateLimit(HttpResponseMessage response,
        string body) {
      IEnumerable<string> values;
      var remaining = response.Headers.TryGetValues(
          "X-RateLimit-Remaining", out values) ? values.FirstOrDefault() : null;
      if (response.StatusCode != (HttpStatusCode)429 &&
          (response.StatusCode != HttpStatusCode.Forbidden ||
           (remaining != "0" && (body ?? "").IndexOf("rate limit",
              StringComparison.OrdinalIgnoreCase) < 0))) return;
      var now = MetadataClock();
      // Five minutes is the fallback when neither header gives a usable time.
      var retry = now.AddMinutes(5);
      long reset = 0;
      // NumberStyles.None rejects signs and whitespace, so "-1" or " 60" fail and keep the
      // fallback.
      var hasReset =
          response.Headers.TryGetValues("X-RateLimit-Reset", out values) &&
          long.TryParse(values.FirstOrDefault(), NumberStyles.None,
            CultureInfo.InvariantCulture, out reset) && reset > 0 &&
          reset <= 253402300799L;
      if (hasReset)
        retry = new DateTimeOffset(1970, 1, 1, 0, 0, 0,
          TimeSpan.Zero).AddSeconds(reset);
      // A Retry-After date wins over its delta; with neither, the candidate is now.
      if (response.Headers.RetryAfter != null) {
        var after = response.Headers.RetryAfter.Date ??
          now.Add(response.Headers.RetryAfter.Delta ?? TimeSpan.Zero);
        // When a reset time exists, Retry-After can only push the retry later. Example: now 12:00,
        // reset 12:10, delta 120 s gives 12:02, which is not later, so 12:10 stays.
        if (!hasReset || after > retry) retry = after;
      }
      // A retry time that is not in the future would mean no wait, so at least 30 seconds is
      // imposed.
      if (retry <= now) retry = now.AddSeconds(30);
      var limit = new GitHubRateLimitException(retry);
      // Written under the lock so readers and ResetMetadataCache see the time and exception as one
      // pair.
      lock (MetadataLock) {
        AnonymousRetryAt = retry;
        AnonymousLimit = limit;
      }
      throw limit;
    }
    /// <summary>
    /// Holds one transfer slot for the whole read and copies exactly length bytes into memory.
    /// </summary>
    internal async Task<byte[]> ReadRangeAsync(GitHubAsset asset, long offset,
        int length, CancellationToken token) {
      using (await Transfers.EnterAsync(token).ConfigureAwait(false))
      using (var response = await OpenRangeAsync(asset, offset, length,
          token).ConfigureAwait(false))
      using (var stream = await response.Content.ReadAsStreamAsync()
          .ConfigureAwait(false))
      using (var buffer = new MemoryStream(length)) {
        long previous = 0;
        // The callback gives cumulative counts, so only the difference is passed on; callbacks of
        // 40 then 100 report 40 then 60.
        await CopyExactAsync(stream, buffer, length, (done, total) => {
          Transfers.Received(done - previous);
          previous = done;
        }, token, true).ConfigureAwait(false);
        return buffer.ToArray();
      }
    }
    private async Task DownloadRangeOnceAsync(GitHubAsset asset, long offset,
        long length, string destination, Action<long, long> progress,
        CancellationToken token) {
      token.ThrowIfCancellationRequested();
      Directory.CreateDirectory(Path.GetDirectoryName(destination));
      // Bytes already on disk count as done; a file longer than the range cannot be a prefix of it
      // and is restarted from zero.
      long present = File.Exists(destination)
        ? new FileInfo(destination).Length : 0;
      if (present > length) {
        File.Delete(destination);
        present = 0;
      }
      // Example: a 1000-byte range with 300 bytes present reports 300/1000, then requests 700
      // bytes from offset + 300 and appends them.
      if (progress != null) progress(present, length);
      if (present == length) {
        // A zero-length range still leaves an empty file at destination.
        if (!File.Exists(destination))
          File.WriteAllBytes(destination, new byte[0]);
        return;
      }
      // A transfer slot is taken only when bytes must actually be fetched.
      using (await Transfers.EnterAsync(token).ConfigureAwait(false))
      using (var response = await OpenRangeAsync(asset, offset + present,
          length - present, token).ConfigureAwait(false))
      using (var stream = await response.Content.ReadAsStreamAsync()
          .ConfigureAwait(false))
      using (var file = new FileStream(destination, FileMode.Append,
          FileAccess.Write, FileShare.Read, 131072,
          FileOptions.Asynchronous)) {
        long previous = 0;
        await CopyExactAsync(stream, file, length - present, (done, total) => {
          Transfers.Received(done - previous);
          previous = done;
          if (progress != null) progress(present + done, length);
        }, token, true).ConfigureAwait(false);
        // Flushes through to disk so a later attempt that measures the file length sees every
        // written byte.
        file.Flush(true);
      }
    }
    internal const string ReleaseIndexName = "release-index.json";
    internal const string ReleaseIndexPreviousName = "release-index.previous.json";
    /// <summary>
    /// Any asset name starting with this prefix counts as an index file, whatever follows.
    /// </summary>
    internal const string ReleaseIndexPendingPrefix = "release-index.pending-";
    private const int MaximumIndexBytes = 4 * 1024 * 1024;
    private readonly HttpClient _http;
    private readonly bool _publicMetadata;
    /// <summary>
    /// Per instance, unlike the anonymous cooldown fields, which are static.
    /// </summary>
    internal readonly TransferSlots Transfers = new TransferSlots();
    internal Func<DateTimeOffset> MetadataClock = () => DateTimeOffset.UtcNow;
    // The anonymous quota belongs to the machine, not to one client, so its cooldown is shared.
    private static GitHubRateLimitException AnonymousLimit;
    private static DateTimeOffset AnonymousRetryAt;
    public GitHubReleaseClient() : this(new HttpClientHandler(), true) { }
    // publicMetadata sends anonymous reads through the public index and the shared cache;
    // without it they go straight to the REST API.
    internal GitHubReleaseClient(HttpMessageHandler handler, bool publicMetadata) {
      // HttpClient's whole-request timeout is disabled, so long downloads are not cut off by the
      // client itself.
      _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
      _publicMetadata = publicMetadata;
    }
    public void Dispose() { _http.Dispose(); }
    /// <summary>
    /// Clears cached metadata and the anonymous cooldown for every instance in the process.
    /// </summary>
    internal static void ResetMetadataCache() {
      lock (MetadataLock) {
        Metadata.Clear();
        AnonymousLimit = null;
        AnonymousRetryAt = default(DateTimeOffset);
      }
    }
    /// <summary>Returns null when the tag does not exist. Reads with a token bypass the cache.</summary>
    public Task<GitHubRelease> GetReleaseAsync(RepositoryRef repository, string tag,
        string token = null, CancellationToken ct = default(CancellationToken)) {
      // A whitespace-only token counts as no token.
      if (_publicMetadata && string.IsNullOrWhiteSpace(token))
        return GetPublicReleaseAsync(repository, tag, ct);
      return GetReleaseApiAsync(repository, tag, token, ct,
        string.IsNullOrWhiteSpace(token));
    }
    /// <summary>
    /// Builds new release and asset objects so a caller's edits cannot reach the source; a null
    /// asset list becomes an empty one.
    /// </summary>
    private static GitHubRelease CopyRelease(GitHubRelease release) {
      if (release == null) return null;
      return new GitHubRelease {
        id = release.id, tag_name = release.tag_name,
        assets = (release.assets ?? new List<GitHubAsset>()).Select(asset =>
          new GitHubAsset { id = asset.id, name = asset.name, size = asset.size,
            browser_download_url = asset.browser_download_url }).ToList()
      };
    }
    /// <summary>
    /// Each attempt re-reads the partial file's length, so a repeated attempt continues where the
    /// previous one stopped.
    /// </summary>
    internal Task DownloadResumableRangeAsync(GitHubAsset asset, long offset,
        long length, string destination, Action<long, long> progress,
        CancellationToken token) {
      return RunWithTransferRetryAsync(async () => {
        await DownloadRangeOnceAsync(asset, offset, length, destination, progress,
          token).ConfigureAwait(false);
        return true;
      }, token);
    }
    public Task DownloadAssetToFileAsync(GitHubAsset asset, string token,
        string destination, CancellationToken ct) {
      return DownloadAssetAsync(asset, token, destination, null, ct);
    }
    private static bool IsReleaseIndexAsset(string name) {
      return name != null && (name == ReleaseIndexName ||
        name == ReleaseIndexPreviousName ||
        name.StartsWith(ReleaseIndexPendingPrefix, StringComparison.Ordinal));
    }
    private static Exception InvalidIndex() {
      return new InvalidDataException(Locale.T("GitHub вернул некорректный индекс release."));
    }
    /// <summary>
    /// Prefers the "message" field of a JSON body, so a 404 with {"message":"Not Found"} becomes
    /// "GitHub: HTTP 404 Not Found"; if parsing throws ArgumentException or
    /// InvalidOperationException, the trimmed raw body is used.
    /// </summary>
    private static void EnsureSuccess(HttpResponseMessage response, string body) {
      if (response.IsSuccessStatusCode) return;
      string message = (body ?? "").Trim();
      try {
        var fields = JsonStore.Deserialize<Dictionary<string, object>>(message);
        object value;
        if (fields != null && fields.TryGetValue("message", out value) && value != null)
          message = value.ToString().Trim();
      }
      catch (ArgumentException) { }
      catch (InvalidOperationException) { }
      throw new HttpRequestException("GitHub: HTTP " + (int)response.StatusCode +
        (message.Length == 0 ? "" : " " + message));
    }
    private static void RequireToken(string token) {
      if (string.IsNullOrWhiteSpace(token))
        throw new InvalidOperationException(Locale.T("Введите GitHub token."));
    }
    private static string Escape(string value) {
      // Null becomes an empty segment rather than an exception.
      return Uri.EscapeDataString(value ?? "");
    }
    private static string AssetUrl(RepositoryRef repository, string tag, string name) {
      // Each segment is escaped separately, so slashes inside a value cannot add path levels.
      return "https://github.com/" + Escape(repository.Owner) + "/" +
        Escape(repository.Name) + "/releases/download/" + Escape(tag) + "/" +
        Escape(name);
    }
    private static bool IsNameResolutionFailure(Exception exception) {
      // Walks the InnerException chain, so a lookup failure wrapped in an HttpRequestException is
      // still detected.
      for (var current = exception; current != null; current = current.InnerException) {
        var web = current as WebException;
        if (web != null && web.Status == WebExceptionStatus.NameResolutionFailure)
          return true;
        var socket = current as System.Net.Sockets.SocketException;
        if (socket != null && (socket.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound ||
            socket.SocketErrorCode == System.Net.Sockets.SocketError.TryAgain ||
            socket.SocketErrorCode == System.Net.Sockets.SocketError.NoData))
          return true;
      }
      return false;
    }
  }
}
