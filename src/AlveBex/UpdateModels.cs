/*
 * Holds the data objects of update and publish runs and two working pieces, PublishScanCache and
 * RemoteZip. PublishScanCache keeps local file hashes in a JSON file whose name hashes the
 * repository, tag, root and game folder. Load must come first; LoadInstalledBaseline then lets
 * TryGetInstalledHash take hashes from the installed manifest, Observe records new results and
 * TrySave writes them back. RemoteZip maps a ZIP asset's entries by reading only its end records
 * and central directory through a range reader. DataOffsetAsync then reads one local header to
 * find where an entry's stored bytes start, and DownloadedChunk carries the part files that
 * ResumableFiles downloads and joins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AlveBex
{
    /// <summary>Результат разбора файлов клиента.</summary>
    internal sealed class ClientScanResult
    {
        /// <summary>Файлы, включённые в клиент.</summary>
        public List<LocalFileRecord> IncludedFiles { get; private set; }

        /// <summary>Исключённые пути.</summary>
        public HashSet<string> ExcludedPaths { get; private set; }

        /// <summary>Создаёт пустой результат разбора.</summary>
        public ClientScanResult()
        {
            IncludedFiles = new List<LocalFileRecord>();
            // Excluded paths compare without case, so two spellings of one path count once.
            ExcludedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>GitHub-релиз с ассетами.</summary>
    internal sealed class GitHubRelease
    {
        /// <summary>Идентификатор релиза в API.</summary>
        public long id { get; set; }

        /// <summary>Тег версии.</summary>
        public string tag_name { get; set; }

        /// <summary>Адрес загрузки ассетов.</summary>
        public string upload_url { get; set; }

        /// <summary>Прикреплённые ассеты.</summary>
        public List<GitHubAsset> assets { get; set; }

        /// <summary>Создаёт список ассетов для десериализации API.</summary>
        public GitHubRelease()
        {
            // A release built without assets has an empty list rather than null, so FirstOrDefault
            // over assets in ResumableFiles finds nothing instead of failing.
            assets = new List<GitHubAsset>();
        }
    }

    /// <summary>Отдельный ассет релиза GitHub.</summary>
    internal sealed class GitHubAsset
    {
        /// <summary>Идентификатор ассета.</summary>
        public long id { get; set; }

        /// <summary>Имя ассета.</summary>
        public string name { get; set; }

        /// <summary>Размер файла в байтах.</summary>
        public long size { get; set; }

        /// <summary>Публичный адрес.</summary>
        public string browser_download_url { get; set; }
    }

    /// <summary>Собранный ZIP-том.</summary>
    internal sealed class BundleBuild
    {
        /// <summary>Имя ассета.</summary>
        public string AssetName { get; set; }

        /// <summary>Путь к файлу тома.</summary>
        public string FilePath { get; set; }

        /// <summary>Размер тома.</summary>
        public long Size { get; set; }
    }

    /// <summary>Итоги обновления.</summary>
    internal sealed class UpdateResult
    {
        /// <summary>Сколько томов скачали.</summary>
        public int DownloadedBundles { get; set; }

        /// <summary>Сколько файлов обновили или восстановили.</summary>
        public int UpdatedFiles { get; set; }

        /// <summary>Сколько файлов удалили как ненужные.</summary>
        public int DeletedFiles { get; set; }

        /// <summary>True, если установленная версия уже была актуальной.</summary>
        public bool WasCurrent { get; set; }
    }

    /// <summary>Релиз и его манифест.</summary>
    internal sealed class ReleaseSnapshot
    {
        internal GitHubRelease Release;
        internal UpdateManifest Manifest;
    }

    /// <summary>Данные для одного обновления прогресса из фонового потока.</summary>
    internal sealed class UpdateProgressInfo
    {
        /// <summary>Главная фаза.</summary>
        public string StatusText { get; set; }

        /// <summary>Вторая строка.</summary>
        public string DetailText { get; set; }

        /// <summary>Процент выполнения.</summary>
        public int Percentage { get; set; }

        /// <summary>True, пока нельзя вычислить долю.</summary>
        public bool IsIndeterminate { get; set; }

        /// <summary>Оценка оставшегося времени.</summary>
        public string RemainingText { get; set; }

        /// <summary>Создаёт неопределённое значение.</summary>
        public UpdateProgressInfo()
        {
            StatusText = "";
            DetailText = "";
            Percentage = 0;
            // Starts indeterminate at 0 percent until a caller can compute a share.
            IsIndeterminate = true;
        }
    }

    /// <summary>Итоги публикации.</summary>
    internal sealed class SyncResult
    {
        /// <summary>Просмотрено файлов клиента.</summary>
        public int ScannedFiles { get; set; }

        /// <summary>Изменено относительно предыдущего манифеста.</summary>
        public int ChangedFiles { get; set; }

        /// <summary>Удалено из выкачки.</summary>
        public int DeletedFiles { get; set; }

        /// <summary>Файлов в опубликованном манифесте.</summary>
        public int PublishedFiles { get; set; }

        /// <summary>Сколько ZIP-томов загружено.</summary>
        public int UploadedBundles { get; set; }

        /// <summary>True, если релиз уже был актуален.</summary>
        public bool WasCurrent { get; set; }

        /// <summary>Версия манифеста.</summary>
        public string Version { get; set; }
    }

    /// <summary>Локальное состояние файла при предыдущем публикационном скане.</summary>
    internal sealed class PublishScanCacheEntry
    {
        /// <summary>Путь файла относительно корня.</summary>
        public string LocalPath { get; set; }

        /// <summary>Размер файла в байтах.</summary>
        public long Size { get; set; }

        /// <summary>UTC-метка последней записи в тиках.</summary>
        public long LastWriteUtcTicks { get; set; }

        /// <summary>SHA-256, подтверждённый на эти Size и LastWriteUtcTicks.</summary>
        public string Sha256 { get; set; }
    }

    /// <summary>Персистентный кэш локальных хешей для ускорения проверки клиента при публикации.</summary>
    internal sealed class PublishScanCache
    {
        /// <summary>
        /// LoadInstalledBaseline sets these three together or clears all of them, and
        /// TryGetInstalledHash reads the map only once _installedBaseline is set.
        /// </summary>
        UpdateManifest _installedBaseline;
        Dictionary<string, UpdateFileRecord> _installedByPath;
        long _installedSnapshotTicks;

        /// <summary>Версия схемы данных кэша.</summary>
        public int SchemaVersion { get; set; }

        /// <summary>Репозиторий GitHub, к которому привязан кэш.</summary>
        public string Repository { get; set; }

        /// <summary>Тег релиза, к которому привязан кэш.</summary>
        public string Tag { get; set; }

        /// <summary>Корневая папка игрового клиента.</summary>
        public string Root { get; set; }

        /// <summary>Папка GameDirectory для идентификации пути.</summary>
        public string GameDirectory { get; set; }

        /// <summary>Карта локальных файлов по относительному пути.</summary>
        public Dictionary<string, PublishScanCacheEntry> Files { get; set; }

        /// <summary>
        /// Set only by Load: the JSON path in the work folder, derived from the cache identity.
        /// </summary>
        internal string CachePath
        {
            get;
            private set;
        }

        /// <summary>
        /// True only when Load read a schema 1 file whose repository, tag, root and game folder all
        /// match; otherwise the cache starts empty.
        /// </summary>
        internal bool Loaded
        {
            get;
            private set;
        }

        /// <summary>Создает пустой кэш сканирования.</summary>
        public PublishScanCache()
        {
            SchemaVersion = 1;
            // Paths compare without case, the same comparer Load uses when it rebuilds a loaded
            // map.
            Files = new Dictionary<string, PublishScanCacheEntry>(StringComparer.OrdinalIgnoreCase);
        }

        internal static PublishScanCache Load(string repository, string tag, string root)
        {
            PublishScanCache cache = new PublishScanCache();
            // The repository is lowercased and the root made full with trailing slashes trimmed,
            // so C:\Game\ and C:\Game name the same cache.
            cache.Repository = repository.ToLowerInvariant();
            cache.Tag = tag;
            cache.Root = Path.GetFullPath(root).TrimEnd('\\', '/');
            cache.GameDirectory = AppPaths.GameDirectory.TrimEnd('\\', '/');
            // Root and game folder are lowercased in the key, so paths that differ only in case
            // share one file name; the tag keeps its case, so v1 and V1 get different files.
            string keyText = cache.Repository + "\n" + cache.Tag + "\n" + cache.Root.ToLowerInvariant() + "\n" + cache.GameDirectory.ToLowerInvariant();
            // Hashing the key turns any path characters into a fixed hex file name.
            cache.CachePath = Path.Combine(AppPaths.WorkDirectory, "publish-scan-" + HashUtil.ComputeSha256(System.Text.Encoding.UTF8.GetBytes(keyText)) + ".json");
            try
            {
                if (!File.Exists(cache.CachePath))
                {
                    return cache;
                }

                // The stored identity fields are compared again after reading, so a file from
                // another setup or schema is ignored rather than reused.
                PublishScanCache loaded = JsonStore.Deserialize<PublishScanCache>(File.ReadAllText(cache.CachePath, System.Text.Encoding.UTF8));
                if (loaded != null && loaded.SchemaVersion == 1 && loaded.Files != null
                    && string.Equals(loaded.Repository, cache.Repository, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(loaded.Tag, cache.Tag, StringComparison.Ordinal)
                    && string.Equals(loaded.Root, cache.Root, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(loaded.GameDirectory, cache.GameDirectory, StringComparison.OrdinalIgnoreCase))
                {
                    // The map is rebuilt with the case-insensitive comparer, so lookups by path
                    // ignore case whatever map the deserializer produced.
                    cache.Files = new Dictionary<string, PublishScanCacheEntry>(loaded.Files, StringComparer.OrdinalIgnoreCase);
                    cache.Loaded = true;
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (ArgumentException)
            {
            }
            catch (InvalidOperationException)
            {
            }

            // Any of the four caught failures, like a missing file, returns the fresh empty cache
            // with Loaded false.
            return cache;
        }

        internal void LoadInstalledBaseline()
        {
            // Earlier baseline state is cleared first, so every early return leaves the cache
            // without one.
            _installedBaseline = null;
            _installedByPath = null;
            _installedSnapshotTicks = 0L;
            // The baseline is used only when the scanned root is AppPaths.RootDirectory, compared
            // without case or trailing slashes.
            if (!string.Equals(Root, AppPaths.RootDirectory.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            try
            {
                FileInfo marker = new FileInfo(AppPaths.InstalledManifestPath);
                if (!marker.Exists)
                {
                    return;
                }
                // Length and write time are taken before the manifest is loaded and checked again
                // after Refresh; if the file changed in between, the loaded manifest may not match
                // the snapshot and is dropped.
                long length = marker.Length;
                long ticks = marker.LastWriteTimeUtc.Ticks;
                UpdateManifest manifest = ManifestValidator.TryLoadInstalled();
                marker.Refresh();
                if (manifest == null || !marker.Exists || marker.Length != length || marker.LastWriteTimeUtc.Ticks != ticks)
                {
                    return;
                }
                // The manifest counts only when installed from this repository, tag and game
                // folder: owner/repo, tag v2 and game folder Data\Main give
                // owner/repo/v2|Data/Main, compared without case and with backslashes as slashes.
                string source = Repository + "/" + Tag + "|" + GameDirectory.Replace('\\', '/');
                if (!string.Equals((manifest.Source ?? "").Replace('\\', '/'), source, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                _installedByPath = ManifestValidator.ToPathMap(manifest);
                _installedBaseline = manifest;
                // The manifest's write time bounds which local files can be taken to still hold
                // their installed bytes.
                _installedSnapshotTicks = ticks;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Lets a publish scan skip hashing a file whose installed hash already equals the new
        /// remote hash; true only when every check below passes.
        /// </summary>
        internal bool TryGetInstalledHash(LocalFileRecord local, UpdateFileRecord remote, out string hash)
        {
            hash = null;
            UpdateFileRecord installed;
            // Rejected: ini files, files already in the scan cache, files written after the
            // installed manifest, a size differing from the remote or installed record, paths the
            // manifest ignores or does not list, and an installed hash that differs from the
            // remote one, compared without case.
            if (_installedBaseline == null || UpdateService.IsIni(local.RelativePath)
                || Files.ContainsKey(local.RelativePath) || local.LastWriteUtcTicks > _installedSnapshotTicks || remote.Size != local.Size
                || UpdateService.IsIgnoredByManifest(_installedBaseline, local.RelativePath)
                || !_installedByPath.TryGetValue(local.RelativePath, out installed)
                || installed.Size != local.Size
                || !string.Equals(installed.Sha256, remote.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            hash = installed.Sha256;
            return true;
        }

        /// <summary>
        /// Replaces any earlier entry for the same relative path; LocalPath is stored relative to
        /// root, and the hash is tied to the size and write time saved beside it.
        /// </summary>
        internal void Observe(string root, LocalFileRecord file)
        {
            Files[file.RelativePath] = new PublishScanCacheEntry
            {
                LocalPath = PathSafety.MakeRelative(root, file.FullPath),
                Size = file.Size,
                LastWriteUtcTicks = file.LastWriteUtcTicks,
                Sha256 = file.Sha256
            };
        }

        /// <summary>
        /// Only IO and access failures are swallowed and report false, so a cache that cannot be
        /// written does not stop the publish; other exceptions propagate.
        /// </summary>
        internal bool TrySave()
        {
            try
            {
                JsonStore.SaveAtomic(CachePath, this);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    /// <summary>Указатель на публичный релиз.</summary>
    internal sealed class PublicReleaseIndex
    {
        /// <summary>Версия формата указателя.</summary>
        public int Schema { get; set; }

        /// <summary>Владелец/репозиторий.</summary>
        public string Repository { get; set; }

        /// <summary>Данные релиза GitHub.</summary>
        public GitHubRelease Release { get; set; }
    }

    /// <summary>
    /// HeaderOffset points at the entry's local header; Method is 0 (stored) or 8 (deflate), the
    /// only methods LoadAsync accepts.
    /// </summary>
    internal sealed class RemoteZipEntry
    {
        internal long HeaderOffset, CompressedSize, Size;
        internal int Method;
    }

    internal sealed class RemoteZip
    {
        /// <summary>
        /// Names compare ordinally, and LoadAsync refuses duplicates, so each lookup has one
        /// answer.
        /// </summary>
        internal readonly Dictionary<string, RemoteZipEntry> Entries =
            new Dictionary<string, RemoteZipEntry>(StringComparer.Ordinal);

        /// <summary>
        /// Every structural failure throws this same InvalidDataException.
        /// </summary>
        static InvalidDataException Invalid()
        {
            return new InvalidDataException(Brinevan.Locale.T("Повреждён ZIP-пакет обновления."));
        }

        static int U16(byte[] b, int p)
        {
            return BitConverter.ToUInt16(b, p);
        }

        /// <summary>
        /// Returns long so an unsigned value up to 4294967295 stays positive and compares directly
        /// with the all-ones sentinel.
        /// </summary>
        static long U32(byte[] b, int p)
        {
            return BitConverter.ToUInt32(b, p);
        }

        static long U64(byte[] b, int p)
        {
            // Values above long.MaxValue are refused so later offset arithmetic stays in signed
            // range.
            ulong value = BitConverter.ToUInt64(b, p);
            if (value > long.MaxValue)
            {
                throw Invalid();
            }
            return (long)value;
        }

        internal static Task<RemoteZip> LoadAsync(GitHubReleaseClient client, GitHubAsset asset, CancellationToken token)
        {
            // Binds the range reader to ReadRangeAsync on the asset, passing the token to each
            // read.
            return LoadAsync(asset.size, (offset, length) => client.ReadRangeAsync(asset, offset, length, token));
        }

        internal static async Task<RemoteZip> LoadAsync(long assetSize, Func<long, int, Task<byte[]>> read)
        {
            // The end record is 22 bytes plus a comment of up to 65535 bytes, so the last 65557
            // bytes suffice; a smaller asset is read whole, and one under 22 bytes cannot hold the
            // record.
            int trailerLength = (int)Math.Min(assetSize, 22L + 65535);
            if (trailerLength < 22)
            {
                throw Invalid();
            }
            byte[] trailer = await read(assetSize - trailerLength, trailerLength).ConfigureAwait(false);
            int end = -1;
            // Searches backwards for the end signature whose comment length reaches exactly to the
            // asset's end, so signature-like bytes inside a comment are not taken for the record.
            for (int i = trailer.Length - 22; i >= 0; i--)
            {
                if (U32(trailer, i) == 0x06054B50L && i + 22 + U16(trailer, i + 20) == trailer.Length)
                {
                    end = i;
                    break;
                }
            }
            // The disk number and the disk holding the directory must both be 0, so split archives
            // are refused.
            if (end < 0 || U16(trailer, end + 4) != 0 || U16(trailer, end + 6) != 0)
            {
                throw Invalid();
            }
            // Total entries sit at +10, directory size at +12 and directory offset at +16.
            long total = U16(trailer, end + 10);
            long size = U32(trailer, end + 12);
            long offset = U32(trailer, end + 16);
            // Any of these at its all-ones maximum means the value lives in the Zip64 end record.
            if (total == 65535L || size == 4294967295L || offset == 4294967295L)
            {
                // The Zip64 locator is the 20 bytes just before the end record.
                long locatorOffset = assetSize - trailerLength + end - 20;
                byte[] locator = await read(locatorOffset, 20).ConfigureAwait(false);
                // The locator must carry its signature, name disk 0 and report one disk in total;
                // bytes 8 to 15 give the Zip64 record's offset.
                if (U32(locator, 0) != 0x07064B50L || U32(locator, 4) != 0 || U32(locator, 16) != 1)
                {
                    throw Invalid();
                }
                byte[] z64 = await read(U64(locator, 8), 56).ConfigureAwait(false);
                // The 56-byte Zip64 record needs its signature, disk 0 for itself and its
                // directory, and as many entries on this disk as in total; total, size and offset
                // follow at 32, 40 and 48.
                if (U32(z64, 0) != 0x06064B50L || U32(z64, 16) != 0 || U32(z64, 20) != 0
                    || U64(z64, 24) != U64(z64, 32))
                {
                    throw Invalid();
                }
                total = U64(z64, 32);
                size = U64(z64, 40);
                offset = U64(z64, 48);
            }
            // The directory is capped at 64 MiB before it is read into memory; each header takes
            // at least 46 bytes, so a 4600-byte directory allows at most 100 entries, and offset >
            // assetSize - size checks the fit without overflowing.
            if (size > 64L * 1024 * 1024 || total > size / 46L || offset < 0 || size > assetSize
                || offset > assetSize - size)
            {
                throw Invalid();
            }

            RemoteZip result = new RemoteZip();
            // An empty archive needs no further read.
            if (total == 0)
            {
                return result;
            }
            byte[] b = await read(offset, (int)size).ConfigureAwait(false);
            int p = 0;
            for (long i = 0; i < total; i++)
            {
                // Each header needs its 46 fixed bytes and signature before any field is read.
                if (p > b.Length - 46 || U32(b, p) != 0x02014B50L)
                {
                    throw Invalid();
                }
                // Flags at 8, method at 10, and name, extra and comment lengths at 28, 30 and 32.
                int flags = U16(b, p + 8), method = U16(b, p + 10);
                int nameLength = U16(b, p + 28), extraLength = U16(b, p + 30), commentLength = U16(b, p + 32);
                int next = p + 46 + nameLength + extraLength + commentLength;
                // The whole record must fit, bit 0 (encryption) must be clear, the method must be
                // stored or deflate, and the start disk at 34 must be 0.
                if (next > b.Length || (flags & 1) != 0 || (method != 0 && method != 8)
                    || U16(b, p + 34) != 0)
                {
                    throw Invalid();
                }
                // Compressed size at 20, size at 24, local header offset at 42.
                RemoteZipEntry entry = new RemoteZipEntry
                {
                    CompressedSize = U32(b, p + 20),
                    Size = U32(b, p + 24),
                    HeaderOffset = U32(b, p + 42),
                    Method = method
                };
                // The Zip64 extra block with id 0x0001 holds only the fields that are all ones
                // here, in the order size, compressed size, header offset; when only the offset is
                // all ones, its first 8 bytes are the offset.
                if (entry.Size == 4294967295L || entry.CompressedSize == 4294967295L || entry.HeaderOffset == 4294967295L)
                {
                    bool found = false;
                    int extraEnd = p + 46 + nameLength + extraLength;
                    int extra = p + 46 + nameLength;
                    // Walks the extra blocks, each a 2-byte id and 2-byte length; a length running
                    // past the extra area is corrupt.
                    while (extra <= extraEnd - 4)
                    {
                        int headerId = U16(b, extra);
                        int dataSize = U16(b, extra + 2);
                        int value = extra + 4;
                        if (dataSize > extraEnd - value)
                        {
                            throw Invalid();
                        }
                        if (headerId == 0x0001)
                        {
                            int valueEnd = value + dataSize;
                            if (entry.Size == 4294967295L)
                            {
                                if (value > valueEnd - 8)
                                {
                                    throw Invalid();
                                }
                                entry.Size = U64(b, value);
                                value += 8;
                            }
                            if (entry.CompressedSize == 4294967295L)
                            {
                                if (value > valueEnd - 8)
                                {
                                    throw Invalid();
                                }
                                entry.CompressedSize = U64(b, value);
                                value += 8;
                            }
                            if (entry.HeaderOffset == 4294967295L)
                            {
                                if (value > valueEnd - 8)
                                {
                                    throw Invalid();
                                }
                                entry.HeaderOffset = U64(b, value);
                            }
                            found = true;
                            break;
                        }
                        extra = value + dataSize;
                    }
                    // An all-ones field with no Zip64 block has no usable value.
                    if (!found)
                    {
                        throw Invalid();
                    }
                }
                // Flag bit 11 marks UTF-8 names; otherwise the name is decoded as code page 437.
                string name = ((flags & 0x0800) != 0 ? Encoding.UTF8 : Encoding.GetEncoding(437))
                    .GetString(b, p + 46, nameLength);
                // The 30-byte local header must fit in the asset, and a name seen twice is
                // refused.
                if (entry.HeaderOffset > assetSize - 30 || entry.CompressedSize > assetSize
                    || result.Entries.ContainsKey(name))
                {
                    throw Invalid();
                }
                result.Entries.Add(name, entry);
                // next already skips name, extra and comment, landing on the following header.
                p = next;
            }
            return result;
        }

        internal static Task<long> DataOffsetAsync(GitHubReleaseClient client, GitHubAsset asset,
            RemoteZipEntry entry, CancellationToken token)
        {
            // Binds reads to ReadRangeAsync on the asset, as LoadAsync does.
            return DataOffsetAsync(asset.size, entry, (offset, length) => client.ReadRangeAsync(asset, offset, length,
                token));
        }

        internal static async Task<long> DataOffsetAsync(long assetSize, RemoteZipEntry entry,
            Func<long, int, Task<byte[]>> read)
        {
            // Where data begins depends on the local header's own name and extra lengths, which
            // can differ from the central header's, so that header is read.
            byte[] header = await read(entry.HeaderOffset, 30).ConfigureAwait(false);
            // Requires the local signature, a clear encryption bit at 6 and the central record's
            // method at 8.
            if (U32(header, 0) != 0x04034B50L || (U16(header, 6) & 1) != 0 || U16(header, 8) != entry.Method)
            {
                throw Invalid();
            }
            // Data starts after the 30 fixed bytes, the name and the extra field: a header at 1000
            // with a 12-byte name and no extra gives 1042.
            long offset = entry.HeaderOffset + 30 + U16(header, 26) + U16(header, 28);
            // The compressed bytes from that offset must end within the asset.
            if (offset > assetSize - entry.CompressedSize)
            {
                throw Invalid();
            }
            return offset;
        }
    }

    /// <summary>Один загруженный фрагмент ассета.</summary>
    internal sealed class DownloadedChunk
    {
        /// <summary>
        /// Bytes expected after decompression; Join compares it with the bytes written for the
        /// chunk.
        /// </summary>
        internal long Size;
        /// <summary>
        /// 8 makes Join inflate the parts with DeflateStream; any other value copies them
        /// unchanged.
        /// </summary>
        internal int Method;
        /// <summary>
        /// Part file paths, joined in list order; DownloadAsync adds one per chunk.
        /// </summary>
        internal readonly List<string> Parts = new List<string>();
    }
}
