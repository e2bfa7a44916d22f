/*
 * Publishes a local game client folder to a GitHub release as packed bundle files plus a versioned
 * JSON manifest. A sync reads the release and its newest manifest, then scans the client root in
 * one of three ways: a full SHA-256 pass, a fast pass that trusts size and timestamp through a
 * scan cache, or only the files the user picked. Each local file is compared with its record in
 * the previous manifest, which splits reusable records from changed files. Changed files are
 * streamed into new bundles in a per-run work directory, either raw byte-range bundles or ZIP
 * bundles when the previous manifest's schema is 2 or lower. After an optional review callback,
 * the bundles and a new manifest asset are uploaded, the release index is published and the scan
 * cache is saved, and the work directory is removed whether or not the run succeeds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AlveBex
{
    /// <summary>
    /// Instances hold only the status sink, the bundle size and the client factory; each sync
    /// creates its own work directory and GitHub client, so separate runs share no per-run state
    /// apart from the status callback.
    /// </summary>
    internal sealed class SyncService
    {
        /// <summary>
        /// Default payload per bundle: 512 × 1024 × 1024 = 536,870,912 bytes.
        /// </summary>
        private const long DefaultBundleTargetBytes = 512L * 1024L * 1024L;
        /// <summary>
        /// Largest size the constructor accepts, 1900 MiB, which is below the 2 GiB limit that
        /// BundleWriter.Finish enforces on each raw bundle.
        /// </summary>
        private const long MaximumBundleTargetBytes = 1900L * 1024L * 1024L;
        /// <summary>
        /// Upper bound on release assets, checked once before the first upload against existing
        /// assets, new bundles and two more slots.
        /// </summary>
        internal const int MaximumReleaseAssets = 1000;
        private readonly Action<string> _status;
        /// <summary>
        /// Payload bytes allowed per bundle; any file larger than this is split into chunks that
        /// span several bundles.
        /// </summary>
        private readonly long _bundleTargetBytes;
        /// <summary>
        /// Called once at the start of each sync; the client it returns is disposed when that sync
        /// ends.
        /// </summary>
        private readonly Func<GitHubReleaseClient> _githubFactory;

        /// <summary>
        /// Uses the 512 MiB default bundle size and a real GitHub client.
        /// </summary>
        public SyncService(Action<string> status) : this(status, DefaultBundleTargetBytes)
        {
        }

        internal SyncService(Action<string> status, long bundleTargetBytes)
            : this(status, bundleTargetBytes, delegate { return new GitHubReleaseClient(); })
        {
        }

        /// <summary>
        /// Rejects a size of zero, a negative size or a size above the maximum; the factory is
        /// stored as given and is only invoked when a sync starts.
        /// </summary>
        internal SyncService(Action<string> status, long bundleTargetBytes, Func<GitHubReleaseClient> githubFactory)
        {
            if (bundleTargetBytes <= 0 || bundleTargetBytes > MaximumBundleTargetBytes) throw new ArgumentOutOfRangeException("bundleTargetBytes");
            // A null callback becomes a no-op, so Report and the progress messages never have to
            // check for null.
            _status = status ?? delegate { };
            _bundleTargetBytes = bundleTargetBytes;
            _githubFactory = githubFactory;
        }

        /// <summary>
        /// Full publish: every included file is hashed with SHA-256, and files that are gone from
        /// disk are deleted from or kept in the manifest according to the config.
        /// </summary>
        public Task<SyncResult> SyncAsync(UpdaterConfig config, string token, CancellationToken cancellationToken, Func<int, List<string>, Task<bool>> review = null)
        {
            return SyncCoreAsync(config, token, cancellationToken, review, null, false);
        }

        /// <summary>Быстро проверяет файлы по размеру и дате изменения с помощью кэша сканирования.</summary>
        public Task<SyncResult> SyncChangedAsync(UpdaterConfig config, string token, CancellationToken cancellationToken, Func<int, List<string>, Task<bool>> review = null)
        {
            // Fast mode reuses the published records, so it fails unless a manifest asset already
            // exists in the release.
            return SyncCoreAsync(config, token, cancellationToken, review, null, true);
        }

        /// <summary>Публикует только отмеченные файлы; остальная часть опубликованного клиента остаётся без изменений.</summary>
        public Task<SyncResult> SyncSelectedAsync(UpdaterConfig config, string token, IEnumerable<string> selectedFiles, CancellationToken cancellationToken, Func<int, List<string>, Task<bool>> review = null)
        {
            if (selectedFiles == null) throw new ArgumentNullException("selectedFiles");
            // Materializes the sequence once so that it can be counted here and enumerated again
            // by the scan.
            List<string> selected = selectedFiles.ToList();
            // An empty selection is rejected before any disk or network work starts.
            if (selected.Count == 0) throw new InvalidDataException(Brinevan.Locale.T("Выберите файлы для публикации."));
            return SyncCoreAsync(config, token, cancellationToken, review, selected, false);
        }

        /// <summary>
        /// Shared pipeline for all three modes. A non-null selectedFiles takes precedence over
        /// changedOnly when the scan is chosen.
        /// </summary>
        private async Task<SyncResult> SyncCoreAsync(UpdaterConfig config, string token, CancellationToken cancellationToken, Func<int, List<string>, Task<bool>> review, List<string> selectedFiles, bool changedOnly)
        {
            if (config == null) throw new ArgumentNullException("config");
            // Repository, tag and token are all validated before the work directory is created, so
            // a rejected call leaves nothing on disk.
            RepositoryRef repository = RepositoryRef.Parse(config.Repository);
            string tag = (config.ReleaseTag ?? "").Trim();
            if (tag.Length == 0) throw new InvalidDataException(Brinevan.Locale.T("Release tag не указан."));
            if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException(Brinevan.Locale.T("Введите GitHub token. Он используется только для текущего Sync и не сохраняется."));
            AppPaths.EnsureWorkDirectory();
            // A GUID-named folder per run keeps bundle files from different runs apart; bundle
            // files are opened with CreateNew and would fail on a leftover name.
            string workDirectory = Path.Combine(AppPaths.WorkDirectory, "publish-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workDirectory);
            try
            {
                using (GitHubReleaseClient github = _githubFactory())
                {
                    _status(Brinevan.Locale.T("Проверка GitHub release..."));
                    GitHubRelease release = await github.GetReleaseAsync(repository, tag, token, cancellationToken).ConfigureAwait(false);
                    // A null result is replaced by an empty release so the rest of the flow runs
                    // unchanged; the id check before the uploads then decides whether the release
                    // must be created.
                    release = release ?? new GitHubRelease();
                    GitHubAsset remoteAsset = FindLatestManifestAsset(release);
                    UpdateManifest previous = new UpdateManifest();
                    if (remoteAsset != null)
                    {
                        _status(Brinevan.Locale.T("Загрузка текущего манифеста..."));
                        // The previous manifest is downloaded, parsed and validated before any of
                        // its records are trusted for reuse.
                        byte[] previousBytes = await github.DownloadAssetBytesAsync(remoteAsset, token, cancellationToken).ConfigureAwait(false);
                        previous = JsonStore.Deserialize<UpdateManifest>(Encoding.UTF8.GetString(previousBytes));
                        ManifestValidator.Validate(previous);
                    }
                    else if (selectedFiles != null || changedOnly)
                    {
                        // Selected and fast modes both copy records from a published manifest, so
                        // without one they stop here.
                        throw new InvalidOperationException(Brinevan.Locale.T(changedOnly ? "Для быстрого обновления нужна опубликованная версия клиента. Сначала выполните полную публикацию." : "Для выбранных файлов нужна опубликованная версия клиента. Сначала выполните полную публикацию."));
                    }
                    ExtensionFilter filter = new ExtensionFilter(config.ExcludedExtensions);
                    DirectoryFilter directoryFilter = new DirectoryFilter(config.ExcludedDirectories);
                    // Path lookup for the previous records; it drives the reuse decision in the
                    // loop below.
                    Dictionary<string, UpdateFileRecord> remoteByPath = ManifestValidator.ToPathMap(previous);
                    // Current asset names, compared ordinally; a record whose chunks point at any
                    // name outside this set is never reused.
                    HashSet<string> availableAssets = new HashSet<string>(release.assets.Select(item => item.name), StringComparer.Ordinal);
                    // The cache is keyed by repository, tag and client root, so a cache from
                    // another release or folder does not apply.
                    PublishScanCache scanCache = PublishScanCache.Load(repository.Owner + "/" + repository.Name, tag, AppPaths.RootDirectory);
                    if (changedOnly) scanCache.LoadInstalledBaseline();
                    // Records from older manifests carry LastWriteUtcTicks = 0, and without a
                    // loaded cache they fall back to the IsLegacyBaseline comparison, so the user
                    // is told this pass is approximate.
                    if (changedOnly && !scanCache.Loaded && previous.Files.Any(file => file.LastWriteUtcTicks == 0))
                        _status(Brinevan.Locale.T("Первый быстрый проход: старые файлы сравниваются по размеру и дате публикации. Для точной проверки содержимого используйте полную публикацию с SHA-256."));
                    _status(Brinevan.Locale.T(selectedFiles != null ? "Проверка выбранных файлов..." : (changedOnly ? "Быстрая проверка размеров и дат..." : "Полная проверка SHA-256...")));
                    // Selected mode hashes only the picked files, fast mode may take hashes from
                    // the cache or the old manifest, and full mode hashes every file.
                    ClientScanResult scan = selectedFiles != null
                        ? ScanSelectedFiles(AppPaths.RootDirectory, selectedFiles, filter, directoryFilter, cancellationToken, config.PreserveIni)
                        : (changedOnly ? ScanChangedClient(AppPaths.RootDirectory, filter, directoryFilter, previous, availableAssets, scanCache, cancellationToken, config.PreserveIni) : ScanClient(AppPaths.RootDirectory, filter, directoryFilter, cancellationToken, config.PreserveIni));
                    // Импортированный/свежий SHA-256 важен для следующего быстрого запуска:
                    // кеш должен быть действительно самодостаточным, а не только заполняться deploy.
                    if (selectedFiles == null) scanCache.Files.Clear();
                    // Every scanned file updates the cache; in selected mode the other cache
                    // entries were kept, so only the picked files are refreshed.
                    foreach (LocalFileRecord file in scan.IncludedFiles) scanCache.Observe(AppPaths.RootDirectory, file);
                    List<UpdateFileRecord> finalRecords = new List<UpdateFileRecord>();
                    List<LocalFileRecord> changedFiles = new List<LocalFileRecord>();
                    HashSet<string> observedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // A file keeps its old record, cloned so that the new manifest never shares
                    // objects with the previous one, only if its path, size and hash all match and
                    // every bundle it points to still exists. For example, the same hash whose
                    // bundle asset was deleted from the release still counts as changed and is
                    // repacked.
                    for (int index = 0; index < scan.IncludedFiles.Count; index++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        LocalFileRecord local = scan.IncludedFiles[index];
                        observedPaths.Add(local.RelativePath);
                        UpdateFileRecord old;
                        if (remoteByPath.TryGetValue(local.RelativePath, out old) && old.Size == local.Size && string.Equals(old.Sha256, local.Sha256, StringComparison.OrdinalIgnoreCase) && AllBundlesAvailable(old, availableAssets))
                        {
                            finalRecords.Add(Clone(old));
                        }
                        else changedFiles.Add(local);
                    }
                    // Excluded files that are still on disk count as present, so their old records
                    // are not treated as missing files.
                    foreach (string path in scan.ExcludedPaths) observedPaths.Add(path);

                    List<string> deleted;
                    if (selectedFiles == null)
                    {
                        // Full and fast modes decide, for each old record not seen on disk,
                        // whether to delete it or to keep it.
                        deleted = RetainOrDeleteMissing(config, previous, observedPaths, finalRecords);
                    }
                    else
                    {
                        // In selected mode the observed paths are the picked and excluded files,
                        // and every other published record is carried over unchanged; nothing is
                        // deleted.
                        RetainUnselectedFiles(config, previous, observedPaths, availableAssets, finalRecords);
                        deleted = new List<string>();
                    }
                    int deletedCount = deleted.Count;
                    // The reviewer sees the changed count and the deletions before any bundle is
                    // built or uploaded; a false answer cancels, and the finally block still
                    // removes the work directory.
                    if (review != null && !await review(changedFiles.Count, deleted).ConfigureAwait(false)) throw new OperationCanceledException();

                    // ZIP bundles are kept only when continuing a published manifest of schema 2
                    // or lower; a first publish or a schema-3 manifest produces raw range bundles
                    // and schema 3.
                    bool reusableZip = remoteAsset != null && previous.SchemaVersion <= 2;
                    // BuildZipBundles adds index entries for new ZIP bundles to this dictionary;
                    // BuildBundles leaves it untouched.
                    Dictionary<string, Dictionary<string, ZipLocation>> zipIndex = previous.ZipIndex ?? new Dictionary<string, Dictionary<string, ZipLocation>>();
                    List<BundleBuild> bundles = reusableZip
                        ? BuildZipBundles(changedFiles, finalRecords, workDirectory, cancellationToken, zipIndex)
                        : BuildBundles(changedFiles, finalRecords, workDirectory, cancellationToken);
                    // Sorting by path makes the manifest layout independent of scan order;
                    // ManifestsEquivalent matches by path, so order alone never counts as a
                    // change.
                    finalRecords.Sort(delegate(UpdateFileRecord left, UpdateFileRecord right) { return StringComparer.OrdinalIgnoreCase.Compare(left.Path, right.Path); });
                    UpdateManifest newManifest = new UpdateManifest();
                    newManifest.SchemaVersion = reusableZip ? 2 : 3;
                    // Generation time and version come from the clock but are forced to move past
                    // the previous manifest's time.
                    SetPublicationVersion(newManifest, previous, DateTime.UtcNow);
                    newManifest.Files = finalRecords;
                    HashSet<string> usedBundles = new HashSet<string>(finalRecords.SelectMany(f => f.Chunks).Select(c => c.Bundle), StringComparer.Ordinal);
                    // The ZIP index is trimmed to bundles that some chunk still references, so
                    // entries for abandoned bundles drop out.
                    newManifest.ZipIndex = zipIndex.Where(p => usedBundles.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
                    // Directory rules are stored in their published form, without a trailing
                    // slash.
                    newManifest.IgnoredDirectories = directoryFilter.Rules.Select(delegate(string p) { return AppPaths.PublishedGamePath(p.TrimEnd('/') + "/").TrimEnd('/'); }).ToList();
                    newManifest.ExcludedExtensions = filter.Rules;
                    // The manifest always declares PreserveIni true, whatever the config says.
                    newManifest.PreserveIni = true;
                    // Only full publishes leave Source as the new manifest sets it; partial modes
                    // copy it from the previous manifest.
                    if (selectedFiles != null || changedOnly) newManifest.Source = previous.Source;
                    HashSet<string> finalPaths = new HashSet<string>(finalRecords.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
                    // Deletions accumulate across publications. A path is dropped from the list
                    // when it is published again, when it is an ini file, or when the new
                    // manifest's rules exclude it.
                    newManifest.DeletedFiles = previous.DeletedFiles.Concat(deleted).Distinct(StringComparer.OrdinalIgnoreCase)
                        .Where(p => !finalPaths.Contains(p) && !UpdateService.IsIni(p) && !ClientFilePolicy.IsExcluded(newManifest, p)).ToList();
                    // The new manifest is validated before anything is uploaded, so a bad manifest
                    // aborts the run with the release untouched.
                    ManifestValidator.Validate(newManifest);
                    // A run with no changed files, no deletions and an equivalent manifest uploads
                    // nothing and keeps the old version, but still republishes the release index
                    // and saves the refreshed cache.
                    if (changedFiles.Count == 0 && deletedCount == 0 && ManifestsEquivalent(previous, newManifest))
                    {
                        _status(Brinevan.Locale.T("Изменений нет."));
                        cancellationToken.ThrowIfCancellationRequested();
                        await github.PublishReleaseIndexAsync(repository, release, token, cancellationToken).ConfigureAwait(false);
                        SaveScanCache(scanCache);
                        return new SyncResult { ScannedFiles = scan.IncludedFiles.Count + scan.ExcludedPaths.Count, PublishedFiles = newManifest.Files.Count, WasCurrent = true, Version = previous.Version };
                    }
                    // Adds the new bundles and two more slots to the existing assets. For example,
                    // 990 existing + 9 bundles + 2 = 1001 exceeds 1000, so the run stops before
                    // creating or uploading anything.
                    int totalAssetsAfterPublish = release.assets.Count + bundles.Count + 2;
                    if (totalAssetsAfterPublish > MaximumReleaseAssets)
                    {
                        throw new InvalidOperationException(Brinevan.Locale.T("Для безопасной публикации временно потребуется ") + totalAssetsAfterPublish + Brinevan.Locale.T(" assets, а GitHub Release допускает максимум ") + MaximumReleaseAssets + Brinevan.Locale.T(". Создайте новый release tag или увеличьте размер пакета."));
                    }

                    // An id of 0 means the release has not been created yet; the release is
                    // created only at this point, after every check has passed.
                    if (release.id == 0) release = await github.CreateReleaseAsync(repository, tag, token, cancellationToken).ConfigureAwait(false);
                    // All bundles are uploaded before the manifest, so the manifest asset never
                    // appears while a bundle it refers to is still missing. Each uploaded asset is
                    // added to release.assets so that the published index lists it.
                    for (int index = 0; index < bundles.Count; index++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        BundleBuild bundle = bundles[index];
                        _status(Brinevan.Locale.T("Загрузка пакета ") + (index + 1) + Brinevan.Locale.T(" из ") + bundles.Count + "...");
                        release.assets.Add(await github.UploadFileAsync(repository, release, bundle.AssetName, bundle.FilePath, token, cancellationToken).ConfigureAwait(false));
                    }
                    // UTF-8 without a byte order mark.
                    byte[] manifestBytes = new UTF8Encoding(false).GetBytes(JsonStore.Serialize(newManifest));
                    _status(Brinevan.Locale.T("Публикация манифеста..."));
                    string manifestAssetName = AppPaths.GetManifestAssetName(newManifest.Version);
                    release.assets.Add(await github.UploadBytesAsync(repository, release, manifestAssetName, manifestBytes, token, cancellationToken).ConfigureAwait(false));
                    // The release index is published last, after both the bundles and the manifest
                    // are present.
                    await github.PublishReleaseIndexAsync(repository, release, token, cancellationToken).ConfigureAwait(false);
                    // The cache is saved only after a successful publish; a failure before this
                    // point leaves the previous cache file in place.
                    SaveScanCache(scanCache);
                    _status(Brinevan.Locale.T("Sync завершён. Версия ") + newManifest.Version + ".");
                    return new SyncResult
                    {
                        ScannedFiles = scan.IncludedFiles.Count + scan.ExcludedPaths.Count,
                        ChangedFiles = changedFiles.Count,
                        DeletedFiles = deletedCount,
                        PublishedFiles = newManifest.Files.Count,
                        UploadedBundles = bundles.Count,
                        Version = newManifest.Version,
                        WasCurrent = false
                    };
                }
            }
            finally { TryDeleteDirectory(workDirectory); }
        }

        /// <summary>
        /// Keeps generation times strictly increasing. If the previous GeneratedUtc parses and the
        /// clock is at or before it, the new time becomes that value plus one tick; for example, a
        /// previous time of 12:00:00.0000000 and a clock reading of 11:59:59 give 12:00:00.0000001.
        /// An empty or unparseable previous time leaves the clock value unchanged. The version uses
        /// the same instant with seven fraction digits, which is tick resolution, in a fixed width,
        /// so ordinal order of versions follows time order.
        /// </summary>
        internal static void SetPublicationVersion(UpdateManifest manifest, UpdateManifest previous, DateTime generatedUtc)
        {
            DateTime previousTime;
            if (DateTime.TryParse(previous.GeneratedUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out previousTime)
                && generatedUtc <= previousTime)
                generatedUtc = previousTime.AddTicks(1);
            manifest.GeneratedUtc = generatedUtc.ToString("o", CultureInfo.InvariantCulture);
            // GUID-суффикс гарантирует уникальность даже при одинаковом timestamp.
            manifest.Version = generatedUtc.ToString("yyyyMMdd-HHmmssfffffff", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// Walks the old records that are missing from disk. Records that are excluded by the
        /// current config, in either published or local path form, are skipped entirely: they are
        /// neither kept nor deleted. A missing record goes to the returned deletion list only when
        /// DeleteMissingFiles is set and it is not an ini file; otherwise a clone is appended to
        /// records.
        /// </summary>
        internal static List<string> RetainOrDeleteMissing(UpdaterConfig config, UpdateManifest remote, HashSet<string> present, List<UpdateFileRecord> records)
        {
            List<string> deleted = new List<string>();
            // Полный publish должен быть структурным зеркалом client-root:
            // корневые файлы и обычные подпапки включаются целиком согласно настройкам админа.
            // Отдельно защищены только служебные каталоги/файлы и ini (не фиксированный состав, а локальные настройки клиента).
            DirectoryFilter directoryFilter = new DirectoryFilter(config.ExcludedDirectories);
            ExtensionFilter extensionFilter = new ExtensionFilter(config.ExcludedExtensions);
            foreach (UpdateFileRecord old in remote.Files)
            {
                if (ClientFilePolicy.IsExcluded(old.Path, config.PreserveIni, extensionFilter, directoryFilter)
                    || ClientFilePolicy.IsExcluded(AppPaths.LocalGamePath(old.Path), config.PreserveIni, extensionFilter, directoryFilter)) continue;
                if (present.Contains(old.Path)) continue;
                if (config.DeleteMissingFiles && !UpdateService.IsIni(old.Path)) deleted.Add(old.Path);
                else records.Add(Clone(old));
            }
            return deleted;
        }

        /// <summary>
        /// Rebuilds a config from the filters stored in the manifest itself, joining the rule lists
        /// with commas, and forwards it to the overload below.
        /// </summary>
        internal static void RetainUnselectedFiles(UpdateManifest remote, HashSet<string> selectedPaths, HashSet<string> availableAssets, List<UpdateFileRecord> records)
        {
            RetainUnselectedFiles(new UpdaterConfig { PreserveIni = remote.PreserveIni, ExcludedExtensions = string.Join(",", remote.ExcludedExtensions), ExcludedDirectories = string.Join(",", remote.IgnoredDirectories) }, remote, selectedPaths, availableAssets, records);
        }

        /// <summary>
        /// Copies every old record that is neither excluded nor selected into records. Because the
        /// unchanged part of the client is not rescanned, each carried record must still have all
        /// of its bundles in the release, or the whole run fails and asks for a full publish.
        /// </summary>
        internal static void RetainUnselectedFiles(UpdaterConfig config, UpdateManifest remote, HashSet<string> selectedPaths, HashSet<string> availableAssets, List<UpdateFileRecord> records)
        {
            ExtensionFilter extensionFilter = new ExtensionFilter(config.ExcludedExtensions);
            DirectoryFilter directoryFilter = new DirectoryFilter(config.ExcludedDirectories);
            foreach (UpdateFileRecord old in remote.Files)
            {
                if (ClientFilePolicy.IsExcluded(old.Path, config.PreserveIni, extensionFilter, directoryFilter)
                    || ClientFilePolicy.IsExcluded(AppPaths.LocalGamePath(old.Path), config.PreserveIni, extensionFilter, directoryFilter)) continue;
                if (selectedPaths.Contains(old.Path)) continue;
                if (!AllBundlesAvailable(old, availableAssets)) throw new InvalidDataException(Brinevan.Locale.T("В GitHub отсутствует пакет файла ") + old.Path + Brinevan.Locale.T(". Выполните полную публикацию клиента."));
                records.Add(Clone(old));
            }
        }

        /// <summary>
        /// Streams each changed file into ZIP entries of at most _bundleTargetBytes each and starts
        /// a new archive when the current one is full. For example, with a 512 MiB target, a 700
        /// MiB file becomes entry 1 (512 MiB) in the first archive and entry 2 (188 MiB) in the
        /// second. The file is rehashed as it is copied and must match the scan's hash, or the run
        /// fails. After all archives are closed, each bundle's size is measured and, when zipIndex
        /// is given, its entry offsets are recorded.
        /// </summary>
        internal List<BundleBuild> BuildZipBundles(List<LocalFileRecord> files, List<UpdateFileRecord> records, string directory, CancellationToken token, Dictionary<string, Dictionary<string, ZipLocation>> zipIndex = null)
        {
            List<BundleBuild> bundles = new List<BundleBuild>();
            // The 17-digit UTC stamp at the start of the session id is what IsLegacyBaseline later
            // parses from pack names.
            string session = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            ZipArchive archive = null;
            FileStream archiveStream = null;
            // Entry numbers run across all archives of the session, so an entry name is unique
            // within the whole run.
            long archivePayload = 0; int chunkNumber = 0;
            try
            {
                foreach (LocalFileRecord file in files)
                {
                    UpdateFileRecord record = new UpdateFileRecord { Path = file.RelativePath, Size = file.Size, Sha256 = file.Sha256, LastWriteUtcTicks = file.LastWriteUtcTicks };
                    using (FileStream input = File.OpenRead(file.FullPath))
                    using (SHA256 hash = SHA256.Create())
                    {
                        // A length that differs from the scanned size means the file changed after
                        // the scan.
                        if (input.Length != file.Size) throw new IOException(Brinevan.Locale.T("Файл изменился при публикации: ") + file.RelativePath);
                        byte[] buffer = new byte[128 * 1024];
                        long remaining = file.Size;
                        while (remaining > 0)
                        {
                            token.ThrowIfCancellationRequested();
                            // Rolls over on exact equality because each chunk is capped at the
                            // space left, so the payload can reach the target but never pass it.
                            if (archive == null || archivePayload == _bundleTargetBytes)
                            {
                                if (archive != null) { archive.Dispose(); archiveStream.Dispose(); }
                                string name = "pack-" + session + "-" + (bundles.Count + 1).ToString("000") + ".zip";
                                BundleBuild next = new BundleBuild { AssetName = name, FilePath = Path.Combine(directory, name) };
                                bundles.Add(next);
                                archiveStream = new FileStream(next.FilePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
                                // leaveOpen is true, so the archive and its file stream are
                                // disposed separately, first the archive and then the stream.
                                archive = new ZipArchive(archiveStream, ZipArchiveMode.Create, true, Encoding.UTF8);
                                archivePayload = 0;
                            }
                            // The chunk fills whatever is left of the file or of the archive,
                            // whichever is smaller.
                            long count = Math.Min(remaining, _bundleTargetBytes - archivePayload);
                            string entryName = "files/" + (++chunkNumber).ToString("00000000") + ".bin";
                            using (Stream output = archive.CreateEntry(entryName, CompressionLevel.Optimal).Open())
                            {
                                long copied = 0;
                                while (copied < count)
                                {
                                    token.ThrowIfCancellationRequested();
                                    int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, count - copied));
                                    // The file ended before its recorded size was copied.
                                    if (read == 0) throw new EndOfStreamException(file.RelativePath);
                                    hash.TransformBlock(buffer, 0, read, buffer, 0);
                                    output.Write(buffer, 0, read);
                                    copied += read;
                                }
                            }
                            // Each chunk records its bundle, entry name and uncompressed size; ZIP
                            // chunks carry no byte offset.
                            record.Chunks.Add(new UpdateChunkRecord { Bundle = bundles.Last().AssetName, Entry = entryName, Size = count });
                            archivePayload += count;
                            remaining -= count;
                        }
                        hash.TransformFinalBlock(new byte[0], 0, 0);
                        // Bytes left past the recorded size, or a hash that differs from the
                        // scan's hash, both mean the file was modified during packing.
                        if (input.ReadByte() != -1 || !string.Equals(BitConverter.ToString(hash.Hash).Replace("-", ""), file.Sha256, StringComparison.OrdinalIgnoreCase))
                            throw new IOException(Brinevan.Locale.T("Файл изменился при публикации: ") + file.RelativePath);
                    }
                    records.Add(record);
                }
            }
            finally { if (archive != null) archive.Dispose(); if (archiveStream != null) archiveStream.Dispose(); }
            // Runs after the finally block has closed the last archive, because a ZIP central
            // directory is written only when the archive is disposed.
            foreach (BundleBuild bundle in bundles)
            {
                bundle.Size = new FileInfo(bundle.FilePath).Length;
                if (zipIndex != null) zipIndex[bundle.AssetName] = IndexBundle(bundle.FilePath, token);
            }
            return bundles;
        }

        /// <summary>Читает центральный каталог ZIP и сохраняет смещения данных всех записей.</summary>
        internal static Dictionary<string, ZipLocation> IndexBundle(string path, CancellationToken token)
        {
            // The reader delegate seeks the local file and copies exactly the requested number of
            // bytes; the async RemoteZip calls are waited on synchronously.
            using (FileStream input = File.OpenRead(path))
            {
                Func<long, int, Task<byte[]>> reader = async delegate(long offset, int length)
                {
                    token.ThrowIfCancellationRequested(); input.Position = offset;
                    using (var output = new MemoryStream(length)) { await GitHubReleaseClient.CopyExactAsync(input, output, length, null, token, false).ConfigureAwait(false); return output.ToArray(); }
                };
                RemoteZip zip = RemoteZip.LoadAsync(input.Length, reader).GetAwaiter().GetResult();
                var result = new Dictionary<string, ZipLocation>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, RemoteZipEntry> entry in zip.Entries)
                {
                    // Resolves where each entry's compressed data starts, which is after its local
                    // header, and stores that offset together with the compressed length,
                    // uncompressed size and method.
                    long data = RemoteZip.DataOffsetAsync(input.Length, entry.Value, reader).GetAwaiter().GetResult();
                    result.Add(entry.Key, new ZipLocation { Offset = data, Length = entry.Value.CompressedSize, Size = entry.Value.Size, Method = entry.Value.Method });
                }
                return result;
            }
        }

        /// <summary>
        /// Resolves each picked path against the root and rejects it if it is protected or excluded
        /// in its raw or published form. It walks from the file up to, but not including, the root
        /// and rejects any reparse point on the way. A repeated full path is skipped, but two
        /// different files that map to the same published path fail. No cache is passed, so every
        /// picked file is hashed.
        /// </summary>
        internal ClientScanResult ScanSelectedFiles(string root, IEnumerable<string> selectedFiles, ExtensionFilter filter, DirectoryFilter directoryFilter, CancellationToken cancellationToken, bool preserveIni = false)
        {
            string rootFull = Path.GetFullPath(root);
            ClientScanResult result = new ClientScanResult();
            HashSet<string> seenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> seenPublishedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string selected in selectedFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string full = Path.GetFullPath(selected);
                string relative = PathSafety.MakeRelative(rootFull, full);
                string publishedRelative = AppPaths.PublishedGamePath(relative);
                if (PathSafety.IsProtectedUpdaterPath(relative) || PathSafety.IsProtectedUpdaterPath(publishedRelative)
                    || ClientFilePolicy.IsExcluded(relative, preserveIni, filter, directoryFilter)
                    || ClientFilePolicy.IsExcluded(publishedRelative, preserveIni, filter, directoryFilter)) throw new InvalidDataException(Brinevan.Locale.T("Выбранный файл исключён из публикации: ") + relative);
                string parent = full;
                while (!string.Equals(parent.TrimEnd('\\', '/'), rootFull.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                {
                    if ((File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException(Brinevan.Locale.T("Публикация через ссылку запрещена: ") + relative);
                    parent = Path.GetDirectoryName(parent);
                }
                // The same file picked twice is quietly ignored, before the published-path
                // collision check runs.
                if (!seenFiles.Add(full)) continue;
                if (!seenPublishedPaths.Add(publishedRelative)) throw new InvalidDataException(Brinevan.Locale.T("Две папки клиента публикуются как system. Исключите лишнюю папку в настройках администратора."));
                FileInfo info = new FileInfo(full);
                // With a null cache, ReadLocalFile always computes the SHA-256.
                result.IncludedFiles.Add(ReadLocalFile(root, full, publishedRelative, info, null, null, null, null));
                Report(Brinevan.Locale.T("Проверено выбранных файлов: ") + result.IncludedFiles.Count + "...");
            }
            if (result.IncludedFiles.Count == 0) throw new InvalidDataException(Brinevan.Locale.T("Выберите файлы для публикации."));
            return result;
        }

        /// <summary>
        /// Full mode: with no remote manifest and no cache, every file's content is hashed.
        /// </summary>
        internal ClientScanResult ScanClient(string root, ExtensionFilter filter, DirectoryFilter directoryFilter, CancellationToken cancellationToken, bool preserveIni = false)
        {
            return ScanClientCore(root, filter, directoryFilter, null, null, null, cancellationToken, preserveIni);
        }

        /// <summary>Устойчиво быстрая проверка локального клиента: статистика всегда перечитывается у файловой системы.</summary>
        internal ClientScanResult ScanChangedClient(string root, ExtensionFilter filter, DirectoryFilter directoryFilter, UpdateManifest remote, HashSet<string> availableAssets, PublishScanCache cache, CancellationToken cancellationToken, bool preserveIni = false)
        {
            return ScanClientCore(root, filter, directoryFilter, remote, availableAssets, cache, cancellationToken, preserveIni);
        }

        /// <summary>
        /// Depth-first walk using an explicit stack. Directories are skipped when they are .git,
        /// the work directory, excluded in raw or published form, or reparse points. Files are
        /// skipped silently when protected or when they are reparse points. Excluded files are
        /// listed in ExcludedPaths under their published path, so callers can treat them as
        /// present.
        /// </summary>
        private ClientScanResult ScanClientCore(string root, ExtensionFilter filter, DirectoryFilter directoryFilter, UpdateManifest remote, HashSet<string> availableAssets, PublishScanCache cache, CancellationToken cancellationToken, bool preserveIni)
        {
            ClientScanResult result = new ClientScanResult();
            // Fast mode passes remote and cache together; in full mode both are null, and
            // ReadLocalFile reads the path map only when the cache is non-null.
            Dictionary<string, UpdateFileRecord> remoteByPath = remote == null ? null : ManifestValidator.ToPathMap(remote);
            Stack<string> pending = new Stack<string>();
            pending.Push(Path.GetFullPath(root));
            int inspected = 0, hashed = 0;
            long bytesHashed = 0;
            string lastHashedPath = null;
            bool fast = cache != null;
            Stopwatch elapsed = Stopwatch.StartNew();
            // Writes a starting snapshot, refreshed every 250 files and at the end, so a long scan
            // can be followed from outside.
            WriteScanDiagnostic(fast, "scanning", 0, 0, 0, null, 0);
            while (pending.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string current = pending.Pop();
                string[] directories, files;
                try
                {
                    directories = Directory.GetDirectories(current);
                    files = Directory.GetFiles(current);
                }
                catch (Exception ex)
                {
                    // Any listing failure aborts the scan and names the directory that could not
                    // be read.
                    throw new IOException(Brinevan.Locale.T("Не удалось просканировать ") + current + ": " + ex.Message, ex);
                }
                for (int index = 0; index < directories.Length; index++)
                {
                    string relativeDir = PathSafety.MakeRelative(root, directories[index]);
                    if (!relativeDir.Equals(".git", StringComparison.OrdinalIgnoreCase) && !relativeDir.StartsWith(".git/", StringComparison.OrdinalIgnoreCase)
                        && !relativeDir.Equals(AppPaths.WorkDirectoryName, StringComparison.OrdinalIgnoreCase) && !relativeDir.StartsWith(AppPaths.WorkDirectoryName + "/", StringComparison.OrdinalIgnoreCase)
                        && !directoryFilter.IsDirectoryExcluded(relativeDir) && !directoryFilter.IsDirectoryExcluded(AppPaths.PublishedGamePath(relativeDir.TrimEnd('/') + "/").TrimEnd('/')))
                    {
                        FileAttributes attrs = File.GetAttributes(directories[index]);
                        // Reparse-point directories are never entered, which keeps links from
                        // pulling files from outside the root into the publish.
                        if ((attrs & FileAttributes.ReparsePoint) == 0) pending.Push(directories[index]);
                    }
                }
                for (int index = 0; index < files.Length; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string relative = PathSafety.MakeRelative(root, files[index]);
                    if (PathSafety.IsProtectedUpdaterPath(relative)) continue;
                    // A file excluded by its raw path is recorded under its published name, the
                    // same form as the second check below.
                    if (ClientFilePolicy.IsExcluded(relative, preserveIni, filter, directoryFilter)) { result.ExcludedPaths.Add(AppPaths.PublishedGamePath(relative)); continue; }
                    relative = AppPaths.PublishedGamePath(relative);
                    if (ClientFilePolicy.IsExcluded(relative, preserveIni, filter, directoryFilter)) { result.ExcludedPaths.Add(relative); continue; }
                    FileInfo info = new FileInfo(files[index]);
                    if ((info.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    LocalFileRecord file = ReadLocalFile(root, files[index], relative, info, remote, remoteByPath, availableAssets, cache);
                    result.IncludedFiles.Add(file);
                    inspected++;
                    if (file.ContentWasHashed) { hashed++; bytesHashed += file.Size; lastHashedPath = file.RelativePath; }
                    // Progress is reported every 25 files; every 250th file also rewrites the
                    // diagnostic file.
                    if (inspected % 25 == 0) { ReportScanProgress(fast, inspected, hashed, bytesHashed); if (inspected % 250 == 0) WriteScanDiagnostic(fast, "scanning", inspected, hashed, bytesHashed, lastHashedPath, elapsed.ElapsedMilliseconds); }
                }
            }
            // Two different folders can map to the same published path, and a manifest cannot hold
            // both, so any duplicate fails the scan.
            if (result.IncludedFiles.Select(f => f.RelativePath).Distinct(StringComparer.OrdinalIgnoreCase).Count() != result.IncludedFiles.Count)
                throw new InvalidDataException(Brinevan.Locale.T("Две папки клиента публикуются как system. Исключите лишнюю папку в настройках администратора."));
            ReportScanProgress(fast, inspected, hashed, bytesHashed);
            WriteScanDiagnostic(fast, "complete", inspected, hashed, bytesHashed, lastHashedPath, elapsed.ElapsedMilliseconds);
            return result;
        }

        /// <summary>
        /// Picks the cheapest trustworthy hash. Reuse is considered only with a cache, a remote
        /// record of the same size and all of that record's bundles present. Inside that gate, a
        /// cache entry for the path is decisive: if it is stale, the file is hashed and the
        /// installed baseline and old-manifest timestamps are not tried. Without a cache entry, the
        /// installed-baseline hash is tried next, and then, for non-ini files only, a matching
        /// stored timestamp or the legacy baseline. When no hash is found, the file is read, and if
        /// its size or timestamp moved during hashing, the sync fails.
        /// </summary>
        private static LocalFileRecord ReadLocalFile(string root, string fullPath, string relative, FileInfo info, UpdateManifest remote, Dictionary<string, UpdateFileRecord> remoteByPath, HashSet<string> availableAssets, PublishScanCache cache = null)
        {
            LocalFileRecord local = new LocalFileRecord
            {
                RelativePath = relative,
                FullPath = fullPath,
                Size = info.Length,
                LastWriteUtcTicks = info.LastWriteTimeUtc.Ticks
            };
            string digest;
            UpdateFileRecord old;
            PublishScanCacheEntry cached;
            if (cache != null && remoteByPath.TryGetValue(relative, out old) && old.Size == local.Size && AllBundlesAvailable(old, availableAssets))
            {
                if (cache.Files.TryGetValue(relative, out cached))
                {
                    // The stored local path, which is before published-name mapping, must also
                    // match, so a hash taken from one folder is not reused for another folder that
                    // publishes under the same name.
                    if (cached != null && cached.Size == local.Size && cached.LastWriteUtcTicks == local.LastWriteUtcTicks && string.Equals(cached.LocalPath, PathSafety.MakeRelative(root, fullPath), StringComparison.OrdinalIgnoreCase) && HashUtil.IsSha256(cached.Sha256))
                        local.Sha256 = cached.Sha256;
                }
                else if (cache.TryGetInstalledHash(local, old, out digest))
                {
                    local.Sha256 = digest;
                }
                else if (!UpdateService.IsIni(relative) && (old.LastWriteUtcTicks > 0
                    ? old.LastWriteUtcTicks == local.LastWriteUtcTicks
                    : IsLegacyBaseline(local.LastWriteUtcTicks, old, remote.GeneratedUtc))) local.Sha256 = old.Sha256;
            }
            if (local.Sha256 == null)
            {
                local.ContentWasHashed = true;
                local.Sha256 = HashUtil.ComputeSha256(fullPath);
                // Refresh rereads the file's metadata, so a write during hashing shows up as a
                // changed length or timestamp.
                info.Refresh();
                if (info.Length != local.Size || info.LastWriteTimeUtc.Ticks != local.LastWriteUtcTicks) throw new IOException(Brinevan.Locale.T("Файл изменился во время Sync: ") + relative + Brinevan.Locale.T(". Закройте игру/редактор и повторите."));
            }
            return local;
        }

        /// <summary>
        /// Skipped is inspected minus hashed, and bytes are shown in MiB; for example, 100 files
        /// with 30 hashed and 52,428,800 bytes read show 70 skipped and 50.0 MiB. The full-mode
        /// text uses only the counts and the MiB value.
        /// </summary>
        private void ReportScanProgress(bool fast, int inspected, int hashed, long bytes)
        {
            string format = Brinevan.Locale.T(fast
                ? "Быстрая проверка: просмотрено {0}; SHA-256 {1}; пропущено {2}; прочитано {3:0.0} МиБ"
                : "Полная проверка SHA-256: файлов {0}; прочитано {3:0.0} МиБ");
            Report(string.Format(CultureInfo.InvariantCulture, format, inspected, hashed, inspected - hashed, bytes / 1048576.0));
        }

        /// <summary>
        /// Saves a JSON snapshot in the work directory; I/O and permission failures are swallowed
        /// so diagnostics can never abort a scan.
        /// </summary>
        private static void WriteScanDiagnostic(bool fast, string phase, int inspected, int hashed, long bytes, string lastPath, long elapsed)
        {
            try { JsonStore.SaveAtomic(Path.Combine(AppPaths.WorkDirectory, "publish-last-scan.json"), new { UpdatedUtc = DateTime.UtcNow.ToString("o"), Mode = fast ? "changed" : "full", Phase = phase, Inspected = inspected, Sha256Hashed = hashed, Skipped = inspected - hashed, BytesHashed = bytes, LastHashedPath = lastPath, ElapsedMilliseconds = elapsed }); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Used for old records without stored timestamps: a file counts as unchanged when its
        /// modification time is no later than the earliest of the manifest's generation time and
        /// the creation stamps of its bundles. For example, with a manifest generated at time T and
        /// a bundle stamped one hour before T, the baseline is T minus one hour, and a file written
        /// after that is rehashed. An unparseable generation time returns false, which forces a
        /// hash.
        /// </summary>
        private static bool IsLegacyBaseline(long ticks, UpdateFileRecord old, string generatedUtc)
        {
            DateTime baseline;
            if (!DateTime.TryParse(generatedUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out baseline)) return false;
            // Базовая дата — самая ранняя из даты манифеста и времени создания пакетов файла.
            foreach (UpdateChunkRecord chunk in old.Chunks)
            {
                DateTime packTime;
                // Reads the stamp that BuildBundles and BuildZipBundles put right after the
                // "pack-" prefix; names without a parseable stamp leave the baseline unchanged.
                if (chunk.Bundle.StartsWith("pack-", StringComparison.Ordinal)
                    && chunk.Bundle.Length >= 5 + 17
                    && DateTime.TryParseExact(chunk.Bundle.Substring(5, 17), "yyyyMMddHHmmssfff", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out packTime)
                    && packTime < baseline)
                    baseline = packTime;
            }
            return ticks <= baseline.Ticks;
        }

        /// <summary>
        /// Called only after a publish has succeeded, so a failed cache save is only reported and
        /// the sync still succeeds.
        /// </summary>
        private void SaveScanCache(PublishScanCache cache)
        {
            if (!cache.TrySave()) Report(Brinevan.Locale.T("Публикация завершена, но локальный кэш сканирования не сохранён."));
        }

        /// <summary>
        /// Writes changed files back to back into raw bundle files. Each chunk records its bundle
        /// and its byte offset inside it, and a file larger than the remaining space spans several
        /// bundles. An empty change list returns with no bundles and no session. A zero-length file
        /// gets a record with no chunks, which AllBundlesAvailable accepts. The file is rehashed
        /// during the copy and compared with the scan's hash.
        /// </summary>
        internal List<BundleBuild> BuildBundles(List<LocalFileRecord> changedFiles, List<UpdateFileRecord> finalRecords, string publishDirectory, CancellationToken cancellationToken)
        {
            List<BundleBuild> built = new List<BundleBuild>();
            if (changedFiles.Count == 0) return built;
            string session = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            int bundleNumber = 0;
            BundleWriter current = null;
            try
            {
                for (int fileIndex = 0; fileIndex < changedFiles.Count; fileIndex++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    LocalFileRecord local = changedFiles[fileIndex];
                    Report(Brinevan.Locale.T("Упаковка ") + (fileIndex + 1) + Brinevan.Locale.T(" из ") + changedFiles.Count + ": " + local.RelativePath);
                    UpdateFileRecord record = new UpdateFileRecord
                    {
                        Path = local.RelativePath,
                        Sha256 = local.Sha256,
                        Size = local.Size,
                        LastWriteUtcTicks = local.LastWriteUtcTicks
                    };
                    using (FileStream input = new FileStream(local.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan))
                    using (SHA256 hash = SHA256.Create())
                    {
                        if (input.Length != local.Size) throw new IOException(Brinevan.Locale.T("Файл изменился во время Sync: ") + local.RelativePath + Brinevan.Locale.T(". Закройте игру/редактор и повторите."));
                        long remaining = local.Size;
                        while (remaining > 0)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            // Opens the first bundle, or a new one once the current bundle has
                            // reached the target; the previous bundle is finished and added to the
                            // results first.
                            if (current == null || current.PayloadBytes >= _bundleTargetBytes)
                            {
                                CloseBundle(ref current, built);
                                bundleNumber++;
                                string name = "pack-" + session + "-" + bundleNumber.ToString("000") + ".bin";
                                current = new BundleWriter(name, Path.Combine(publishDirectory, name));
                            }
                            long available = _bundleTargetBytes - current.PayloadBytes;
                            long chunkSize = Math.Min(remaining, available);
                            // When the current bundle has no room left, it is closed and the loop
                            // runs again, which opens a new bundle for the rest of the file.
                            if (chunkSize <= 0) { CloseBundle(ref current, built); continue; }
                            // The offset returned is the payload size before this append, which is
                            // where the chunk starts inside the bundle.
                            long offset = current.Append(input, chunkSize, hash, cancellationToken);
                            record.Chunks.Add(new UpdateChunkRecord { Bundle = current.AssetName, Offset = offset, Size = chunkSize });
                            remaining -= chunkSize;
                        }
                        hash.TransformFinalBlock(new byte[0], 0, 0);
                        string actual = HashUtil.ToHex(hash.Hash);
                        // The input must end exactly at the recorded size and hash to the scanned
                        // value; otherwise the file changed during packing.
                        if (input.Position != local.Size || !string.Equals(actual, local.Sha256, StringComparison.OrdinalIgnoreCase))
                            throw new IOException(Brinevan.Locale.T("Файл изменился во время Sync: ") + local.RelativePath + Brinevan.Locale.T(". Закройте игру/редактор и повторите."));
                    }
                    finalRecords.Add(record);
                }
                // The last bundle, possibly only partly filled, is finished and added here.
                CloseBundle(ref current, built);
                return built;
            }
            finally { if (current != null) current.Dispose(); }
        }

        /// <summary>
        /// Clears the caller's variable before calling Finish, so if Finish throws over the size
        /// limit, the caller's finally block does not touch a writer that is already closed.
        /// </summary>
        private static void CloseBundle(ref BundleWriter writer, List<BundleBuild> bundles)
        {
            if (writer == null) return;
            BundleWriter toClose = writer;
            writer = null;
            bundles.Add(toClose.Finish());
        }

        /// <summary>
        /// Copies exactly bytesToCopy bytes in blocks of up to 1 MiB, feeding each block to the
        /// running hash, and throws if the source ends early.
        /// </summary>
        private static void CopyExactAndHash(Stream input, Stream output, long bytesToCopy, SHA256 hash, CancellationToken cancellationToken)
        {
            byte[] buffer = new byte[1024 * 1024];
            long remaining = bytesToCopy;
            while (remaining > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int count = (int)Math.Min(buffer.Length, remaining);
                int read = input.Read(buffer, 0, count);
                if (read <= 0) throw new EndOfStreamException(Brinevan.Locale.T("Исходный файл закончился во время упаковки."));
                output.Write(buffer, 0, read);
                hash.TransformBlock(buffer, 0, read, buffer, 0);
                remaining -= read;
            }
        }

        /// <summary>
        /// Two manifests are equivalent when PreserveIni matches, the deleted-file,
        /// excluded-extension and ignored-directory lists match case-insensitively in any order,
        /// and every path has the same hash, size and chunk list. Version, generation time, Source,
        /// ZipIndex and stored timestamps are not compared. Equal file counts together with a
        /// lookup of each left path in the right map make the match one-to-one, given unique paths.
        /// </summary>
        private static bool ManifestsEquivalent(UpdateManifest left, UpdateManifest right)
        {
            if (left == null || left.Files == null || right == null || right.Files == null) return false;
            if (left.PreserveIni != right.PreserveIni
                || !left.DeletedFiles.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).SequenceEqual(right.DeletedFiles.OrderBy(p => p, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase)
                || !left.ExcludedExtensions.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).SequenceEqual(right.ExcludedExtensions.OrderBy(p => p, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase)) return false;
            if (left.Files.Count != right.Files.Count) return false;
            List<string> leftIgnored = left.IgnoredDirectories == null ? new List<string>() : new List<string>(left.IgnoredDirectories);
            List<string> rightIgnored = right.IgnoredDirectories == null ? new List<string>() : new List<string>(right.IgnoredDirectories);
            leftIgnored.Sort(StringComparer.OrdinalIgnoreCase);
            rightIgnored.Sort(StringComparer.OrdinalIgnoreCase);
            if (leftIgnored.Count != rightIgnored.Count) return false;
            for (int i = 0; i < leftIgnored.Count; i++) if (!string.Equals(leftIgnored[i], rightIgnored[i], StringComparison.OrdinalIgnoreCase)) return false;
            Dictionary<string, UpdateFileRecord> rightMap = ManifestValidator.ToPathMap(right);
            for (int i = 0; i < left.Files.Count; i++)
            {
                UpdateFileRecord file = left.Files[i];
                UpdateFileRecord match;
                if (!rightMap.TryGetValue(file.Path, out match)) return false;
                if (!string.Equals(file.Sha256, match.Sha256, StringComparison.OrdinalIgnoreCase) || file.Size != match.Size || !ChunksEquivalent(file, match)) return false;
            }
            return true;
        }

        /// <summary>
        /// Chunks must match pairwise in order on size, offset, bundle and entry; a null chunk on
        /// either side counts as different.
        /// </summary>
        private static bool ChunksEquivalent(UpdateFileRecord left, UpdateFileRecord right)
        {
            if (left.Chunks == null || right.Chunks == null || left.Chunks.Count != right.Chunks.Count) return false;
            for (int i = 0; i < left.Chunks.Count; i++)
            {
                UpdateChunkRecord a = left.Chunks[i], b = right.Chunks[i];
                if (a == null || b == null || a.Size != b.Size || a.Offset != b.Offset || !string.Equals(a.Bundle, b.Bundle, StringComparison.Ordinal) || !string.Equals(a.Entry, b.Entry, StringComparison.Ordinal)) return false;
            }
            return true;
        }

        /// <summary>
        /// Deep copy including the chunk list, so edits to the new manifest never reach the
        /// previous manifest's records.
        /// </summary>
        private static UpdateFileRecord Clone(UpdateFileRecord source)
        {
            UpdateFileRecord copy = new UpdateFileRecord { Path = source.Path, Sha256 = source.Sha256, Size = source.Size, LastWriteUtcTicks = source.LastWriteUtcTicks, Bundle = source.Bundle, Entry = source.Entry };
            if (source.Chunks != null)
                for (int i = 0; i < source.Chunks.Count; i++) copy.Chunks.Add(new UpdateChunkRecord { Bundle = source.Chunks[i].Bundle, Entry = source.Chunks[i].Entry, Offset = source.Chunks[i].Offset, Size = source.Chunks[i].Size });
            return copy;
        }

        /// <summary>
        /// An empty file with no chunks needs no bundle. A non-empty file needs at least one chunk,
        /// and every chunk's bundle must be among the current release assets. For example, a
        /// 10-byte file with one chunk in a deleted pack returns false.
        /// </summary>
        private static bool AllBundlesAvailable(UpdateFileRecord file, HashSet<string> availableAssets)
        {
            if (file == null || file.Chunks == null) return false;
            if (file.Size == 0 && file.Chunks.Count == 0) return true;
            if (file.Chunks.Count == 0) return false;
            for (int i = 0; i < file.Chunks.Count; i++)
                if (!availableAssets.Contains(file.Chunks[i].Bundle)) return false;
            return true;
        }

        /// <summary>Проверяет, что файл описан диапазонами в пакетах, а не записями ZIP.</summary>
        private static bool IsRangeReady(UpdateFileRecord file)
        {
            // A zero-length file qualifies only with no chunks. Otherwise every chunk must be
            // non-null, have no ZIP entry name, a non-negative offset and a positive size.
            if (file == null || file.Chunks == null) return false;
            if (file.Size == 0) return file.Chunks.Count == 0;
            if (file.Chunks.Count == 0) return false;
            for (int i = 0; i < file.Chunks.Count; i++)
            {
                UpdateChunkRecord chunk = file.Chunks[i];
                if (chunk == null || !String.IsNullOrWhiteSpace(chunk.Entry) || chunk.Offset < 0 || chunk.Size <= 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Picks the "manifest-*.json" asset whose name sorts highest ordinally; if there is none,
        /// it falls back to a plain "manifest.json", and it returns null when neither exists.
        /// </summary>
        private static GitHubAsset FindLatestManifestAsset(GitHubRelease release)
        {
            if (release == null || release.assets == null) return null;
            GitHubAsset result = release.assets
                .Where(asset => asset.name != null && asset.name.StartsWith("manifest-", StringComparison.Ordinal) && asset.name.EndsWith(".json", StringComparison.Ordinal))
                .OrderByDescending(asset => asset.name, StringComparer.Ordinal).FirstOrDefault();
            if (result != null) return result;
            // Совместимость с первым v2 release.
            return release.assets.FirstOrDefault(asset => String.Equals(asset.name, "manifest.json", StringComparison.Ordinal));
        }

        private void Report(string value)
        {
            _status(value);
        }

        /// <summary>
        /// All errors are swallowed so that a cleanup failure cannot hide the sync's own result or
        /// exception.
        /// </summary>
        private static void TryDeleteDirectory(string path)
        {
            try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { }
        }

        /// <summary>
        /// Owns one bundle file opened with CreateNew. PayloadBytes counts the bytes appended so
        /// far, which is also the offset where the next chunk will start.
        /// </summary>
        private sealed class BundleWriter : IDisposable
        {
            private readonly FileStream _stream;
            private bool _closed;
            public string AssetName { get; private set; }
            public string FilePath { get; private set; }
            public long PayloadBytes { get; private set; }
            public BundleWriter(string assetName, string filePath)
            {
                AssetName = assetName;
                FilePath = filePath;
                _stream = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.SequentialScan);
            }
            public long Append(Stream input, long bytes, SHA256 hash, CancellationToken cancellationToken)
            {
                // Appending after Finish or Dispose is refused.
                if (_closed) throw new ObjectDisposedException("BundleWriter");
                long offset = PayloadBytes;
                CopyExactAndHash(input, _stream, bytes, hash, cancellationToken);
                PayloadBytes += bytes;
                return offset;
            }
            public BundleBuild Finish()
            {
                Close();
                long length = new FileInfo(FilePath).Length;
                // 2 × 1024³ = 2,147,483,648 bytes; a bundle at or above that size aborts the run.
                if (length >= 2L * 1024L * 1024L * 1024L) throw new InvalidOperationException(Brinevan.Locale.T("Пакет превысил лимит GitHub 2 GiB: ") + AssetName);
                return new BundleBuild { AssetName = AssetName, FilePath = FilePath, Size = length };
            }
            private void Close()
            {
                // Closing is idempotent, so Finish followed by Dispose releases the stream only
                // once.
                if (_closed) return;
                _closed = true;
                _stream.Dispose();
            }
            public void Dispose() { Close(); }
        }
    }
}
