/*
 * Holds the path rules, settings storage, hashing and manifest checks for an updater that installs
 * a client from GitHub release assets. AppPaths places the config file and a hidden work folder
 * under the client root. It also maps between the published "system/..." file layout and the local
 * game folder. ConfigStore reads and writes user settings through JsonStore, but always forces the
 * update source to the embedded repository and tag. ManifestValidator must run on a downloaded or
 * installed manifest before use. It fixes up the manifest in place (paths, hashes, chunk lists,
 * filter rules) and rejects anything that fails PathSafety or HashUtil checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AlveBex
{
    internal sealed partial class GitHubReleaseClient : IDisposable
    {
        /// <summary>
        /// Re-reads the release by tag and puts the index asset name back on an earlier asset if
        /// the index is missing. It throws if the tag now resolves to a different release id. It
        /// does nothing if an asset already carries the index name or if the asset with previousId
        /// is gone.
        /// </summary>
        async Task RestoreReleaseIndexAsync(RepositoryRef repository, GitHubRelease release, long previousId, string token)
        {
            // A single 30-second budget covers both the release lookup and the rename, not each
            // call separately.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
            {
                var fresh = await GetReleaseApiAsync(repository, release.tag_name, token, cts.Token, false).ConfigureAwait(false);
                if (fresh == null || fresh.id != release.id) throw InvalidIndex();
                if (fresh.assets.Any(asset => asset.name == ReleaseIndexName)) return;
                if (fresh.assets.Any(asset => asset.id == previousId))
                    await RenameAssetAsync(repository, previousId, ReleaseIndexName, token, cts.Token).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Central place for file names and for mapping between published and local game paths;
    /// GameDirectory and ClientRoot are shared mutable state read by every property here.
    /// </summary>
    internal static class AppPaths
    {
        public const string ConfigFileName = "AlveBex.json";
        /// <summary>
        /// Leading dot keeps it out of normal listings; EnsureWorkDirectory also sets the Hidden
        /// attribute.
        /// </summary>
        public const string WorkDirectoryName = ".brinevan-updater";
        public const string InstalledManifestFileName = "installed-manifest.json";
        public const string LegacyManifestAssetName = "manifest.json";
        public const string ManifestAssetPrefix = "manifest-";
        /// <summary>
        /// When null, RootDirectory falls back to the application base directory.
        /// </summary>
        internal static string ClientRoot;

        /// <summary>
        /// Turns a published path into a local one by replacing the leading "system/" with
        /// GameDirectory. With GameDirectory "client", "system\maps\a.dat" becomes
        /// "client/maps/a.dat". With an empty GameDirectory it becomes "maps/a.dat". Paths without
        /// the prefix come back unchanged apart from slash direction.
        /// </summary>
        internal static string LocalGamePath(string relative)
        {
            var path = relative.Replace('\\', '/');
            var gameFolder = GameDirectory.TrimEnd('/', '\\');
            if (!path.StartsWith("system/", StringComparison.OrdinalIgnoreCase)) return path;
            // 7 is the length of "system/", so only the remainder after the prefix is kept.
            return (gameFolder.Length == 0 ? "" : gameFolder + "/") + path.Substring(7);
        }

        /// <summary>
        /// Inverse of LocalGamePath, e.g. with GameDirectory "client", "client/maps/a.dat" becomes
        /// "system/maps/a.dat". With an empty GameDirectory, a bare top-level name such as "a.dat"
        /// gets "system/" prepended, while anything containing a slash is left as is.
        /// </summary>
        internal static string PublishedGamePath(string relative)
        {
            if (GameDirectory.Length == 0) return relative.IndexOf('/') >= 0 ? relative : "system/" + relative;
            var prefix = GameDirectory.Replace('\\', '/').TrimEnd('/') + "/";
            return relative.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? "system/" + relative.Substring(prefix.Length) : relative;
        }

        /// <summary>
        /// The default "system" makes both mappings leave "system/..." paths unchanged.
        /// </summary>
        internal static string GameDirectory = "system";

        /// <summary>
        /// Recomputed on every access, so changing ClientRoot takes effect immediately for all
        /// derived paths.
        /// </summary>
        public static string RootDirectory
        {
            get { return Path.GetFullPath(ClientRoot ?? AppDomain.CurrentDomain.BaseDirectory); }
        }

        public static string ConfigPath
        {
            get { return Brinevan.Updater.FileSystemPath(Path.Combine(RootDirectory, ConfigFileName)); }
        }

        public static string WorkDirectory
        {
            get { return Brinevan.Updater.FileSystemPath(Path.Combine(RootDirectory, WorkDirectoryName)); }
        }

        public static string InstalledManifestPath
        {
            get { return Brinevan.Updater.FileSystemPath(Path.Combine(WorkDirectory, InstalledManifestFileName)); }
        }

        /// <summary>
        /// Only the file name of the running executable is returned. It therefore matches the
        /// protected-path check only as a top-level entry.
        /// </summary>
        public static string ExecutableRelativePath
        {
            get
            {
                string exe = Assembly.GetEntryAssembly().Location;
                return Path.GetFileName(exe);
            }
        }

        /// <summary>
        /// CreateDirectory is a no-op if the folder exists, so this is safe to call before every
        /// update run.
        /// </summary>
        public static void EnsureWorkDirectory()
        {
            Directory.CreateDirectory(WorkDirectory);

            try
            {
                File.SetAttributes(WorkDirectory, File.GetAttributes(WorkDirectory) | FileAttributes.Hidden);
            }
            catch
            {
                // Скрытие папки не влияет на работу. Если запрещено, обновление всё равно продолжается.
            }
        }

        /// <summary>
        /// "1.2" gives "manifest-1.2.json"; IsManifestAssetName recognises this form.
        /// </summary>
        public static string GetManifestAssetName(string version)
        {
            return ManifestAssetPrefix + version + ".json";
        }

        /// <summary>
        /// Matching is case-sensitive: "manifest-3.json" and "manifest.json" are accepted,
        /// "Manifest-3.json" is not.
        /// </summary>
        public static bool IsManifestAssetName(string name)
        {
            if (string.Equals(name, LegacyManifestAssetName, StringComparison.Ordinal)) return true;
            return !string.IsNullOrEmpty(name) && name.StartsWith(ManifestAssetPrefix, StringComparison.Ordinal) && name.EndsWith(".json", StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Each call builds a fresh serializer, so no serializer state is shared between threads or
    /// calls.
    /// </summary>
    internal static class JsonStore
    {
        static System.Web.Script.Serialization.JavaScriptSerializer CreateSerializer()
        {
            // JavaScriptSerializer's default length limit is small; lifting it lets large
            // manifests with many file records parse.
            return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
        }

        public static string Serialize<T>(T value)
        {
            return CreateSerializer().Serialize(value);
        }

        public static T Deserialize<T>(string json)
        {
            return CreateSerializer().Deserialize<T>(json);
        }

        /// <summary>
        /// Writes UTF-8 without a byte-order mark.
        /// </summary>
        public static void SaveAtomic<T>(string path, T value)
        {
            Brinevan.Storage.WriteAtomic(path, new UTF8Encoding(false).GetBytes(Serialize(value)));
        }
    }

    internal static class ConfigStore
    {
        /// <summary>
        /// A missing file yields defaults. Any read or parse failure, including a JSON null, is
        /// rethrown as InvalidDataException naming AlveBex.json with the inner error kept.
        /// </summary>
        public static UpdaterConfig Load()
        {
            if (!File.Exists(AppPaths.ConfigPath)) return new UpdaterConfig();

            try
            {
                var json = File.ReadAllText(AppPaths.ConfigPath, Encoding.UTF8);
                var config = JsonStore.Deserialize<UpdaterConfig>(json);
                if (config == null) throw new InvalidDataException(Brinevan.Locale.T("Пустой конфиг апдейтера."));
                // Whatever the file says, the source is replaced with the embedded values. Save
                // relies on this, since it rejects any other source.
                config.Repository = EmbeddedUpdateSource.Repository;
                config.ReleaseTag = EmbeddedUpdateSource.ReleaseTag;

                // Null settings get fallbacks: no excluded extensions, but the Screenshots
                // directory stays excluded.
                if (config.ExcludedExtensions == null) config.ExcludedExtensions = "";
                if (config.ExcludedDirectories == null) config.ExcludedDirectories = "Screenshots";
                return config;
            }
            catch (Exception exc)
            {
                throw new InvalidDataException(Brinevan.Locale.T("Не удалось прочитать ") + "AlveBex.json: " + exc.Message, exc);
            }
        }

        /// <summary>
        /// Only the three filter settings are written. Repository, ReleaseTag, DeleteMissingFiles
        /// and Token are not persisted. The anonymous property names match UpdaterConfig so Load
        /// reads them back.
        /// </summary>
        public static void Save(UpdaterConfig config)
        {
            if (config == null) throw new ArgumentNullException("config");
            // Guards against persisting a config whose source differs from the embedded one; Load
            // always resets it, so a mismatch means the caller changed it.
            if (config.Repository != EmbeddedUpdateSource.Repository || config.ReleaseTag != EmbeddedUpdateSource.ReleaseTag)
                throw new InvalidDataException(Brinevan.Locale.T("Источник GitHub встроен в апдейтер. Для его изменения нужна новая сборка."));
            JsonStore.SaveAtomic(AppPaths.ConfigPath, new
            {
                config.ExcludedExtensions,
                config.ExcludedDirectories,
                config.PreserveIni
            });
        }
    }

    internal static class HashUtil
    {
        /// <summary>
        /// Streams the file with a 1 MiB buffer rather than loading it whole; FileShare.Read lets
        /// other readers keep the file open meanwhile.
        /// </summary>
        public static string ComputeSha256(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan))
            using (var sha = SHA256.Create())
            {
                return ToHex(sha.ComputeHash(stream));
            }
        }

        public static string ComputeSha256(byte[] bytes)
        {
            using (var sha = SHA256.Create())
            {
                return ToHex(sha.ComputeHash(bytes));
            }
        }

        /// <summary>
        /// Lower-case, two digits per byte: {0x0A, 0xFF} gives "0aff". This matches the lower-cased
        /// manifest hashes.
        /// </summary>
        internal static string ToHex(byte[] bytes)
        {
            StringBuilder builder = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++)
            {
                builder.Append(bytes[i].ToString("x2", CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Accepts upper or lower case hex of exactly 64 characters (32 bytes); callers lower-case
        /// afterwards for comparison.
        /// </summary>
        public static bool IsSha256(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length != 64) return false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) return false;
            }
            return true;
        }
    }

    internal static class PathSafety
    {
        /// <summary>
        /// Produces a forward-slash path with empty and "." parts dropped, e.g. " a\.\b//c.txt "
        /// becomes "a/b/c.txt". Any ".." throws rather than being collapsed, as does any colon,
        /// leading slash, rooted form, or invalid file-name character in a part. A path that
        /// reduces to nothing, such as "./", also throws.
        /// </summary>
        public static string NormalizeRelative(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) throw new InvalidDataException(Brinevan.Locale.T("Пустой путь в манифесте."));

            var normalized = value.Replace('\\', '/').Trim();
            if (normalized.StartsWith("/", StringComparison.Ordinal) || normalized.IndexOf(':') >= 0 || Path.IsPathRooted(normalized))
                throw new InvalidDataException(Brinevan.Locale.T("Абсолютный путь запрещён: ") + value);

            var parts = normalized.Split(new[] { '/' });
            var result = new List<string>(parts.Length);
            for (int i = 0; i < parts.Length; i++)
            {
                var part = parts[i];
                if (part.Length == 0 || part == ".") continue;
                if (part == "..") throw new InvalidDataException(Brinevan.Locale.T("Выход из папки игры запрещён: ") + value);
                if (part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new InvalidDataException(Brinevan.Locale.T("Недопустимое имя в пути: ") + value);
                result.Add(part);
            }
            if (result.Count == 0) throw new InvalidDataException(Brinevan.Locale.T("Путь указывает на корень игры."));
            return string.Join("/", result.ToArray());
        }

        /// <summary>
        /// Only for the client root itself is the published path mapped through LocalGamePath; any
        /// other root gets the relative path unchanged. Trailing backslashes are trimmed so
        /// "C:\game\" and "C:\game" compare equal.
        /// </summary>
        public static string ResolveUnderRoot(string root, string relative)
        {
            var rootFull = Path.GetFullPath(root).TrimEnd('\\');
            if (string.Equals(rootFull, AppPaths.RootDirectory.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) relative = AppPaths.LocalGamePath(relative);
            return Brinevan.Updater.SafePath(root, relative);
        }

        /// <summary>
        /// The trailing separator prevents "C:\game2\x" from passing as inside "C:\game". The
        /// result is normalized, so it uses forward slashes and can throw for names
        /// NormalizeRelative rejects.
        /// </summary>
        public static string MakeRelative(string root, string fullPath)
        {
            string rootWithSeparator = EnsureTrailingSeparator(Path.GetFullPath(root));
            string fileFull = Path.GetFullPath(fullPath);

            if (!fileFull.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(Brinevan.Locale.T("Файл расположен вне корня: ") + fullPath);

            return NormalizeRelative(fileFull.Substring(rootWithSeparator.Length));
        }

        /// <summary>
        /// Normalizes first, so an invalid path throws here instead of returning false. The
        /// executable names, config file, work folder and .git are matched only at the top level of
        /// the relative path.
        /// </summary>
        public static bool IsProtectedUpdaterPath(string relative)
        {
            string normalized = NormalizeRelative(relative);

            if (normalized.Equals(AppPaths.ExecutableRelativePath, StringComparison.OrdinalIgnoreCase)) return true;
            if (normalized.Equals("AlveBex.exe", StringComparison.OrdinalIgnoreCase) || normalized.Equals("PrinoVio.exe", StringComparison.OrdinalIgnoreCase)) return true;
            if (normalized.Equals(".git", StringComparison.OrdinalIgnoreCase) || normalized.StartsWith(".git/", StringComparison.OrdinalIgnoreCase)) return true;
            if (normalized.Equals(AppPaths.ConfigFileName, StringComparison.OrdinalIgnoreCase)) return true;
            if (normalized.Equals(AppPaths.WorkDirectoryName, StringComparison.OrdinalIgnoreCase)) return true;
            if (normalized.StartsWith(AppPaths.WorkDirectoryName + "/", StringComparison.OrdinalIgnoreCase)) return true;

            return false;
        }

        static string EnsureTrailingSeparator(string path)
        {
            if (!path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                return path + Path.DirectorySeparatorChar;
            return path;
        }
    }

    /// <summary>
    /// Set of extensions compared case-insensitively against a file's last extension.
    /// </summary>
    internal sealed class ExtensionFilter
    {
        readonly HashSet<string> _extensions;

        /// <summary>
        /// "*.log; tmp, .BAK" yields ".log", ".tmp" and ".BAK"; a lone "*" or blank item is
        /// skipped.
        /// </summary>
        public ExtensionFilter(string commaSeparated)
        {
            _extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            string[] items = (commaSeparated ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < items.Length; i++)
            {
                string ext = items[i].Trim();
                if (ext.StartsWith("*", StringComparison.Ordinal)) ext = ext.Substring(1);
                if (ext.Length == 0) continue;
                if (!ext.StartsWith(".", StringComparison.Ordinal)) ext = "." + ext;
                _extensions.Add(ext);
            }
        }

        /// <summary>
        /// Path.GetExtension returns only the last extension, so "a.tar.gz" is tested as ".gz". A
        /// file with no extension gives "", which is never in the set.
        /// </summary>
        public bool IsExcluded(string path)
        {
            return _extensions.Contains(Path.GetExtension(path) ?? "");
        }

        /// <summary>
        /// Sorted so the rules written back into a manifest come out in a stable order.
        /// </summary>
        public List<string> Rules
        {
            get { return _extensions.OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToList(); }
        }
    }

    /// <summary>
    /// Directory exclusion rules, kept in first-seen order with case-insensitive duplicates
    /// dropped.
    /// </summary>
    internal sealed class DirectoryFilter
    {
        readonly List<string> _rules;

        public DirectoryFilter(string commaSeparated)
        {
            _rules = new List<string>();
            var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string[] items = (commaSeparated ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < items.Length; i++)
            {
                // Slashes at both ends are trimmed before normalizing. A rule with ".." or a colon
                // throws here, so one bad entry stops the whole filter from being built.
                string value = items[i].Trim().Replace('\\', '/').Trim('/');
                if (value.Length == 0) continue;
                value = PathSafety.NormalizeRelative(value);
                if (unique.Add(value)) _rules.Add(value);
            }
        }

        public List<string> Rules
        {
            get { return new List<string>(_rules); }
        }

        /// <summary>
        /// A rule containing "/" is anchored at the root and matches that folder and everything
        /// below it: "a/b" matches "a/b/c" but not "x/a/b". A single-name rule matches a folder of
        /// that name at any depth: "Screenshots" matches "system/Screenshots/2024".
        /// </summary>
        public bool IsDirectoryExcluded(string relativeDirectory)
        {
            var normalized = PathSafety.NormalizeRelative(relativeDirectory);
            string[] components = normalized.Split(new[] { '/' });
            for (int r = 0; r < _rules.Count; r++)
            {
                var rule = _rules[r];
                if (rule.IndexOf('/') >= 0)
                {
                    if (normalized.Equals(rule, StringComparison.OrdinalIgnoreCase) || normalized.StartsWith(rule + "/", StringComparison.OrdinalIgnoreCase)) return true;
                    continue;
                }
                for (int i = 0; i < components.Length; i++)
                {
                    if (components[i].Equals(rule, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only the parent folder is tested, e.g. "Screenshots/shot.bmp" checks "Screenshots". A
        /// top-level file has no slash and is never excluded by directory rules.
        /// </summary>
        public bool IsFilePathExcluded(string relativeFile)
        {
            var normalized = PathSafety.NormalizeRelative(relativeFile);
            var separator = normalized.LastIndexOf('/');
            return separator > 0 && IsDirectoryExcluded(normalized.Substring(0, separator));
        }
    }

    internal static class ClientFilePolicy
    {
        /// <summary>
        /// Matches the two fixed names, or "l2voice_ui_" followed by one or more digits and ".ini".
        /// "l2voice_ui_12.ini" matches; "l2voice_ui_.ini" and "l2voice_ui_a.ini" do not.
        /// </summary>
        internal static bool IsPersonalVoiceFile(string path)
        {
            string file = Path.GetFileName(path.Replace('\\', '/'));
            if (file.Equals("l2voice_user.ini", StringComparison.OrdinalIgnoreCase) ||
                file.Equals("l2voice_ui.ini", StringComparison.OrdinalIgnoreCase)) return true;
            const string prefix = "l2voice_ui_";
            if (!file.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || !file.EndsWith(".ini", StringComparison.OrdinalIgnoreCase)) return false;
            int end = file.Length - 4;
            // end is the index where ".ini" starts; equality means no digits between prefix and
            // suffix.
            if (end == prefix.Length) return false;
            for (int i = prefix.Length; i < end; i++) if (file[i] < '0' || file[i] > '9') return false;
            return true;
        }

        internal static bool IsExcluded(string path, bool preserveIni, ExtensionFilter extensions, DirectoryFilter directories)
        {
            return IsPersonalVoiceFile(path) || extensions.IsExcluded(path) || directories.IsFilePathExcluded(path);
        }

        /// <summary>
        /// Without a manifest only the personal voice files are excluded. Filters are rebuilt from
        /// the manifest lists on every call. The path is tested both as published and as mapped
        /// locally, so "system/Screenshots/a.bmp" with GameDirectory "client" also checks
        /// "client/Screenshots/a.bmp".
        /// </summary>
        internal static bool IsExcluded(UpdateManifest manifest, string path)
        {
            if (manifest == null) return IsPersonalVoiceFile(path);
            var extensions = new ExtensionFilter(string.Join(",", (manifest.ExcludedExtensions ?? new List<string>()).ToArray()));
            var directories = new DirectoryFilter(string.Join(",", (manifest.IgnoredDirectories ?? new List<string>()).ToArray()));
            return IsExcluded(path, manifest.PreserveIni, extensions, directories) ||
                   IsExcluded(AppPaths.LocalGamePath(path), manifest.PreserveIni, extensions, directories);
        }
    }

    internal static class ManifestValidator
    {
        /// <summary>
        /// Checks and also rewrites the manifest in place, so run it before ToPathMap or any use of
        /// the records. It fills null lists, normalizes filter rules, paths and hashes, and turns
        /// the legacy Bundle/Entry pair into a single chunk. Schema 3 locates chunks by byte range
        /// with no Entry. Schemas 1 and 2 use "files/" entries inside bundle archives.
        /// </summary>
        public static void Validate(UpdateManifest manifest)
        {
            if (manifest == null) throw new InvalidDataException(Brinevan.Locale.T("Манифест обновления пуст."));
            if (manifest.SchemaVersion != 1 && manifest.SchemaVersion != 2 && manifest.SchemaVersion != 3)
                throw new InvalidDataException(Brinevan.Locale.T("Неподдерживаемая версия манифеста: ") + manifest.SchemaVersion);
            if (manifest.Files == null) throw new InvalidDataException(Brinevan.Locale.T("В манифесте отсутствует список файлов."));
            if (manifest.IgnoredDirectories == null) manifest.IgnoredDirectories = new List<string>();
            if (manifest.ExcludedExtensions == null) manifest.ExcludedExtensions = new List<string>();
            if (manifest.DeletedFiles == null) manifest.DeletedFiles = new List<string>();
            // Round-tripping through the filters trims, normalizes and de-duplicates the rules;
            // extension rules also come back sorted.
            var directories = new DirectoryFilter(string.Join(",", manifest.IgnoredDirectories.ToArray()));
            manifest.IgnoredDirectories = directories.Rules;
            var extensions = new ExtensionFilter(string.Join(",", manifest.ExcludedExtensions.ToArray()));
            manifest.ExcludedExtensions = extensions.Rules;

            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < manifest.Files.Count; i++)
            {
                var item = manifest.Files[i];
                if (item == null) throw new InvalidDataException(Brinevan.Locale.T("Пустая запись файла в манифесте."));
                item.Path = PathSafety.NormalizeRelative(item.Path);
                // Called only for its check; the resolved path is discarded and an escape from the
                // root throws.
                Brinevan.Updater.SafePath(AppPaths.RootDirectory, item.Path);
                if (PathSafety.IsProtectedUpdaterPath(item.Path)) throw new InvalidDataException(Brinevan.Locale.T("Манифест пытается заменить служебный файл апдейтера: ") + item.Path);
                // Duplicates are detected after normalization and case-insensitively, so "A/b" and
                // "a\B" collide.
                if (!paths.Add(item.Path)) throw new InvalidDataException(Brinevan.Locale.T("Дублирующийся путь в манифесте: ") + item.Path);
                if (!HashUtil.IsSha256(item.Sha256)) throw new InvalidDataException(Brinevan.Locale.T("Некорректный SHA-256: ") + item.Path);
                item.Sha256 = item.Sha256.ToLowerInvariant();
                if (item.Size < 0) throw new InvalidDataException(Brinevan.Locale.T("Некорректный размер: ") + item.Path);
                if (item.Chunks == null) item.Chunks = new List<UpdateChunkRecord>();
                // An older record with one Bundle and Entry becomes one chunk covering the whole
                // file size.
                if (item.Chunks.Count == 0 && !string.IsNullOrWhiteSpace(item.Bundle) && !string.IsNullOrWhiteSpace(item.Entry))
                {
                    item.Chunks.Add(new UpdateChunkRecord { Bundle = item.Bundle, Entry = item.Entry, Size = item.Size });
                }
                // A zero-byte file may have no chunks; any other size needs at least one.
                if (item.Chunks.Count == 0 && item.Size != 0) throw new InvalidDataException(Brinevan.Locale.T("У файла отсутствуют части: ") + item.Path);
                long total = 0;
                for (int c = 0; c < item.Chunks.Count; c++)
                {
                    var chunk = item.Chunks[c];
                    if (chunk == null) throw new InvalidDataException(Brinevan.Locale.T("Пустая часть файла: ") + item.Path);
                    if (string.IsNullOrWhiteSpace(chunk.Bundle) || !chunk.Bundle.StartsWith("pack-", StringComparison.Ordinal) || chunk.Bundle.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                        throw new InvalidDataException(Brinevan.Locale.T("Некорректный bundle: ") + item.Path);
                    bool rangeIndex = manifest.SchemaVersion == 3;
                    if (!rangeIndex)
                    {
                        if (string.IsNullOrWhiteSpace(chunk.Entry) || !chunk.Entry.StartsWith("files/", StringComparison.Ordinal))
                            throw new InvalidDataException(Brinevan.Locale.T("Некорректный entry: ") + item.Path);
                    }
                    else if (!string.IsNullOrWhiteSpace(chunk.Entry))
                        throw new InvalidDataException(Brinevan.Locale.T("Некорректный range entry: ") + item.Path);
                    // Schema 3 ranges need a non-negative offset, a positive size, and an end
                    // offset that fits in a long.
                    if (rangeIndex && (chunk.Offset < 0 || chunk.Size <= 0 || chunk.Offset > long.MaxValue - chunk.Size))
                        throw new InvalidDataException(Brinevan.Locale.T("Некорректный диапазон части: ") + item.Path);
                    // Each chunk must fit in what is left of the file. For Size 100 with chunks of
                    // 60 and 50, the second fails because only 40 remain.
                    if (chunk.Size < 0 || chunk.Size > item.Size - total) throw new InvalidDataException(Brinevan.Locale.T("Некорректный размер части: ") + item.Path);
                    Dictionary<string, ZipLocation> bundleEntries;
                    // Only non-range schemas consult ZipIndex, and only for bundles it lists. A
                    // chunk whose entry is absent from a listed bundle is not rejected here.
                    if (!rangeIndex && manifest.ZipIndex != null && manifest.ZipIndex.TryGetValue(chunk.Bundle, out bundleEntries))
                    {
                        if (bundleEntries == null) throw new InvalidDataException(Brinevan.Locale.T("Некорректный entry: ") + item.Path);
                        ZipLocation entry;
                        if (bundleEntries.TryGetValue(chunk.Entry, out entry))
                        {
                            // The indexed entry must have the chunk's size, sane offset and
                            // length, and ZIP method 0 (stored) or 8 (deflate).
                            if (entry == null || entry.Size != chunk.Size || entry.Offset < 0 || entry.Length < 0 || entry.Offset > long.MaxValue - entry.Length ||
                                (entry.Method != 0 && entry.Method != 8))
                                throw new InvalidDataException(Brinevan.Locale.T("Некорректный entry: ") + item.Path);
                        }
                    }
                    total += chunk.Size;
                }
                // Catches the remaining case of chunks summing to less than the file size.
                if (total != item.Size) throw new InvalidDataException(Brinevan.Locale.T("Суммарный размер частей не совпадает для ") + item.Path + ".");
            }
            // Deleted paths are checked but not normalized. A path that is protected, invalid, or
            // also listed as a file (case-insensitively) is refused.
            foreach (var deleted in manifest.DeletedFiles)
            {
                Brinevan.Updater.SafePath(AppPaths.RootDirectory, deleted);
                if (PathSafety.IsProtectedUpdaterPath(deleted) || paths.Contains(deleted)) throw new InvalidDataException(Brinevan.Locale.T("Небезопасное удаление: ") + deleted);
            }
        }

        /// <summary>
        /// Keys are case-insensitive; for a validated manifest paths are unique, so no record is
        /// overwritten.
        /// </summary>
        public static Dictionary<string, UpdateFileRecord> ToPathMap(UpdateManifest manifest)
        {
            var map = new Dictionary<string, UpdateFileRecord>(StringComparer.OrdinalIgnoreCase);
            if (manifest == null || manifest.Files == null) return map;
            for (int i = 0; i < manifest.Files.Count; i++) map[manifest.Files[i].Path] = manifest.Files[i];
            return map;
        }

        /// <summary>
        /// Any failure, whether missing, unreadable or invalid, returns null, which callers see the
        /// same as having no installed manifest.
        /// </summary>
        public static UpdateManifest TryLoadInstalled()
        {
            try
            {
                if (!File.Exists(AppPaths.InstalledManifestPath)) return null;
                var json = File.ReadAllText(AppPaths.InstalledManifestPath, Encoding.UTF8);
                var manifest = JsonStore.Deserialize<UpdateManifest>(json);
                Validate(manifest);
                return manifest;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// The constructor's values are the defaults when no config file exists or a property is absent
    /// from it.
    /// </summary>
    public sealed class UpdaterConfig
    {
        public string Repository { get; set; }
        public string ReleaseTag { get; set; }
        public string ExcludedExtensions { get; set; }
        public string ExcludedDirectories { get; set; }
        public bool PreserveIni { get; set; }
        public bool DeleteMissingFiles { get; set; }
        public string Token { get; set; }

        public UpdaterConfig()
        {
            Repository = EmbeddedUpdateSource.Repository;
            PreserveIni = true;
            ReleaseTag = EmbeddedUpdateSource.ReleaseTag;
            ExcludedExtensions = ".log, .tmp, .bak, .old, .dmp";
            ExcludedDirectories = "Screenshots";
        }
    }

    /// <summary>
    /// New manifests default to schema 3 (byte ranges); Validate also accepts 1 and 2.
    /// </summary>
    public sealed class UpdateManifest
    {
        public int SchemaVersion { get; set; }
        public string Version { get; set; }
        public string GeneratedUtc { get; set; }
        public List<UpdateFileRecord> Files { get; set; }
        public List<string> IgnoredDirectories { get; set; }
        public List<string> ExcludedExtensions { get; set; }
        public bool PreserveIni { get; set; }
        public List<string> DeletedFiles { get; set; }
        public string Source { get; set; }
        public Dictionary<string, Dictionary<string, ZipLocation>> ZipIndex { get; set; }

        public UpdateManifest()
        {
            SchemaVersion = 3;
            Version = "";
            GeneratedUtc = "";
            Files = new List<UpdateFileRecord>();
            IgnoredDirectories = new List<string>();
            ExcludedExtensions = new List<string>();
            PreserveIni = true;
            DeletedFiles = new List<string>();
        }
    }

    /// <summary>
    /// Bundle and Entry are the older single-chunk form; Validate converts them into Chunks when
    /// Chunks is empty.
    /// </summary>
    public sealed class UpdateFileRecord
    {
        public string Path { get; set; }
        public string Sha256 { get; set; }
        public long Size { get; set; }
        public long LastWriteUtcTicks { get; set; }
        public string Bundle { get; set; }
        public string Entry { get; set; }
        public List<UpdateChunkRecord> Chunks { get; set; }
        public UpdateFileRecord()
        {
            Chunks = new List<UpdateChunkRecord>();
        }
    }

    public sealed class UpdateChunkRecord
    {
        public string Bundle { get; set; }
        public string Entry { get; set; }
        /// <summary>
        /// Read as a byte range only for schema 3; older schemas locate data through Entry instead.
        /// </summary>
        public long Offset { get; set; }
        public long Size { get; set; }
    }

    /// <summary>
    /// Size must equal the chunk size and Method must be 0 or 8 for Validate to accept the entry.
    /// </summary>
    public sealed class ZipLocation
    {
        public long Offset { get; set; }
        public long Length { get; set; }
        public long Size { get; set; }
        public int Method { get; set; }
    }

    internal sealed class LocalFileRecord
    {
        internal bool ContentWasHashed { get; set; }
        public string RelativePath { get; set; }
        public string FullPath { get; set; }
        public string Sha256 { get; set; }
        public long Size { get; set; }
        public long LastWriteUtcTicks { get; set; }
    }
}
