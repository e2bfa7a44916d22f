/*
 * Replaces the running executable with a verified release by handing the file swap to a copy of
 * itself. The old process calls StartHelperAsync, which writes a plan into a nonce-named work
 * directory, copies the executable there as host.exe and launches it with --apply-self-update. The
 * helper then runs Run: it checks hashes and the parent's identity, signals ready, waits for the
 * parent to exit and for a commit marker, and swaps new.exe into place. The updated executable,
 * started with --self-update-complete, must call Acknowledge, and the helper ends by writing a
 * done marker of updated, rolled-back or aborted. All coordination between the processes goes
 * through small marker files in that directory, and each stage re-validates the plan through
 * ReadPlan.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Brinevan {
    /// <summary>
    /// Serialized as install.json. It ties one update attempt to a target executable, the expected
    /// hashes of the old target and the helper copy, and the exact parent process.
    /// </summary>
    sealed class UpdaterInstallPlan {
        public string Target { get; set; }
        public string PreviousHash { get; set; }
        public string HelperHash { get; set; }
        public int ParentId { get; set; }
        /// <summary>
        /// The parent's start time in UTC ticks. Together with ParentId, it lets the helper reject
        /// a different process that happens to have reused the same PID.
        /// </summary>
        public long ParentStarted { get; set; }
        public string Nonce { get; set; }
        public UpdaterRelease Release { get; set; }
    }

    static class SelfUpdateInstall {
        internal static string Executable { get { return typeof(Program).Assembly.Location; } }

        internal static UpdaterInstallPlan ReadPlan(string path) {
            // The size is checked before reading, so an oversized file is rejected without being
            // loaded; 32768 bytes is the limit.
            if(new FileInfo(path).Length > 32768)
                throw new InvalidDataException("Invalid updater install plan.");
            var plan = AlveBex.JsonStore.Deserialize<UpdaterInstallPlan>(File.ReadAllText(path));
            if(plan == null || plan.Release == null || !AlveBex.HashUtil.IsSha256(plan.PreviousHash)
                || !AlveBex.HashUtil.IsSha256(plan.HelperHash))
                throw new InvalidDataException("Invalid updater install plan.");
            plan.Release.Validate();
            Guid nonce;
            string root = Path.GetDirectoryName(Path.GetFullPath(path));
            // The nonce must be a 32-digit GUID in "N" form and must equal the name of the
            // directory holding the plan. The target must be an absolute path ending in ".exe".
            if(!Guid.TryParseExact(plan.Nonce, "N", out nonce) || Path.GetFileName(root) != plan.Nonce
                || !Path.IsPathRooted(plan.Target) || Path.GetExtension(plan.Target) != ".exe")
                throw new InvalidDataException("Invalid updater install target.");
            string directory = Path.GetDirectoryName(plan.Target);
            // The plan must sit exactly at the work path derived from the target's own directory
            // and nonce, which binds a plan to one install location.
            if(!SamePath(path, SelfUpdateService.WorkPath(directory, plan.Nonce + "/install.json"))
                || !SamePath(plan.Target, Updater.SafePath(directory, Path.GetFileName(plan.Target))))
                throw new InvalidDataException("Invalid updater install location.");
            // The SafePath results are discarded. The loop matters only for whatever SafePath
            // checks or throws for each marker and binary name in the work directory.
            foreach(string name in new[] { "host.exe", "new.exe", "previous.exe", "ready", "commit",
                "boot.ok", "done", "error.txt" })
                Updater.SafePath(root, name);
            return plan;
        }

        internal static bool SamePath(string a, string b) {
            // Both paths are made absolute and then compared ordinal and case-insensitively. For
            // example, "C:\App\x.exe" and "c:\app\.\X.EXE" match.
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        }

        internal static Process Start(string file, string command, string plan) {
            // The plan path is wrapped in double quotes after the command, so it reaches the child
            // as a single argument even when it contains spaces.
            var info = new ProcessStartInfo(file, command + " \"" + plan + "\"") {
                UseShellExecute = false, CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = Path.GetDirectoryName(file)
            };
            return Process.Start(info);
        }

        internal static string Prepare(PreparedUpdater prepared, string target, Process parent) {
            // The candidate is verified before anything is written. File.Copy without overwrite
            // throws if host.exe already exists, so a work directory cannot be prepared twice.
            prepared.Release.Verify(prepared.Candidate);
            string helper = Updater.SafePath(prepared.Directory, "host.exe");
            File.Copy(Executable, helper);
            var plan = new UpdaterInstallPlan {
                Target = Path.GetFullPath(target),
                PreviousHash = AlveBex.HashUtil.ComputeSha256(target),
                HelperHash = AlveBex.HashUtil.ComputeSha256(helper),
                ParentId = parent.Id,
                ParentStarted = parent.StartTime.ToUniversalTime().Ticks,
                Nonce = Path.GetFileName(prepared.Directory),
                Release = prepared.Release
            };
            string planPath = Path.Combine(prepared.Directory, "install.json");
            AlveBex.JsonStore.SaveAtomic(planPath, plan);
            // The saved plan is read back so that a plan failing ReadPlan's checks throws here,
            // before any helper is launched.
            ReadPlan(planPath);
            return planPath;
        }

        internal static async Task<string> StartHelperAsync(PreparedUpdater prepared, CancellationToken token) {
            string planPath;
            UpdaterInstallPlan plan;
            using(Process current = Process.GetCurrentProcess())
                planPath = Prepare(prepared, Executable, current);
            plan = ReadPlan(planPath);
            using(Process helper = Start(Path.Combine(prepared.Directory, "host.exe"),
                "--apply-self-update", planPath)) {
                // Polls up to 100 times at 100 ms, about 10 seconds, for the helper's ready marker
                // holding this nonce. The loop stops early if the helper exits, and cancellation
                // throws from either the check or the delay.
                for(int i = 0; i < 100; i++) {
                    token.ThrowIfCancellationRequested();
                    if(HasMarker(prepared.Directory, "ready", plan.Nonce))
                        return planPath;
                    if(helper.HasExited) break;
                    await Task.Delay(100, token).ConfigureAwait(false);
                }
                // Reached on timeout or early helper exit. Disposing the Process object releases
                // only the handle and does not stop the helper.
                throw new IOException(Locale.T("Не удалось запустить замену апдейтера."));
            }
        }

        internal static void Marker(string directory, string file, string text) {
            Storage.WriteAtomic(Updater.SafePath(directory, file), System.Text.Encoding.UTF8.GetBytes(text));
        }

        static bool HasMarker(string directory, string file, string text) {
            string path = Path.Combine(directory, file);
            // The whole file content must equal the text exactly. A missing file or any other
            // content counts as absent.
            return File.Exists(path) && File.ReadAllText(path) == text;
        }

        static void Retry(Action action) {
            // Makes at most 41 attempts with 250 ms sleeps in between, roughly 10 seconds in
            // total. Only IOException and UnauthorizedAccessException are retried; other
            // exceptions escape at once.
            for(int i = 0; ; i++) {
                try { action(); break; }
                catch(IOException) { if(i >= 40) throw; }
                catch(UnauthorizedAccessException) { if(i >= 40) throw; }
                Thread.Sleep(250);
            }
        }

        internal static void Acknowledge(string path) {
            UpdaterInstallPlan plan = ReadPlan(path);
            // Runs inside the freshly started executable. It must be the plan's target and must
            // pass the release's verification before it writes boot.ok.
            if(!SamePath(plan.Target, Executable)) throw new InvalidDataException("Unexpected updated executable.");
            plan.Release.Verify(Executable);
            using(Process current = Process.GetCurrentProcess())
                Marker(Path.GetDirectoryName(path), "boot.ok", plan.Nonce + ":" + current.Id);
        }

        internal static async Task WaitForCompletionAsync(string path) {
            UpdaterInstallPlan plan = ReadPlan(path);
            string directory = Path.GetDirectoryName(Path.GetFullPath(path));
            // Polls up to 300 times at 100 ms, about 30 seconds. "rolled-back" and "aborted" both
            // count as failure, and no done marker within that time also throws.
            for(int i = 0; i < 300; i++) {
                if(HasMarker(directory, "done", "updated")) return;
                if(HasMarker(directory, "done", "rolled-back") || HasMarker(directory, "done", "aborted"))
                    throw new IOException("Updater installation did not complete.");
                await Task.Delay(100).ConfigureAwait(false);
            }
            throw new IOException("Update helper did not confirm completion.");
        }

        internal static int Run(string path) {
            // Exit codes: 0 means updated, 1 means failed, and 2 means the parent did not exit
            // within 60 seconds or no commit marker appeared. "committed" separates failures that
            // need a rollback from those that changed nothing.
            bool committed = false, replaced = false;
            Process process = null;
            UpdaterInstallPlan plan = null;
            string directory = null;
            try {
                plan = ReadPlan(path);
                directory = Path.GetDirectoryName(Path.GetFullPath(path));
                // The helper only proceeds when it is the host.exe in the plan's directory and its
                // own hash matches the hash recorded when it was copied.
                if(!SamePath(Executable, Path.Combine(directory, "host.exe"))
                    || AlveBex.HashUtil.ComputeSha256(Executable) != plan.HelperHash)
                    throw new InvalidDataException("Unexpected update helper.");
                plan.Release.Verify(Path.Combine(directory, "new.exe"));
                if(AlveBex.HashUtil.ComputeSha256(plan.Target) != plan.PreviousHash)
                    throw new InvalidDataException("Installed updater has changed.");
                using(Process parent = Process.GetProcessById(plan.ParentId)) {
                    if(parent.StartTime.ToUniversalTime().Ticks != plan.ParentStarted
                        || !SamePath(parent.MainModule.FileName, plan.Target))
                        throw new InvalidDataException("Unexpected updater parent process.");
                    Marker(directory, "ready", plan.Nonce);
                    // The ready marker is written only after the parent's start time and module
                    // path match. Returning 2 here leaves committed false, so finally writes
                    // "aborted".
                    if(!parent.WaitForExit(60000)) return 2;
                }
                if(!HasMarker(directory, "commit", plan.Nonce)) return 2;
                committed = true;
                // The checks are repeated after the wait because the plan, new.exe or the target
                // could have changed while the parent was running.
                ReadPlan(path);
                plan.Release.Verify(Path.Combine(directory, "new.exe"));
                if(AlveBex.HashUtil.ComputeSha256(plan.Target) != plan.PreviousHash)
                    throw new InvalidDataException("Installed updater has changed.");
                // File.Replace moves new.exe over the target and keeps the old target as
                // previous.exe, which the rollback below needs.
                Retry(() => File.Replace(Path.Combine(directory, "new.exe"), plan.Target,
                    Path.Combine(directory, "previous.exe")));
                replaced = true;
                process = Start(plan.Target, "--self-update-complete", path);
                bool booted = false;
                // Waits up to about 30 seconds for Acknowledge from this exact process id. An
                // early exit of that process ends the wait and leads to a rollback.
                for(int i = 0; i < 300; i++) {
                    if(HasMarker(directory, "boot.ok", plan.Nonce + ":" + process.Id)) { booted = true; break; }
                    if(process.HasExited) break;
                    Thread.Sleep(100);
                }
                if(!booted) throw new IOException("Updated launcher did not confirm startup.");
                Marker(directory, "done", "updated");
                // Removing the backup is best effort; a leftover previous.exe is deleted later by
                // CleanCompleted.
                try { File.Delete(Path.Combine(directory, "previous.exe")); }
                catch(IOException) { } catch(UnauthorizedAccessException) { }
                return 0;
            } catch(Exception error) {
                if(directory != null) try { Marker(directory, "error.txt", error.ToString()); } catch { }
                // Before commit the target is untouched, so failing with 1 is enough, and finally
                // marks the directory "aborted".
                if(!committed) return 1;
                try {
                    if(process != null && !process.HasExited) {
                        process.Kill();
                        if(!process.WaitForExit(10000))
                            throw new IOException("Updated process did not stop.");
                    }
                    if(replaced) {
                        string backup = Updater.SafePath(directory, "previous.exe");
                        // Restores the old executable only if the backup still has the hash
                        // recorded for the original target. File.Replace with a null backup
                        // consumes previous.exe.
                        if(AlveBex.HashUtil.ComputeSha256(backup) != plan.PreviousHash)
                            throw new InvalidDataException("Rollback file has changed.");
                        Retry(() => File.Replace(backup, plan.Target, null));
                    }
                    // The failed release is recorded as failed.json next to the target's work
                    // files, and the restored executable is launched without waiting for it.
                    AlveBex.JsonStore.SaveAtomic(SelfUpdateService.WorkPath(Path.GetDirectoryName(plan.Target),
                        "failed.json"), plan.Release);
                    using(Start(plan.Target, "--self-update-rollback", path)) { }
                    Marker(directory, "done", "rolled-back");
                } catch(Exception rollbackError) {
                    // If the rollback itself fails, no done marker is written, so
                    // WaitForCompletionAsync ends with its timeout error.
                    try { Marker(directory, "error.txt", error + Environment.NewLine + rollbackError); } catch { }
                }
                return 1;
            } finally {
                if(process != null) process.Dispose();
                if(!committed && directory != null) try { Marker(directory, "done", "aborted"); } catch { }
            }
        }

        internal static void CleanCompleted(string root) {
            // Resolves the common parent of all per-update work directories by deriving a work
            // path and taking its directory.
            string basePath = Path.GetDirectoryName(SelfUpdateService.WorkPath(root, "placeholder"));
            if(!Directory.Exists(basePath)) return;
            foreach(string directory in Directory.GetDirectories(basePath)) {
                Guid id;
                if(!Guid.TryParseExact(Path.GetFileName(directory), "N", out id)) continue;
                string done = Updater.SafePath(directory, "done");
                // Because && binds tighter than ||, a directory is skipped when done is missing or
                // holds anything other than "updated" or "aborted". Rolled-back directories are
                // therefore kept.
                if(!File.Exists(done) || File.ReadAllText(done) != "updated"
                    && File.ReadAllText(done) != "aborted") continue;
                try {
                    foreach(string name in new[] { "host.exe", "previous.exe", "new.exe", "ready", "commit",
                        "boot.ok", "install.json", "error.txt", "done" })
                        File.Delete(Updater.SafePath(directory, name));
                    // The directory is removed only when nothing else remains in it. Errors skip
                    // just this directory and leave the rest of the loop running.
                    if(Directory.GetFileSystemEntries(directory).Length == 0) Directory.Delete(directory);
                }
                catch(IOException) { } catch(UnauthorizedAccessException) { }
            }
        }
    }
}
