using Brinevan;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AlveBex
{
    /// <summary>
    /// Download cache of one update run. Each file gets its own folder under the work folder's
    /// downloads, with one resumable &lt;i&gt;.part per chunk and the assembled file.download.
    /// </summary>
    internal sealed class ResumableFiles
    {
        readonly GitHubReleaseClient _client;
        readonly GitHubRelease _release;
        readonly string _source;
        readonly Dictionary<string, Dictionary<string, ZipLocation>> _zipIndex;
        readonly Action<string, bool> _deleteDirectory;
        readonly Dictionary<string, RemoteZip> _zips = new Dictionary<string, RemoteZip>(StringComparer.Ordinal);
        readonly SemaphoreSlim _zipGate = new SemaphoreSlim(1, 1);

        sealed class Range
        {
            internal GitHubAsset Asset;
            internal long Offset, Length, Size;
            internal int Method;
        }

        internal ResumableFiles(GitHubReleaseClient client, GitHubRelease release, string source,
            Dictionary<string, Dictionary<string, ZipLocation>> zipIndex = null, Action<string, bool> deleteDirectory = null)
        {
            _client = client;
            _release = release;
            _source = source ?? "";
            _zipIndex = zipIndex;
            _deleteDirectory = deleteDirectory ?? delegate (string path, bool recursive) { Directory.Delete(path, recursive); };
        }

        static string DownloadsDirectory()
        {
            return Updater.SafePath(AppPaths.RootDirectory, AppPaths.WorkDirectoryName + "/downloads");
        }

        GitHubAsset Asset(string bundle)
        {
            return _release.assets.FirstOrDefault(asset => asset.name == bundle);
        }

        /// <summary>
        /// The folder name hashes the source, the record and the asset ids of its bundles, so a
        /// replaced asset or a changed record never resumes from bytes of the previous one.
        /// </summary>
        internal string FileDirectory(UpdateFileRecord file)
        {
            var identity = new StringBuilder(_source).Append('|').Append(file.Path).Append('|').Append(file.Size).Append('|').Append(file.Sha256);
            foreach (var chunk in file.Chunks)
            {
                var asset = Asset(chunk.Bundle);
                identity.Append('|').Append(chunk.Bundle).Append('#').Append(asset == null ? 0 : asset.id)
                    .Append('/').Append(chunk.Entry).Append('/').Append(chunk.Offset).Append('/').Append(chunk.Size);
            }
            return Updater.SafePath(DownloadsDirectory(), HashUtil.ComputeSha256(Encoding.UTF8.GetBytes(identity.ToString())).Substring(0, 32));
        }

        async Task<Range> LocateAsync(UpdateFileRecord file, UpdateChunkRecord chunk, CancellationToken token)
        {
            var asset = Asset(chunk.Bundle);
            if (asset == null)
                throw new InvalidDataException(Locale.T("В release отсутствует пакет ") + chunk.Bundle + ".");
            // Schema 3 chunks are raw byte ranges of their bundle.
            if (string.IsNullOrWhiteSpace(chunk.Entry))
                return new Range { Asset = asset, Offset = chunk.Offset, Length = chunk.Size, Size = chunk.Size };
            // Older schemas name a ZIP entry: its compressed data is the range. The published index
            // gives it directly; otherwise only the central directory and the entry's local header
            // are read.
            Dictionary<string, ZipLocation> entries;
            ZipLocation location;
            if (_zipIndex != null && _zipIndex.TryGetValue(chunk.Bundle, out entries) && entries != null &&
                entries.TryGetValue(chunk.Entry, out location) && location != null)
                return new Range { Asset = asset, Offset = location.Offset, Length = location.Length, Size = location.Size, Method = location.Method };
            RemoteZip zip;
            await _zipGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                if (!_zips.TryGetValue(asset.name, out zip))
                {
                    zip = await RemoteZip.LoadAsync(_client, asset, token).ConfigureAwait(false);
                    _zips[asset.name] = zip;
                }
            }
            finally { _zipGate.Release(); }
            RemoteZipEntry entry;
            if (!zip.Entries.TryGetValue(chunk.Entry, out entry))
                throw new InvalidDataException(Locale.T("В пакете ") + chunk.Bundle + Locale.T(" отсутствует ") + chunk.Entry + ".");
            if (entry.Size != chunk.Size)
                throw new InvalidDataException(Locale.T("Некорректный размер части ") + file.Path + Locale.T(" внутри пакета."));
            var offset = await RemoteZip.DataOffsetAsync(_client, asset, entry, token).ConfigureAwait(false);
            return new Range { Asset = asset, Offset = offset, Length = entry.CompressedSize, Size = entry.Size, Method = entry.Method };
        }

        /// <summary>
        /// Downloads every chunk into its part, resuming from the bytes already saved. added gets
        /// the network bytes of this call, received the same bytes in file size units, fraction
        /// the share of the file's parts now on disk.
        /// </summary>
        internal async Task<List<DownloadedChunk>> DownloadAsync(UpdateFileRecord file, Action<long> added, Action<double> fraction,
            CancellationToken token, Action<double> received)
        {
            var directory = FileDirectory(file);
            Directory.CreateDirectory(directory);
            var ranges = new List<Range>();
            foreach (var chunk in file.Chunks)
                ranges.Add(await LocateAsync(file, chunk, token).ConfigureAwait(false));
            var total = ranges.Sum(range => range.Length);
            var done = 0L;
            var result = new List<DownloadedChunk>();
            for (var index = 0; index < ranges.Count; index++)
            {
                var range = ranges[index];
                var part = Updater.SafePath(directory, index + ".part");
                var scale = range.Length == 0 ? 1d : (double)range.Size / range.Length;
                // The first report of each attempt is the saved length, which is not new.
                var reported = -1L;
                await _client.DownloadResumableRangeAsync(range.Asset, range.Offset, range.Length, part, (current, length) =>
                {
                    var fresh = reported < 0 ? 0 : current - reported;
                    reported = current;
                    if (added != null) added(fresh);
                    if (received != null && fresh > 0) received(fresh * scale);
                    if (fraction != null) fraction(total == 0 ? 1 : (done + current) / (double)total);
                }, token).ConfigureAwait(false);
                done += range.Length;
                var downloaded = new DownloadedChunk { Size = file.Chunks[index].Size, Method = range.Method };
                downloaded.Parts.Add(part);
                result.Add(downloaded);
            }
            if (fraction != null) fraction(1);
            return result;
        }

        void Join(UpdateFileRecord file, List<DownloadedChunk> chunks, string staged, CancellationToken token)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(staged));
            UpdateService.JoinAndVerify(file, staged, FileMode.Create, delegate (int index, Stream output)
            {
                var chunk = chunks[index];
                var start = output.Position;
                foreach (var part in chunk.Parts)
                {
                    using (var input = new FileStream(part, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan))
                    using (var data = chunk.Method == 8 ? new DeflateStream(input, CompressionMode.Decompress) : (Stream)input)
                        UpdateService.CopyStream(data, output, token);
                }
                // A short part is rejected before the hash of the whole file.
                if (output.Position - start != chunk.Size)
                    throw new InvalidDataException(Locale.T("Некорректный размер скачанной части ") + file.Path + ".");
            }, token);
        }

        /// <summary>
        /// Joins the parts into file.download and verifies it. A corrupt part is discarded and a
        /// missing one is fetched again, once; a second failure propagates.
        /// </summary>
        internal async Task<string> AssembleAsync(UpdateFileRecord file, List<DownloadedChunk> chunks, CancellationToken token,
            Action<long> added, Action<double> fraction, Action<double> received)
        {
            var staged = Updater.SafePath(FileDirectory(file), "file.download");
            try
            {
                Join(file, chunks, staged, token);
                return staged;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception error)
            {
                UpdateService.LogUpdateFailure("assemble-cache", staged, error);
                if (!(error is InvalidDataException || error is FileNotFoundException || error is DirectoryNotFoundException))
                    throw;
                // Parts that are only missing leave the others to resume from. Corrupt ones go
                // first; when their cleanup is put off, the same bytes would come back, so the
                // integrity failure stands.
                if (error is InvalidDataException && !Delete(FileDirectory(file), "discard-cache", true))
                    throw;
            }
            chunks = await DownloadAsync(file, added, fraction, token, received).ConfigureAwait(false);
            try
            {
                Join(file, chunks, staged, token);
                return staged;
            }
            catch (InvalidDataException error)
            {
                UpdateService.LogUpdateFailure("assemble-cache", staged, error);
                Delete(FileDirectory(file), "discard-cache", true);
                throw;
            }
        }

        internal async Task<string> PrepareAsync(UpdateFileRecord file, Action<long> added, Action<double> fraction,
            CancellationToken token, Action<double> received = null)
        {
            var chunks = await DownloadAsync(file, added, fraction, token, received).ConfigureAwait(false);
            return await AssembleAsync(file, chunks, token, added, fraction, received).ConfigureAwait(false);
        }

        internal void Discard(UpdateFileRecord file, bool bestEffort)
        {
            Delete(FileDirectory(file), "discard-cache", bestEffort);
        }

        /// <summary>Removes the whole downloads folder, the journal's state folders included.</summary>
        internal void Complete()
        {
            Delete(DownloadsDirectory(), "complete-cache", true);
        }

        bool Delete(string directory, string phase, bool bestEffort)
        {
            try
            {
                if (Directory.Exists(directory))
                    _deleteDirectory(directory, true);
                return true;
            }
            catch (Exception error)
            {
                UpdateService.LogUpdateFailure(phase, directory, error);
                // Windows 145 (folder not empty) and the sharing and lock violations mean a handle
                // still holds something inside; the next update finishes the cleanup. Anything
                // else, such as 5 or 112, stops the update.
                var held = error as IOException;
                if (!bestEffort || held == null || !(UpdateService.IsSharingViolation(held) || (held.HResult & 0xFFFF) == 145))
                    throw;
                return false;
            }
        }
    }
}
