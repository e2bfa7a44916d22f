namespace Brinevan;

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AlveBex;

internal static class ReleaseMetadataTests
{
    private static RepositoryRef Repository(string suffix) => RepositoryRef.Parse("metadata-fixture/" + suffix);
    private static string Url(RepositoryRef repository, string name) => "https://github.com/" + repository.FullName + "/releases/download/latest/" + name;
    private static GitHubRelease Release(RepositoryRef repository) => new GitHubRelease
    {
        id = 7,
        tag_name = "latest",
        assets = new System.Collections.Generic.List<GitHubAsset> { new GitHubAsset { id = 11, name = "pack.bin", size = 4, browser_download_url = Url(repository, "pack.bin") } }
    };
    private static HttpResponseMessage Json(object value) => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(JsonStore.Serialize(value)) };
    private static HttpResponseMessage Index(RepositoryRef repository) => Json(new PublicReleaseIndex { Schema = 1, Repository = repository.FullName, Release = Release(repository) });
    private static bool IsApi(HttpRequestMessage request) => request.RequestUri.Host == "api.github.com";

    internal static void RunStandalone(string output)
    {
        var results = new System.Collections.Generic.List<string>();
        Run((ok, name) => { if (!ok) throw new Exception("RELEASE METADATA FAIL: " + name); results.Add("PASS: " + name); });
        System.IO.File.WriteAllLines(output, results.Concat(new[] { "ALL " + results.Count + " RELEASE METADATA CHECKS PASSED" }));
    }

    internal static void Run(Action<bool, string> assert)
    {
        GitHubReleaseClient.ResetMetadataCache();
        SharedIndex(assert);
        LegacyCache(assert);
        RateLimit(assert, false);
        RateLimit(assert, true);
        InvalidIndexes(assert);
        BackupIndex(assert);
        PublishIndex(assert);
        PublishFailures(assert);
        PublicationCapacity(assert);
        GitHubReleaseClient.ResetMetadataCache();
    }

    private static void SharedIndex(Action<bool, string> assert)
    {
        RepositoryRef repository = Repository("shared");
        var started = new TaskCompletionSource<bool>();
        var complete = new TaskCompletionSource<bool>();
        int requests = 0, api = 0;
        Func<HttpRequestMessage, System.Threading.CancellationToken, Task<HttpResponseMessage>> send = async (request, token) =>
        {
            Interlocked.Increment(ref requests);
            if (IsApi(request)) { Interlocked.Increment(ref api); return Json(Release(repository)); }
            started.TrySetResult(true);
            await complete.Task.ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            return Index(repository);
        };
        using (var first = new GitHubReleaseClient(new Handler(send), true))
        using (var second = new GitHubReleaseClient(new Handler(send), true))
        using (var cancellation = new System.Threading.CancellationTokenSource())
        {
            var firstRead = first.GetReleaseAsync(repository, "latest", null, System.Threading.CancellationToken.None);
            // Waiting until the index fetch is in flight ensures later calls join the same
            // download and do not start their own.
            started.Task.GetAwaiter().GetResult();
            var secondRead = second.GetReleaseAsync(repository, "latest", null, System.Threading.CancellationToken.None);
            // A queued check with its own token must cancel without affecting the shared fetch or
            // secondRead.
            var queued = second.GetReleaseAsync(repository, "latest", null, cancellation.Token);
            cancellation.Cancel();
            bool cancelled = false;
            try { queued.GetAwaiter().GetResult(); }
            catch (OperationCanceledException exception) { cancelled = exception.CancellationToken == cancellation.Token; }
            // requests == 1 proves that both clients and the queued call shared a single index
            // download.
            assert(cancelled && requests == 1 && !secondRead.IsCompleted, "public metadata coalesces concurrent client/self checks and independently cancels a queued check");
            complete.SetResult(true);
            var firstResult = firstRead.GetAwaiter().GetResult();
            var secondResult = secondRead.GetAwaiter().GetResult();
            // Clearing the first result's assets must not change the second or later snapshots,
            // because each call gets its own copy.
            firstResult.assets.Clear();
            assert(secondResult.assets.Count == 1 && second.GetReleaseAsync(repository, "latest", null, System.Threading.CancellationToken.None).GetAwaiter().GetResult().assets.Count == 1 && requests == 1 && api == 0, "public release index supplies both checks without REST and returns independent cached snapshots");
            // A token bypasses the cache, so each authenticated call reaches the REST API; two
            // calls give api == 2.
            first.GetReleaseAsync(repository, "latest", "fixture-admin", System.Threading.CancellationToken.None).GetAwaiter().GetResult();
            first.GetReleaseAsync(repository, "latest", "fixture-admin", System.Threading.CancellationToken.None).GetAwaiter().GetResult();
            assert(api == 2, "authenticated publisher metadata bypasses the public index and cache on every read");
        }

        // The single-flight owner can be cancelled independently from its peers without publishing the failed read.
        RepositoryRef ownerRepository = Repository("cancelled-owner");
        int ownerRequests = 0;
        using (var ownerCancellation = new System.Threading.CancellationTokenSource())
        using (var owner = new GitHubReleaseClient(new Handler(async (request, token) =>
        {
            ownerRequests++;
            // Only the first request blocks until cancelled, so the retry's request is the second
            // one and returns at once.
            if (ownerRequests == 1) await Task.Delay(System.Threading.Timeout.Infinite, token).ConfigureAwait(false);
            return Index(ownerRepository);
        }), true))
        {
            var cancelledRead = owner.GetReleaseAsync(ownerRepository, "latest", null, ownerCancellation.Token);
            ownerCancellation.Cancel();
            bool cancelled = false;
            try { cancelledRead.GetAwaiter().GetResult(); }
            catch (OperationCanceledException) { cancelled = true; }
            var retry = owner.GetReleaseAsync(ownerRepository, "latest", null, System.Threading.CancellationToken.None).GetAwaiter().GetResult();
            // ownerRequests == 2 shows that the cancelled fetch was not cached as a result and the
            // gate was released for the retry.
            assert(cancelled && retry.id == 7 && ownerRequests == 2, "cancelling an active metadata request releases the shared gate without poisoning the next check");
        }
    }

    private static void LegacyCache(Action<bool, string> assert)
    {
        RepositoryRef repository = Repository("legacy");
        DateTimeOffset now = new DateTimeOffset(2026, 10, 18, 12, 0, 0, TimeSpan.Zero);
        int index = 0, api = 0;
        Func<HttpRequestMessage, System.Threading.CancellationToken, Task<HttpResponseMessage>> send = (request, token) =>
        {
            if (IsApi(request)) { api++; return Task.FromResult(Json(Release(repository))); }
            index++;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        };
        using (var first = new GitHubReleaseClient(new Handler(send), true))
        using (var second = new GitHubReleaseClient(new Handler(send), true))
        {
            first.MetadataClock = second.MetadataClock = () => now;
            first.GetReleaseAsync(repository, "latest", null, System.Threading.CancellationToken.None).GetAwaiter().GetResult();
            second.GetReleaseAsync(repository, "latest", null, System.Threading.CancellationToken.None).GetAwaiter().GetResult();
            now = now.AddMinutes(10);
            second.GetReleaseAsync(repository, "latest", null, System.Threading.CancellationToken.None).GetAwaiter().GetResult();
            // Each client probes the primary and previous index once (index == 2) while the shared
            // REST result is reused; at ten minutes nothing new is fetched.
            assert(index == 2 && api == 1, "releases without either public index share one REST fallback for fifteen minutes across client instances");
            // Sixteen minutes in total is past the fifteen-minute lifetime, so the next read
            // probes both indexes again and makes another REST call.
            now = now.AddMinutes(6);
            second.GetReleaseAsync(repository, "latest", null, System.Threading.CancellationToken.None).GetAwaiter().GetResult();
            assert(index == 4 && api == 2, "legacy metadata refreshes after expiry and probes for newly published primary and previous indexes");
        }
    }

    private static void RateLimit(Action<bool, string> assert, bool retryAfter)
    {
        // A shared metadata snapshot must not mask a later disabled anonymous quota.
        GitHubReleaseClient.ResetMetadataCache();
        RepositoryRef repository = Repository(retryAfter ? "retry-after" : "reset");
        DateTimeOffset now = new DateTimeOffset(2026, 10, 18, 12, 0, 0, TimeSpan.Zero);
        var retryAt = now.AddSeconds(30);
        int requests = 0, api = 0;
        using (var client = new GitHubReleaseClient(new Handler((request, token) =>
        {
            requests++;
            if (!IsApi(request)) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
            api++;
            if (api > 1) return Task.FromResult(Json(Release(repository)));
            var response = new HttpResponseMessage((HttpStatusCode)(retryAfter ? 429 : 403))
            { Content = new StringContent("API rate limit exceeded") };
            if (retryAfter) response.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(30));
            else
            {
                response.Headers.Add("X-RateLimit-Remaining", "0");
                // X-RateLimit-Reset is Unix epoch seconds; retryAt is now plus 30 seconds, which
                // equals the Retry-After value in the 429 case.
                response.Headers.Add("X-RateLimit-Reset", ((long)(retryAt - new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero)).TotalSeconds).ToString());
            }
            return Task.FromResult(response);
        }), true))
        {
            client.MetadataClock = () => now;
            bool exhausted = false;
            try { client.GetReleaseAsync(repository, "latest", null, System.Threading.CancellationToken.None).GetAwaiter().GetResult(); }
            catch (HttpRequestException) { exhausted = true; }
            // At 29 seconds the cooldown has one second left, so the second read must fail without
            // reaching the API; its exception is ignored.
            now = now.AddSeconds(29);
            try { client.GetReleaseAsync(repository, "latest", null, System.Threading.CancellationToken.None).GetAwaiter().GetResult(); }
            catch (HttpRequestException) { }
            // requests == 3 is the two index probes plus one API call; the read during cooldown
            // sends nothing.
            assert(exhausted && requests == 3 && api == 1, "anonymous metadata honours " + (retryAfter ? "HTTP 429 Retry-After" : "HTTP 403 X-RateLimit-Reset") + " without another request during cooldown");

            // Authenticated client installation and self-update reads remain on their separate REST budget.
            client.GetReleaseAsync(repository, "latest", "fixture-admin", System.Threading.CancellationToken.None).GetAwaiter().GetResult();
            var cancelledBeforeAttempt = false;
            try { client.GetReleaseAsync(repository, "latest", null, new System.Threading.CancellationToken(true)).GetAwaiter().GetResult(); }
            catch (OperationCanceledException) { cancelledBeforeAttempt = true; }
            // The admin read adds one API request (4 total); the pre-cancelled token is checked
            // before any request is sent.
            assert(cancelledBeforeAttempt && requests == 4 && api == 2, "admin reads bypass anonymous cooldown and pre-cancelled checks issue no request");
            // One second after the reset time the cooldown has ended; the read probes both indexes
            // and then calls REST, bringing requests to 7 and api to 3.
            now = retryAt.AddSeconds(1);
            var recovered = client.GetReleaseAsync(repository, "latest", null, System.Threading.CancellationToken.None).GetAwaiter().GetResult();
            assert(recovered.id == 7 && requests == 7 && api == 3, "anonymous metadata resumes successfully after the advertised cooldown");
        }
    }

    private static void InvalidIndexes(Action<bool, string> assert)
    {
        // Each fault breaks exactly one validation rule on an otherwise valid index.
        foreach (string fault in new[] { "schema", "source", "tag", "duplicate", "url", "size" })
        {
            RepositoryRef repository = Repository("invalid-" + fault);
            var index = new PublicReleaseIndex { Schema = 1, Repository = repository.FullName, Release = Release(repository) };
            if (fault == "schema") index.Schema = 2;
            if (fault == "source") index.Repository = "other/repository";
            if (fault == "tag") index.Release.tag_name = "other";
            if (fault == "duplicate") index.Release.assets.Add(index.Release.assets[0]);
            if (fault == "url") index.Release.assets[0].browser_download_url = "https://attacker.invalid/file.exe";
            int requests = 0;
            Func<HttpRequestMessage, System.Threading.CancellationToken, Task<HttpResponseMessage>> send = (request, token) =>
            {
                requests++;
                // The previous index always returns 404, so the faulty primary cannot be replaced
                // and its validation error must surface.
                if (request.RequestUri.AbsolutePath.EndsWith("/release-index.previous.json", StringComparison.Ordinal)) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
                var response = Json(index);
                // The declared length is one byte over 4 MiB, so a client limit at that size
                // rejects it from the header without reading the body.
                if (fault == "size") response.Content.Headers.ContentLength = 4L * 1024 * 1024 + 1;
                return Task.FromResult(response);
            };
            using (var client = new GitHubReleaseClient(new Handler(send), true))
            {
                bool rejected = false;
                try { client.GetReleaseAsync(repository, "latest", null, System.Threading.CancellationToken.None).GetAwaiter().GetResult(); }
                catch (InvalidDataException) { rejected = true; }
                // requests == 2 shows that only the primary and previous index were fetched and no
                // REST request replaced the rejection.
                assert(rejected && requests == 2, "public index rejects invalid " + fault + " when no valid previous index is available, without hiding it behind a REST fallback");
            }
        }
    }

    private static void BackupIndex(Action<bool, string> assert)
    {
        // Equivalent current-index failures can recover through the strictly validated previous index.
        foreach (var fault in new[] { "missing", "network", "invalid", "json", "http" })
        {
            var repository = Repository("backup-" + fault);
            int requests = 0, api = 0;
            Func<HttpRequestMessage, System.Threading.CancellationToken, Task<HttpResponseMessage>> send = (request, token) =>
            {
                requests++;
                if (IsApi(request)) { api++; return Task.FromResult(Json(Release(repository))); }
                if (request.RequestUri.AbsolutePath.EndsWith("/release-index.previous.json", StringComparison.Ordinal))
                    return Task.FromResult(Index(repository));
                if (fault == "network") throw new HttpRequestException("fixture connection lost");
                if (fault == "invalid") return Task.FromResult(Json(new PublicReleaseIndex { Schema = 999 }));
                if (fault == "json") return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("<html>fixture proxy error</html>") });
                return Task.FromResult(new HttpResponseMessage(fault == "http" ? HttpStatusCode.ServiceUnavailable : HttpStatusCode.NotFound));
            };
            using (var client = new GitHubReleaseClient(new Handler(send), true))
            {
                var release = client.GetReleaseAsync(repository, "latest", null, System.Threading.CancellationToken.None).GetAwaiter().GetResult();
                // requests == 2 means one primary attempt and one previous read, and the REST
                // endpoint is never used.
                assert(release.id == 7 && release.assets.Single().id == 11 && requests == 2 && api == 0, "previous index serves a valid client snapshot without REST when the primary is " + fault);
            }
        }

        // The previous document must pass the same current-schema and source validation as the primary document.
        RepositoryRef invalidRepository = Repository("invalid-backup");
        int invalidRequests = 0;
        Func<HttpRequestMessage, System.Threading.CancellationToken, Task<HttpResponseMessage>> invalidSend = (request, token) =>
        {
            invalidRequests++;
            // The primary is missing, so only the previous document can be used, and it names
            // another repository.
            if (request.RequestUri.AbsolutePath.EndsWith("/release-index.json", StringComparison.Ordinal)) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
            return Task.FromResult(Json(new PublicReleaseIndex { Schema = 1, Repository = "other/repository", Release = Release(invalidRepository) }));
        };
        using (var client = new GitHubReleaseClient(new Handler(invalidSend), true))
        {
            bool rejected = false;
            try { client.GetReleaseAsync(invalidRepository, "latest", null, System.Threading.CancellationToken.None).GetAwaiter().GetResult(); }
            catch (InvalidDataException) { rejected = true; }
            assert(rejected && invalidRequests == 2, "backup indexes receive the same strict source validation and cannot redirect clients to another repository");
        }
    }

    private static void PublishIndex(Action<bool, string> assert)
    {
        using (var f = new PublicationFixture("publish", null, assert))
        {
            f.Publish();
            var index = JsonStore.Deserialize<PublicReleaseIndex>(System.Text.Encoding.UTF8.GetString(f.StagedBytes));
            // The old backup is deleted before 99 is renamed to previous, and the candidate is
            // promoted only after both steps, so a valid primary exists at every point.
            assert(f.Events.SequenceEqual(new[] { "GET release", "POST staged", "GET staged", "DELETE 98", "PATCH 99 previous", "PATCH 100 primary" }),
                "release index publication uploads and reads back the candidate before retiring the current index and promoting by rename");
            assert(f.Primary.id == 100 && f.Previous.id == 99 && f.Deleted.SequenceEqual(new long[] { 98 }),
                "publication keeps the old working index as previous and deletes only an older metadata backup");
            assert(
                index.Schema == 1 &&
                index.Repository == f.Repository.FullName &&
                index.Release.upload_url == null &&
                index.Release.assets.Select(asset => asset.id).SequenceEqual(new long[] { 11, 12, 13, 14 }),
                "public index retains fresh client manifest, packages and updater assets and excludes every index control asset");
            assert(f.Current.assets.Where(asset => asset.id >= 11 && asset.id <= 14).Count() == 4 && f.Authenticated, "publication leaves client payloads available and authenticates every management request");
        }

        // The first index has no working primary or previous backup to retire.
        using (var f = new PublicationFixture("first-publish", null, assert))
        {
            // Removing 98 and 99 leaves only the pending asset 97, so there is nothing to retire.
            f.Current.assets.RemoveAll(asset => asset.id == 98 || asset.id == 99);
            f.Publish();
            assert(f.Primary.id == 100 && f.Previous == null && f.Deleted.Count == 0 && f.Events.SequenceEqual(new[] { "GET release", "POST staged", "GET staged", "PATCH 100 primary" }),
                "first publication verifies its candidate before publishing the primary URL without deleting any asset");
        }
    }

    private static void PublishFailures(Action<bool, string> assert)
    {
        foreach (var fault in new[] { "upload", "upload-after", "readback", "cleanup", "cancel-before-switch", "retire-before", "retire-after", "promote-before", "promote-after", "cancel-retire", "cancel-promote" })
        {
            using (var f = new PublicationFixture("failure-" + fault, fault, assert))
            {
                Exception exception = null;
                try { f.Publish(); }
                catch (HttpRequestException error) { exception = error; }
                catch (InvalidDataException error) { exception = error; }
                catch (OperationCanceledException error) { exception = error; }
                // Only a lost promotion response can end with no exception, because the rename
                // already took effect; every other fault must surface to the caller.
                bool promotionLost = fault == "promote-after";
                assert(
                    (exception != null || promotionLost) && f.Primary != null && f.Primary.id == (promotionLost ? 100 : 99) && f.Current.assets.Any(asset => asset.id == 11) && f.Deleted.All(id => id == 98 || id == 100),
                    fault + ": a failed or cancelled publication preserves client payloads and leaves the correct working primary index");
                assert(f.Authenticated, fault + ": recovery also uses authenticated management requests");
                if (fault == "upload" || fault == "upload-after" || fault == "readback" || fault == "cleanup" || fault == "cancel-before-switch")
                    assert(!f.Events.Any(item => item.StartsWith("PATCH ", StringComparison.Ordinal)) && f.Previous.id == 98 && f.Deleted.All(id => id == 100), fault + ": current and previous indexes are untouched until the staged candidate is verified");
                if (fault == "retire-after" || fault == "promote-before" || fault == "cancel-retire" || fault == "cancel-promote")
                    assert(f.Events.Contains("PATCH 99 primary"), fault + ": recovery restores the retired index even after response loss or cancellation");
                if (promotionLost)
                    assert(!f.Events.Contains("PATCH 99 primary") && !f.Deleted.Contains(100) && f.Previous.id == 99, "a lost promotion response is reconciled without reverting the already published candidate");
                else if (fault == "cleanup")
                    assert(exception is InvalidDataException && f.Current.assets.Any(asset => asset.id == 100), "a failed pending cleanup preserves the original verification failure and the working primary");
                else assert(!f.Current.assets.Any(asset => asset.id == 100) && f.Current.assets.Any(asset => asset.id == 97), fault + ": cleanup removes only this attempt's unpromoted pending asset and retains unrelated pending evidence");
            }
        }
    }

    private static void PublicationCapacity(Action<bool, string> assert)
    {
        // 999 leaves exactly one free slot for the staged upload, while 1000 leaves none.
        foreach (var starting in new[] { 999, 1000 })
        {
            using (var f = new PublicationFixture("capacity-" + starting, null, assert))
            {
                while (f.Current.assets.Count < starting)
                {
                    // Ids from 1000 up cannot clash with the fixture's fixed asset ids.
                    long id = 1000 + f.Current.assets.Count;
                    var name = "retained-" + id + ".bin";
                    f.Current.assets.Add(new GitHubAsset { id = id, name = name, size = 1, browser_download_url = Url(f.Repository, name) });
                }
                bool rejected = false;
                try { f.Publish(); }
                catch (InvalidOperationException) { rejected = true; }
                if (starting == 1000)
                    assert(rejected && f.Events.All(item => item == "GET release") && f.Current.assets.Count == 1000 && f.Primary.id == 99, "central index publication refuses a full release before any upload, deletion or rename");
                else
                    assert(!rejected && f.Primary.id == 100 && f.Previous.id == 99 && f.Current.assets.Count <= 1000, "central index publication permits the last available staging slot without removing client payloads");
            }
        }
    }

    private sealed class PublicationFixture : IDisposable
    {
        internal readonly RepositoryRef Repository;
        internal readonly GitHubRelease Current;
        internal byte[] StagedBytes;
        internal readonly System.Collections.Generic.List<string> Events = new System.Collections.Generic.List<string>();
        internal readonly System.Collections.Generic.List<long> Deleted = new System.Collections.Generic.List<long>();
        internal bool Authenticated = true;
        private readonly GitHubReleaseClient client;
        private readonly System.Collections.Generic.Dictionary<long, byte[]> payloads = new System.Collections.Generic.Dictionary<long, byte[]>();
        private readonly string fault;
        private readonly System.Threading.CancellationTokenSource stop = new System.Threading.CancellationTokenSource();
        private bool faultRaised;
        internal GitHubAsset Primary { get { return Current.assets.SingleOrDefault(asset => asset.name == "release-index.json"); } }
        internal GitHubAsset Previous { get { return Current.assets.SingleOrDefault(asset => asset.name == "release-index.previous.json"); } }

        internal PublicationFixture(string suffix, string fault, Action<bool, string> assert)
        {
            Repository = ReleaseMetadataTests.Repository(suffix);
            this.fault = fault;
            Current = ReleaseMetadataTests.Release(Repository);
            Current.assets.Add(new GitHubAsset { id = 12, name = "manifest-new.json", size = 8, browser_download_url = Url(Repository, "manifest-new.json") });
            Current.assets.Add(new GitHubAsset { id = 13, name = "updater-0.8.20.0.json", size = 9, browser_download_url = Url(Repository, "updater-0.8.20.0.json") });
            Current.assets.Add(new GitHubAsset { id = 14, name = "AlveBex-0.8.20.0.exe", size = 10, browser_download_url = Url(Repository, "AlveBex-0.8.20.0.exe") });
            // The starting state has a working primary 99, an older backup 98 and an unrelated
            // leftover pending asset 97.
            Add(98, "release-index.previous.json", new byte[] { 1 });
            Add(99, "release-index.json", new byte[] { 2 });
            Add(97, "release-index.pending-interrupted.json", new byte[] { 3 });
            // false is passed here, unlike the cached read clients elsewhere in this file, so
            // publication goes directly to the handler.
            client = new GitHubReleaseClient(new Handler(Send), false);
        }

        internal void Publish()
        {
            client.PublishReleaseIndexAsync(Repository, ReleaseMetadataTests.Release(Repository), "fixture-admin", stop.Token).GetAwaiter().GetResult();
        }

        private GitHubAsset Add(long id, string name, byte[] bytes)
        {
            var asset = new GitHubAsset { id = id, name = name, size = bytes.LongLength, browser_download_url = Url(Repository, name) };
            Current.assets.Add(asset);
            payloads[id] = bytes;
            return asset;
        }

        private async Task<HttpResponseMessage> Send(HttpRequestMessage request, System.Threading.CancellationToken token)
        {
            string method = request.Method.Method;
            // Only management hosts are checked, because public downloads carry no token; one
            // missing or wrong header clears the flag for the whole run.
            if (ReleaseMetadataTests.IsApi(request) || request.RequestUri.Host == "uploads.github.com") Authenticated &= request.Headers.Authorization != null && request.Headers.Authorization.Parameter == "fixture-admin";
            if (method == "GET" && ReleaseMetadataTests.IsApi(request)) { Events.Add("GET release"); return ReleaseMetadataTests.Json(Current); }
            if (method == "POST")
            {
                Events.Add("POST staged");
                if (fault == "upload") return new HttpResponseMessage(HttpStatusCode.BadGateway);
                // Query.Substring(6) drops the leading "?name=" so the staged asset keeps the name
                // the client requested.
                string name = Uri.UnescapeDataString(request.RequestUri.Query.Substring(6));
                StagedBytes = await request.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                GitHubAsset staged = Add(100, name, StagedBytes);
                if (fault == "upload-after") throw new HttpRequestException("fixture lost response after accepted upload");
                return ReleaseMetadataTests.Json(staged);
            }
            if (method == "GET")
            {
                Events.Add("GET staged");
                // The read-back is matched by exact download URL, so the staged asset must be
                // fetched by the URL that the upload response returned.
                var asset = Current.assets.Single(item => item.browser_download_url == request.RequestUri.AbsoluteUri);
                // Cancelling after the candidate is verified but before any rename shows that the
                // token is honoured before the first PATCH.
                if (fault == "cancel-before-switch") stop.Cancel();
                // A one-byte mismatch makes verification fail, and in the "cleanup" case the
                // pending delete also fails further on.
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(fault == "readback" || fault == "cleanup" ? new byte[] { 9 } : payloads[asset.id]) };
            }
            // DELETE and PATCH address an asset by the id in the last URI segment.
            long id = long.Parse(request.RequestUri.Segments.Last());
            if (method == "DELETE")
            {
                Events.Add("DELETE " + id);
                Deleted.Add(id);
                if (fault == "cleanup" && id == 100) return new HttpResponseMessage(HttpStatusCode.BadGateway);
                Current.assets.RemoveAll(asset => asset.id == id);
                return new HttpResponseMessage(HttpStatusCode.NoContent);
            }
            if (method == "PATCH")
            {
                var fields = JsonStore.Deserialize<System.Collections.Generic.Dictionary<string, object>>(await request.Content.ReadAsStringAsync().ConfigureAwait(false));
                string name = fields["name"].ToString();
                // A rename counts as promotion or retirement only for these exact id and name
                // pairs, so recovery renames such as "PATCH 99 primary" never trigger a fault.
                bool primary = id == 100 && name == "release-index.json";
                bool previous = id == 99 && name == "release-index.previous.json";
                Events.Add("PATCH " + id + (name == "release-index.json" ? " primary" : " previous"));
                // faultRaised limits each fault to one occurrence, so the recovery requests that
                // follow are served normally and the final state can be checked.
                if (!faultRaised && ((previous && fault == "retire-before") || (primary && fault == "promote-before")))
                { faultRaised = true; return new HttpResponseMessage(HttpStatusCode.BadGateway); }
                if (!faultRaised && primary && fault == "cancel-promote")
                {
                    faultRaised = true;
                    stop.Cancel();
                    throw new OperationCanceledException(token);
                }
                // Promotion is denied if another asset already owns its exact public name.
                if (Current.assets.Any(asset => asset.id != id && asset.name == name)) return new HttpResponseMessage((HttpStatusCode)422);
                var existing = Current.assets.Single(asset => asset.id == id);
                existing.name = name;
                existing.browser_download_url = Url(Repository, name);
                // The rename is applied before the exception, so the client sees a failure after
                // the server state has already changed.
                if (!faultRaised && ((previous && fault == "retire-after") || (primary && fault == "promote-after")))
                { faultRaised = true; throw new HttpRequestException("fixture lost response after accepted rename"); }
                if (!faultRaised && previous && fault == "cancel-retire")
                {
                    faultRaised = true;
                    stop.Cancel();
                    throw new OperationCanceledException(token);
                }
                return ReleaseMetadataTests.Json(existing);
            }
            throw new InvalidOperationException("Unexpected metadata publication request " + request.Method + " " + request.RequestUri);
        }

        public void Dispose() { client.Dispose(); stop.Dispose(); }
    }

    private sealed class Handler : HttpMessageHandler
    {
        private readonly Func<HttpRequestMessage, System.Threading.CancellationToken, Task<HttpResponseMessage>> send;
        internal Handler(Func<HttpRequestMessage, System.Threading.CancellationToken, Task<HttpResponseMessage>> send) { this.send = send; }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken token)
        {
            // This check happens before the delegate runs, so a pre-cancelled request is never
            // counted or recorded.
            token.ThrowIfCancellationRequested();
            return send(request, token);
        }
    }
}
