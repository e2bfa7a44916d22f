/*
 * Keeps a local client folder in step with a manifest published as a GitHub release asset, and
 * records diagnostics when that fails. UpdateAsync reads the release and manifest and picks
 * changed files by comparing the manifest with the last installed index and hashing candidates. It
 * hands those files to a download queue whose acquire and assemble steps fetch chunks, stage
 * files, install one file at a time and commit a journal receipt. It then deletes obsolete files
 * and saves the new manifest as the installed index. CheckAvailability runs the same comparison
 * without hashing, and ApplyTransaction with StageAndVerify offers a separate staged install that
 * backs up replaced files and rolls back on error.
 */
using Brinevan;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;

namespace AlveBex
{
    /// <summary>
    /// Instances hold only the callbacks and factories set at construction; the update and check
    /// paths resolve files against AppPaths.RootDirectory, so all instances work on the same client
    /// folder and share the static diagnostic lock.
    /// </summary>
    sealed class UpdateService
    {
        /// <summary>
        /// Static so that failure capture and log appends from concurrent download tasks and from
        /// different instances never interleave inside one log file.
        /// </summary>
        static readonly object diagnosticGate = new object();
        /// <summary>
        /// Key under which CaptureFailure stores UpdateFailureDetails in Exception.Data;
        /// FailureDetails looks for the same key at every level of the inner-exception chain.
        /// </summary>
        const string FailureDetailsKey = "Brinevan.UpdateFailure.Details";
        readonly Action<string> _status;
        readonly Action<UpdateProgressInfo> _progress;
        /// <summary>
        /// Creates a fresh release client for each CheckAsync or UpdateAsync call; the caller
        /// disposes the client it receives.
        /// </summary>
        readonly Func<GitHubReleaseClient> _clientFactory;
        /// <summary>
        /// Stays null unless the internal constructor supplies it, and is handed unchanged to
        /// ResumableFiles.
        /// </summary>
        readonly Action<string, bool> _deleteCacheDirectory;

        /// <summary>
        /// Display path and multi-line text that CaptureFailure attaches to a failing exception;
        /// callers read it back with FailureDetails.
        /// </summary>
        [Serializable]
        internal sealed class UpdateFailureDetails
        {
            internal string Path;
            internal string Text;
        }

        /// <summary>
        /// Walks from the outer exception inward and returns the first attached details, or null
        /// when no level carries any, so a wrapper exception exposes details captured on its inner
        /// cause.
        /// </summary>
        internal static UpdateFailureDetails FailureDetails(Exception error)
        {
            for (var current = error; current != null; current = current.InnerException)
            {
                var details = current.Data[FailureDetailsKey] as UpdateFailureDetails;
                if (details != null)
                    return details;
            }
            return null;
        }

        /// <summary>
        /// Attaches a short report to the exception: phase, target, optional source and one line of
        /// state per path. It does nothing when some level of the chain already has details, so the
        /// earliest capture, usually from the innermost phase, wins over later wrappers that log
        /// the same failure.
        /// </summary>
        internal static void CaptureFailure(string phase, string path, Exception error, string sourcePath = null)
        {
            try
            {
                lock (diagnosticGate)
                {
                    if (FailureDetails(error) != null)
                        return;
                    var entry = new StringBuilder();
                    entry.AppendLine("phase=" + phase);
                    entry.AppendLine("target=" + DisplayPath(path));
                    if (sourcePath != null)
                        entry.AppendLine("source=" + DisplayPath(sourcePath));
                    // Passing false keeps the attached report to one state line per path, with no
                    // child listing and no error message.
                    AppendPathState(entry, "target", path, false);
                    if (sourcePath != null)
                        AppendPathState(entry, "source", sourcePath, false);
                    // Stored on error itself rather than on an inner exception, so FailureDetails
                    // finds it at the first level it checks.
                    error.Data[FailureDetailsKey] = new UpdateFailureDetails
                    {
                        Path = DisplayPath(path),
                        Text = entry.ToString()
                    };
                }
            }
            catch (Exception)
            {
                // Preserve the original update failure; diagnostic capture is best-effort.
            }
        }

        /// <summary>
        /// Returns the display form of the log file written, or null when the error is a
        /// GameRunningException or when no log could be written. Each entry holds a timestamp,
        /// version and paths, every exception in the chain with its HResult, the full exception
        /// text and the state of each path.
        /// </summary>
        internal static string LogUpdateFailure(string phase, string path, Exception error, string sourcePath = null, string fallbackFolder = null)
        {
            // A running game produces neither attached details nor a log entry.
            if (error is GameRunningException)
                return null;
            // Always attach structured details to the application failure, even if writing the
            // diagnostic file later fails because the installation tree is the suspected problem.
            CaptureFailure(phase, path, error, sourcePath);

            try
            {
                var entry = new StringBuilder();
                entry.AppendLine(DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + " phase=" + phase + " path=" + path);
                entry.AppendLine("version=" + Assembly.GetExecutingAssembly().GetName().Version +
                    " clientRoot=" + AppPaths.RootDirectory + " gameDirectory=" + AppPaths.GameDirectory);
                entry.AppendLine("executable=" + Assembly.GetEntryAssembly().Location + " os=" + Environment.OSVersion +
                    " runtime=" + Environment.Version);
                if (sourcePath != null)
                    entry.AppendLine("source=" + sourcePath);
                // One line per exception, from outer to inner.
                for (var inner = error; inner != null; inner = inner.InnerException)
                {
                    var line = inner.GetType().FullName + " HResult=0x" + inner.HResult.ToString("X8", CultureInfo.InvariantCulture);
                    // An HResult of the form 0x8007xxxx wraps a Win32 error in its low 16 bits;
                    // for example 0x80070020 is logged with Win32Error=32.
                    if ((inner.HResult & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000))
                        line += " Win32Error=" + (inner.HResult & 0xFFFF);
                    entry.AppendLine(line);
                }
                entry.AppendLine(error.ToString());
                // Unlike the attached details, the log lists up to 20 children of a directory
                // path.
                AppendPathState(entry, "target", path, true);
                if (sourcePath != null)
                    AppendPathState(entry, "source", sourcePath, true);

                // Write beside the executable, never under the managed game directory. If that client
                // folder is exactly what is broken, the separate user-local log remains available.
                try
                {
                    // The primary log sits in the work directory under the client root, and
                    // WriteDiagnostic appends, so earlier entries stay in the file.
                    var clientLog = Updater.SafePath(AppPaths.RootDirectory, AppPaths.WorkDirectoryName + "/update-error.log");
                    WriteDiagnostic(clientLog, entry.ToString());
                    return DisplayPath(clientLog);
                }
                catch (Exception primary)
                {
                    var failure = primary.GetType().FullName + " HResult=0x" +
                        primary.HResult.ToString("X8", CultureInfo.InvariantCulture) + ": " + primary.Message;
                    // The fallback folder is the caller's fallbackFolder, or else a fixed launcher
                    // folder under the user's local application data.
                    var folder = fallbackFolder ?? Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brinevan", "Launcher");
                    // The key is the root without trailing backslashes, upper-cased, so C:\Game\
                    // and c:\game share one fallback log. The first 16 characters of its hash keep
                    // different installations apart in a shared folder.
                    var installationKey = AppPaths.RootDirectory.TrimEnd('\\').ToUpperInvariant();
                    var fallbackLog = Updater.SafePath(folder,
                        "logs/update-error-" + HashUtil.ComputeSha256(Encoding.UTF8.GetBytes(installationKey)).Substring(0, 16) + ".log");
                    // Added only on this path, so the fallback entry also records why the primary
                    // log could not be written.
                    entry.AppendLine("primaryLogFailure=" + failure);
                    WriteDiagnostic(fallbackLog, entry.ToString());
                    return DisplayPath(fallbackLog);
                }
            }
            catch (Exception)
            {
                // Logging must never replace the update error that the caller rethrows, so any
                // failure here, including the fallback write, yields null.
                return null;
            }
        }

