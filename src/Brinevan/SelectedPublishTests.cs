using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AlveBex;

namespace Brinevan
{
    internal static class SelectedPublishTests
    {
        /// <summary>
        /// Id is filled in only after the fake asset is built, because the id comes from
        /// Uploads.Count after this upload is added.
        /// </summary>
        private sealed class Upload { internal long Id; internal string Name; internal byte[] Bytes; }

        /// <summary>
        /// State shared by Create, Handler and the checks; Release.assets is changed in place by
        /// the handler's POST, PATCH and DELETE branches, so later requests see earlier uploads.
        /// </summary>
        private sealed class Fixture
        {
            internal string Root;
            /// <summary>
            /// OldBundle names the previously published package; PoisonPath is a local file that
            /// exists remotely too but is never selected.
            /// </summary>
            internal string OldBundle, PoisonPath;
            internal byte[] PoisonBytes, BundleBytes;
            internal UpdateManifest Manifest;
            internal GitHubAsset BundleAsset, ManifestAsset;
            internal readonly List<string> Selected = new List<string>();
            /// <summary>
            /// Keyed by forward-slash relative path with ordinal comparison, matching the record
            /// paths in the manifest.
            /// </summary>
            internal readonly Dictionary<string, byte[]> Expected = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            /// <summary>
            /// Id 73 must match the upload path the POST branch accepts.
            /// </summary>
            internal readonly GitHubRelease Release = new GitHubRelease { id = 73, tag_name = "client-latest" };
            /// <summary>
            /// Asset id to posted bytes, so the staged index GET returns exactly what was uploaded.
            /// </summary>
            internal readonly Dictionary<long, byte[]> Payloads = new Dictionary<long, byte[]>();
            /// <summary>
            /// DeleteMissingFiles is on to show selected publishing still deletes nothing;
            /// PreserveIni and ExcludedDirectories differ from the old manifest's values so the
            /// checks can tell which settings win.
            /// </summary>
            internal UpdaterConfig Config = new UpdaterConfig { Repository = "fixture/selected", DeleteMissingFiles = true,
                PreserveIni = true, ExcludedDirectories = "local-only-exclusion" };
        }

