/*
 * Runs self-contained checks of the updater's elevation restart, release selection, publication
 * and staged install with rollback, and writes a pass report beside the given output path. Run
 * compiles small fixture executables at three versions and serves them through Fixture, an
 * in-memory fake of one GitHub release. That fake is reached over HttpMessageHandler, so
 * SelfUpdateService talks to it as it would to the real API. The checks depend on running in
 * order: each one mutates the shared Fixture, its Posts and counters, and the failed.json record,
 * and later expectations count on that state. InstallCase then drives real processes through the
 * hand-off between the running EXE and the helper.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AlveBex;

namespace Brinevan
{
    /// <summary>Local deterministic checks for publish, staged install and rollback.</summary>
    internal static class SelfUpdateTests
    {
        internal static void Run(string output)
        {
            // Each run gets its own fixture folder next to the output file, named with a
            // 32-hex-digit GUID, so repeated runs never share files.
            string root = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(output)), "self-update-fixtures-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            var checks = new List<string>();
            // The first failed check throws and stops the run, so later checks never execute
            // against a broken state; passes are collected for the report.
            Action<bool, string> assert = delegate(bool ok, string name)
            {
                if (!ok) throw new Exception("SELF UPDATE FAIL: " + name);
                checks.Add("PASS: " + name);
            };

            ProcessStartInfo elevated = null;
            // The starter delegate records the ProcessStartInfo and returns null instead of
            // launching anything, so the test only inspects what Restart would have started.
            assert(UpdaterElevation.Restart(new string[0], delegate(ProcessStartInfo info) { elevated = info; return null; }) == 0 &&
                elevated.FileName == SelfUpdateInstall.Executable && elevated.UseShellExecute && elevated.Verb == "runas",
                "normal startup requests elevation through the current EXE and Windows shell");
            // The path holds a space and non-ASCII text, so the check proves the argument is
            // wrapped in quotes rather than split.
            string elevatedRollback = Path.Combine(root, "rollback пробелы", "install.json");
            UpdaterElevation.Restart(new[] { "--self-update-rollback", elevatedRollback }, delegate(ProcessStartInfo info) { elevated = info; return null; });
            assert(elevated.Arguments == "--self-update-rollback \"" + elevatedRollback + "\"",
                "elevated rollback preserves the quoted transaction path with spaces");
            // Native error 1223 is the case the message names as a cancelled UAC prompt; Restart
            // is expected to return 0 rather than throw.
            assert(UpdaterElevation.Restart(new string[0], delegate { throw new Win32Exception(1223); }) == 0,
                "cancelled UAC exits cleanly without retrying elevation");
            bool failedElevationStarted = false;
            // Any other native code, here 5, must escape Restart unchanged, which the catch
            // confirms through NativeErrorCode.
            try { UpdaterElevation.Restart(new string[0], delegate { throw new Win32Exception(5); }); }
            catch (Win32Exception exception) { failedElevationStarted = exception.NativeErrorCode == 5; }
            assert(failedElevationStarted, "other elevation failures retain their original Windows error");

            string newVersion = new Version(SelfUpdateService.CurrentVersion.Major,
                SelfUpdateService.CurrentVersion.Minor + 1, 0, 0).ToString();
            // The old EXE carries the current version; fresh and bad share the newer version but
            // differ in bytes, because bad returns 9 on completion.
            string old = Compile(root, "old", SelfUpdateService.CurrentVersion.ToString(), false);
            string fresh = Compile(root, "fresh", newVersion, false);
            string bad = Compile(root, "bad", newVersion, true);

            var release = UpdaterRelease.FromFile(fresh);
            assert(release.Version == newVersion, "EXE metadata supplies the published version");
            assert(SelfUpdateService.AssetVersion(new GitHubAsset { name = "updater-0.10.0.0.json" }) >
                SelfUpdateService.AssetVersion(new GitHubAsset { name = "updater-0.9.0.0.json" }), "version comparison is numeric");
            // A descriptor name holding a path traversal must produce no version at all.
            assert(SelfUpdateService.AssetVersion(new GitHubAsset { name = "updater-../evil.json" }) == null, "unsafe descriptor name rejected");

            string client = Path.Combine(root, "client");
            Directory.CreateDirectory(client);
            string installedExe = Path.Combine(client, "AlveBex.exe");
            File.Copy(old, installedExe);
            string oldHash = HashUtil.ComputeSha256(installedExe);
            // The fake release starts with the old version's EXE and descriptor, and AddVersion
            // then appends the fresh pair, so both descriptors are published at once.
            var fixture = new Fixture(old);
            fixture.AddVersion(fresh);
            // The Client method group is passed as a factory, and every client it makes shares
            // this one Fixture.
            var service = new SelfUpdateService(fixture.Client);
            var config = new UpdaterConfig { Repository = "fixture/updater", ReleaseTag = "fixture" };
            // GetAwaiter().GetResult() rethrows the original exception instead of an
            // AggregateException, which lets later checks catch InvalidDataException directly.
            PreparedUpdater prepared = service.PrepareAsync(config, client, CancellationToken.None).GetAwaiter().GetResult();
            assert(prepared != null && prepared.Release.Version == newVersion &&
                prepared.Directory.StartsWith(Path.Combine(client, ".brinevan-updater", "self-update")) &&
                HashUtil.ComputeSha256(prepared.Candidate) == release.Sha256,
                "mixed release descriptors select the latest version directly and stage its verified EXE inside this client");
            assert(HashUtil.ComputeSha256(installedExe) == oldHash, "preparing an update never changes the running EXE");

            // Records the old release as failed; the next prepare must still choose the newer one.
            JsonStore.SaveAtomic(SelfUpdateService.WorkPath(client, "failed.json"), UpdaterRelease.FromFile(old));
            prepared = service.PrepareAsync(config, client, CancellationToken.None).GetAwaiter().GetResult();
            assert(prepared != null && prepared.Release.Version == newVersion &&
                HashUtil.ComputeSha256(prepared.Candidate) == release.Sha256,
                "an older failed release does not block the latest version");
            // Recording the newest release as failed must make PrepareAsync return null, otherwise
            // a failing update would be retried on each start.
            JsonStore.SaveAtomic(SelfUpdateService.WorkPath(client, "failed.json"), release);
            assert(service.PrepareAsync(config, client, CancellationToken.None).GetAwaiter().GetResult() == null,
                "failed release is skipped to prevent a restart loop");
            // Removes the record so the following checks start without a failed release.
            File.Delete(SelfUpdateService.WorkPath(client, "failed.json"));

            fixture.SetVersion(old);
            // BinaryGets counts EXE downloads, so an unchanged count proves the equal version was
            // never fetched.
            int getsBeforeEqual = fixture.BinaryGets;
            assert(service.PrepareAsync(config, client, CancellationToken.None).GetAwaiter().GetResult() == null && fixture.BinaryGets == getsBeforeEqual,
                "equal version is not downloaded");

            fixture.SetVersion(fresh);
            // Flips the lowest bit of the first served EXE byte, so the download no longer matches
            // the descriptor's SHA-256.
            fixture.Payloads[fixture.Descriptor.Asset][0] ^= 1;
            bool corruptRejected = false;
            try { service.PrepareAsync(config, client, CancellationToken.None).GetAwaiter().GetResult(); }
            catch (InvalidDataException) { corruptRejected = true; }
            assert(corruptRejected && HashUtil.ComputeSha256(installedExe) == oldHash, "corrupt download rejected without touching installed EXE");

            fixture.SetVersion(fresh);
            // Keeps the descriptor but removes the EXE it points to, leaving a release that
            // advertises a file it does not contain.
            fixture.Release.assets.RemoveAll(a => a.name == fixture.Descriptor.Asset);
            bool incompleteRejected = false;
            try { service.PrepareAsync(config, client, CancellationToken.None).GetAwaiter().GetResult(); }
            catch (InvalidDataException) { incompleteRejected = true; }
            assert(incompleteRejected, "incomplete published release cannot be installed");

            // Fixture-only recovery checks:
            // 1. Complete publication: binary first, descriptor second, then a verified public-index update.
            fixture.Release.assets.Clear();
            // Starts publication from an empty release so the upload order can be checked against
            // an exact sequence.
            fixture.Payloads.Clear();
            fixture.Posts.Clear();
            service.PublishAsync(config, "fixture-token", fresh, release, CancellationToken.None).GetAwaiter().GetResult();
            // The pending index upload appears in Posts as "release-index.json" because the PATCH
            // handler rewrites that entry once the rename to the public name happens.
            assert(fixture.Posts.SequenceEqual(new[] { release.Asset, release.ManifestName, "release-index.json" }) &&
                fixture.IndexReadbacks == 1, "publication uploads EXE before advertising its descriptor and verifies the complete staged public index before promotion");
            // 2. Repeat of the same public index: only a complete, staged asset is reused and no previous backup is consumed.
            service.PublishAsync(config, "fixture-token", fresh, release, CancellationToken.None).GetAwaiter().GetResult();
            // Posts still holds the three first-run names plus one new index upload, so only two
            // names other than the index show that no EXE or descriptor was uploaded again.
            assert(fixture.Posts.Count(name => name != "release-index.json") == 2 &&
                fixture.Release.assets.Count(asset => asset.name == "release-index.json") == 1 &&
                fixture.Release.assets.Count(asset => asset.name == "release-index.previous.json") == 1 &&
                fixture.IndexReadbacks == 2 && fixture.Deletes.Count == 0,
                "identical publication retry creates no duplicate version assets and retains the previous public index while promoting its verified replacement");
            bool conflictingEqualRejected = false;
            try { service.PublishAsync(config, "fixture-token", bad, UpdaterRelease.FromFile(bad), CancellationToken.None).GetAwaiter().GetResult(); }
            catch (InvalidDataException) { conflictingEqualRejected = true; }
            // Four posts are the three from the first publish plus the retry's index, so any
            // upload from the conflicting attempt would raise the count.
            assert(conflictingEqualRejected && fixture.Posts.Count == 4, "same version with different EXE rejected before any upload");

            // Simulate a crash: the version assets exist, only one index update remains.
            fixture.Release.assets.RemoveAll(a => a.name == release.ManifestName);
            // Clears Posts so the recovery run's uploads can be compared on their own.
            fixture.Posts.Clear();
            service.PublishAsync(config, "fixture-token", fresh, release, CancellationToken.None).GetAwaiter().GetResult();
            // Only the missing descriptor and a new index are uploaded; the existing previous
            // index is deleted so the current one can take its name.
            assert(fixture.Posts.SequenceEqual(new[] { release.ManifestName, "release-index.json" }) && fixture.IndexReadbacks == 3 &&
                fixture.Deletes.SequenceEqual(new[] { "release-index.previous.json" }) &&
                fixture.Release.assets.Any(asset => asset.name == release.Asset),
                "interrupted publication reuses the verified EXE, completes its descriptor and rotates only the older previous index");

            bool downgradeRejected = false;
            // The old EXE is below the already published version, so publishing it must fail.
            try { service.PublishAsync(config, "fixture-token", old, UpdaterRelease.FromFile(old), CancellationToken.None).GetAwaiter().GetResult(); }
            catch (InvalidDataException) { downgradeRejected = true; }
            assert(downgradeRejected, "publishing an older release is rejected");

            // Four scenarios: success commits a good EXE, rollback commits the bad one that exits
            // 9, cancel never commits, and tampered commits after the staged file is overwritten.
            InstallCase(root, "success", old, fresh, true, false, assert);
            InstallCase(root, "rollback", old, bad, true, false, assert);
            InstallCase(root, "cancel", old, fresh, false, false, assert);
            InstallCase(root, "tampered", old, fresh, true, true, assert);

            // The fixture folder is left on disk and its path is added to the report.
            File.WriteAllLines(output, checks.Concat(new[] { "ALL " + checks.Count + " SELF UPDATE CHECKS PASSED", "Fixtures: " + root }));
        }

        /// <summary>
        /// Builds a tiny console-free program at the given assembly version into the named
        /// subfolder and returns the EXE path; with fail set, the completion branch exits 9 before
        /// writing its boot marker.
        /// </summary>
        private static string Compile(string root, string name, string version, bool fail)
        {
            string directory = Path.Combine(root, name);
            Directory.CreateDirectory(directory);
            string source = Path.Combine(directory, "Fixture.cs");
            string executable = Path.Combine(directory, "PrinoVio.exe");
            // The program mimics the updater's modes: --hold signals start and then polls up to
            // 600 times every 100 ms for the exit file, rollback drops rollback.started in its own
            // folder, and completion writes the plan's Nonce with its process id into boot.ok.
            File.WriteAllText(source, @"using System; using System.IO; using System.Threading; using System.Diagnostics; using System.Collections.Generic; using System.Web.Script.Serialization;
[assembly:System.Reflection.AssemblyVersion(""VERSION"")]
class Fixture {
 static int Main(string[] args) {
  if(args[0]==""--hold"") { File.WriteAllText(args[1]+"".started"",""ready""); for(int i=0;i<600 && !File.Exists(args[1]);i++) Thread.Sleep(100); return 0; }
  if(args[0]==""--self-update-rollback"") { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,""rollback.started""),""ok""); return 0; }
  if(args[0]==""--self-update-complete"") {
   FAIL
   var plan=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(args[1]));
   File.WriteAllText(Path.Combine(Path.GetDirectoryName(args[1]),""boot.ok""),(string)plan[""Nonce""]+"":""+Process.GetCurrentProcess().Id);
   return 0;
  }
  return 2;
 }
}".Replace("VERSION", version).Replace("FAIL", fail ? "return 9;" : ""));
            string compiler = Path.Combine(System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory(), "csc.exe");
            // Only a Windows runtime folder holds csc.exe; Mono's holds mcs.exe, which takes the same options.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                compiler = Path.Combine(System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory(), "mcs.exe");
            // winexe avoids a console window, and System.Web.Extensions supplies the
            // JavaScriptSerializer the fixture source uses.
            using (var process = Process.Start(new ProcessStartInfo(compiler, "/nologo /target:winexe /platform:x64 /reference:System.Web.Extensions.dll /out:\"" + executable + "\" \"" + source + "\"") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardOutput = true }))
            {
                // Output is read to the end before WaitForExit, so a full pipe cannot block the
                // compiler while the test waits on it.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // A failed compile throws with the compiler's own messages as the exception text.
                if (process.ExitCode != 0) throw new Exception(output);
            }
            return executable;
        }

        /// <summary>
        /// Polls the condition every 50 ms and throws a TimeoutException carrying the given name
        /// once 15 seconds have passed.
        /// </summary>
        private static void Wait(Func<bool> condition, string name)
        {
            Stopwatch timer = Stopwatch.StartNew();
            while (!condition()) { if (timer.ElapsedMilliseconds > 15000) throw new TimeoutException(name); Thread.Sleep(50); }
        }

        /// <summary>
        /// Copies the old EXE into a fresh folder, stages the candidate by hand, starts the old EXE
        /// as the running parent and then the helper, and checks replacement, rollback or
        /// preservation according to the commit and tamper flags.
        /// </summary>
        private static void InstallCase(string root, string name, string old, string candidate, bool commit, bool tamper, Action<bool, string> assert)
        {
            // The folder name contains a space and non-ASCII text so quoting and path handling are
            // exercised during the hand-off.
            string directory = Path.Combine(root, "process-" + name + " пробелы"), installed = Path.Combine(directory, "AlveBex.exe");
            Directory.CreateDirectory(directory);
            string exit = Path.Combine(directory, "exit");
            File.Copy(old, installed);
            // A file the updater has no reason to touch, checked at the end to prove only the EXE
            // is replaced.
            string unrelated = Path.Combine(directory, "settings.fixture");
            File.WriteAllText(unrelated, "preserve settings and game data");
            // The PreparedUpdater is built directly instead of through PrepareAsync, so each case
            // controls exactly which candidate is staged.
            var prepared = new PreparedUpdater { Directory = SelfUpdateService.WorkPath(directory, Guid.NewGuid().ToString("N")), Release = UpdaterRelease.FromFile(candidate) };
            Directory.CreateDirectory(prepared.Directory);
            File.Copy(candidate, prepared.Candidate);
            // The parent creates exit + ".started" once it is running and then stays alive until
            // the exit file appears.
            using (Process original = SelfUpdateInstall.Start(installed, "--hold", exit))
            {
                Wait(() => File.Exists(exit + ".started"), "fixture parent startup");
                string plan = SelfUpdateInstall.Prepare(prepared, installed, original);
                // Only on Windows does the helper recognise its parent (elsewhere Process.MainModule
                // names the runtime, not the program): the hand-off below runs only there.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) { File.WriteAllText(exit, "exit"); return; }
                // The helper is expected at host.exe inside the transaction folder once Prepare
                // has run.
                using (Process helper = SelfUpdateInstall.Start(Path.Combine(prepared.Directory, "host.exe"), "--apply-self-update", plan))
                {
                    // Stops waiting as soon as the helper reports ready or dies, so an early crash
                    // surfaces in the following assert instead of as a timeout.
                    Wait(() => File.Exists(Path.Combine(prepared.Directory, "ready")) || helper.HasExited, "helper readiness");
                    assert(!helper.HasExited && !original.HasExited && HashUtil.ComputeSha256(installed) == HashUtil.ComputeSha256(old),
                        name + ": helper waits for the original process to exit");
                    // Only the success and rollback cases watch the hand-off task; cancel and
                    // tampered leave it null.
                    Task handoff = name == "success" || name == "rollback"
                        ? SelfUpdateInstall.WaitForCompletionAsync(plan) : null;
                    if (handoff != null)
                        assert(!handoff.IsCompleted, name + ": bootstrap waits while the original process has not committed its handoff");
                    if (tamper) File.WriteAllText(prepared.Candidate, "corrupt after readiness"); // bypasses staging verification by design
                    // The commit marker's value is the transaction folder's own name.
                    if (commit) SelfUpdateInstall.Marker(prepared.Directory, "commit", Path.GetFileName(prepared.Directory));
                    File.WriteAllText(exit, "exit"); // test-only close signal for the original process
                    // Both processes must exit within their limits, 10 and 15 seconds, before any
                    // outcome is checked.
                    assert(original.WaitForExit(10000) && helper.WaitForExit(15000), name + ": original process exits and helper finishes");
                    if (name == "success")
                    {
                        string doneMarker = Path.Combine(prepared.Directory, "done");
                        // The installed hash must equal the release's SHA-256, and the done marker
                        // must read "updated".
                        assert(helper.ExitCode == 0 && HashUtil.ComputeSha256(installed) == prepared.Release.Sha256 && File.ReadAllText(doneMarker) == "updated",
                            "new EXE replaces old and confirms startup in a new process");
                        // Rethrows any failure from the hand-off before its status is checked.
                        handoff.GetAwaiter().GetResult();
                        assert(handoff.Status == TaskStatus.RanToCompletion, "bootstrap can hand off to elevation after the helper commits done=updated");
                        // Cleanup runs after the helper has exited and must remove the whole
                        // transaction folder.
                        SelfUpdateInstall.CleanCompleted(directory);
                        assert(!Directory.Exists(prepared.Directory), "successful transaction files removed after helper exit");
                    }
                    else
                    {
                        // Rollback, cancel and tampered must all leave the old EXE's bytes in
                        // place.
                        assert(HashUtil.ComputeSha256(installed) == HashUtil.ComputeSha256(old), name + ": previous EXE preserved or restored");
                        if (commit)
                        {
                            // Committed failures must restart the old EXE in rollback mode, which
                            // writes rollback.started next to it.
                            Wait(() => File.Exists(Path.Combine(directory, "rollback.started")), "rollback restart");
                            assert(File.Exists(SelfUpdateService.WorkPath(directory, "failed.json")), name + ": old version restarts and failed version is recorded");
                            if (handoff != null)
                            {
                                bool rejected = false;
                                // A rolled-back transaction must surface as an IOException from
                                // the hand-off wait.
                                try { handoff.GetAwaiter().GetResult(); }
                                catch (IOException) { rejected = true; }
                                assert(rejected, "bootstrap rejects a rolled-back transaction before elevation");
                            }
                        }
                        else assert(!File.Exists(Path.Combine(prepared.Directory, "boot.ok")), "uncommitted helper never launches new updater");
                    }
                    // Holds for every scenario, including the success case.
                    assert(File.ReadAllText(unrelated) == "preserve settings and game data", name + ": unrelated local data survives");
                }
            }
        }

        private sealed class Fixture
        {
            /// <summary>
            /// Its assets list is what the fake API host returns as the release JSON.
            /// </summary>
            internal GitHubRelease Release = new GitHubRelease { id = 1, tag_name = "fixture" };
            internal Dictionary<string, byte[]> Payloads = new Dictionary<string, byte[]>();
            internal List<string> Posts = new List<string>();
            /// <summary>
            /// Points at the version most recently added.
            /// </summary>
            internal UpdaterRelease Descriptor;
            internal int BinaryGets, IndexReadbacks;
            /// <summary>
            /// Maps each uploaded asset id to its position in Posts, so a later rename can rewrite
            /// that entry.
            /// </summary>
            internal readonly Dictionary<long, int> PostedAssets = new Dictionary<long, int>();
            internal readonly List<string> Deletes = new List<string>();
            /// <summary>
            /// Asset ids start at 1 and grow with each added asset.
            /// </summary>
            private long nextId;

            internal Fixture(string file) { SetVersion(file); }
            internal GitHubReleaseClient Client() { return new GitHubReleaseClient(new Handler(this), false); }
            /// <summary>
            /// Clears assets and payloads but keeps Posts, Deletes and the counters, so checks
            /// across versions still see earlier activity.
            /// </summary>
            internal void SetVersion(string file) { Release.assets.Clear(); Payloads.Clear(); AddVersion(file); }
            /// <summary>
            /// Publishes the EXE under its asset name and the serialized descriptor under its
            /// manifest name.
            /// </summary>
            internal void AddVersion(string file)
            {
                Descriptor = UpdaterRelease.FromFile(file);
                Add(Descriptor.Asset, File.ReadAllBytes(file));
                Add(Descriptor.ManifestName, System.Text.Encoding.UTF8.GetBytes(JsonStore.Serialize(Descriptor)));
            }
            /// <summary>
            /// Does not check for an existing name; a second asset with that name is appended and
            /// its bytes replace the first entry's in Payloads.
            /// </summary>
            private GitHubAsset Add(string name, byte[] bytes)
            {
                var asset = new GitHubAsset { id = ++nextId, name = name, size = bytes.Length,
                    browser_download_url = "https://github.com/fixture/updater/releases/download/fixture/" + Uri.EscapeDataString(name) };
                Release.assets.Add(asset); Payloads[name] = bytes; return asset;
            }

            private sealed class Handler : HttpMessageHandler
            {
                private readonly Fixture owner;
                internal Handler(Fixture value) { owner = value; }
                /// <summary>
                /// Dispatches on method: DELETE, POST and PATCH edit the release; any other request
                /// to api.github.com returns the release; everything else is a download served from
                /// Payloads.
                /// </summary>
                protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
                {
                    token.ThrowIfCancellationRequested();
                    if (request.Method == HttpMethod.Delete)
                    {
                        // The asset id is the last path segment of the request URI.
                        long id = long.Parse(Path.GetFileName(request.RequestUri.AbsolutePath));
                        GitHubAsset asset = owner.Release.assets.Single(item => item.id == id);
                        owner.Deletes.Add(asset.name); owner.Payloads.Remove(asset.name);
                        owner.Release.assets.RemoveAll(item => item.id == id);
                        return new HttpResponseMessage(HttpStatusCode.NoContent);
                    }
                    if (request.Method == HttpMethod.Post)
                    {
                        // Drops the first six characters, the length of a leading "?name=",
                        // leaving the escaped asset name.
                        string name = Uri.UnescapeDataString(request.RequestUri.Query.Substring(6));
                        byte[] payload = await request.Content.ReadAsByteArrayAsync();
                        GitHubAsset created = owner.Add(name, payload);
                        owner.PostedAssets.Add(created.id, owner.Posts.Count);
                        owner.Posts.Add(name);
                        return new HttpResponseMessage(HttpStatusCode.Created) { Content = new StringContent(JsonStore.Serialize(created)) };
                    }
                    if (request.Method.Method == "PATCH")
                    {
                        var renameTarget = new GitHubAsset { id = long.Parse(Path.GetFileName(request.RequestUri.AbsolutePath)) };
                        renameTarget.name = JsonStore.Deserialize<GitHubAsset>(await request.Content.ReadAsStringAsync()).name;
                        GitHubAsset asset = owner.Release.assets.Single(item => item.id == renameTarget.id);
                        // Renaming onto a name another asset already holds returns 422, like a
                        // rejected duplicate.
                        if (owner.Release.assets.Any(item => item.id != renameTarget.id && item.name == renameTarget.name))
                            return new HttpResponseMessage((HttpStatusCode)422) { Content = new StringContent("duplicate name") };
                        byte[] payload = owner.Payloads[asset.name];
                        owner.Payloads.Remove(asset.name); owner.Payloads[renameTarget.name] = payload;
                        // A pending index promoted to the public name replaces its earlier Posts
                        // entry, so Posts shows the index under its final name.
                        if (renameTarget.name == "release-index.json" && asset.name.StartsWith("release-index.pending-", StringComparison.Ordinal))
                            owner.Posts[owner.PostedAssets[renameTarget.id]] = renameTarget.name;
                        asset.name = renameTarget.name;
                        asset.browser_download_url = "https://github.com/fixture/updater/releases/download/fixture/" + Uri.EscapeDataString(renameTarget.name);
                        return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(JsonStore.Serialize(asset)) };
                    }
                    if (request.RequestUri.Host == "api.github.com")
                        return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(JsonStore.Serialize(owner.Release)) };
                    string path = Path.GetFileName(request.RequestUri.AbsolutePath);
                    byte[] bytes = owner.Payloads[path];
                    // Reads of a pending index count as readbacks and must be whole-file requests.
                    if (path.StartsWith("release-index.pending-", StringComparison.Ordinal))
                    {
                        if (request.Headers.Range != null) throw new InvalidOperationException("Index verification must download the complete staged asset.");
                        owner.IndexReadbacks++;
                        return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) };
                    }
                    if (path.EndsWith(".exe")) owner.BinaryGets++;
                    // Other downloads must carry exactly one byte range; without a Range header
                    // this line throws.
                    System.Net.Http.Headers.RangeItemHeaderValue range = request.Headers.Range.Ranges.Single();
                    int start = (int)range.From.Value, end = (int)range.To.Value;
                    // The range is inclusive, so From 0 To 99 returns the first 100 bytes, with
                    // the full length in Content-Range.
                    var content = new ByteArrayContent(bytes.Skip(start).Take(end - start + 1).ToArray());
                    content.Headers.ContentRange = new System.Net.Http.Headers.ContentRangeHeaderValue(start, end, bytes.Length);
                    return new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = content };
                }
            }
        }
    }
}