        /// <summary>
        /// Appends under the shared lock and creates the folder first. Because each entry already
        /// ends in a newline, the extra newline leaves a blank line between entries.
        /// </summary>
        static void WriteDiagnostic(string path, string entry)
        {
            lock (diagnosticGate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllText(path, entry + Environment.NewLine, Encoding.UTF8);
            }
        }

        /// <summary>
        /// Strips the long-path prefix for display: \\?\UNC\srv\share\a becomes \\srv\share\a, and
        /// \\?\C:\x becomes C:\x. Other paths pass through unchanged; path must not be null.
        /// </summary>
        static string DisplayPath(string path)
        {
            // The UNC form is tested first, because removing only the general prefix would leave
            // UNC\ in front of the server name.
            if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
                return @"\\" + path.Substring(8);
            return path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path.Substring(4) : path;
        }

        /// <summary>
        /// Appends one line describing the path: missing; unavailable with its HResult; or
        /// directory or file with attributes, plus the size for files. With includeChildren it also
        /// lists up to 20 entries of a directory and the message of any state error.
        /// </summary>
        static void AppendPathState(StringBuilder entry, string label, string path, bool includeChildren = true)
        {
            try
            {
                var attributes = File.GetAttributes(path);
                var isDirectory = (attributes & FileAttributes.Directory) != 0;
                entry.AppendLine(label + "State=" + (isDirectory ? "directory" : "file") + " attributes=" + attributes +
                    (isDirectory ? "" : " size=" + new FileInfo(path).Length));
                // Reparse points such as junctions and symbolic links are described but not
                // listed, so the report never walks through a link.
                if (!includeChildren || !isDirectory || (attributes & FileAttributes.ReparsePoint) != 0)
                    return;

                var count = 0;
                foreach (var child in Directory.EnumerateFileSystemEntries(path))
                {
                    // Entries 0 to 19 are listed. On the 21st the marker line is written and the
                    // walk stops, so a large folder costs at most 21 enumerations.
                    if (count++ == 20)
                    {
                        entry.AppendLine(label + "Child=... (limit 20)");
                        break;
                    }
                    // A child that cannot be read gets its own error line, and the listing
                    // continues with the next one.
                    try
                    {
                        var childAttributes = File.GetAttributes(child);
                        entry.AppendLine(label + "Child=" + child + " attributes=" + childAttributes +
                            ((childAttributes & FileAttributes.Directory) != 0 ? "" : " size=" + new FileInfo(child).Length));
                    }
                    catch (Exception error)
                    {
                        entry.AppendLine(label + "Child=" + child + " stateError=" + error.GetType().FullName + ": " + error.Message);
                    }
                }
            }
            catch (FileNotFoundException)
            {
                // Both not-found exception types map to missing, whether the leaf itself or a
                // parent folder is absent.
                entry.AppendLine(label + "State=missing");
            }
            catch (DirectoryNotFoundException)
            {
                entry.AppendLine(label + "State=missing");
            }
            catch (Exception error)
            {
                entry.AppendLine(label + "State=unavailable HResult=0x" +
                    error.HResult.ToString("X8", CultureInfo.InvariantCulture));
                // Only the full log gets the exception message; the attached details keep just the
                // HResult.
                if (includeChildren)
                    entry.AppendLine(label + "StateError=" + error.GetType().FullName + ": " + error.Message);
            }
        }

        /// <summary>
        /// Callers that pass only a status callback get a no-op progress callback.
        /// </summary>
        public UpdateService(Action<string> status) : this(status, null) { }

        public UpdateService(Action<string> status, Action<UpdateProgressInfo> progress)
        {
            // Null callbacks are replaced with no-op delegates, so ReportProgress can call both
            // without checks.
            _status = status ?? delegate { };
            _progress = progress ?? delegate { };
            _clientFactory = delegate () { return new GitHubReleaseClient(); };
        }

        /// <summary>
        /// Runs the public constructor first, then replaces the default client factory and sets the
        /// cache-delete callback, which otherwise stays null.
        /// </summary>
        internal UpdateService(Action<string> status, Action<UpdateProgressInfo> progress, Func<GitHubReleaseClient> clientFactory, Action<string, bool> deleteCacheDirectory = null)
            : this(status, progress)
        {
            _clientFactory = clientFactory;
            _deleteCacheDirectory = deleteCacheDirectory;
        }