        /// <summary>
        /// Routes each request by method, host and path; anything unmatched throws, so an
        /// unexpected call fails the test instead of passing silently.
        /// </summary>
        private sealed class Handler : HttpMessageHandler
        {
            private readonly Fixture fixture;
            /// <summary>
            /// These flags hide assets only from the release listing; the fixture itself still
            /// holds them.
            /// </summary>
            internal bool OmitManifest, OmitOldBundle;
            internal readonly List<Upload> Uploads = new List<Upload>();
            internal readonly List<long> Deleted = new List<long>();
            /// <summary>
            /// Short labels in call order, used by the ordering assertions.
            /// </summary>
            internal readonly List<string> Requests = new List<string>();
            internal Handler(Fixture fixture) { this.fixture = fixture; }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            {
                token.ThrowIfCancellationRequested();
                string method = request.Method.Method;
                if (method == "GET" && request.RequestUri.Host == "api.github.com" &&
                    request.RequestUri.AbsolutePath == "/repos/fixture/selected/releases/tags/client-latest")
                {
                    Requests.Add("GET release");
                    // Serialising and deserialising gives a copy, so the Omit flags remove assets
                    // from the response without changing fixture.Release.
                    GitHubRelease release = JsonStore.Deserialize<GitHubRelease>(
                        JsonStore.Serialize(fixture.Release));
                    if (OmitManifest) release.assets.RemoveAll(a => AppPaths.IsManifestAssetName(a.name));
                    if (OmitOldBundle) release.assets.RemoveAll(a => a.name == fixture.OldBundle);
                    return Json(HttpStatusCode.OK, release);
                }
                // The manifest and bundle URLs are on github.com as well, so these exact-URL
                // branches must come before the generic github.com branch below.
                if (method == "GET" && request.RequestUri.AbsoluteUri == fixture.ManifestAsset.browser_download_url)
                {
                    Requests.Add("GET manifest");
                    return Json(HttpStatusCode.OK, fixture.Manifest);
                }
                if (method == "GET" && request.RequestUri.AbsoluteUri == fixture.BundleAsset.browser_download_url)
                {
                    // The old bundle is served only while it is still in the release; once deleted
                    // it answers 404.
                    if (!fixture.Release.assets.Any(a => a.id == fixture.BundleAsset.id))
                        return new HttpResponseMessage(HttpStatusCode.NotFound);
                    // Expects one closed byte range; a request without a Range header throws here.
                    // For bytes=10-19, start is 10, last is 19 and ten bytes are returned.
                    RangeItemHeaderValue range = request.Headers.Range.Ranges.Single();
                    long start = range.From.Value, last = range.To.Value;
                    Requests.Add("GET old package " + start);
                    HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.PartialContent)
                    {
                        Content = new ByteArrayContent(fixture.BundleBytes, (int)start, (int)(last - start + 1))
                    };
                    // Reports the whole bundle length as the Content-Range total.
                    response.Content.Headers.ContentRange = new ContentRangeHeaderValue(start, last, fixture.BundleBytes.LongLength);
                    return response;
                }
                if (method == "GET" && request.RequestUri.Host == "github.com")
                {
                    // Single fails unless exactly one asset has this download URL.
                    GitHubAsset asset = fixture.Release.assets.Single(a =>
                        a.browser_download_url == request.RequestUri.AbsoluteUri);
                    // The staged index must be fetched whole, so a ranged request here fails the
                    // test.
                    if (request.Headers.Range != null) throw new InvalidOperationException("Index verification must download the complete staged asset.");
                    Requests.Add("GET staged index");
                    return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(fixture.Payloads[asset.id]) };
                }
                if (method == "POST" && request.RequestUri.Host == "uploads.github.com" &&
                    request.RequestUri.AbsolutePath == "/repos/fixture/selected/releases/73/assets")
                {
                    // Takes the one name= query part; Substring(5) drops the "name=" prefix before
                    // unescaping.
                    string nameArg = request.RequestUri.Query.TrimStart('?').Split('&').Single(part => part.StartsWith("name=", StringComparison.Ordinal));
                    string name = Uri.UnescapeDataString(nameArg.Substring(5));
                    byte[] bytes = await request.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                    Requests.Add("POST " + name);
                    Uploads.Add(new Upload { Name = name, Bytes = bytes });
                    // Ids start at 101 and rise with each upload, so they never clash with the
                    // fixture's assets 1 and 2; the third upload gets 103.
                    GitHubAsset asset = new GitHubAsset { id = 100 + Uploads.Count, name = name, size = bytes.LongLength,
                        browser_download_url = "https://github.com/fixture/selected/releases/download/client-latest/" + Uri.EscapeDataString(name) };
                    // Last() is the Upload added just above.
                    Uploads.Last().Id = asset.id;
                    fixture.Payloads.Add(asset.id, bytes);
                    fixture.Release.assets.Add(asset);
                    return Json(HttpStatusCode.Created, asset);
                }
                if (method == "PATCH" && request.RequestUri.Host == "api.github.com" &&
                    request.RequestUri.AbsolutePath.StartsWith("/repos/fixture/selected/releases/assets/", StringComparison.Ordinal))
                {
                    // The final path segment is the asset id.
                    long id = long.Parse(request.RequestUri.Segments.Last());
                    string name = JsonStore.Deserialize<GitHubAsset>(
                        await request.Content.ReadAsStringAsync().ConfigureAwait(false)).name;
                    GitHubAsset asset = fixture.Release.assets.Single(a => a.id == id);
                    // A rename to a name another asset already uses returns 422 and leaves the
                    // asset unchanged.
                    if (fixture.Release.assets.Any(a => a.id != id && a.name == name))
                        return Json((HttpStatusCode)422, new { message = "duplicate name" });
                    Requests.Add("PATCH " + name);
                    asset.name = name;
                    asset.browser_download_url = "https://github.com/fixture/selected/releases/download/client-latest/" + Uri.EscapeDataString(name);
                    Upload upload = Uploads.SingleOrDefault(u => u.Id == id);
                    // Only a rename to release-index.json updates the logged Upload name, which
                    // lets the checks find the index as the last upload; other renames keep the
                    // posted name.
                    if (upload != null && name == "release-index.json") upload.Name = name;
                    return Json(HttpStatusCode.OK, asset);
                }
                if (method == "DELETE" && request.RequestUri.Host == "api.github.com" &&
                    request.RequestUri.AbsolutePath.StartsWith("/repos/fixture/selected/releases/assets/", StringComparison.Ordinal))
                {
                    long id = long.Parse(request.RequestUri.Segments.Last());
                    Requests.Add("DELETE " + id);
                    Deleted.Add(id);
                    fixture.Release.assets.RemoveAll(a => a.id == id);
                    // A 204 reply with empty content.
                    return new HttpResponseMessage(HttpStatusCode.NoContent) { Content = new StringContent("") };
                }
                throw new InvalidOperationException("Unexpected selected-publish fixture request: " + method + " " + request.RequestUri);
            }

