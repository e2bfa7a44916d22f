/*
 * Runs the publish-policy checks against a fake GitHub release server. Each case builds a fresh
 * client folder and an earlier manifest, then publishes it through SyncService in full, changed or
 * selected mode. The published manifest, the uploaded bundles and the server requests are then
 * checked against the configured exclusion rules. The fixture sets the global AppPaths roots, and
 * Run restores them afterwards. Every network call goes through Handler, which changes the
 * fixture's release asset list and payload map, so each sync needs its own fixture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Brinevan
{
    internal static class PublishPolicyTests
    {
        /// <summary>
        /// Reports each outcome through assert as a condition and a message instead of throwing, so
        /// one failed case does not stop the later ones.
        /// </summary>
        internal static void Run(string folder, Action<bool, string> assert)
        {
            // Create overwrites these process-wide paths for every fixture, so the finally block
            // puts the saved values back even if a sync throws.
            string originalRoot = AlveBex.AppPaths.ClientRoot;
            string originalGame = AlveBex.AppPaths.GameDirectory;
            try
            {
                // Covers 2 schemas × 2 PreserveIni values × 3 modes, which is 12 publish checks,
                // each in its own folder named after the combination.
                foreach (int schema in new[] { 3, 2 })
                    foreach (bool preserveIni in new[] { true, false })
                        foreach (string mode in new[] { "full", "changed", "selected" })
                        {
                            // A new fixture is needed each time because a sync adds, renames and
                            // deletes assets on the fixture's release.
                            Fixture fixture = Create(Path.Combine(folder, schema + "-" + preserveIni + "-" + mode), schema, preserveIni);
                            Check(fixture, mode, assert);
                            // The excluded-selection check runs only on schema 3 selected passes,
                            // so once for each PreserveIni value, and it uses its own fixture.
                            if (schema == 3 && mode == "selected")
                                CheckExcludedSelection(Create(Path.Combine(folder, "excluded-" + preserveIni), schema, preserveIni), assert);
                        }
                // The policy-only checks use schema 3 with PreserveIni true for all three modes.
                foreach (string mode in new[] { "full", "changed", "selected" })
                    CheckPolicyOnly(Create(Path.Combine(folder, "policy-only-" + mode), 3, true), mode, assert);
            }
            finally
            {
                AlveBex.AppPaths.ClientRoot = originalRoot;
                AlveBex.AppPaths.GameDirectory = originalGame;
            }
        }

        /// <summary>
        /// Local files that pass the current filters and must appear in every published manifest.
        /// "previous-ignore/included.dat" is listed because the earlier manifest ignored that
        /// directory, and the new manifest must not keep doing so.
        /// </summary>
        private static readonly string[] Allowed =
        {
            "system/allowed.dat",
            "textures/selected.utx",
            "animations/unselected.ukx",
            "previous-ignore/included.dat"
        };
        /// <summary>
        /// INI files that are published as ordinary defaults, unlike the voice profile INIs in
        /// AlwaysExcluded.
        /// </summary>
        private static readonly string[] Ini = { "system/Options.INI", "system/l2voice.ini" };
        /// <summary>
        /// Paths the current configuration must never publish, read or delete. Their casing differs
        /// from the configured rules (".LoG" against ".LOG", "BMP" against ".bmp"), and nested
        /// directories are included, so matching must ignore case and apply to subfolders.
        /// </summary>
        private static readonly string[] AlwaysExcluded =
        {
            "system/l2voice_user.ini",
            "system/l2voice_ui.ini",
            "system/l2voice_ui_24680.ini",
            "profiles/L2VOICE_UI_123.INI",
            "system/runtime.LoG", "system/screenshot.BMP", "system/cache.tmp", "system/backup.bak",
            "system/previous.old", "system/crash.dmp", "Screenshots/shot.dat",
            "Screenshots/nested/shot.dat", "systemLocal/private.dat", "userdata/settings.dat"
        };
        /// <summary>
        /// Deletion directives from the earlier manifest. Check and CheckPolicyOnly expect only
        /// "obsolete/safe.dat" to remain in the new manifest.
        /// </summary>
        private static readonly string[] OldDeleted =
        {
            "obsolete/safe.dat", "system/obsolete.ini", "system/obsolete.LoG",
            "Screenshots/obsolete.dat", "systemLocal/obsolete.dat",
            "profiles/l2voice_user.ini", "profiles/l2voice_ui.ini",
            "system/l2voice_ui_13579.ini"
        };

        /// <summary>
        /// Holds the state of one scenario, shared between the test code and Handler: the client
        /// folder, the earlier manifest, the fake release and the bytes each asset serves.
        /// </summary>
        private sealed class Fixture
        {
            /// <summary>
            /// Root is the client folder. OldBundle is the name of the earlier bundle asset, a raw
            /// .bin for schema 3 and a .zip for schema 2.
            /// </summary>
            internal string Root, OldBundle;
            internal AlveBex.UpdateManifest Manifest;
            internal AlveBex.GitHubAsset ManifestAsset;
            /// <summary>
            /// Turns a manifest-style forward-slash path into a path under Root, for example
            /// "system/allowed.dat" becomes Root\system\allowed.dat on Windows.
            /// </summary>
            internal string Full(string path) { return Path.Combine(Root, path.Replace('/', Path.DirectorySeparatorChar)); }
            /// <summary>
            /// Id 73 must match the upload route that Handler accepts, and the tag must match the
            /// release lookup route.
            /// </summary>
            internal readonly AlveBex.GitHubRelease Release = new AlveBex.GitHubRelease { id = 73, tag_name = "client-latest" };
            /// <summary>
            /// The bytes each local file is expected to hold, used to check bundle contents and to
            /// confirm that publishing never rewrote a local file.
            /// </summary>
            internal readonly Dictionary<string, byte[]> Local = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            /// <summary>
            /// Asset id to the bytes served on download. The earlier bundle (id 1) and manifest (id
            /// 2) are not stored here, so only uploaded assets can be fetched through the
            /// staged-index route.
            /// </summary>
            internal readonly Dictionary<long, byte[]> Payloads = new Dictionary<long, byte[]>();
            /// <summary>
            /// Full paths passed to SyncSelectedAsync.
            /// </summary>
            internal readonly List<string> Selection = new List<string>();
            /// <summary>
            /// Extension rules are written with and without a leading dot and in mixed case, so the
            /// filter's normalization is exercised.
            /// </summary>
            internal readonly AlveBex.UpdaterConfig Config = new AlveBex.UpdaterConfig
            { Repository = "fixture/policy", DeleteMissingFiles = true, ExcludedExtensions = ".LOG, tmp, .bak, .old, .dmp, .bmp", ExcludedDirectories = "Screenshots,systemLocal,userdata" };
        }

        /// <summary>
        /// One captured upload. Id is filled in after the asset is created, and Name follows a
        /// PATCH rename only for release-index.json.
        /// </summary>
        private sealed class Upload
        {
            internal long Id;
            internal string Name;
            internal byte[] Bytes;
        }

        /// <summary>
        /// A fake GitHub REST and upload server. Each supported route reads or changes the fixture,
        /// and any other request throws, so an unexpected call fails the sync.
        /// </summary>
        private sealed class Handler : HttpMessageHandler
        {
            internal readonly List<Upload> Uploads = new List<Upload>();
            /// <summary>
            /// Records only the staged-index downloads and PATCH renames, so tests can assert their
            /// exact order and count.
            /// </summary>
            internal readonly List<string> Requests = new List<string>();
            private readonly Fixture fixture;
            internal Handler(Fixture fixture) { this.fixture = fixture; }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            {
                token.ThrowIfCancellationRequested();
                // Returns the fake release with its current asset list, which includes earlier
                // uploads from the same sync.
                if (request.Method == HttpMethod.Get && request.RequestUri.Host == "api.github.com" && request.RequestUri.AbsolutePath == "/repos/fixture/policy/releases/tags/client-latest")
                    return Json(HttpStatusCode.OK, fixture.Release);
                // The earlier manifest's URL is also on github.com, so this route must be tested
                // before the generic download route. Otherwise the download would be looked up in
                // Payloads, where id 2 is not stored.
                if (request.Method == HttpMethod.Get && request.RequestUri.AbsoluteUri == fixture.ManifestAsset.browser_download_url)
                    return Json(HttpStatusCode.OK, fixture.Manifest);
                // Serves any other release asset download from Payloads. Single throws if the URL
                // matches no asset or more than one.
                if (request.Method == HttpMethod.Get && request.RequestUri.Host == "github.com")
                {
                    AlveBex.GitHubAsset asset = fixture.Release.assets.Single(a => a.browser_download_url == request.RequestUri.AbsoluteUri);
                    // The complete staged index must be checked before the shared pointer is promoted.
                    // A Range request here could accept a valid interior JSON token from a corrupt file.
                    if (request.Headers.Range != null) throw new InvalidOperationException("Index verification must download the complete staged asset.");
                    Requests.Add("GET staged index");
                    // Returns the whole asset body, so the sync can only confirm the index by
                    // parsing all of it.
                    return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(fixture.Payloads[asset.id]) };
                }
                // Upload route for release 73. The asset name comes from the "name=" query
                // parameter, and the body is stored as the new asset's payload.
                if (request.Method == HttpMethod.Post && request.RequestUri.Host == "uploads.github.com" && request.RequestUri.AbsolutePath == "/repos/fixture/policy/releases/73/assets")
                {
                    string[] parts = request.RequestUri.Query.TrimStart('?').Split('&');
                    string name = Uri.UnescapeDataString(parts.Single(part => part.StartsWith("name=", StringComparison.Ordinal)).Substring(5));
                    byte[] bytes = await request.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                    // The record is added before the asset is built, so Uploads.Count already
                    // counts this upload: the first upload gets id 101, the second 102.
                    Uploads.Add(new Upload { Name = name, Bytes = bytes });
                    AlveBex.GitHubAsset asset = new AlveBex.GitHubAsset
                    {
                        id = 100 + Uploads.Count,
                        name = name,
                        size = bytes.LongLength,
                        browser_download_url = "https://github.com/fixture/policy/releases/download/client-latest/" + Uri.EscapeDataString(name)
                    };
                    // Links the captured upload to its server id so a later PATCH can find and
                    // rename it.
                    Uploads.Last().Id = asset.id;
                    fixture.Payloads.Add(asset.id, bytes);
                    fixture.Release.assets.Add(asset);
                    return Json(HttpStatusCode.Created, asset);
                }
                // The rename route. The new name is read from the JSON body, and the asset's
                // download URL is rebuilt to match it.
                if (request.Method.Method == "PATCH" && request.RequestUri.Host == "api.github.com" && request.RequestUri.AbsolutePath.StartsWith("/repos/fixture/policy/releases/assets/", StringComparison.Ordinal))
                {
                    long id = long.Parse(request.RequestUri.Segments.Last());
                    string name = AlveBex.JsonStore.Deserialize<AlveBex.GitHubAsset>(await request.Content.ReadAsStringAsync().ConfigureAwait(false)).name;
                    AlveBex.GitHubAsset asset = fixture.Release.assets.Single(a => a.id == id);
                    // Matches GitHub's rule that asset names are unique within a release. A rename
                    // onto a name another asset holds gets 422, so the sync has to remove or avoid
                    // the clash.
                    if (fixture.Release.assets.Any(a => a.id != id && a.name == name))
                        return Json((HttpStatusCode)422, new { message = "duplicate name" });
                    Requests.Add("PATCH " + name);
                    asset.name = name;
                    asset.browser_download_url = "https://github.com/fixture/policy/releases/download/client-latest/" + Uri.EscapeDataString(name);
                    Upload upload = Uploads.SingleOrDefault(u => u.Id == id);
                    // Only the promotion to release-index.json is copied onto the captured upload,
                    // which lets CheckPolicyOnly find it by that name.
                    if (upload != null && name == "release-index.json") upload.Name = name;
                    return Json(HttpStatusCode.OK, asset);
                }
                // Deletes only remove the asset from the release. Payloads and Uploads keep the
                // bytes, so Reconstruct can still read deleted bundles.
                if (request.Method == HttpMethod.Delete && request.RequestUri.Host == "api.github.com" && request.RequestUri.AbsolutePath.StartsWith("/repos/fixture/policy/releases/assets/", StringComparison.Ordinal))
                {
                    long id = long.Parse(request.RequestUri.Segments.Last());
                    fixture.Release.assets.RemoveAll(a => a.id == id);
                    return new HttpResponseMessage(HttpStatusCode.NoContent) { Content = new StringContent("") };
                }
                // Any route not handled above fails the sync instead of being answered silently.
                throw new InvalidOperationException("Unexpected policy fixture request: " + request.Method + " " + request.RequestUri);
            }

            /// <summary>
            /// Serializes the response with the same JsonStore the client uses to parse it.
            /// </summary>
            private static HttpResponseMessage Json(HttpStatusCode status, object value)
            { return new HttpResponseMessage(status) { Content = new StringContent(AlveBex.JsonStore.Serialize(value), Encoding.UTF8, "application/json") }; }
        }

        /// <summary>
        /// Writes the local client files, builds an earlier manifest whose file records all differ
        /// from the local bytes, and attaches the earlier bundle and manifest assets to the fake
        /// release.
        /// </summary>
        private static Fixture Create(string folder, int schema, bool preserveIni)
        {
            // The client files live in a "client" subfolder, so the schema 2 bundle written next
            // to it is never part of the published tree.
            Fixture f = new Fixture { Root = Path.Combine(folder, "client"), OldBundle = schema == 3 ? "pack-before.bin" : "pack-before.zip" };
            Directory.CreateDirectory(f.Root);
            // These process-wide settings are restored by Run.
            AlveBex.AppPaths.ClientRoot = f.Root;
            AlveBex.AppPaths.GameDirectory = "system";
            f.Config.PreserveIni = preserveIni;
            // The earlier manifest sets PreserveIni to the opposite of the config and ignores
            // "previous-ignore". Check expects the new manifest to have PreserveIni true and to
            // use only the current filter rules.
            f.Manifest = new AlveBex.UpdateManifest
            {
                SchemaVersion = schema,
                Version = "before-policy",
                Source = "fixture/source",
                GeneratedUtc = DateTime.UtcNow.AddHours(-3).ToString("o"),
                PreserveIni = !preserveIni,
                IgnoredDirectories = new List<string> { "previous-ignore" },
                DeletedFiles = new List<string>(OldDeleted)
            };
            // Every known path, excluded ones included, exists on disk, so exclusion must come
            // from the policy and not from a file being absent.
            foreach (string path in Allowed.Concat(Ini).Concat(AlwaysExcluded).ToArray())
            {
                // The "LOCAL" prefix makes every local file differ from its "OLD REMOTE" record,
                // so each eligible file counts as changed.
                byte[] bytes = Encoding.UTF8.GetBytes("LOCAL UPDATED CONTENT: " + path);
                string full = f.Full(path);
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                File.WriteAllBytes(full, bytes);
                f.Local.Add(path, bytes);
                // Leaves out "animations/unselected.ukx" and every excluded path, giving five
                // selected files: three from Allowed and the two INIs.
                if (path != "animations/unselected.ukx" && !AlwaysExcluded.Contains(path)) f.Selection.Add(full);
            }

            // Builds the earlier bundle in memory, as a zip for schema 2 or as raw concatenated
            // bytes for schema 3, where the null zip makes the using block a no-op.
            using (MemoryStream bundle = new MemoryStream())
            {
                // leaveOpen is true, so disposing the zip writes its central directory but keeps
                // the stream usable for ToArray afterwards.
                using (ZipArchive zip = schema == 2 ? new ZipArchive(bundle, ZipArchiveMode.Create, true, Encoding.UTF8) : null)
                {
                    // The extra remote-only entries exist only in the earlier manifest. The .ukx
                    // one is expected as a deletion in full and changed modes and is kept in
                    // selected mode. The .ini one is expected to stay in every mode. The .log and
                    // Screenshots entries must disappear without becoming deletions.
                    foreach (string path in Allowed.Concat(Ini).Concat(AlwaysExcluded).Concat(new[] { "animations/remote-only.ukx", "system/remote-only.ini", "system/remote-only.log", "Screenshots/remote-only.dat" }))
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes("OLD REMOTE CONTENT: " + path);
                        AlveBex.UpdateFileRecord record = new AlveBex.UpdateFileRecord
                        { Path = path, Size = bytes.LongLength, Sha256 = AlveBex.HashUtil.ComputeSha256(bytes) };
                        if (zip == null)
                        {
                            // The offset is the stream position before the write, so each record
                            // points at its own byte range; the first file starts at 0.
                            record.Chunks.Add(new AlveBex.UpdateChunkRecord { Bundle = f.OldBundle, Offset = bundle.Position, Size = bytes.LongLength });
                            bundle.Write(bytes, 0, bytes.Length);
                        }
                        else
                        {
                            // Schema 2 records point to a zip entry named "files/" plus the path
                            // instead of a byte offset.
                            string entry = "files/" + path;
                            using (Stream stream = zip.CreateEntry(entry, CompressionLevel.Optimal).Open()) stream.Write(bytes, 0, bytes.Length);
                            record.Chunks.Add(new AlveBex.UpdateChunkRecord { Bundle = f.OldBundle, Entry = entry, Size = bytes.LongLength });
                        }
                        f.Manifest.Files.Add(record);
                    }
                }
                // Read after the zip block ends, so a schema 2 bundle includes its central
                // directory.
                byte[] old = bundle.ToArray();
                // The earlier bundle is id 1 and has no entry in Payloads.
                f.Release.assets.Add(new AlveBex.GitHubAsset { id = 1, name = f.OldBundle, size = old.LongLength, browser_download_url = "https://github.com/fixture/policy/releases/download/client-latest/" + f.OldBundle });
                // Schema 2 manifests need a zip index for each bundle, so the bundle is written to
                // disk and indexed with the service's own IndexBundle.
                if (schema == 2)
                {
                    string oldPath = Path.Combine(folder, f.OldBundle);
                    File.WriteAllBytes(oldPath, old);
                    f.Manifest.ZipIndex = new Dictionary<string, Dictionary<string, AlveBex.ZipLocation>>
                    { { f.OldBundle, AlveBex.SyncService.IndexBundle(oldPath, CancellationToken.None) } };
                }
            }
            // Id 2. Handler serves this URL from fixture.Manifest instead of from Payloads.
            f.ManifestAsset = new AlveBex.GitHubAsset { id = 2, name = "manifest-before.json", browser_download_url = "https://github.com/fixture/policy/releases/download/client-latest/manifest-before.json" };
            f.Release.assets.Add(f.ManifestAsset);
            // Validates the earlier manifest, so a failed check points at the publish step and not
            // at fixture setup.
            AlveBex.ManifestValidator.Validate(f.Manifest);
            return f;
        }

        /// <summary>
        /// Publishes one fixture in the given mode while the excluded files are locked, then checks
        /// the uploads, the committed manifest, the deletion directives and the local files.
        /// </summary>
        private static void Check(Fixture fixture, string mode, Action<bool, string> assert)
        {
            string prefix = "policy schema " + fixture.Manifest.SchemaVersion + " " + mode + " PreserveIni=" + fixture.Config.PreserveIni + ": ";
            var handler = new Handler(fixture);
            // Every client the service creates uses this handler, so no real network is reached.
            AlveBex.SyncService sync = new AlveBex.SyncService(null, 1024, () => new AlveBex.GitHubReleaseClient(handler, false));
            List<FileStream> locks = new List<FileStream>();
            List<string> reviewedDeletes = null;
            // Approves every deletion prompt and keeps the list it was shown, so the test can
            // check which paths were offered for deletion.
            Func<int, List<string>, Task<bool>> confirm = (count, deleted) =>
            { reviewedDeletes = deleted; return Task.FromResult(true); };
            AlveBex.SyncResult result;
            try
            {
                // Exclusive locks on the always-excluded paths; the policy
                // stage must treat these exact paths as protected regardless of request.
                foreach (string path in AlwaysExcluded) locks.Add(new FileStream(fixture.Full(path), FileMode.Open, FileAccess.ReadWrite, FileShare.None));
                // Calls block on GetResult so any failure is rethrown here directly.
                result = mode == "selected" ? sync.SyncSelectedAsync(fixture.Config, "fixture-token", fixture.Selection, CancellationToken.None, confirm).GetAwaiter().GetResult() :
                    mode == "changed" ? sync.SyncChangedAsync(fixture.Config, "fixture-token", CancellationToken.None, confirm).GetAwaiter().GetResult() :
                    sync.SyncAsync(fixture.Config, "fixture-token", CancellationToken.None, confirm).GetAwaiter().GetResult();
            }
            finally { foreach (FileStream stream in locks) stream.Dispose(); }

            // Exactly one upload must have a manifest asset name; Single throws otherwise.
            Upload manifestUpload = handler.Uploads.Single(u => AlveBex.AppPaths.IsManifestAssetName(u.Name));
            // Both the staged-index GET and the PATCH must happen exactly once and in this order,
            // so the index is verified before it is promoted.
            assert(handler.Requests.SequenceEqual(new[] { "GET staged index", "PATCH release-index.json" }), prefix + "the complete staged index is read back before the first public index is promoted");
            AlveBex.UpdateManifest manifest = AlveBex.JsonStore.Deserialize<AlveBex.UpdateManifest>(Encoding.UTF8.GetString(manifestUpload.Bytes));
            AlveBex.ManifestValidator.Validate(manifest);
            Dictionary<string, AlveBex.UpdateFileRecord> records = AlveBex.ManifestValidator.ToPathMap(manifest);
            // The expected manifest holds six local paths plus "system/remote-only.ini". Selected
            // mode also keeps "animations/remote-only.ukx" because it was not part of the
            // selection.
            IEnumerable<string> expectedPaths = Allowed.Concat(Ini).Concat(new[] { "system/remote-only.ini" });
            if (mode == "selected") expectedPaths = expectedPaths.Concat(new[] { "animations/remote-only.ukx" });
            assert(records.Keys.OrderBy(p => p, StringComparer.Ordinal).SequenceEqual(expectedPaths.OrderBy(p => p, StringComparer.Ordinal)), prefix + "current policy removes local and previously published excluded paths from the committed manifest");
            // PreserveIni is expected to be true even when the config sets it false. Extension and
            // directory rules must match the filters built from the current config.
            assert(manifest.PreserveIni && manifest.ExcludedExtensions.SequenceEqual(new AlveBex.ExtensionFilter(fixture.Config.ExcludedExtensions).Rules) && manifest.IgnoredDirectories.SequenceEqual(new AlveBex.DirectoryFilter(fixture.Config.ExcludedDirectories).Rules), prefix + "INI seed policy protects older clients while extensions and directories use current settings");

            // The only earlier deletion directive that should survive.
            string[] obsoleteDeletes = new[] { "obsolete/safe.dat" };
            // Selected mode creates no new deletions. The other modes delete the remote-only .ukx
            // file, which has no local copy.
            string[] changedDeletion = mode == "selected" ? new string[0] : new[] { "animations/remote-only.ukx" };
            assert(manifest.DeletedFiles.OrderBy(p => p, StringComparer.Ordinal).SequenceEqual(obsoleteDeletes.Concat(changedDeletion).OrderBy(p => p, StringComparer.Ordinal))
                && reviewedDeletes.SequenceEqual(changedDeletion) && result.DeletedFiles == changedDeletion.Length, prefix + "excluded files are removed from old deletion directives and never become new deletion requests");

            // Six changed files, or five in selected mode where the unselected .ukx is left out.
            string[] changedPaths = Allowed.Where(p => mode != "selected" || p != "animations/unselected.ukx").Concat(Ini).ToArray();
            long payload = 0;
            // Sums the payload bytes in uploaded "pack-" bundles. Schema 2 counts uncompressed
            // entry lengths, because compression makes the zip size differ from the file sizes.
            foreach (Upload upload in handler.Uploads.Where(u => u.Name.StartsWith("pack-", StringComparison.Ordinal)))
            {
                if (manifest.SchemaVersion == 3) payload += upload.Bytes.LongLength;
                else using (MemoryStream stream = new MemoryStream(upload.Bytes, false))
                using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read)) payload += zip.Entries.Sum(e => e.Length);
            }
            // Checks that the payload total matches the changed files exactly, so no excluded or
            // unchanged file is packed, and that each file rebuilt from its chunks matches its
            // local bytes.
            assert(result.ChangedFiles == changedPaths.Length && payload == changedPaths.Sum(p => fixture.Local[p].LongLength) &&
                changedPaths.All(path => Reconstruct(records[path], handler, manifest.SchemaVersion).SequenceEqual(fixture.Local[path])), prefix + "packages include ordinary INI defaults while excluding personal voice and cache data");
            // Compares every local file, excluded ones included, with what Create wrote.
            assert(fixture.Local.All(item => File.ReadAllBytes(fixture.Full(item.Key)).SequenceEqual(item.Value)), prefix + "publication leaves every local setting and ignored file untouched");
        }

        /// <summary>
        /// Rebuilds a file by concatenating its chunks from the uploaded bundles. It relies on each
        /// bundle name appearing on exactly one upload and, for schema 3, on offsets and sizes
        /// fitting in an int.
        /// </summary>
        private static byte[] Reconstruct(AlveBex.UpdateFileRecord record, Handler handler, int schema)
        {
            using (MemoryStream output = new MemoryStream())
            {
                foreach (AlveBex.UpdateChunkRecord chunk in record.Chunks)
                {
                    byte[] bundle = handler.Uploads.Single(u => u.Name == chunk.Bundle).Bytes;
                    // Schema 3 chunks are raw slices at Offset. Schema 2 chunks are whole zip
                    // entries copied out.
                    if (schema == 3) output.Write(bundle, (int)chunk.Offset, (int)chunk.Size);
                    else using (MemoryStream stream = new MemoryStream(bundle, false))
                    using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read))
                    using (Stream entry = zip.GetEntry(chunk.Entry).Open()) entry.CopyTo(output);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Selects each excluded path on its own and expects the sync to refuse it before it reads
        /// or uploads anything.
        /// </summary>
        private static void CheckExcludedSelection(Fixture fixture, Action<bool, string> assert)
        {
            foreach (string path in AlwaysExcluded)
            {
                var handler = new Handler(fixture);
                AlveBex.SyncService sync = new AlveBex.SyncService(null, 1024, () => new AlveBex.GitHubReleaseClient(handler, false));
                Exception failure = null;
                // The file is locked, so a read attempt would fail with an I/O error. Seeing
                // InvalidDataException instead shows the path was refused by the policy before any
                // read.
                using (FileStream locked = new FileStream(fixture.Full(path), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    try { sync.SyncSelectedAsync(fixture.Config, "fixture-token", new[] { fixture.Full(path) }, CancellationToken.None, null).GetAwaiter().GetResult(); }
                    catch (Exception ex) { failure = ex; }
                // No uploads also means the shared fixture's release is unchanged for the next
                // path.
                assert(failure is InvalidDataException && handler.Uploads.Count == 0, "selected PreserveIni=" + fixture.Config.PreserveIni + ": excluded selection is rejected before reading or uploading " + path);
            }
        }

        /// <summary>
        /// Covers a client already synced to the eligible content: nothing needs packing, but a new
        /// manifest is still needed to drop excluded entries.
        /// </summary>
        private static void CheckPolicyOnly(Fixture fixture, string mode, Action<bool, string> assert)
        {
            // Turning off deletion keeps "animations/remote-only.ukx" in every mode and avoids the
            // confirmation prompt, which is null here.
            fixture.Config.DeleteMissingFiles = false;
            // These correspond to a client that synchronized before this policy.
            foreach (string path in Allowed.Concat(Ini))
            {
                byte[] bytes = Encoding.UTF8.GetBytes("OLD REMOTE CONTENT: " + path);
                // Local bytes are set to match the earlier records, and each record's
                // LastWriteUtcTicks is set to the file's actual timestamp, so the service treats
                // the eligible files as unchanged.
                fixture.Local[path] = bytes;
                File.WriteAllBytes(fixture.Full(path), bytes);
                AlveBex.UpdateFileRecord file = fixture.Manifest.Files.Single(f => f.Path == path);
                file.LastWriteUtcTicks = File.GetLastWriteTimeUtc(fixture.Full(path)).Ticks;
            }
            var handler = new Handler(fixture);
            AlveBex.SyncService sync = new AlveBex.SyncService(null, 1024, () => new AlveBex.GitHubReleaseClient(handler, false));
            // Confirmation is null, so any attempt to prompt for deletions would show up as a
            // failure.
            AlveBex.SyncResult result = mode == "selected" ? sync.SyncSelectedAsync(fixture.Config, "fixture-token", fixture.Selection, CancellationToken.None, null).GetAwaiter().GetResult() :
                mode == "changed" ? sync.SyncChangedAsync(fixture.Config, "fixture-token", CancellationToken.None, null).GetAwaiter().GetResult() :
                sync.SyncAsync(fixture.Config, "fixture-token", CancellationToken.None, null).GetAwaiter().GetResult();
            // Exactly two uploads, first the manifest and then the staged index renamed to
            // release-index.json, with no bundle and no changed or deleted files.
            assert(!result.WasCurrent && result.ChangedFiles == 0 && result.DeletedFiles == 0 && result.UploadedBundles == 0 && handler.Uploads.Count == 2 && AlveBex.AppPaths.IsManifestAssetName(handler.Uploads[0].Name) && handler.Uploads[1].Name == "release-index.json", "policy-only " + mode + ": removes old excluded entries by committing a new manifest even when eligible file bytes are unchanged");
            assert(handler.Requests.SequenceEqual(new[] { "GET staged index", "PATCH release-index.json" }), "policy-only " + mode + ": the staged public index is verified before promotion");
            AlveBex.UpdateManifest published = AlveBex.JsonStore.Deserialize<AlveBex.UpdateManifest>(Encoding.UTF8.GetString(handler.Uploads[0].Bytes));
            // The published paths are the six eligible files plus both remote-only non-excluded
            // entries. Deletions shrink to "obsolete/safe.dat" without any client deletion.
            assert(published.Files.Select(file => file.Path).OrderBy(path => path, StringComparer.Ordinal).SequenceEqual(Allowed.Concat(Ini).Concat(new[] { "animations/remote-only.ukx", "system/remote-only.ini" }).OrderBy(path => path, StringComparer.Ordinal))
                && published.DeletedFiles.SequenceEqual(new[] { "obsolete/safe.dat" }), "policy-only " + mode + ": excluded payloads and deletion directives disappear without payload publication or client deletion");
        }
    }
}