        /// <summary>
        /// Returns manifest files whose local copy does not match the manifest size and SHA-256. A
        /// first pass picks candidates cheaply from the installed index and the download journal; a
        /// second pass checks the candidates on disk. With fullCheck every non-excluded, non-ini
        /// file is a candidate. An ini file is a candidate only while it is missing, so an existing
        /// ini is never reported as changed.
        /// </summary>
        internal List<UpdateFileRecord> FindChangedFiles(UpdateManifest manifest, CancellationToken cancellationToken, bool fullCheck)
        {
            // The baseline may be null when nothing was recorded; that also changes the progress
            // wording below.
            var journal = new DownloadJournal(manifest);
            var baseline = journal.Baseline();
            var installed = ManifestValidator.ToPathMap(baseline);
            var candidates = new List<UpdateFileRecord>();
            var changed = new List<UpdateFileRecord>();
            for (var manifestIndex = 0; manifestIndex < manifest.Files.Count; manifestIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var record = manifest.Files[manifestIndex];
                // Excluded files are neither checked nor replaced.
                if (IsIgnoredByManifest(manifest, record.Path))
                    continue;
                if (IsIni(record.Path))
                {
                    if (!File.Exists(PathSafety.ResolveUnderRoot(AppPaths.RootDirectory, record.Path)))
                        candidates.Add(record);
                    continue;
                }
                UpdateFileRecord oldRecord;
                // A file that the old manifest excluded but the new one includes was never
                // tracked, so its index entry cannot be trusted.
                var oldFileIgnored = baseline != null && IsIgnoredByManifest(baseline, record.Path);
                // True when the index has no entry for the path, or its size or hash differs from
                // the new manifest; hash text compares case-insensitively.
                var indexedFileChanged =
                    !installed.TryGetValue(record.Path, out oldRecord) || oldRecord.Size != record.Size ||
                     !string.Equals(oldRecord.Sha256, record.Sha256, StringComparison.OrdinalIgnoreCase);
                // Without fullCheck, a file whose index entry matches the new manifest is skipped
                // without touching the disk, and a changed entry is also skipped when the journal
                // reports it completed.
                if (fullCheck || oldFileIgnored || indexedFileChanged)
                {
                    // A previously excluded file may not have a verified download receipt even when
                    // the installed index contains an entry. Inspect it as a full-check candidate.
                    if (fullCheck || oldFileIgnored || !journal.Completed(record))
                        candidates.Add(record);
                }
            }

            // A candidate counts as current only if it exists, has the manifest size and hashes to
            // the manifest SHA-256; a size mismatch skips the hashing.
            for (var index = 0; index < candidates.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var record = candidates[index];
                var local = PathSafety.ResolveUnderRoot(AppPaths.RootDirectory, record.Path);
                var isCurrent = false;
                if (File.Exists(local))
                {
                    var info = new FileInfo(local);
                    if (info.Length == record.Size)
                    {
                        try
                        {
                            isCurrent = string.Equals(
                                Updater.Hash(local, cancellationToken),
                                record.Sha256,
                                StringComparison.OrdinalIgnoreCase);
                        }
                        catch (IOException exception)
                        {
                            // A locked file turns into the user-facing locked-file message; other
                            // IO errors propagate unchanged.
                            if (IsSharingViolation(exception))
                                throw ClientFileLocked(record.Path, exception);
                            throw;
                        }
                    }
                }
                if (!isCurrent)
                    changed.Add(record);
                // Progress is reported only when the whole percentage changes or at the last
                // candidate: with 3 candidates that is 33, 66 and 100, and with 1000 candidates
                // about every tenth file.
                var fingerprintPercent = CalculatePercentage(index + 1, candidates.Count);
                if (index + 1 == candidates.Count || fingerprintPercent != CalculatePercentage(index, candidates.Count))
                {
                    // The status names the mode: full check, building the first local version when
                    // there is no baseline, or checking changed files.
                    ReportProgress(
                        (fullCheck ? Locale.T("Полная проверка: ") :
                            baseline == null ? Locale.T("Создание локальной версии: ") : Locale.T("Проверка изменённых файлов: "))
                            + (index + 1) + Locale.T(" из ") + candidates.Count,
                        Locale.T("Файл: ") + record.Path,
                        fingerprintPercent,
                        false);
                }
            }
            return changed;
        }

        /// <summary>
        /// Lists the paths that the new manifest marks as deleted and that still exist under the
        /// client root, skipping protected updater paths, ini files and excluded paths. A listed
        /// path that is already gone is not returned.
        /// </summary>
        internal List<string> FindObsoleteFiles(UpdateManifest newManifest)
        {
            var obsolete = new List<string>();
            foreach (var path in newManifest.DeletedFiles)
            {
                if (PathSafety.IsProtectedUpdaterPath(path) || IsIni(path) || IsIgnoredByManifest(newManifest, path))
                    continue;

                string local = PathSafety.ResolveUnderRoot(AppPaths.RootDirectory, path);
                if (File.Exists(local))
                {
                    obsolete.Add(path);
                }
            }
            return obsolete;
        }