            /// <summary>
            /// Wraps a serialised value as a UTF-8 application/json response with the given status.
            /// </summary>
            private static HttpResponseMessage Json(HttpStatusCode status, object value)
            {
                return new HttpResponseMessage(status)
                {
                    Content = new StringContent(JsonStore.Serialize(value), Encoding.UTF8, "application/json")
                };
            }
        }

        /// <summary>
        /// Package size target handed to SyncService. The three selected files total about 15 MiB,
        /// and the publish check expects exactly two new packages from them.
        /// </summary>
        private const long BundleTarget = 8L * 1024 * 1024;

        /// <summary>
        /// Writes the report only when every check passes, because the assert lambda throws on the
        /// first failure; the working folder sits beside the output with a unique name.
        /// </summary>
        internal static void RunStandalone(string output, bool includeClientInstallation = true)
        {
            string folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(output)),
                "p-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            List<string> report = new List<string>();
            Action<bool, string> assert = (ok, name) =>
            {
                if (!ok) throw new Exception("FAIL: " + name);
                report.Add("PASS: " + name);
            };
            if (includeClientInstallation) GitHubTests.Run(folder, assert);
            Run(folder, assert);
            PublishPolicyTests.Run(Path.Combine(folder, "file-policy"), assert);
            File.WriteAllLines(output, report.Concat(new[] { "ALL " + report.Count +
                " LOCAL PUBLISH CHECKS PASSED" }));
        }

        /// <summary>
        /// Runs the publish check for schema 3 and then schema 2; refusals and the six-file case
        /// run only for schema 3, each on a fresh fixture in its own folder.
        /// </summary>
        internal static void Run(string folder, Action<bool, string> assert)
        {
            // AppPaths holds process-wide settings that the service reads, so the originals are
            // saved here and put back in finally.
            string clientRoot = AppPaths.ClientRoot;
            string game = AppPaths.GameDirectory;
            try
            {
                foreach (int schema in new[] { 3, 2 })
                {
                    Fixture fixture = Create(Path.Combine(folder, "schema-" + schema), schema);
                    AppPaths.ClientRoot = fixture.Root;
                    AppPaths.GameDirectory = "system";
                    CheckPublish(fixture, assert);
                    if (schema == 3)
                    {
                        CheckRefusals(Create(Path.Combine(folder, "refusals"), schema), assert);
                        CheckSixDatPublication(Create(Path.Combine(folder, "six-dat"), schema), assert);
                    }
                }
            }
            finally { AppPaths.ClientRoot = clientRoot; AppPaths.GameDirectory = game; }
        }

        /// <summary>
        /// Builds the local client folder and the previous remote release. Schema 3 bundles are raw
        /// concatenated payloads addressed by offset; schema 2 bundles are ZIP archives addressed
        /// by entry name plus a ZipIndex.
        /// </summary>
        private static Fixture Create(string folder, int schema)
        {
            Fixture fixture = new Fixture { Root = Path.Combine(folder, "client"),
                OldBundle = schema == 3 ? "pack-existing.bin" : "pack-existing.zip" };
            Directory.CreateDirectory(fixture.Root);
            AppPaths.ClientRoot = fixture.Root;
            AppPaths.GameDirectory = "system";
            // PreserveIni and IgnoredDirectories differ from Config, so the publish check can
            // prove the current settings replace them while Source and DeletedFiles carry over.
            fixture.Manifest = new UpdateManifest { SchemaVersion = schema,
                Version = "published-before-selection",
                Source = "fixture/remote-client|previous-system",
                PreserveIni = false,
                IgnoredDirectories = new List<string> { "Screenshots", "userdata" },
                DeletedFiles = new List<string> { "obsolete/removeme.dat" } };
            // A fixed seed makes the file contents repeatable between runs.
            Random random = new Random(1043);
            foreach (string path in new[] { "system/Interface.u", "system/NpcName-e.dat", "textures/new-selected.utx" })
            {
                // Sizes are 5242887, 5242906 and 5242925 bytes for the first, second and third
                // file, so no two selected files share a size.
                byte[] bytes = new byte[5 * 1024 * 1024 + fixture.Selected.Count * 19 + 7];
                random.NextBytes(bytes);
                string file = Path.Combine(fixture.Root, path.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllBytes(file, bytes);
                fixture.Selected.Add(file);
                fixture.Expected.Add(path, bytes);
            }
            // This file is also in the remote manifest but never selected; CheckPublish locks it
            // exclusively to prove the service never opens it.
            fixture.PoisonPath = Path.Combine(fixture.Root, "textures", "poison.utx");
            fixture.PoisonBytes = Encoding.UTF8.GetBytes("Unselected local file must not be opened, hashed or uploaded.");
            File.WriteAllBytes(fixture.PoisonPath, fixture.PoisonBytes);

            byte[] oldBundle;
            using (MemoryStream buffer = new MemoryStream())
            {
                // leaveOpen is true so the MemoryStream can still be read after the archive is
                // disposed.
                ZipArchive zip = schema == 2 ? new ZipArchive(buffer, ZipArchiveMode.Create, true, Encoding.UTF8) : null;
                try
                {
                    // Two names overlap the selected files; the other three exist only remotely
                    // and must survive publication unchanged. The selected
                    // textures/new-selected.utx is new to the manifest.
                    foreach (string name in new[] { "system/Interface.u", "system/NpcName-e.dat", "textures/poison.utx", "animations/remote-only.ukx", "system/Localization.ini" })
                    {
                        byte[] payload = Encoding.UTF8.GetBytes("Previously published payload: " + name);
                        UpdateFileRecord record = new UpdateFileRecord { Path = name, Size = payload.LongLength,
                            Sha256 = HashUtil.ComputeSha256(payload) };
                        if (zip == null)
                        {
                            // In schema 3 each chunk's offset is the buffer position before its
                            // payload is appended.
                            record.Chunks.Add(new UpdateChunkRecord { Bundle = fixture.OldBundle,
                                Offset = buffer.Position, Size = payload.LongLength });
                            buffer.Write(payload, 0, payload.Length);
                        }
                        else
                        {
                            string entry = "files/" + name;
                            using (Stream stream = zip.CreateEntry(entry, CompressionLevel.Optimal).Open()) stream.Write(payload, 0, payload.Length);
                            record.Chunks.Add(new UpdateChunkRecord { Bundle = fixture.OldBundle,
                                Entry = entry, Size = payload.LongLength });
                        }
                        fixture.Manifest.Files.Add(record);
                    }
                }
                finally { if (zip != null) zip.Dispose(); }
                // Read only after the ZIP is disposed in finally, so the archive's closing records
                // are already written.
                oldBundle = buffer.ToArray();
            }
            if (schema == 2)
            {
                // The bundle is written to disk because IndexBundle reads from a path; only schema
                // 2 manifests carry a ZipIndex.
                string oldPath = Path.Combine(folder, fixture.OldBundle);
                File.WriteAllBytes(oldPath, oldBundle);
                fixture.Manifest.ZipIndex = new Dictionary<string, Dictionary<string, ZipLocation>>
                {
                    { fixture.OldBundle, SyncService.IndexBundle(oldPath, CancellationToken.None) }
                };
            }
            // Confirms the prepared old manifest is well formed before any check relies on it.
            ManifestValidator.Validate(fixture.Manifest);
            fixture.BundleBytes = oldBundle;
            // Fixed ids 1 and 2 let the checks confirm that these prior assets were never deleted.
            fixture.BundleAsset = new GitHubAsset { id = 1, name = fixture.OldBundle, size = oldBundle.LongLength,
                browser_download_url = "https://github.com/fixture/selected/releases/download/client-latest/" + fixture.OldBundle };
            fixture.ManifestAsset = new GitHubAsset { id = 2, name = "manifest-fixture-old.json",
                browser_download_url = "https://github.com/fixture/selected/releases/download/client-latest/manifest-fixture-old.json" };
            fixture.Release.assets.Add(fixture.BundleAsset);
            fixture.Release.assets.Add(fixture.ManifestAsset);
            return fixture;
        }

        /// <summary>
        /// Each call builds a service whose release client sends all traffic through the given
        /// handler.
        /// </summary>
        private static SyncService Service(Handler handler)
        {
            return new SyncService(null, BundleTarget, () => new GitHubReleaseClient(handler, false));
        }

        /// <summary>
        /// Publishes the three selected files once and then checks the review counts, request
        /// order, upload order, manifest contents, retained assets and the exact bytes of every
        /// rebuilt file.
        /// </summary>
        private static void CheckPublish(Fixture fixture, Action<bool, string> assert)
        {
            Handler handler = new Handler(fixture);
            // The -1 sentinels make the first assertion fail if the review callback never runs.
            int reviewed = -1, removals = -1;
            SyncResult result;
            // FileShare.None keeps the unselected file locked during publishing, so any attempt by
            // the service to open, hash or upload it would fail.
            using (FileStream locked = new FileStream(fixture.PoisonPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                result = Service(handler).SyncSelectedAsync(fixture.Config, "fixture-token", fixture.Selected,
                    CancellationToken.None, (changed, deleted) =>
                    {
                        reviewed = changed;
                        removals = deleted.Count;
                        return Task.FromResult(true);
                    }).GetAwaiter().GetResult();
            }
            string label = "selected schema " + fixture.Manifest.SchemaVersion + ": ";
            assert(reviewed == 3 && removals == 0 && result.ScannedFiles == 3 &&
                result.ChangedFiles == 3 && result.DeletedFiles == 0,
                label + "only the three selected files are scanned and reviewed, despite DeleteMissingFiles=true");
            assert(File.ReadAllBytes(fixture.PoisonPath).SequenceEqual(fixture.PoisonBytes) &&
                !File.Exists(Path.Combine(fixture.Root, "animations", "remote-only.ukx")),
                label + "locked unselected local file and remote-only absent file stay untouched");
            // Exactly four GETs are expected, starting with the release and then the manifest, and
            // the staged index must be downloaded before it is renamed to release-index.json.
            assert(handler.Requests.Count(r => r.StartsWith("GET ", StringComparison.Ordinal)) == 4 &&
                handler.Requests.Take(2).SequenceEqual(new[] { "GET release", "GET manifest" }) &&
                handler.Requests.IndexOf("GET staged index") < handler.Requests.IndexOf("PATCH release-index.json"),
                label + "release metadata and the current manifest are downloaded, then the complete staged public index is verified before promotion");

            // Upload order matters: the manifest must be second to last, after all packages, and
            // the index last.
            List<Upload> manifests = handler.Uploads.Where(u => AppPaths.IsManifestAssetName(u.Name)).ToList();
            assert(manifests.Count == 1 && ReferenceEquals(handler.Uploads[handler.Uploads.Count - 2], manifests[0])
                && handler.Uploads.Last().Name == "release-index.json",
                label + "the full manifest is uploaded after every package and then the public index is committed");
            UpdateManifest manifest = JsonStore.Deserialize<UpdateManifest>(Encoding.UTF8.GetString(manifests[0].Bytes));
            ManifestValidator.Validate(manifest);
            Dictionary<string, UpdateFileRecord> records = ManifestValidator.ToPathMap(manifest);
            // Three selected paths plus the three remote-only records make the six paths expected
            // in the new manifest.
            IEnumerable<string> expectedRecords = fixture.Expected.Keys
                .Concat(new[] { "textures/poison.utx", "animations/remote-only.ukx", "system/Localization.ini" });
            assert(manifest.SchemaVersion == fixture.Manifest.SchemaVersion &&
                records.Keys.OrderBy(p => p, StringComparer.Ordinal).SequenceEqual(expectedRecords.OrderBy(p => p, StringComparer.Ordinal)),
                label + "published manifest contains both replacements, the new file and all unselected remote records");
            assert(manifest.Source == fixture.Manifest.Source &&
                manifest.PreserveIni == fixture.Config.PreserveIni &&
                manifest.IgnoredDirectories.SequenceEqual(new DirectoryFilter(fixture.Config.ExcludedDirectories).Rules) &&
                manifest.ExcludedExtensions.SequenceEqual(new ExtensionFilter(fixture.Config.ExcludedExtensions).Rules) &&
                manifest.DeletedFiles.SequenceEqual(fixture.Manifest.DeletedFiles),
                label + "remote source and safe deletion list remain, while all file filters use the current admin settings");
            // Serialised JSON is compared to check the whole record, including chunk references,
            // not just the path.
            assert(fixture.Manifest.Files.Where(f => !fixture.Expected.ContainsKey(f.Path))
                .All(f => JsonStore.Serialize(records[f.Path]) == JsonStore.Serialize(f)),
                label + "unselected records retain hashes, sizes and original chunk references");

            // New packages are found by their "pack-" prefix; the old bundle shares that prefix,
            // so the check also requires that it was not uploaded again.
            Dictionary<string, Upload> bundles = handler.Uploads.Where(u => u.Name.StartsWith("pack-", StringComparison.Ordinal))
                .ToDictionary(u => u.Name, StringComparer.Ordinal);
            assert(bundles.Count == result.UploadedBundles && bundles.Count == 2 && !bundles.ContainsKey(fixture.OldBundle) &&
                records.Values.Where(f => fixture.Expected.ContainsKey(f.Path))
                .All(f => f.Chunks.All(c => bundles.ContainsKey(c.Bundle))),
                label + "only selected data goes into new packages, including a file split across packages");
            assert(handler.Deleted.Count == 0 &&
                fixture.Release.assets.Any(a => a.id == fixture.ManifestAsset.id) &&
                fixture.Release.assets.Any(a => a.id == fixture.BundleAsset.id),
                label + "previous manifests and shared packages remain available to clients already downloading");
            // Schema 3 packages are raw, so their length is the payload; for schema 2 the
            // uncompressed entry lengths are summed. The expected total is 5242887 + 5242906 +
            // 5242925 = 15728718 bytes.
            long uploadedPayload = 0;
            foreach (Upload bundle in bundles.Values)
            {
                if (manifest.SchemaVersion == 3) uploadedPayload += bundle.Bytes.LongLength;
                else using (MemoryStream stream = new MemoryStream(bundle.Bytes, false))
                using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read))
                    uploadedPayload += zip.Entries.Sum(entry => entry.Length);
            }
            assert(uploadedPayload == fixture.Expected.Values.Sum(bytes => bytes.LongLength),
                label + "new package payload size excludes every unselected file");

            // Rebuilds each selected file from its chunks in order and compares the bytes and
            // SHA-256 with what Create wrote.
            foreach (KeyValuePair<string, byte[]> expected in fixture.Expected)
            {
                UpdateFileRecord record = records[expected.Key];
                using (MemoryStream rebuilt = new MemoryStream())
                {
                    foreach (UpdateChunkRecord chunk in record.Chunks)
                    {
                        byte[] package = bundles[chunk.Bundle].Bytes;
                        if (manifest.SchemaVersion == 3) rebuilt.Write(package, (int)chunk.Offset, (int)chunk.Size);
                        else using (MemoryStream stream = new MemoryStream(package, false))
                        using (ZipArchive bundle = new ZipArchive(stream, ZipArchiveMode.Read))
                        {
                            ZipArchiveEntry entry = bundle.GetEntry(chunk.Entry);
                            using (Stream source = entry.Open()) source.CopyTo(rebuilt);
                            // Decompresses the raw bytes at the indexed offset on its own and
                            // compares them with the entry read through ZipArchive.
                            ZipLocation location = manifest.ZipIndex[chunk.Bundle][chunk.Entry];
                            assert(location.Size == chunk.Size &&
                                IndexedZipBytes(package, location).SequenceEqual(ReadEntry(entry)),
                                label + "ZIP index points to the actual uploaded compressed entry " + chunk.Entry);
                        }
                    }
                    byte[] actual = rebuilt.ToArray();
                    assert(record.Size == expected.Value.LongLength && actual.SequenceEqual(expected.Value) &&
                        HashUtil.ComputeSha256(actual) == record.Sha256,
                        label + "uploaded ranges reconstruct the exact selected file and SHA-256: " + expected.Key);
                }
            }
            // The old bundle's ZIP index must reach the new manifest unchanged next to the new
            // packages' indexes.
            if (manifest.SchemaVersion == 2)
                assert(JsonStore.Serialize(manifest.ZipIndex[fixture.OldBundle]) == JsonStore.Serialize(fixture.Manifest.ZipIndex[fixture.OldBundle]),
                    label + "existing shared ZIP index survives alongside new indexes");
        }

        /// <summary>
        /// Simulates a client that had half-downloaded Localization.ini under the old manifest,
        /// then publishes six new files, then lets that client resume. It uses the schema 3
        /// fixture, because the prefix is cut from the raw bundle by offset.
        /// </summary>
        private static void CheckSixDatPublication(Fixture fixture, Action<bool, string> assert)
        {
            UpdateFileRecord localization = fixture.Manifest.Files.Single(f => f.Path == "system/Localization.ini");
            // A copy of the release as the client saw it before publishing, unaffected by the
            // handler's later changes.
            GitHubRelease detachedRelease = JsonStore.Deserialize<GitHubRelease>(JsonStore.Serialize(fixture.Release));
            GitHubReleaseClient client = new GitHubReleaseClient(new Handler(fixture), false);
            ResumableFiles files = new ResumableFiles(client, detachedRelease, fixture.Manifest.Source,
                fixture.Manifest.ZipIndex, null);
            string directory = files.FileDirectory(localization);
            Directory.CreateDirectory(directory);
            UpdateChunkRecord localizationChunk =
                localization.Chunks.Single();
            // The payload "Previously published payload: system/Localization.ini" is 53 bytes, so
            // 26 are pre-written and 27 remain to be fetched.
            int prefix = (int)(localizationChunk.Size / 2);
            // The half-file is written into the directory ResumableFiles uses for this record, so
            // PrepareAsync finds it as partial progress.
            File.WriteAllBytes(Path.Combine(directory, "0.part"), fixture.BundleBytes.Skip((int)localizationChunk.Offset).Take(prefix).ToArray());

            List<string> selected = new List<string>();
            // Six small new files that overlap no existing manifest path.
            for (int i = 0; i < 6; i++)
            {
                string file = Path.Combine(fixture.Root, "system", "Incremental-" + i + ".dat");
                File.WriteAllText(file, "dat payload " + i);
                selected.Add(file);
            }
            Handler handler = new Handler(fixture);
            SyncResult result = Service(handler).SyncSelectedAsync(fixture.Config, "fixture-token", selected,
                CancellationToken.None, null).GetAwaiter().GetResult();
            Upload manifestUpload = handler.Uploads.Single(u => AppPaths.IsManifestAssetName(u.Name));
            UpdateManifest manifest = JsonStore.Deserialize<UpdateManifest>(Encoding.UTF8.GetString(manifestUpload.Bytes));
            UpdateFileRecord localizationAfter = manifest.Files.Single(f => f.Path == "system/Localization.ini");
            assert(result.ChangedFiles == 6 &&
                JsonStore.Serialize(localizationAfter) == JsonStore.Serialize(fixture.Manifest.Files.Single(f => f.Path == localizationAfter.Path)) &&
                handler.Deleted.Count == 0 &&
                fixture.Release.assets.Any(a => a.id == fixture.ManifestAsset.id) &&
                fixture.Release.assets.Any(a => a.id == fixture.BundleAsset.id),
                "six DAT publication retains absent-local Localization.ini chunks and every previous asset for interrupted clients");
            // The manifest holds the five earlier records plus the six new ones, 11 in all, so the
            // result must report 11 rather than 6.
            assert(PublishResult.From(result).RetainedRelease == manifest.Files.Count && manifest.Files.Count > selected.Count,
                "the publish result counts the files active in the published manifest, not only the selected ones");
            // The public index is the upload renamed to release-index.json.
            PublicReleaseIndex publicIndex = JsonStore.Deserialize<PublicReleaseIndex>(
                Encoding.UTF8.GetString(handler.Uploads.Single(u => u.Name == "release-index.json").Bytes));
            assert(publicIndex.Release.assets.Any(a => a.id == fixture.BundleAsset.id) &&
                publicIndex.Release.assets.Any(a => AppPaths.IsManifestAssetName(a.name) && a.id != fixture.ManifestAsset.id),
                "the public index includes retained INI packages and the newly committed complete manifest");

            try
            {
                long received = 0;
                // The first callback sums the bytes received; since the old bundle is still in the
                // release, only the missing 27 bytes should arrive.
                string prepared = files.PrepareAsync(localization, n => received += n, progress => { }, CancellationToken.None, null)
                    .GetAwaiter().GetResult();
                assert(received == localizationChunk.Size - prefix &&
                    HashUtil.ComputeSha256(prepared) == localization.Sha256,
                    "an already started client resumes only the missing Localization.ini bytes from its old snapshot after six DATs are published");
            }
            finally { client.Dispose(); }
        }

        /// <summary>
        /// Reads the whole decompressed content of one ZIP entry.
        /// </summary>
        private static byte[] ReadEntry(ZipArchiveEntry entry)
        {
            using (MemoryStream buffer = new MemoryStream())
            {
                using (Stream stream = entry.Open()) stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Reads Length bytes from Offset in the package; method 0 is copied as stored, any other
        /// method is inflated with DeflateStream.
        /// </summary>
        private static byte[] IndexedZipBytes(byte[] bytes, ZipLocation location)
        {
            using (MemoryStream compressed = new MemoryStream(bytes, (int)location.Offset, (int)location.Length, false))
            using (MemoryStream output = new MemoryStream())
            {
                if (location.Method == 0) compressed.CopyTo(output);
                else using (DeflateStream stream = new DeflateStream(compressed, CompressionMode.Decompress, true))
                    stream.CopyTo(output);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Four refusal cases, each with its own handler: a hidden old bundle, a hidden manifest, a
        /// declined review and a cancellation during review. Each must throw its expected exception
        /// before any POST or DELETE.
        /// </summary>
        private static void CheckRefusals(Fixture fixture, Action<bool, string> assert)
        {
            // The old bundle still holds unselected records, so removing it from the listing must
            // raise InvalidDataException.
            Handler missingBundle = new Handler(fixture) { OmitOldBundle = true };
            Reject<InvalidDataException>(() => Service(missingBundle).SyncSelectedAsync(fixture.Config, "fixture-token",
                fixture.Selected, CancellationToken.None, null).GetAwaiter().GetResult(),
                missingBundle, assert, "missing unselected shared bundle refuses publication");

            Handler missingManifest = new Handler(fixture) { OmitManifest = true };
            Reject<InvalidOperationException>(() => Service(missingManifest).SyncSelectedAsync(fixture.Config, "fixture-token",
                fixture.Selected, CancellationToken.None, null).GetAwaiter().GetResult(),
                missingManifest, assert, "selected publication requires an initial remote manifest");

            Handler declined = new Handler(fixture);
            // Set only when the review sees three changes and no deletions, so the declined case
            // also checks what was offered for review.
            bool reviewed = false;
            Reject<OperationCanceledException>(() => Service(declined).SyncSelectedAsync(fixture.Config, "fixture-token",
                fixture.Selected, CancellationToken.None, (changed, deleted) =>
                {
                    reviewed = changed == 3 && deleted.Count == 0;
                    return Task.FromResult(false);
                }).GetAwaiter().GetResult(), declined, assert, "declined review refuses publication");
            assert(reviewed, "selected review receives the three changed files and no client deletions");

            Handler cancelled = new Handler(fixture);
            // The token is cancelled inside an approving review callback, so the service must stop
            // after review and before any upload.
            using (CancellationTokenSource stop = new CancellationTokenSource())
                Reject<OperationCanceledException>(() => Service(cancelled).SyncSelectedAsync(fixture.Config, "fixture-token",
                    fixture.Selected, stop.Token, (changed, deleted) => { stop.Cancel(); return Task.FromResult(true); })
                    .GetAwaiter().GetResult(), cancelled, assert, "cancellation after review refuses publication");
        }

        /// <summary>
        /// Catches any exception and requires it to be of type T; an action that returns normally
        /// also fails the check because error stays null.
        /// </summary>
        private static void Reject<T>(Func<SyncResult> action, Handler handler, Action<bool, string> assert, string name) where T : Exception
        {
            Exception error = null;
            try { action(); } catch (Exception exception) { error = exception; }
            assert(error is T, name);
            assert(handler.Uploads.Count == 0 && handler.Deleted.Count == 0,
                name + " without POST or DELETE");
        }
    }
}
