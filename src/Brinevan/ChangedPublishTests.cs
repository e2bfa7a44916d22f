/*
 * Exercises changed-file publishing in SyncService against an in-memory GitHub release, recording
 * a PASS line per assertion and throwing on the first failure. Fixture holds the client folder,
 * the current remote manifest, the release asset list and the uploaded bytes. Handler answers each
 * HTTP request from that state and changes it on upload, rename and delete, so a later publish
 * sees what an earlier one committed. Checks on one fixture run in sequence and depend on the
 * manifest, cache and files the previous check left. Create repoints the global AppPaths at its
 * new client folder, so all checks on a fixture finish before the next is created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AlveBex;

namespace Brinevan
{
    internal static class ChangedPublishTests
    {
        /// <summary>
        /// Passed as the second SyncService constructor argument in Service, so every publish in
        /// these checks uses the same value.
        /// </summary>
        private const long BundleTarget = 128;

        /// <summary>
        /// Id is filled in just after the fake asset is created, so a later PATCH can find the
        /// upload again; Name changes only when an asset is renamed to release-index.json.
        /// </summary>
        private sealed class Upload { internal long Id; internal string Name; internal byte[] Bytes; }
        /// <summary>
        /// Mutable state shared by the checks and the Handler. Root is the client folder, OldBundle
        /// is the bundle asset seeded by Create, and Generated is the seeded manifest's time, three
        /// hours before creation. Local maps each published path to the bytes last written to disk,
        /// and Payloads maps asset ids to uploaded bytes.
        /// </summary>
        private sealed class Fixture
        {
            internal string Root, OldBundle;
            internal DateTime Generated;
            internal UpdateManifest Manifest;
            internal GitHubAsset ManifestAsset;
            /// <summary>
            /// Resolves a published path through AppPaths.LocalGamePath, which reads the global
            /// AppPaths settings. It then swaps forward slashes for the OS separator and roots the
            /// result under this fixture's client folder.
            /// </summary>
            internal string Full(string published) { return Path.Combine(Root, AppPaths.LocalGamePath(published).Replace('/', Path.DirectorySeparatorChar)); }
            /// <summary>
            /// Starts at 100 so uploaded asset ids never collide with the seeded ids 1 and 2.
            /// </summary>
            internal long NextAsset = 100;
            /// <summary>
            /// Id 73 and the tag appear in the exact upload and release-lookup paths the Handler
            /// matches, so changing either breaks every request.
            /// </summary>
            internal readonly GitHubRelease Release = new GitHubRelease { id = 73, tag_name = "client-latest" };
            /// <summary>
            /// Expected on-disk contents, compared byte for byte with what a publish reconstructs
            /// from its uploads.
            /// </summary>
            internal readonly Dictionary<string, byte[]> Local = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            /// <summary>
            /// Only uploaded assets appear here; the seeded bundle (id 1) has no entry, so any
            /// attempt to download it through the Handler fails with a missing key.
            /// </summary>
            internal readonly Dictionary<long, byte[]> Payloads = new Dictionary<long, byte[]>();
            /// <summary>
            /// DeleteMissingFiles starts false and CheckDeletion switches it on for the rest of
            /// that fixture's checks; the Screenshots exclusion keeps Screenshots/remote.dat out of
            /// scope.
            /// </summary>
            internal readonly UpdaterConfig Config = new UpdaterConfig
            {
                Repository = "fixture/changed", DeleteMissingFiles = false,
                PreserveIni = true, ExcludedDirectories = "Screenshots"
            };
        }
        /// <summary>
        /// Fake GitHub API: each handled request adds a short label to Requests so checks can
        /// assert counts and order, and any unmatched request throws.
        /// </summary>
        private sealed class Handler : HttpMessageHandler
        {
            private readonly Fixture fixture;
            /// <summary>
            /// When set, the served release listing hides manifest assets, while the fixture's own
            /// release stays unchanged.
            /// </summary>
            internal bool OmitManifest;
            /// <summary>
            /// Records every POST in order, so checks can tell which assets a publish created and
            /// in what sequence.
            /// </summary>
            internal readonly List<Upload> Uploads = new List<Upload>();
            internal readonly List<long> Deleted = new List<long>();
            internal readonly List<string> Requests = new List<string>();
            internal Handler(Fixture fixture) { this.fixture = fixture; }
            /// <summary>
            /// Branches are tried in order. The manifest URL branch must come before the generic
            /// github.com branch because the manifest's download URL is also on github.com.
            /// </summary>
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            {
                token.ThrowIfCancellationRequested();
                var method = request.Method.Method;
                if (method == "GET" && request.RequestUri.Host == "api.github.com" &&
                    request.RequestUri.AbsolutePath == "/repos/fixture/changed/releases/tags/client-latest")
                {
                    Requests.Add("GET release");
                    // Serializing and deserializing gives a separate copy, so removing manifest
                    // assets for OmitManifest never touches fixture.Release.
                    var release = JsonStore.Deserialize<GitHubRelease>(JsonStore.Serialize(fixture.Release));
                    if (OmitManifest)
                        release.assets.RemoveAll(a => AppPaths.IsManifestAssetName(a.name));
                    return Json(HttpStatusCode.OK, release);
                }
                // Matches the exact URL of the current manifest asset and serves fixture.Manifest,
                // which an earlier manifest upload may have replaced.
                if (method == "GET" && request.RequestUri.AbsoluteUri == fixture.ManifestAsset.browser_download_url)
                {
                    Requests.Add("GET manifest");
                    return Json(HttpStatusCode.OK, fixture.Manifest);
                }
                // Serves any other release download from Payloads. This path is labelled as the
                // staged index because the publish is expected to download only that. Single
                // throws if no asset, or more than one, has this URL.
                if (method == "GET" && request.RequestUri.Host == "github.com")
                {
                    var asset = fixture.Release.assets.Single(a => a.browser_download_url == request.RequestUri.AbsoluteUri);
                    // A ranged request fails the publish outright, forcing the index check to read
                    // the whole staged asset.
                    if (request.Headers.Range != null)
                        throw new InvalidOperationException("Index verification must download the complete staged asset.");
                    Requests.Add("GET staged index");
                    return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(fixture.Payloads[asset.id]) };
                }
                if (method == "POST" && request.RequestUri.Host == "uploads.github.com" &&
                    request.RequestUri.AbsolutePath == "/repos/fixture/changed/releases/73/assets")
                {
                    // Splits the query on '&' and takes the one part starting with "name=";
                    // Substring(5) drops that prefix before unescaping.
                    var parts = request.RequestUri.Query.TrimStart('?').Split('&');
                    var name = Uri.UnescapeDataString(parts.Single(part => part.StartsWith("name=", StringComparison.Ordinal)).Substring(5));
                    var bytes = await request.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                    Requests.Add("POST " + name);
                    Uploads.Add(new Upload { Name = name, Bytes = bytes });
                    // Each upload becomes a new release asset with the next id, and its escaped
                    // download URL is what the github.com branch later matches.
                    var asset = new GitHubAsset { id = fixture.NextAsset++, name = name, size = bytes.LongLength, browser_download_url = "https://github.com/fixture/changed/releases/download/client-latest/" + Uri.EscapeDataString(name) };
                    // Links the upload to its asset id so a PATCH on that id can rename the
                    // recorded upload.
                    Uploads.Last().Id = asset.id;
                    fixture.Payloads.Add(asset.id, bytes);
                    fixture.Release.assets.Add(asset);
                    // A manifest upload becomes the current remote manifest and manifest asset.
                    // The next GET release and GET manifest therefore serve it, which is how
                    // repeated publishes build on each other.
                    if (AppPaths.IsManifestAssetName(name))
                    {
                        fixture.Manifest = JsonStore.Deserialize<UpdateManifest>(Encoding.UTF8.GetString(bytes));
                        fixture.ManifestAsset = asset;
                    }
                    return Json(HttpStatusCode.Created, asset);
                }
                if (method == "PATCH" && request.RequestUri.Host == "api.github.com" &&
                    request.RequestUri.AbsolutePath.StartsWith("/repos/fixture/changed/releases/assets/", StringComparison.Ordinal))
                {
                    // The asset id is the final path segment of the PATCH URL.
                    var id = long.Parse(request.RequestUri.Segments.Last());
                    var rename = JsonStore.Deserialize<GitHubAsset>(await request.Content.ReadAsStringAsync().ConfigureAwait(false));
                    var asset = fixture.Release.assets.Single(a => a.id == id);
                    // Renaming onto a name another asset already holds returns status 422 and
                    // leaves the asset unchanged.
                    if (fixture.Release.assets.Any(a => a.id != id && a.name == rename.name))
                        return Json((HttpStatusCode)422, new { message = "duplicate name" });
                    Requests.Add("PATCH " + rename.name);
                    asset.name = rename.name;
                    asset.browser_download_url = "https://github.com/fixture/changed/releases/download/client-latest/" + Uri.EscapeDataString(rename.name);
                    var upload = Uploads.SingleOrDefault(u => u.Id == id);
                    // Only a rename to release-index.json updates the recorded upload name.
                    // CheckPublish relies on this when it requires the last upload to be named
                    // release-index.json.
                    if (upload != null && rename.name == "release-index.json") upload.Name = rename.name;
                    return Json(HttpStatusCode.OK, asset);
                }
                // A DELETE removes the asset from the listing and records the id, but its bytes
                // stay in Payloads.
                if (method == "DELETE" && request.RequestUri.Host == "api.github.com" &&
                    request.RequestUri.AbsolutePath.StartsWith("/repos/fixture/changed/releases/assets/", StringComparison.Ordinal))
                {
                    var id = long.Parse(request.RequestUri.Segments.Last());
                    Requests.Add("DELETE " + id);
                    Deleted.Add(id);
                    fixture.Release.assets.RemoveAll(a => a.id == id);
                    return new HttpResponseMessage(HttpStatusCode.NoContent) { Content = new StringContent("") };
                }
                // Any request outside the shapes above throws, so a publish that contacts anything
                // unexpected fails the check.
                throw new InvalidOperationException("Unexpected changed-publish fixture request: " + method + " " + request.RequestUri);
            }
            /// <summary>
            /// Builds a UTF-8 JSON response with the given status, used for release listings,
            /// manifests, created assets and the 422 error.
            /// </summary>
            private static HttpResponseMessage Json(HttpStatusCode status, object value)
            {
                return new HttpResponseMessage(status) { Content = new StringContent(JsonStore.Serialize(value), Encoding.UTF8, "application/json") };
            }
        }
        /// <summary>
        /// Runs every check in a fixed order inside a fresh uniquely named folder beside the output
        /// file. The first failure throws before the report is written, and the finally block
        /// restores the client root, game directory and language.
        /// </summary>
        internal static void RunStandalone(string output)
        {
            var oldRoot = AppPaths.ClientRoot;
            var oldGame = AppPaths.GameDirectory;
            var oldLanguage = Locale.Language;
            // Format "N" gives 32 hex digits without hyphens, so repeated runs never share a
            // folder.
            var folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(output)), "changed-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var report = new List<string>();
            // Failing throws with the check name; passing appends a PASS line that ends up in the
            // report.
            Action<bool, string> assert = (ok, name) =>
            {
                if (!ok) throw new Exception("FAIL: " + name);
                report.Add("PASS: " + name);
            };
            try
            {
                Locale.Language = "en";
                CheckPublicationOrder(assert);
                CheckInstalledBaseline(Path.Combine(folder, "installed-baseline"), assert);
                CheckLegacyBundleBaseline(Path.Combine(folder, "legacy-partial"), assert);
                // Schema 3 runs first, then schema 2, each in its own folder. Refusals and the
                // backdated full scan run only for schema 3. CheckDeletion must follow
                // CheckPublish because it expects the files and manifest that publish left behind.
                foreach (var schema in new[] { 3, 2 })
                {
                    var fixture = Create(Path.Combine(folder, "schema-" + schema), schema);
                    CheckPublish(fixture, assert);
                    if (schema == 3) CheckRefusals(fixture, assert);
                    CheckDeletion(fixture, assert);
                    if (schema == 3) CheckBackdatedFullScan(fixture, assert);
                }
                // Writes the PASS lines followed by a summary line giving their count.
                File.WriteAllLines(output, report.Concat(new[] { "ALL " + report.Count + " CHANGED PUBLISH CHECKS PASSED" }));
            }
            finally
            {
                AppPaths.ClientRoot = oldRoot;
                AppPaths.GameDirectory = oldGame;
                Locale.Language = oldLanguage;
            }
        }

        /// <summary>
        /// Checks version ordering without touching the network or disk. Two publications are
        /// stamped with the same clock value, and the private FindLatestManifestAsset in both
        /// services must then pick the newest.
        /// </summary>
        private static void CheckPublicationOrder(Action<bool, string> assert)
        {
            // A fixed UTC instant; 1234567 ticks is 123.4567 ms, so first has sub-second digits
            // within the same whole second as start.
            var start = new DateTime(2026, 10, 18, 4, 17, 17, DateTimeKind.Utc);
            var first = start.AddTicks(1234567);
            // The "o" format keeps all seven fractional digits, so a one-tick advance survives the
            // string round trip.
            var previous = new UpdateManifest { GeneratedUtc = first.ToString("o"), Version = "20261018-041717-ffffffff" };
            var second = new UpdateManifest();
            // The clock passed in equals the previous GeneratedUtc, so the version can only
            // advance by moving past the previous value.
            SyncService.SetPublicationVersion(second, previous, first);
            var third = new UpdateManifest();
            // Again reusing first as the clock, with second as the predecessor; the assertion
            // expects first plus two ticks.
            SyncService.SetPublicationVersion(third, second, first);
            // DateTime.Parse turns the offset-bearing "o" string into local time, so
            // ToUniversalTime is needed before comparing with the UTC instants.
            assert(DateTime.Parse(second.GeneratedUtc).ToUniversalTime() == first.AddTicks(1) &&
                DateTime.Parse(third.GeneratedUtc).ToUniversalTime() == first.AddTicks(2) &&
                string.CompareOrdinal(second.Version, previous.Version) > 0 &&
                string.CompareOrdinal(third.Version, second.Version) > 0,
                "publication versions advance one tick on an unchanged clock and sort after the legacy same-second version regardless of random suffix");
            var release = new GitHubRelease();
            // Assets are listed in the order third, previous, second, so taking the last entry
            // would pick the wrong manifest.
            release.assets.Add(new GitHubAsset { id = 3, name = AppPaths.GetManifestAssetName(third.Version) });
            release.assets.Add(new GitHubAsset { id = 1, name = AppPaths.GetManifestAssetName(previous.Version) });
            release.assets.Add(new GitHubAsset { id = 2, name = AppPaths.GetManifestAssetName(second.Version) });
            foreach (var type in new[] { typeof(SyncService), typeof(UpdateService) })
            {
                // Looked up by name through reflection; if the method is renamed or stops being
                // private static, GetMethod returns null and Invoke throws.
                var method = type.GetMethod("FindLatestManifestAsset", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                var latest = (GitHubAsset)method.Invoke(null, new object[] { release });
                assert(latest.id == 3 && release.assets.Count == 3, type.Name + " selects the newest same-second publication with every older manifest retained");
            }
        }

        /// <summary>
        /// Runs the changed-file scan once against a manifest file on disk and a given client root.
        /// It then writes JSON counts of hashed versus reused files, their total size and the scan
        /// time in milliseconds. The client root, game directory and language are restored
        /// afterwards.
        /// </summary>
        internal static void RunScanDiagnostic(string manifestPath, string output, string clientRoot)
        {
            var oldRoot = AppPaths.ClientRoot;
            var oldGame = AppPaths.GameDirectory;
            var oldLanguage = Locale.Language;
            try
            {
                // The config, scan cache and scan all read from this root, so it is set before
                // ConfigStore.Load.
                AppPaths.ClientRoot = Path.GetFullPath(clientRoot);
                AppPaths.GameDirectory = "system";
                var config = ConfigStore.Load();
                var remote = JsonStore.Deserialize<UpdateManifest>(File.ReadAllText(manifestPath, Encoding.UTF8));
                ManifestValidator.Validate(remote);
                var repository = RepositoryRef.Parse(config.Repository);
                var cache = PublishScanCache.Load(repository.FullName, config.ReleaseTag, AppPaths.RootDirectory);
                cache.Files.Clear(); // Isolate this offline diagnostic from local work-directory history.
                // After clearing, the only reuse information left comes from the installed
                // baseline.
                cache.LoadInstalledBaseline();
                // Every bundle name referenced by any chunk of the remote manifest, compared
                // ordinally.
                var remoteChunks = new HashSet<string>(remote.Files.SelectMany(file => file.Chunks).Select(chunk => chunk.Bundle), StringComparer.Ordinal);
                var watch = Stopwatch.StartNew();
                var scan = new SyncService(null).ScanChangedClient(AppPaths.RootDirectory, new ExtensionFilter(config.ExcludedExtensions),
                    new DirectoryFilter(config.ExcludedDirectories), remote, remoteChunks, cache,
                    CancellationToken.None, config.PreserveIni);
                watch.Stop();
                // ContentWasHashed separates files whose contents were read from those reused, so
                // ReusedFiles is included minus hashed.
                var hashed = scan.IncludedFiles.Where(file => file.ContentWasHashed).ToList();
                // UTF8Encoding(false) writes the report without a byte-order mark.
                File.WriteAllText(output, JsonStore.Serialize(new
                {
                    Scope = "DiagnosticOffline",
                    FullPublicationComparable = false,
                    IncludedFiles = scan.IncludedFiles.Count,
                    HashedFiles = hashed.Count,
                    HashedBytes = hashed.Sum(file => file.Size),
                    ReusedFiles = scan.IncludedFiles.Count - hashed.Count,
                    ExcludedPaths = scan.ExcludedPaths.Count,
                    ScanDurationMilliseconds = watch.ElapsedMilliseconds,
                    PathsHashed = hashed.Select(file => file.RelativePath).ToList()
                }), new UTF8Encoding(false));
            }
            finally
            {
                AppPaths.ClientRoot = oldRoot;
                AppPaths.GameDirectory = oldGame;
                Locale.Language = oldLanguage;
            }
        }

        /// <summary>
        /// Builds a client folder and a seeded release whose bundle holds six remote files, then
        /// writes local files that differ from the remote in chosen ways. Interface.u matches the
        /// remote and is older. NpcName-e.dat has the same size, different bytes and a newer time.
        /// new.utx exists only locally, while remote-only.ukx and Option.ini exist only remotely.
        /// The log and the screenshot are out of scope.
        /// </summary>
        private static Fixture Create(string folder, int schema)
        {
            // Schema 3 uses a raw .bin bundle addressed by offset, and schema 2 uses a .zip bundle
            // addressed by entry name.
            var fixture = new Fixture { Root = Path.Combine(folder, "client"), OldBundle = schema == 3 ? "pack-existing.bin" : "pack-existing.zip", Generated = DateTime.UtcNow.AddHours(-3) };
            Directory.CreateDirectory(fixture.Root);
            AppPaths.ClientRoot = fixture.Root;
            // Global settings that Full and the publish read; every later Create overwrites them.
            AppPaths.GameDirectory = "systemLocal";
            fixture.Manifest = new UpdateManifest
            {
                SchemaVersion = schema, Version = "before-fast-publish", GeneratedUtc = fixture.Generated.ToString("o"),
                Source = "fixture/source", PreserveIni = true,
                IgnoredDirectories = new List<string> { "Screenshots" },
                DeletedFiles = new List<string> { "obsolete/old.dat" }
            };
            // Payloads come from seeded Random, so Bytes(41, 1) here matches exactly the bytes
            // written locally for Interface.u.
            var remoteFiles = new Dictionary<string, byte[]>(StringComparer.Ordinal)
            {
                { "system/Interface.u", Bytes(41, 1) },
                { "system/NpcName-e.dat", Bytes(75, 2) },
                { "animations/remote-only.ukx", Bytes(21, 3) },
                { "system/Option.ini", Encoding.UTF8.GetBytes("[Options]\r\nLanguage=8\r\n") },
                { "system/L2.log", Bytes(17, 4) },
                { "Screenshots/remote.dat", Bytes(19, 5) }
            };
            byte[] bundle;
            using (var memory = new MemoryStream())
            {
                // For schema 3 the archive is null, which using accepts. leaveOpen keeps the
                // memory stream alive after the archive is disposed, and disposing it first writes
                // the ZIP central directory before ToArray runs.
                using (var archive = schema == 2 ? new ZipArchive(memory, ZipArchiveMode.Create, true, Encoding.UTF8) : null)
                {
                    foreach (var item in remoteFiles)
                    {
                        var record = new UpdateFileRecord { Path = item.Key, Size = item.Value.LongLength, Sha256 = HashUtil.ComputeSha256(item.Value) };
                        if (archive == null)
                        {
                            // Offset is the stream position before writing, so a 41-byte file
                            // written first covers 0–40 and the next file starts at 41.
                            record.Chunks.Add(new UpdateChunkRecord { Bundle = fixture.OldBundle, Offset = memory.Position, Size = item.Value.LongLength });
                            memory.Write(item.Value, 0, item.Value.Length);
                        }
                        else
                        {
                            // ZIP entries sit under files/ plus the published path, and each
                            // record's chunk names that entry.
                            var entry = "files/" + item.Key;
                            using (var stream = archive.CreateEntry(entry, CompressionLevel.Optimal).Open()) stream.Write(item.Value, 0, item.Value.Length);
                            record.Chunks.Add(new UpdateChunkRecord { Bundle = fixture.OldBundle, Entry = entry, Size = item.Value.LongLength });
                        }
                        fixture.Manifest.Files.Add(record);
                    }
                }
                bundle = memory.ToArray();
            }
            // Only schema 2 writes the bundle to disk, outside the client folder, so
            // SyncService.IndexBundle can compute the ZipIndex stored in the manifest.
            if (schema == 2)
            {
                var bundlePath = Path.Combine(folder, fixture.OldBundle);
                File.WriteAllBytes(bundlePath, bundle);
                fixture.Manifest.ZipIndex = new Dictionary<string, Dictionary<string, ZipLocation>> { { fixture.OldBundle, SyncService.IndexBundle(bundlePath, CancellationToken.None) } };
            }
            // The seeded bundle is listed as asset 1 but has no bytes in Payloads, so a publish
            // that tried to download it would fail.
            fixture.Release.assets.Add(new GitHubAsset { id = 1, name = fixture.OldBundle, size = bundle.LongLength, browser_download_url = "https://github.com/fixture/changed/releases/download/client-latest/" + fixture.OldBundle });
            // Seeded manifest asset with id 2; the Handler serves fixture.Manifest for exactly
            // this URL.
            fixture.ManifestAsset = new GitHubAsset { id = 2, name = "manifest-20200101-000000-fixture.json", browser_download_url = "https://github.com/fixture/changed/releases/download/client-latest/manifest-20200101-000000-fixture.json" };
            fixture.Release.assets.Add(fixture.ManifestAsset);
            // Same bytes as the remote, an hour before the manifest time.
            Put(fixture, "system/Interface.u", remoteFiles["system/Interface.u"], fixture.Generated.AddHours(-1));
            // Same 75-byte size as the remote, different seed and an hour after the manifest time,
            // so it counts as changed.
            Put(fixture, "system/NpcName-e.dat", Bytes(75, 7), fixture.Generated.AddHours(1));
            // Exists only locally, so it counts as new.
            Put(fixture, "textures/new.utx", Bytes(97, 8), fixture.Generated.AddHours(-1));
            // Different bytes from the remote, but the checks expect it to be dropped from the
            // manifest and left untouched.
            Put(fixture, "system/L2.log", Bytes(17, 9), fixture.Generated.AddHours(1));
            // Lies under the excluded Screenshots directory.
            Put(fixture, "Screenshots/remote.dat", Bytes(19, 10), fixture.Generated.AddHours(1));
            ManifestValidator.Validate(fixture.Manifest);
            return fixture;
        }

        /// <summary>
        /// Fixed seed yields the same bytes each call, so equal count and seed mean equal content
        /// and equal hash.
        /// </summary>
        private static byte[] Bytes(int count, int seed) { var bytes = new byte[count]; new Random(seed).NextBytes(bytes); return bytes; }
        /// <summary>
        /// Writes the file, stamps its UTC write time, and records the bytes in Local as the
        /// expected content from now on.
        /// </summary>
        private static void Put(Fixture fixture, string path, byte[] bytes, DateTime timestamp)
        {
            var full = fixture.Full(path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllBytes(full, bytes);
            // Set after writing, because writing would otherwise reset the time the scan compares.
            File.SetLastWriteTimeUtc(full, timestamp);
            fixture.Local[path] = bytes;
        }
        /// <summary>
        /// Every GitHubReleaseClient the service creates goes through the given fake Handler.
        /// </summary>
        private static SyncService Service(Handler handler)
        {
            return new SyncService(null, BundleTarget, () => new GitHubReleaseClient(handler, false));
        }
        /// <summary>
        /// Blocks on the changed-file publish. GetAwaiter().GetResult() rethrows the original
        /// exception rather than an AggregateException, which Reject needs for its type checks.
        /// </summary>
        private static SyncResult Publish(Fixture fixture, Handler handler, Func<int, List<string>, Task<bool>> review = null, CancellationToken token = default(CancellationToken))
        {
            return Service(handler).SyncChangedAsync(fixture.Config, "fixture-token", token, review).GetAwaiter().GetResult();
        }
        /// <summary>
        /// Opens the file exclusively. Tests hold it to show a publish does not read the file, and
        /// the negative cases expect an IOException when it must.
        /// </summary>
        private static FileStream Lock(Fixture fixture, string path) { return new FileStream(fixture.Full(path), FileMode.Open, FileAccess.ReadWrite, FileShare.None); }

        /// <summary>
        /// First publish of a fixture, followed by a repeat with no changes and then a publish
        /// after one same-size edit. Each publish gets its own Handler so uploads and request
        /// counts are per publish.
        /// </summary>
        private static void CheckPublish(Fixture fixture, Action<bool, string> assert)
        {
            var label = "changed schema " + fixture.Manifest.SchemaVersion + ": ";
            var oldManifest = fixture.Manifest;
            var oldManifestId = fixture.ManifestAsset.id;
            var handler = new Handler(fixture);
            // Set to -1 so an unfired review callback fails the assertion.
            int reviewed = -1;
            int removals = -1;
            SyncResult result;
            // Holding these locks proves the unchanged Interface.u is trusted from its timestamp,
            // and that the excluded log and screenshot are never read.
            using (Lock(fixture, "system/Interface.u"))
            using (Lock(fixture, "system/L2.log"))
            using (Lock(fixture, "Screenshots/remote.dat"))
                result = Publish(fixture, handler, (changed, deleted) => { reviewed = changed; removals = deleted.Count; return Task.FromResult(true); }, CancellationToken.None);
            // Only NpcName-e.dat and textures/new.utx should reach review; with DeleteMissingFiles
            // false no removals are offered.
            assert(reviewed == 2 && removals == 0 && result.ChangedFiles == 2 && result.DeletedFiles == 0,
                label + "legacy timestamp bootstrap skips exclusive-locked unchanged file and reviews only changed/new files");
            // Exactly four GETs in total, with the staged index downloaded before its rename to
            // release-index.json.
            assert(handler.Requests.Count(r => r.StartsWith("GET ", StringComparison.Ordinal)) == 4 && handler.Requests.IndexOf("GET staged index") < handler.Requests.IndexOf("PATCH release-index.json"), label + "downloads release/manifest, refreshes metadata and verifies the complete staged index before promotion without downloading old payloads");
            var records = ManifestValidator.ToPathMap(fixture.Manifest);
            // Expects the five managed paths: the missing remote-only file and INI stay, while the
            // log and screenshot are gone.
            assert(records.Keys.OrderBy(p => p, StringComparer.Ordinal).SequenceEqual(new[] { "system/Interface.u", "system/NpcName-e.dat", "animations/remote-only.ukx", "textures/new.utx", "system/Option.ini" }.OrderBy(p => p, StringComparer.Ordinal)), label + "manifest retains missing managed files and INI defaults while dropping explicitly excluded entries");
            // Manifest metadata must carry over unchanged from the seeded manifest.
            assert(fixture.Manifest.SchemaVersion == oldManifest.SchemaVersion && fixture.Manifest.Source == oldManifest.Source &&
                fixture.Manifest.PreserveIni && fixture.Manifest.IgnoredDirectories.SequenceEqual(oldManifest.IgnoredDirectories) &&
                fixture.Manifest.DeletedFiles.SequenceEqual(oldManifest.DeletedFiles), label + "schema, source, INI policy, excluded directories and prior deletion list survive");
            // A LastWriteUtcTicks of 0 counts as compatible; otherwise it must equal the local
            // file's write time.
            assert(oldManifest.Files.Where(f => f.Path == "system/Interface.u" || f.Path == "animations/remote-only.ukx").All(f => SamePayloadRecord(f, records[f.Path])) &&
                (records["system/Interface.u"].LastWriteUtcTicks == 0 || records["system/Interface.u"].LastWriteUtcTicks == File.GetLastWriteTimeUtc(fixture.Full("system/Interface.u")).Ticks), label + "unchanged and eligible absent records retain exact payload references and compatible timestamps");
            // Total package size must be 75 + 97 = 172 bytes, the two changed or new files.
            AssertPayload(fixture, handler, new[] { "system/NpcName-e.dat", "textures/new.utx" }, assert, label);
            var manifestUpload = handler.Uploads.Single(u => AppPaths.IsManifestAssetName(u.Name));
            // The manifest is the second-to-last upload and release-index.json the last, with no
            // deletes and the old manifest and bundle still listed.
            assert(handler.Uploads[handler.Uploads.Count - 2] == manifestUpload && handler.Uploads.Last().Name == "release-index.json" && handler.Deleted.Count == 0 && fixture.Release.assets.Any(a => a.id == oldManifestId) && fixture.Release.assets.Any(a => a.name == fixture.OldBundle),
                label + "manifest commits after packages, the public index follows, and previous manifests and bundles remain available");
            // Compares against Local to show the excluded files still hold the bytes Create wrote.
            assert(File.ReadAllBytes(fixture.Full("system/L2.log")).SequenceEqual(fixture.Local["system/L2.log"]) && File.ReadAllBytes(fixture.Full("Screenshots/remote.dat")).SequenceEqual(fixture.Local["Screenshots/remote.dat"]), label + "excluded locked log and directory contents stay untouched");
            // Compared through serialized JSON, so the old bundle's index must survive exactly.
            if (oldManifest.SchemaVersion == 2)
                assert(JsonStore.Serialize(oldManifest.ZipIndex[fixture.OldBundle]) == JsonStore.Serialize(fixture.Manifest.ZipIndex[fixture.OldBundle]), label + "old ZIP index survives together with new bundle indexes");
            // With nothing changed, the locked files must not be opened at all, and the only
            // upload allowed is release-index.json.
            var skipHandler = new Handler(fixture);
            int repeatReviewed = -1;
            using (Lock(fixture, "system/Interface.u"))
            using (Lock(fixture, "system/NpcName-e.dat"))
            using (Lock(fixture, "textures/new.utx"))
                result = Publish(fixture, skipHandler, (changed, deleted) => { repeatReviewed = changed; return Task.FromResult(true); }, CancellationToken.None);
            // WasCurrent must be set, with no changes, review seeing zero, and at most one asset
            // deleted.
            assert(result.WasCurrent && result.ChangedFiles == 0 && repeatReviewed == 0 && skipHandler.Uploads.All(u => u.Name == "release-index.json") && skipHandler.Deleted.Count <= 1,
                label + "fresh cache avoids opening every exclusive-locked included file and only refreshes the public index on repeat");
            // Same 75-byte size with new content and a time ten seconds ahead, so only the
            // write-time change can reveal it.
            Put(fixture, "system/NpcName-e.dat", Bytes(75, 11), DateTime.UtcNow.AddSeconds(10));
            var timestampHandler = new Handler(fixture);
            using (Lock(fixture, "system/Interface.u"))
            using (Lock(fixture, "textures/new.utx"))
                result = Publish(fixture, timestampHandler, null, CancellationToken.None);
            // PayloadSize of 75 shows that only this file was packaged.
            assert(result.ChangedFiles == 1 && ReadPayload(fixture, timestampHandler, "system/NpcName-e.dat").SequenceEqual(fixture.Local["system/NpcName-e.dat"]) && PayloadSize(timestampHandler, fixture.Manifest.SchemaVersion) == 75,
                label + "same-size content change with later mtime invalidates cache and uploads only that file");
        }

        /// <summary>
        /// Validates the current manifest, then requires the packages from this Handler to total
        /// exactly the listed files and to rebuild each one's bytes and SHA-256.
        /// </summary>
        private static void AssertPayload(Fixture fixture, Handler handler, string[] paths, Action<bool, string> assert, string label)
        {
            ManifestValidator.Validate(fixture.Manifest);
            var records = ManifestValidator.ToPathMap(fixture.Manifest);
            // Summing only the listed paths means any packaged unchanged or filtered file pushes
            // the total over.
            assert(PayloadSize(handler, fixture.Manifest.SchemaVersion) == paths.Sum(p => fixture.Local[p].LongLength) &&
                paths.All(p => ReadPayload(fixture, handler, p).SequenceEqual(fixture.Local[p]) && records[p].Sha256 == HashUtil.ComputeSha256(fixture.Local[p])), label + "new package ranges reconstruct changed/new bytes and SHA-256, with no unchanged or filtered payload");
        }
        /// <summary>
        /// Counts payload bytes only in uploads named with the pack- prefix, which leaves out
        /// manifests and the index.
        /// </summary>
        private static long PayloadSize(Handler handler, int schema)
        {
            long size = 0;
            foreach (var upload in handler.Uploads.Where(u => u.Name.StartsWith("pack-", StringComparison.Ordinal)))
            {
                // Schema 3 packages are raw byte bundles, so their length is the payload.
                if (schema == 3) { size += upload.Bytes.LongLength; continue; }
                // For schema 2, Entries.Sum uses each entry's uncompressed Length, so compression
                // does not affect the total.
                using (var stream = new MemoryStream(upload.Bytes, false))
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Read)) size += archive.Entries.Sum(e => e.Length);
            }
            return size;
        }
        /// <summary>
        /// Fields are compared directly, and chunks through their serialized JSON, so chunk order
        /// and every chunk field must match.
        /// </summary>
        private static bool SamePayloadRecord(UpdateFileRecord before, UpdateFileRecord after)
        {
            return before.Path == after.Path && before.Size == after.Size && before.Sha256 == after.Sha256 &&
                before.Bundle == after.Bundle && before.Entry == after.Entry &&
                JsonStore.Serialize(before.Chunks) == JsonStore.Serialize(after.Chunks);
        }
        /// <summary>
        /// Rebuilds a file's bytes by concatenating its chunks in record order. The bundle is
        /// looked up only among this Handler's uploads, so the file must have been packaged by this
        /// publish, otherwise Single throws.
        /// </summary>
        private static byte[] ReadPayload(Fixture fixture, Handler handler, string path)
        {
            var record = ManifestValidator.ToPathMap(fixture.Manifest)[path];
            using (var output = new MemoryStream())
            {
                foreach (var chunk in record.Chunks)
                {
                    // Single also throws if two uploads share a bundle name.
                    var upload = handler.Uploads.Single(u => u.Name == chunk.Bundle);
                    // Schema 3 copies Size bytes from Offset; the int casts assume bundles stay
                    // under 2 GB.
                    if (fixture.Manifest.SchemaVersion == 3) output.Write(upload.Bytes, (int)chunk.Offset, (int)chunk.Size);
                    else using (var stream = new MemoryStream(upload.Bytes, false))
                    using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
                    using (var entry = archive.GetEntry(chunk.Entry).Open()) entry.CopyTo(output);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Hashes every file under the work directory, keyed by relative path, except
        /// publish-last-scan.json; a missing directory gives an empty snapshot.
        /// </summary>
        private static Dictionary<string, string> CacheSnapshot()
        {
            if (!Directory.Exists(AppPaths.WorkDirectory)) return new Dictionary<string, string>();
            // The last-scan file is left out, so writing it during a refused publish does not
            // count as a cache change.
            return Directory.GetFiles(AppPaths.WorkDirectory, "*", SearchOption.AllDirectories)
                .Where(p => !string.Equals(Path.GetFileName(p), "publish-last-scan.json", StringComparison.OrdinalIgnoreCase))
                .ToDictionary(p => PathSafety.MakeRelative(AppPaths.WorkDirectory, p), p => HashUtil.ComputeSha256(p), StringComparer.Ordinal);
        }
        /// <summary>
        /// Equal counts plus every earlier key present with the same hash means no file was added,
        /// removed or rewritten.
        /// </summary>
        private static bool SameCache(Dictionary<string, string> before)
        {
            var after = CacheSnapshot();
            return before.Count == after.Count && before.All(p => after.ContainsKey(p.Key) && after[p.Key] == p.Value);
        }
        /// <summary>
        /// Runs a publish expected to fail with T or a subclass. It then requires no POST, no
        /// DELETE, an unchanged remote manifest and an unchanged cache. Diagnostics are appended to
        /// the check name so a failure reports what actually happened.
        /// </summary>
        private static void Reject<T>(Fixture fixture, Handler handler, Func<SyncResult> action, Action<bool, string> assert, string name) where T : Exception
        {
            // Snapshots are taken before the attempt so any side effect of the failed publish
            // shows up in the comparison.
            var cacheBefore = CacheSnapshot();
            var manifestBefore = JsonStore.Serialize(fixture.Manifest);
            Exception observed = null;
            // Any exception is caught so the state checks still run; type matching happens in the
            // assertion.
            try { action(); }
            catch (Exception ex) { observed = ex; }
            var cacheEqual = SameCache(cacheBefore);
            var remoteEqual = JsonStore.Serialize(fixture.Manifest) == manifestBefore;
            string diagnostics = " [expected=" + typeof(T).FullName + "; actual=" + (observed == null ? "none" : observed.GetType().FullName) + "; POST=" + handler.Uploads.Count + "; DELETE=" + handler.Deleted.Count + "; cacheEqual=" + cacheEqual + "; remoteEqual=" + remoteEqual + "; requests=" + string.Join(" | ", handler.Requests.ToArray()) + "; exception=" + (observed == null ? "none" : observed.ToString()) + "]";
            // Because is T accepts subclasses, a TaskCanceledException also satisfies
            // OperationCanceledException.
            assert(observed is T && handler.Uploads.Count == 0 && handler.Deleted.Count == 0 && cacheEqual && remoteEqual,
                name + " rejects without POST, DELETE, remote mutation or cache poisoning" + diagnostics);
        }
        /// <summary>
        /// Queues one same-size edit and then refuses three publishes. A final retry must still
        /// publish the edit, showing the refusals did not record it as done.
        /// </summary>
        private static void CheckRefusals(Fixture fixture, Action<bool, string> assert)
        {
            // Time twenty seconds ahead, so the write-time check flags it.
            Put(fixture, "system/NpcName-e.dat", Bytes(75, 12), DateTime.UtcNow.AddSeconds(20));
            // Hiding every manifest asset makes the publish fail with InvalidOperationException
            // even though a local cache exists.
            var missing = new Handler(fixture) { OmitManifest = true };
            Reject<InvalidOperationException>(fixture, missing, () => Publish(fixture, missing), assert, "missing initial manifest even with an existing local cache");
            var declined = new Handler(fixture);
            // The review callback returns false, declining the changes.
            Reject<OperationCanceledException>(fixture, declined, () => Publish(fixture, declined, (changed, removed) => Task.FromResult(false)), assert, "declined changed-file review");
            var cancelled = new Handler(fixture);
            // Cancels the token from inside the review callback, so cancellation happens after
            // scanning but before any upload.
            using (var cancellation = new CancellationTokenSource())
                Reject<OperationCanceledException>(fixture, cancelled, () => Publish(fixture, cancelled, (changed, deleted) => { cancellation.Cancel(); return Task.FromResult(true); }, cancellation.Token), assert, "cancellation at review");
            // New Handler, so uploads from this publish alone are checked.
            var retry = new Handler(fixture);
            var result = Publish(fixture, retry);
            assert(result.ChangedFiles == 1 && ReadPayload(fixture, retry, "system/NpcName-e.dat").SequenceEqual(fixture.Local["system/NpcName-e.dat"]),
                "successful retry after refusals still publishes the pending same-size change");
        }
        /// <summary>
        /// Turns on deletion of missing files for the rest of this fixture, then publishes with the
        /// included files locked. Only remote-only.ukx should be removed, through a manifest and
        /// index upload with no package.
        /// </summary>
        private static void CheckDeletion(Fixture fixture, Action<bool, string> assert)
        {
            // Stays on for later checks on this fixture, including the backdated full scan.
            fixture.Config.DeleteMissingFiles = true;
            var handler = new Handler(fixture);
            List<string> reviewed = null;
            SyncResult result;
            using (Lock(fixture, "system/Interface.u"))
            using (Lock(fixture, "system/NpcName-e.dat"))
            using (Lock(fixture, "textures/new.utx"))
                result = Publish(fixture, handler, (changed, deleted) => { reviewed = deleted; return Task.FromResult(true); });
            var records = ManifestValidator.ToPathMap(fixture.Manifest);
            // Option.ini is also missing locally but stays managed, and the excluded log and
            // screenshot remain absent from the manifest.
            assert(result.ChangedFiles == 0 && result.DeletedFiles == 1 && reviewed.SequenceEqual(new[] { "animations/remote-only.ukx" }) && !records.ContainsKey("animations/remote-only.ukx") &&
                fixture.Manifest.DeletedFiles.Contains("animations/remote-only.ukx") && records.ContainsKey("system/Option.ini") && !records.ContainsKey("system/L2.log") && !records.ContainsKey("Screenshots/remote.dat") && handler.Uploads.Count == 2 && AppPaths.IsManifestAssetName(handler.Uploads[0].Name) && handler.Uploads[1].Name == "release-index.json",
                "schema " + fixture.Manifest.SchemaVersion + ": deletion-only publish removes the eligible missing file, leaves excluded files unmanaged, and uploads no payload");
        }
        /// <summary>
        /// Rewrites NpcName-e.dat with new same-size bytes and restores its old write time, then
        /// runs a full SyncAsync that must still find the change.
        /// </summary>
        private static void CheckBackdatedFullScan(Fixture fixture, Action<bool, string> assert)
        {
            var original = File.GetLastWriteTimeUtc(fixture.Full("system/NpcName-e.dat"));
            Put(fixture, "system/NpcName-e.dat", Bytes(75, 13), original);
            var handler = new Handler(fixture);
            // Calls SyncAsync, not SyncChangedAsync, and passes no review callback.
            var result = Service(handler).SyncAsync(fixture.Config, "fixture-token", CancellationToken.None, null).GetAwaiter().GetResult();
            assert(result.ChangedFiles == 1 && ReadPayload(fixture, handler, "system/NpcName-e.dat").SequenceEqual(fixture.Local["system/NpcName-e.dat"]),
                "full publication hashes contents and detects a same-size edit with preserved mtime");
        }

        /// <summary>
        /// Renames the seeded bundle to a name carrying a time two hours before the manifest. An
        /// edit dated between the two times must then still be found.
        /// </summary>
        private static void CheckLegacyBundleBaseline(string folder, Action<bool, string> assert)
        {
            var fixture = Create(folder, 3);
            var staleName = fixture.OldBundle;
            // With Generated three hours ago, the bundle name's time is five hours ago and the
            // edit below is three and a half hours ago, after the bundle.
            fixture.OldBundle = "pack-" + fixture.Generated.AddHours(-2).ToString("yyyyMMddHHmmssfff") + "-fixture-001.bin";
            var asset = fixture.Release.assets.Single(a => a.name == staleName);
            asset.name = fixture.OldBundle;
            asset.browser_download_url = "https://github.com/fixture/changed/releases/download/client-latest/" + fixture.OldBundle;
            // Every chunk is repointed so the manifest still refers to the renamed asset.
            foreach (var file in fixture.Manifest.Files) foreach (var chunk in file.Chunks) chunk.Bundle = fixture.OldBundle;
            Put(fixture, "system/NpcName-e.dat", Bytes(75, 14), fixture.Generated.AddMinutes(-30));
            var handler = new Handler(fixture);
            var result = Publish(fixture, handler);
            // Two changes: the edited NpcName-e.dat and the new textures file.
            assert(result.ChangedFiles == 2 && ReadPayload(fixture, handler, "system/NpcName-e.dat").SequenceEqual(fixture.Local["system/NpcName-e.dat"]),
                "legacy bootstrap uses original bundle time so a later partial publication cannot hide an earlier same-size edit");
        }

        /// <summary>
        /// Builds a schema 3 fixture for installed-baseline checks, with a bundle named two hours
        /// before Generated and a Source tying it to this repository, tag and game directory.
        /// Interface.u is rewritten with unchanged bytes thirty minutes before Generated, after the
        /// bundle time.
        /// </summary>
        private static Fixture InstalledFixture(string folder)
        {
            var fixture = Create(folder, 3);
            var staleName = fixture.OldBundle;
            fixture.OldBundle = "pack-" + fixture.Generated.AddHours(-2).ToString("yyyyMMddHHmmssfff") + "-installed-001.bin";
            var asset = fixture.Release.assets.Single(a => a.name == staleName);
            asset.name = fixture.OldBundle;
            asset.browser_download_url = "https://github.com/fixture/changed/releases/download/client-latest/" + fixture.OldBundle;
            foreach (var file in fixture.Manifest.Files) foreach (var chunk in file.Chunks) chunk.Bundle = fixture.OldBundle;
            fixture.Manifest.Source = "fixture/changed/client-latest|systemLocal";
            // Same bytes, so only the newer write time separates it from its package.
            Put(fixture, "system/Interface.u", fixture.Local["system/Interface.u"], fixture.Generated.AddMinutes(-30));
            return fixture;
        }
        /// <summary>
        /// Saves a copy of the current remote manifest as the installed snapshot, optionally under
        /// another Source, and backdates the snapshot file to five minutes before Generated.
        /// </summary>
        private static void SaveInstalled(Fixture fixture, string source = null)
        {
            // The JSON round trip gives a separate copy, so overriding Source or editing the
            // fixture later leaves the other side unchanged.
            var copy = JsonStore.Deserialize<UpdateManifest>(JsonStore.Serialize(fixture.Manifest));
            if (source != null) copy.Source = source;
            AppPaths.EnsureWorkDirectory();
            JsonStore.SaveAtomic(AppPaths.InstalledManifestPath, copy);
            // Set after the atomic save so the snapshot is newer than the file times used here,
            // which lie between thirty and twenty minutes before Generated.
            File.SetLastWriteTimeUtc(AppPaths.InstalledManifestPath, fixture.Generated.AddMinutes(-5));
        }

        /// <summary>
        /// Each scenario uses its own InstalledFixture folder, and locks decide whether the publish
        /// may skip reading a file. Content that can't be vouched for must be hashed, and while
        /// that file is locked the publish must fail with IOException.
        /// </summary>
        private static void CheckInstalledBaseline(string folder, Action<bool, string> assert)
        {
            // Copied fixture: Interface.u is newer than its package and older than the snapshot,
            // so the installed baseline may vouch for it.
            var copied = InstalledFixture(Path.Combine(folder, "copied"));
            SaveInstalled(copied);
            var handler = new Handler(copied);
            SyncResult result;
            using (Lock(copied, "system/Interface.u"))
            using (Lock(copied, "system/L2.log"))
            using (Lock(copied, "Screenshots/remote.dat"))
                result = Publish(copied, handler);
            assert(result.ChangedFiles == 2 && SamePayloadRecord(copied.Manifest.Files.Single(file => file.Path == "system/Interface.u"),
                JsonStore.Deserialize<UpdateManifest>(File.ReadAllText(AppPaths.InstalledManifestPath)).Files.Single(file => file.Path == "system/Interface.u")),
                "installed baseline trusts matching source/hash/size for an exclusively locked copied file newer than its package and older than the snapshot");
            // New same-size bytes one minute later than before, so the scan cache's recorded time
            // no longer matches.
            Put(copied, "system/Interface.u", Bytes(41, 30), copied.Generated.AddMinutes(-29));
            var mismatch = new Handler(copied);
            // Locked while mismatched, the publish must fail rather than trust the older installed
            // snapshot.
            using (Lock(copied, "system/Interface.u"))
                Reject<IOException>(copied, mismatch, () => Publish(copied, mismatch), assert, "known scan-cache mtime mismatch cannot fall back to an older installed baseline");
            // Unlocked, the same mismatch is hashed and published as a single change.
            handler = new Handler(copied);
            result = Publish(copied, handler);
            assert(result.ChangedFiles == 1 && ReadPayload(copied, handler, "system/Interface.u").SequenceEqual(copied.Local["system/Interface.u"]),
                "unlocking a known-cache mismatch hashes and publishes the changed bytes");
            // SyncAsync with the file locked must fail, showing full publication reads every
            // included file.
            var full = new Handler(copied);
            using (Lock(copied, "system/Interface.u"))
                Reject<IOException>(copied, full, () => Service(full).SyncAsync(copied.Config, "fixture-token", CancellationToken.None, null).GetAwaiter().GetResult(), assert, "full publication never skips content reads using the installed baseline or scan cache");

            // INI defaults are the protected exception even when an older
            // snapshot already contains their record.
            var ini = InstalledFixture(Path.Combine(folder, "protected-ini"));
            // Same length as the remote Option.ini, so size alone cannot tell them apart.
            var changedIni = Encoding.UTF8.GetBytes("[Options]\r\nLanguage=9\r\n");
            // Written before the snapshot is saved, so the snapshot still holds the old remote
            // record.
            Put(ini, "system/Option.ini", changedIni, ini.Generated.AddMinutes(-20));
            SaveInstalled(ini);
            var iniHandler = new Handler(ini);
            result = Publish(ini, iniHandler);
            assert(result.ChangedFiles == 3 && ini.Manifest.Files.Any(file => file.Path == "system/Option.ini") &&
                File.ReadAllBytes(ini.Full("system/Option.ini")).SequenceEqual(changedIni),
                "INI default is hashed and published even when the installed baseline contains its old record, without changing local settings");
            var includedIni = InstalledFixture(Path.Combine(folder, "included-ini"));
            Put(includedIni, "system/Option.ini", changedIni, includedIni.Generated.AddMinutes(-20));
            SaveInstalled(includedIni);
            // With INI protection off, the changed INI must be packaged with its new bytes.
            includedIni.Config.PreserveIni = false;
            var includedIniHandler = new Handler(includedIni);
            result = Publish(includedIni, includedIniHandler);
            assert(result.ChangedFiles == 3 && ReadPayload(includedIni, includedIniHandler, "system/Option.ini").SequenceEqual(changedIni),
                "unchecking INI protection hashes a previously protected INI instead of trusting its installed-baseline remote hash");

            // A file that was previously outside the configured scope cannot
            // be verified from the installed snapshot.
            var previouslyIgnored = InstalledFixture(Path.Combine(folder, "previously-ignored"));
            // 19 bytes like the remote screenshot, but with different content.
            Put(previouslyIgnored, "Screenshots/remote.dat", Bytes(19, 31), previouslyIgnored.Generated.AddMinutes(-20));
            SaveInstalled(previouslyIgnored);
            // Clearing the exclusion brings the Screenshots folder into scope for this fixture
            // only.
            previouslyIgnored.Config.ExcludedDirectories = "";
            var includedHandler = new Handler(previouslyIgnored);
            result = Publish(previouslyIgnored, includedHandler);
            assert(result.ChangedFiles == 3 && ReadPayload(previouslyIgnored, includedHandler, "Screenshots/remote.dat").SequenceEqual(previouslyIgnored.Local["Screenshots/remote.dat"]),
                "a newly included file previously ignored by the installed snapshot must be hashed");

            // Malformed or unrelated snapshots cannot seed a baseline from
            // timestamps alone.
            var wrongSource = InstalledFixture(Path.Combine(folder, "wrong-source"));
            // The snapshot's Source names another repository, so the locked Interface.u must be
            // read and the publish fails.
            SaveInstalled(wrongSource, "fixture/other/client-latest|systemLocal");
            var sourceHandler = new Handler(wrongSource);
            using (Lock(wrongSource, "system/Interface.u"))
                Reject<IOException>(wrongSource, sourceHandler, () => Publish(wrongSource, sourceHandler), assert, "installed snapshot from another repository is not trusted");
            var wrongHash = InstalledFixture(Path.Combine(folder, "wrong-hash"));
            SaveInstalled(wrongHash);
            // Changed after the snapshot was saved, so only the current remote record's hash
            // differs from the snapshot.
            wrongHash.Manifest.Files.Single(file => file.Path == "system/Interface.u").Sha256 = HashUtil.ComputeSha256(Bytes(41, 32));
            var wrongHashHandler = new Handler(wrongHash);
            using (Lock(wrongHash, "system/Interface.u"))
                Reject<IOException>(wrongHash, wrongHashHandler, () => Publish(wrongHash, wrongHashHandler), assert, "installed snapshot SHA different from the current remote record is not trusted");
        }
    }
}