        /// <summary>
        /// Compares the extension case-insensitively, so a.INI matches, and a file named ini with
        /// no dot does not.
        /// </summary>
        internal static bool IsIni(string path)
        {
            return string.Equals(Path.GetExtension(path), ".ini", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Installs a staged ini only when the target is absent and never overwrites an existing
        /// one. Returns true when it moved the file; when it returns false, the staged file stays
        /// where it is.
        /// </summary>
        internal static bool InstallMissingIni(string staged, string target)
        {
            if (File.Exists(target))
                return false;
            try
            {
                File.Move(staged, target);
                return true;
            }
            catch (IOException)
            {
                // If the move failed because the target appeared meanwhile, this is treated like
                // an existing ini; any other move failure is rethrown.
                if (File.Exists(target))
                    return false;
                throw;
            }
        }

        /// <summary>
        /// Thrown by ApplyTransaction only when the rollback itself failed; because it is an
        /// IOException, handlers for IO errors also catch it.
        /// </summary>
        sealed class RecoveryRequiredException : IOException
        {
            internal RecoveryRequiredException(string message, Exception inner) : base(message, inner) { }
        }

        /// <summary>
        /// Reads the low 16 bits of HResult as a Win32 code: 32 is ERROR_SHARING_VIOLATION and 33
        /// is ERROR_LOCK_VIOLATION.
        /// </summary>
        internal static bool IsSharingViolation(IOException exception)
        {
            var code = exception.HResult & 0xFFFF;
            return code == 32 || code == 33;
        }

        /// <summary>
        /// Builds a message that names the relative path, asks the user to close the game or other
        /// program and says downloaded parts were kept; the original exception stays as the inner
        /// exception.
        /// </summary>
        internal static IOException ClientFileLocked(string path, IOException inner)
        {
            return new IOException(Locale.T("Файл клиента занят: ") + path + ". " +
                Locale.T("Закройте игру или программу, использующую этот файл, и повторите обновление. Скачанные части сохранены."), inner);
        }

        /// <summary>
        /// The name encodes bundle, offset and size, so a chunk with bundle b1, offset 4096 and
        /// size 1024 maps to range-b1-4096-1024.part. Chunks with the same three values share one
        /// file.
        /// </summary>
        internal static string GetRangeChunkPath(string bundlesDirectory, UpdateChunkRecord chunk)
        {
            return Path.Combine(bundlesDirectory, "range-" + chunk.Bundle + "-" + chunk.Offset + "-" + chunk.Size + ".part");
        }

        /// <summary>
        /// Every exclusion check in this class goes through ClientFilePolicy.IsExcluded with the
        /// manifest it is given.
        /// </summary>
        internal static bool IsIgnoredByManifest(UpdateManifest manifest, string relativeFile)
        {
            return ClientFilePolicy.IsExcluded(manifest, relativeFile);
        }

        /// <summary>
        /// Assembles each changed file from downloaded parts into stagedDirectory, verifies it, and
        /// returns a map from relative path to staged file with case-insensitive keys. Staged names
        /// are sequence numbers, 00000001.bin for the first file, and CreateNew makes the call fail
        /// if a file of that name is left over. An error stops the loop, and files staged earlier
        /// stay on disk.
        /// </summary>
        internal Dictionary<string, string> StageAndVerify(List<UpdateFileRecord> changed, string bundlesDirectory, string stagedDirectory, CancellationToken cancellationToken)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var fileIndex = 0;
            for (var changedIndex = 0; changedIndex < changed.Count; changedIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var file = changed[changedIndex];
                // Progress is reported before and after each file whenever the whole percentage
                // changes, and always for the first and the last file.
                if (ShouldReportFileProgress(changedIndex, changed.Count))
                {
                    var stageStatus = Locale.T("Проверка скачанных файлов: ") + (changedIndex + 1) + Locale.T(" из ") + changed.Count;
                    var stageDetail = Locale.T("Файл: ") + file.Path + Locale.T("  •  осталось файлов: ") + (changed.Count - changedIndex);
                    ReportProgress(stageStatus, stageDetail, CalculatePercentage(changedIndex, changed.Count), false);
                }
                fileIndex++;
                var newPath = Path.Combine(stagedDirectory, fileIndex.ToString("00000000") + ".bin");
                JoinAndVerify(file, newPath, FileMode.CreateNew, delegate (int chunkIndex, Stream output)
                {
                        var chunk = file.Chunks[chunkIndex];
                        // A chunk with no zip entry name was downloaded as a byte range into its
                        // own part file, which must exist with exactly the chunk size.
                        if (string.IsNullOrWhiteSpace(chunk.Entry))
                        {
                            var rangePath = GetRangeChunkPath(bundlesDirectory, chunk);
                            var rangeInfo = new FileInfo(rangePath);
                            if (!rangeInfo.Exists || rangeInfo.Length != chunk.Size)
                                throw new InvalidDataException(Locale.T("Некорректный размер скачанной части ") + file.Path + ".");
                            using (var rangeInput = new FileStream(rangePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan))
                                CopyStream(rangeInput, output, cancellationToken);
                            return;
                        }
                        // Otherwise the chunk is an entry inside a zip bundle. The archive is
                        // opened read-only for each chunk, and the entry's uncompressed length
                        // must equal the chunk size.
                        var archivePath = Path.Combine(bundlesDirectory, chunk.Bundle);
                        using (var input = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        using (var archive = new ZipArchive(input, ZipArchiveMode.Read, false, Encoding.UTF8))
                        {
                            var entry = archive.GetEntry(chunk.Entry);
                            if (entry == null)
                                throw new InvalidDataException(Locale.T("В пакете ") + chunk.Bundle + Locale.T(" отсутствует ") + chunk.Entry + ".");
                            if (entry.Length != chunk.Size)
                                throw new InvalidDataException(Locale.T("Некорректный размер части ") + file.Path + Locale.T(" внутри пакета."));
                            using (var partStream = entry.Open())
                                CopyStream(partStream, output, cancellationToken);
                        }
                }, cancellationToken);
                // Keys are case-insensitive, so a second record for the same path would overwrite
                // the earlier mapping.
                result[file.Path] = newPath;
                if (ShouldReportFileProgress(changedIndex + 1, changed.Count))
                {
                    var stageStatus = Locale.T("Проверено файлов: ") + (changedIndex + 1) + Locale.T(" из ") + changed.Count;
                    var stageDetail = Locale.T("Файл: ") + file.Path + Locale.T("  •  осталось файлов: ") + (changed.Count - changedIndex - 1);
                    ReportProgress(stageStatus, stageDetail, CalculatePercentage(changedIndex + 1, changed.Count), false);
                }
            }
            return result;
        }

        /// <summary>
        /// Writes the chunks of one file into newPath, each through copyChunk, then checks the
        /// result against the manifest. StageAndVerify and ResumableFiles share it.
        /// </summary>
        internal static void JoinAndVerify(UpdateFileRecord file, string newPath, FileMode mode, Action<int, Stream> copyChunk, CancellationToken cancellationToken)
        {
            // The output is held exclusively while chunks are appended in manifest order. It is
            // closed before hashing, so the hash reads the complete, flushed file.
            using (var output = new FileStream(newPath, mode, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.SequentialScan))
            {
                for (var chunkIndex = 0; chunkIndex < file.Chunks.Count; chunkIndex++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    copyChunk(chunkIndex, output);
                }
            }
            var actual = new FileInfo(newPath);
            var actualHash = HashUtil.ComputeSha256(newPath);
            // Size and SHA-256 must both match the manifest. A mismatched file stays at newPath,
            // and the exception stops the caller.
            if (actual.Length != file.Size || !string.Equals(actualHash, file.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(Locale.T("SHA-256 или размер не совпал для ") + file.Path + Locale.T(". Файл не будет установлен."));
        }

        /// <summary>
        /// Installs staged files and deletes obsolete ones as one unit, then saves the manifest as
        /// the installed index. Each step is recorded as an InstallOperation; on any failure,
        /// including a missing staged entry, the recorded steps are undone in reverse. Replaced and
        /// deleted files are moved into rollbackDirectory as numbered .bak files, using a counter
        /// shared by both loops.
        /// </summary>
        internal static void ApplyTransaction(string rootDirectory, string installedManifestPath, UpdateManifest manifest, List<UpdateFileRecord> changed, List<string> obsolete, Dictionary<string, string> stagedFiles, string rollbackDirectory)
        {
            // Runs before any operation is recorded, so if it throws there is nothing to roll
            // back.
            Updater.EnsureGameClosed(rootDirectory);
            var operations = new List<InstallOperation>();
            var backupIndex = 0;
            try
            {
                for (var index = 0; index < changed.Count; index++)
                {
                    if (IsIgnoredByManifest(manifest, changed[index].Path))
                        continue;
                    var target = PathSafety.ResolveUnderRoot(rootDirectory, changed[index].Path);
                    // An ini is installed only if it is missing, and then it is recorded as not
                    // existing, so rollback deletes it. An existing ini is left untouched and
                    // unrecorded.
                    if (IsIni(changed[index].Path))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        if (InstallMissingIni(stagedFiles[changed[index].Path], target))
                            operations.Add(new InstallOperation { Target = target, Existed = false });
                        continue;
                    }
                    operations.Add(InstallStagedFile(stagedFiles[changed[index].Path], target, rollbackDirectory, ref backupIndex));
                }
                for (var index = 0; index < obsolete.Count; index++)
                {
                    if (IsIni(obsolete[index]) || IsIgnoredByManifest(manifest, obsolete[index]))
                        continue;
                    var target = PathSafety.ResolveUnderRoot(rootDirectory, obsolete[index]);
                    // Deletion is refused unless the manifest lists the path as deleted and it is
                    // not a protected updater path; the throw rolls back everything already done.
                    if (!manifest.DeletedFiles.Contains(obsolete[index], StringComparer.OrdinalIgnoreCase) ||
                        PathSafety.IsProtectedUpdaterPath(obsolete[index]))
                    { throw new InvalidDataException(Locale.T("Удаление не разрешено манифестом: ") + obsolete[index]); }
                    // Obsolete files are moved rather than deleted, so rollback can bring them
                    // back.
                    if (File.Exists(target))
                        operations.Add(MoveToBackup(target, rollbackDirectory, ref backupIndex));
                }
                // Saved last, so the installed index changes only after every file step succeeded;
                // a failure while saving also rolls the files back.
                JsonStore.SaveAtomic(installedManifestPath, manifest);
            }
            catch (Exception error)
            {
                // Rollback continues past individual failures and returns one message for each
                // file it could not restore.
                var failures = Rollback(operations);
                if (failures.Count > 0)
                    throw new RecoveryRequiredException(Locale.T("Установка прервана: ") + error.Message + Locale.T(". Ошибки отката: ") + string.Join("; ", failures.ToArray()) + Locale.T(". Файлы восстановления сохранены: ") + rollbackDirectory, error);
                // A clean rollback is reported as InvalidOperationException carrying the cause,
                // with the original files back in place.
                throw new InvalidOperationException(Locale.T("Установка прервана, исходные файлы восстановлены. Закройте игру и повторите. Причина: ") + error.Message, error);
            }
        }

        /// <summary>
        /// Target is the absolute path and Backup the .bak path when a file was displaced, null
        /// otherwise. Existed tells rollback whether to restore the backup or just delete the
        /// target.
        /// </summary>
        sealed class InstallOperation
        {
            public string Target { get; set; }
            public string Backup { get; set; }
            public bool Existed { get; set; }
        }

        /// <summary>
        /// Places one staged file at target. A new target is a plain move; an existing one is
        /// swapped with File.Replace, which keeps the old file as the backup. An IOException may
        /// arrive after part of the swap has happened, so the handler decides from what exists on
        /// disk.
        /// </summary>
        static InstallOperation InstallStagedFile(string staged, string target, string rollbackDirectory, ref int backupIndex)
        {
            var operation = new InstallOperation { Target = target, Existed = File.Exists(target) };
            var parent = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(parent))
                Directory.CreateDirectory(parent);
            if (operation.Existed)
            {
                backupIndex++;
                operation.Backup = Path.Combine(rollbackDirectory, backupIndex.ToString("00000000") + ".bak");
                // The true argument tells File.Replace to ignore errors when merging metadata.
                try { File.Replace(staged, target, operation.Backup, true); }
                catch (PlatformNotSupportedException) { ReplaceByMove(staged, target, operation.Backup); }
                catch (IOException)
                {
                    // Backup and target present with the staged file gone means the swap finished
                    // despite the exception, so it counts as success.
                    var completed = File.Exists(operation.Backup) && File.Exists(target) && !File.Exists(staged);
                    if (!completed)
                    {
                        // Staged file and target present with no backup means nothing moved yet,
                        // so the two-move fallback is tried.
                        var notMoved = File.Exists(staged) && File.Exists(target) && !File.Exists(operation.Backup);
                        if (notMoved)
                            ReplaceByMove(staged, target, operation.Backup);
                        else
                        {
                            // In any other state, if the old file exists only as the backup, it is
                            // moved back before the error is rethrown.
                            if (File.Exists(operation.Backup) && !File.Exists(target)) File.Move(operation.Backup, target);
                            throw;
                        }
                    }
                }
            }
            else { File.Move(staged, target); }
            return operation;
        }

        /// <summary>
        /// Moves an existing file into the rollback folder under the next backup number and records
        /// it as existing, so rollback moves it back.
        /// </summary>
        static InstallOperation MoveToBackup(string target, string rollbackDirectory, ref int backupIndex)
        {
            backupIndex++;
            var operation = new InstallOperation
            {
                Target = target,
                Existed = true,
                Backup = Path.Combine(rollbackDirectory, backupIndex.ToString("00000000") + ".bak")
            };
            File.Move(target, operation.Backup);
            return operation;
        }

        /// <summary>
        /// Fallback swap in two moves: the old file goes to backup, then the staged file goes to
        /// target. If the second move fails and the target is empty, the backup is moved back
        /// before rethrowing.
        /// </summary>
        static void ReplaceByMove(string staged, string target, string backup)
        {
            File.Move(target, backup);
            try { File.Move(staged, target); }
            catch
            {
                if (File.Exists(backup) && !File.Exists(target)) File.Move(backup, target);
                throw;
            }
        }

        /// <summary>
        /// Undoes operations newest first, so a later step is reversed before the earlier steps it
        /// relied on. A replaced or deleted file gets its parent recreated, any current file at the
        /// target removed and its backup moved back; a newly created file is simply deleted. Each
        /// failure is recorded and the loop goes on.
        /// </summary>
        static List<string> Rollback(List<InstallOperation> operations)
        {
            var failures = new List<string>();
            for (var index = operations.Count - 1; index >= 0; index--)
            {
                var operation = operations[index];
                try
                {
                    if (operation.Existed)
                    {
                        var parent = Path.GetDirectoryName(operation.Target);
                        if (!string.IsNullOrEmpty(parent))
                            Directory.CreateDirectory(parent);
                        if (File.Exists(operation.Target))
                            File.Delete(operation.Target);
                        File.Move(operation.Backup, operation.Target);
                    }
                    else if (File.Exists(operation.Target))
                    {
                        File.Delete(operation.Target);
                    }
                }
                catch (Exception error)
                {
                    failures.Add(operation.Target + ": " + error.Message);
                }
            }
            return failures;
        }

        /// <summary>
        /// Among asset names that start with manifest- and end with .json, the ordinally greatest
        /// wins, compared character by character rather than numerically. Only when none exists is
        /// an asset named exactly manifest.json used. Returns null when neither is present or the
        /// release has no assets.
        /// </summary>
        static GitHubAsset FindLatestManifestAsset(GitHubRelease release)
        {
            if (release == null || release.assets == null)
                return null;

            GitHubAsset latestManifest = null;
            GitHubAsset legacyManifest = null;
            foreach (GitHubAsset asset in release.assets)
            {
                if (asset.name != null && asset.name.StartsWith("manifest-", StringComparison.Ordinal) &&
                    asset.name.EndsWith(".json", StringComparison.Ordinal))
                {
                    if (latestManifest == null || string.CompareOrdinal(asset.name, latestManifest.name) > 0)
                        latestManifest = asset;
                }
                else if (legacyManifest == null && string.Equals(asset.name, "manifest.json", StringComparison.Ordinal))
                    legacyManifest = asset;
            }
            return latestManifest ?? legacyManifest;
        }

        /// <summary>
        /// Copies until Read returns zero, using a 1 MiB buffer and checking cancellation before
        /// each block; the output is neither flushed nor closed here.
        /// </summary>
        internal static void CopyStream(Stream input, Stream output, CancellationToken cancellationToken)
        {
            var buffer = new byte[1024 * 1024];
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var read = input.Read(buffer, 0, buffer.Length);
                if (read <= 0)
                    return;
                output.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// Whole percent, rounded down and clamped: 1 of 3 gives 33, a non-positive total or count
        /// gives 0, and a count at or past the total gives 100.
        /// </summary>
        internal static int CalculatePercentage(long completed, long total)
        {
            if (total <= 0)
                return 0;
            if (completed <= 0)
                return 0;
            if (completed >= total)
                return 100;
            return (int)Math.Floor(completed * 100d / total);
        }

        /// <summary>
        /// Uses binary units with one decimal digit: 1536 gives 1.5 KiB, and values under 1024 are
        /// shown as plain bytes. Negative input shows as 0 B, and the decimal separator follows the
        /// current culture.
        /// </summary>
        internal static string FormatBytes(long bytes)
        {
            if (bytes < 0)
                bytes = 0;
            if (bytes >= 1024d * 1024 * 1024)
                return (bytes / (1024d * 1024 * 1024)).ToString("0.0") + " GiB";
            if (bytes >= 1024d * 1024)
                return (bytes / (1024d * 1024)).ToString("0.0") + " MiB";
            if (bytes >= 1024d)
                return (bytes / 1024d).ToString("0.0") + " KiB";
            return bytes + " B";
        }

        /// <summary>
        /// True for the first and last positions and whenever the whole percentage differs from the
        /// previous position. For example, with 400 files it is true at 4, where 0 becomes 1
        /// percent, but false at 5.
        /// </summary>
        static bool ShouldReportFileProgress(int completed, int total)
        {
            if (completed <= 0 || completed >= total)
                return true;
            return CalculatePercentage(completed, total) != CalculatePercentage(completed - 1, total);
        }

        /// <summary>
        /// Turns null texts into empty strings and clamps the percentage to 0..100, then calls the
        /// status callback before the progress callback. Both run synchronously on the calling
        /// thread.
        /// </summary>
        void ReportProgress(string statusText, string detailText, int percentage, bool isIndeterminate, string remainingText = null)
        {
            var info = new UpdateProgressInfo
            {
                StatusText = statusText ?? "",
                DetailText = detailText ?? "",
                Percentage = Math.Max(0, Math.Min(100, percentage)),
                IsIndeterminate = isIndeterminate,
                RemainingText = remainingText
            };
            _status(info.StatusText);
            _progress(info);
        }

        /// <summary>
        /// Reads the release by tag, picks its manifest asset, downloads, parses and validates it,
        /// and stamps it with a Source string. The phase variable names the step in progress, so a
        /// failure is logged as read-release, read-manifest or validate-manifest. Cancellation
        /// passes through without a log entry.
        /// </summary>
        internal async Task<ReleaseSnapshot> ReadReleaseAsync(GitHubReleaseClient github, UpdaterConfig config, CancellationToken token)
        {
            var phase = "read-release";
            try
            {
                if (config == null)
                    throw new ArgumentNullException("config");
                var repository = RepositoryRef.Parse(config.Repository);
                var releaseTag = (config.ReleaseTag ?? "").Trim();
                // A blank or whitespace-only tag is rejected before any request is made.
                if (releaseTag.Length == 0)
                    throw new InvalidDataException(Locale.T("Release tag не указан."));
                var release = await github.GetReleaseAsync(repository, releaseTag, null, token).ConfigureAwait(false);
                if (release == null)
                    throw new InvalidOperationException(Locale.T("Публичный GitHub release с тегом ") + releaseTag + Locale.T(" не найден."));
                var asset = FindLatestManifestAsset(release);
                if (asset == null)
                    throw new InvalidDataException(Locale.T("В release отсутствует манифест обновления. Сначала выполните Sync в админке."));
                phase = "read-manifest";
                var bytes = await github.DownloadAssetBytesAsync(asset, null, token).ConfigureAwait(false);
                phase = "validate-manifest";
                var manifest = JsonStore.Deserialize<UpdateManifest>(Encoding.UTF8.GetString(bytes));
                ManifestValidator.Validate(manifest);
                // Source joins the repository, the tag and the game directory lower-cased with
                // forward slashes, so the same release read for two game directories yields
                // different Source values.
                manifest.Source = repository.FullName + "/" + releaseTag + "|" + AppPaths.GameDirectory.Replace('\\', '/').ToLowerInvariant();
                return new ReleaseSnapshot { Release = release, Manifest = manifest };
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception error)
            {
                UpdateService.LogUpdateFailure(phase, AppPaths.RootDirectory, error);
                throw;
            }
        }

        /// <summary>
        /// Creates its own client, disposed on return, reads the release and returns the quick
        /// verdict.
        /// </summary>
        internal async Task<UpdateAvailability> CheckAsync(UpdaterConfig config, CancellationToken token)
        {
            using (var github = _clientFactory())
            {
                var snapshot = await ReadReleaseAsync(github, config, token).ConfigureAwait(false);
                return CheckAvailability(snapshot.Manifest, token);
            }
        }

        /// <summary>
        /// Quick check without hashing. Returns Outdated on the first missing ini, on a changed
        /// file with no completed journal entry when a baseline exists or the file is missing, or
        /// when any obsolete file is present. Otherwise it returns Current with a baseline and
        /// Unknown without one.
        /// </summary>
        internal UpdateAvailability CheckAvailability(UpdateManifest manifest, CancellationToken token)
        {
            var journal = new DownloadJournal(manifest);
            var baseline = journal.Baseline();
            var installed = ManifestValidator.ToPathMap(baseline);
            foreach (var file in manifest.Files)
            {
                token.ThrowIfCancellationRequested();
                if (IsIgnoredByManifest(manifest, file.Path))
                    continue;
                if (IsIni(file.Path))
                {
                    if (!File.Exists(PathSafety.ResolveUnderRoot(AppPaths.RootDirectory, file.Path)))
                        return UpdateAvailability.Outdated;
                    continue;
                }
                // Quick check compares each file with the verified local index and only needs receipts
                // for changed files. Only an actually missing changed file requires its receipt.
                var oldFileIgnored = baseline != null && IsIgnoredByManifest(baseline, file.Path);
                var indexedFileChanged = oldFileIgnored || !installed.TryGetValue(file.Path, out var oldFile) ||
                    oldFile.Size != file.Size || !string.Equals(oldFile.Sha256, file.Sha256, StringComparison.OrdinalIgnoreCase);
                if (indexedFileChanged && (oldFileIgnored || !journal.Completed(file)))
                {
                    var local = PathSafety.ResolveUnderRoot(AppPaths.RootDirectory, file.Path);
                    // With a baseline, an indexed change is enough; without one, only a missing
                    // file proves the client is outdated.
                    if (baseline != null || !File.Exists(local))
                        return UpdateAvailability.Outdated;
                }
            }
            if (FindObsoleteFiles(manifest).Count > 0)
                return UpdateAvailability.Outdated;
            return baseline == null ? UpdateAvailability.Unknown : UpdateAvailability.Current;
        }

        /// <summary>
        /// Public entry point. Failures other than cancellation get a client-update log entry
        /// before being rethrown; details attached by inner logging stay in place.
        /// </summary>
        public async Task<UpdateResult> UpdateAsync(UpdaterConfig config, CancellationToken token, bool fullCheck = false)
        {
            try
            {
                return await UpdateCoreAsync(config, token, fullCheck).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception error)
            {
                UpdateService.LogUpdateFailure("client-update", AppPaths.RootDirectory, error);
                throw;
            }
        }

        /// <summary>
        /// Runs the full update under an exclusive lock file, and the order matters. The work
        /// directory must exist before the lock file is created in it, and the release client lives
        /// only while the lock is held. Changes and obsolete paths are found before journal.Begin,
        /// and obsolete files are deleted only after every file is installed. The manifest is saved
        /// before the journal and the download cache are completed.
        /// </summary>
        async Task<UpdateResult> UpdateCoreAsync(UpdaterConfig config, CancellationToken token, bool fullCheck)
        {
            Updater.EnsureGameClosed(AppPaths.RootDirectory);
            Updater.SafePath(AppPaths.RootDirectory, AppPaths.WorkDirectoryName + "/downloads");
            AppPaths.EnsureWorkDirectory();
            using (var updateLock = AcquireUpdateLock())
            using (var github = _clientFactory())
            {
                ReportProgress(Locale.T("Проверка обновлений..."), Locale.T("Получение списка обновлений"), 0, true);
                var snapshot = await ReadReleaseAsync(github, config, token).ConfigureAwait(false);
                var manifest = snapshot.Manifest;
                var changed = FindChangedFiles(manifest, token, fullCheck);
                var obsolete = FindObsoleteFiles(manifest);
                var journal = new DownloadJournal(manifest);
                journal.Begin(changed);
                var downloads = new ResumableFiles(
                    github,
                    snapshot.Release,
                    manifest.Source,
                    manifest.ZipIndex,
                    _deleteCacheDirectory);
                // Passes chunk lists from acquire to assemble for the same path; assemble removes
                // its entry.
                var prepared = new ConcurrentDictionary<string, List<DownloadedChunk>>();
                var completed = 0;
                // Total of downloaded bytes, updated with Interlocked from transfer callbacks and
                // read by report for the speed figure.
                var bytes = 0L;
                var speedBytes = 0L;
                double speed = 0;
                // Per-file progress from 0 to 1. Download and assembly report up to .95 and a
                // finished install sets 1, so the last 5 percent of each file stands for
                // installing.
                var downloadFractions = changed.ToDictionary(file => file.Path, file => 0d,
                    StringComparer.OrdinalIgnoreCase);
                // Guards downloadFractions, the estimate, the speed fields and currentPath, which
                // several download tasks update at once.
                var progressGate = new object();
                var reportClock = Stopwatch.StartNew();
                var speedClock = Stopwatch.StartNew();
                var estimate = new DownloadEstimate(changed);
                var estimateClock = Stopwatch.StartNew();
                var currentPath = changed.Count == 0 ? "" : changed[0].Path;
                // Builds one progress message. Unforced calls within 150 ms of the last report are
                // dropped, but the path is still recorded. Speed is recomputed at most every half
                // second in decimal megabytes: 3,000,000 bytes in 0.6 s shows 5.0 MB/sec.
                // ReportProgress runs while progressGate is held.
                Action<string, bool> report = delegate(string path, bool force)
                {
                    lock (progressGate)
                    {
                        if (path != null)
                            currentPath = path;
                        if (!force && reportClock.ElapsedMilliseconds < 150)
                            return;
                        reportClock.Restart();
                        var seconds = speedClock.Elapsed.TotalSeconds;
                        if (seconds >= .5)
                        {
                            var total = Interlocked.Read(ref bytes);
                            speed = Math.Max(0, total - speedBytes) / seconds / 1000000;
                            speedBytes = total;
                            speedClock.Restart();
                        }
                        // The overall percentage is the mean of the file fractions: with two
                        // files, one installed at 1 and one half downloaded at .475, it is 73.75,
                        // shown as 73.
                        var fraction = changed.Count == 0 ? 100 :
                            downloadFractions.Values.Sum() * 100 / changed.Count;
                        var display = Locale.T("Файл: ") + currentPath + "  •  " +
                            speed.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB/sec";
                        ReportProgress(
                            Locale.T("Готово файлов: ") + Volatile.Read(ref completed) + Locale.T(" из ") + changed.Count,
                            display, (int)fraction, false,
                            estimate.Text(estimateClock.Elapsed.TotalSeconds));
                    }
                };
                // Queue step that downloads one file's chunks: it creates the target folder, then
                // stores the chunk list in prepared. The operation string names the step in the
                // log entry if it fails.
                Func<UpdateFileRecord, CancellationToken, Task> acquire = async delegate(UpdateFileRecord file, CancellationToken cancellation)
                {
                    var destination = PathSafety.ResolveUnderRoot(AppPaths.RootDirectory, file.Path);
                    var operation = "create-client-directory";
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        operation = "download";
                        // bytes feeds the speed figure, the fraction callback updates per-file
                        // progress and the estimate under progressGate, and the last callback
                        // passes logical byte counts to the estimate.
                        prepared[file.Path] = await downloads.DownloadAsync(
                            file,
                            added => Interlocked.Add(ref bytes, added),
                            fraction =>
                            {
                                lock (progressGate)
                                {
                                    downloadFractions[file.Path] = fraction * .95;
                                    estimate.FileProgress(file.Path, fraction);
                                }
                                report(file.Path, false);
                            },
                            cancellation,
                            logicalBytes =>
                            {
                                lock (progressGate)
                                    estimate.Received(logicalBytes, estimateClock.Elapsed.TotalSeconds);
                            }).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception error)
                    {
                        UpdateService.LogUpdateFailure(operation, destination, error);
                        throw;
                    }
                };
                // Width one, so at most one file is installed and committed at a time, even while
                // several are being assembled.
                using (var installGate = new SemaphoreSlim(1, 1))
                {
                    // Queue step that assembles a downloaded file, installs it and commits its
                    // journal receipt, then discards its cached parts and marks it finished.
                    Func<UpdateFileRecord, CancellationToken, Task> assemble = async delegate(UpdateFileRecord file, CancellationToken cancellation)
                    {
                        var destination = PathSafety.ResolveUnderRoot(AppPaths.RootDirectory, file.Path);
                        var operation = "assemble";
                        try
                        {
                            // Takes the chunk list that acquire produced; if there is none, chunks
                            // is null and is passed on as null.
                            prepared.TryRemove(file.Path, out var chunks);
                            var staged = await downloads.AssembleAsync(
                                file, chunks, cancellation,
                                added => Interlocked.Add(ref bytes, added),
                                fraction =>
                                {
                                    lock (progressGate)
                                    {
                                        downloadFractions[file.Path] = fraction * .95;
                                        estimate.FileProgress(file.Path, fraction);
                                    }
                                    report(file.Path, false);
                                },
                                logicalBytes =>
                                {
                                    lock (progressGate)
                                        estimate.Received(logicalBytes, estimateClock.Elapsed.TotalSeconds);
                                }).ConfigureAwait(false);
                            // Waited for after assembly, so assembly runs outside the gate and
                            // only install and commit are serialized.
                            await installGate.WaitAsync(cancellation).ConfigureAwait(false);
                            try
                            {
                                // Rechecked after the wait, so a cancelled update installs nothing
                                // more.
                                cancellation.ThrowIfCancellationRequested();
                                operation = "install";
                                if (!IsIgnoredByManifest(manifest, file.Path))
                                {
                                    try
                                    {
                                        // An existing ini is kept; any other file replaces the
                                        // installed copy through Storage.Replace.
                                        if (IsIni(file.Path)) InstallMissingIni(staged, destination);
                                        else Storage.Replace(staged, destination);
                                    }
                                    catch (Exception error)
                                    {
                                        // Logged with the staged file as source, and a sharing
                                        // violation is then turned into the locked-file message.
                                        UpdateService.LogUpdateFailure("replace-file", destination, error, staged);
                                        if (error is IOException && IsSharingViolation((IOException)error))
                                            throw ClientFileLocked(file.Path, (IOException)error);
                                        throw;
                                    }
                                }
                                operation = "commit-receipt";
                                // The receipt is written only after the file is in place, and
                                // still inside the gate.
                                journal.Commit(file);
                            }
                            finally { installGate.Release(); }
                            // The cache is discarded outside the gate, after the receipt is
                            // committed.
                            operation = "discard-cache";
                            downloads.Discard(file, true);
                            lock (progressGate)
                                downloadFractions[file.Path] = 1;
                            Interlocked.Increment(ref completed);
                            report(file.Path, true);
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception error)
                        {
                            UpdateService.LogUpdateFailure(operation, destination, error);
                            throw;
                        }
                    };
                    // An initial forced report shows the first path before any transfer starts.
                    if (changed.Count > 0)
                        report(currentPath, true);
                    // Runs acquire and assemble for every changed file, sized by manifest size,
                    // with github.Transfers, the token and the processor count. Its progress
                    // callback sends unforced reports without changing the current path.
                    await DownloadQueue.RunAsync(changed, f => f.Size, acquire, assemble,
                            github.Transfers, token, Environment.ProcessorCount,
                            null, () => report(null, false), DownloadQueue.PendingBytes).ConfigureAwait(false);
                }
                // Obsolete files are deleted only after every download and install succeeded; ini
                // and excluded paths are skipped here as well.
                foreach (var path in obsolete)
                {
                    token.ThrowIfCancellationRequested();
                    if (IsIni(path) || IsIgnoredByManifest(manifest, path))
                        continue;
                    var destination = PathSafety.ResolveUnderRoot(AppPaths.RootDirectory, path);
                    try { File.Delete(destination); }
                    catch (Exception deleteError)
                    {
                        UpdateService.LogUpdateFailure("delete-client-file", destination, deleteError);
                        if (deleteError is IOException && IsSharingViolation((IOException)deleteError))
                            throw ClientFileLocked(path, (IOException)deleteError);
                        throw;
                    }
                }
                // Last cancellation check: once the installed manifest is saved, the run goes on
                // to completion.
                token.ThrowIfCancellationRequested();
                // Saved after all files are installed and deleted, so it never describes files
                // that are not yet in place.
                try { JsonStore.SaveAtomic(AppPaths.InstalledManifestPath, manifest); }
                catch (Exception persistError)
                {
                    UpdateService.LogUpdateFailure("save-installed-manifest", AppPaths.InstalledManifestPath, persistError);
                    throw;
                }
                // The journal and the download cache are completed only after the installed
                // manifest was saved.
                journal.Complete();
                downloads.Complete();
                // Current means this run changed and deleted nothing.
                var wasCurrent = changed.Count == 0 && obsolete.Count == 0;
                ReportProgress(Locale.T("Клиент актуален"), Locale.T("Обновлено файлов: ") + changed.Count +
                    Locale.T(", удалено: ") + obsolete.Count, 100, false);
                return new UpdateResult { WasCurrent = wasCurrent, UpdatedFiles = changed.Count, DeletedFiles = obsolete.Count };
            }
        }

        /// <summary>
        /// Opens the lock file exclusively and returns the stream; the lock lasts until the caller
        /// disposes it. A second updater on the same folder hits a sharing violation and gets a
        /// message that another updater is at work; other IO errors pass through.
        /// </summary>
        internal static FileStream AcquireUpdateLock()
        {
            var path = Updater.SafePath(AppPaths.RootDirectory, AppPaths.WorkDirectoryName + "/update.lock");
            try
            {
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException error)
            {
                if (IsSharingViolation(error))
                    throw new IOException(Locale.T("Эту папку клиента уже обновляет другой апдейтер. Дождитесь завершения загрузки или закройте другой апдейтер."), error);
                throw;
            }
        }
    }
}
