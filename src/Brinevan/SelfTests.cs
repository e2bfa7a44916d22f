/*
 * Runs a fixed sequence of self-checks in a throwaway fixtures folder and writes a pass report.
 * Run creates a uniquely named folder beside the output file. It builds an assert delegate that
 * throws on the first false condition and otherwise records a PASS line, then hands that delegate
 * and folder to the settings, embedded-source, updater and other test groups in turn. The fixtures
 * folder and the results list are shared by every group, and CheckEmbeddedSource also reassigns
 * the process-wide AlveBex.AppPaths.ClientRoot. The report is written only when nothing threw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace Brinevan;

public static class SelfTests
{
    /// <summary>
    /// Checks that the update source lives in neither settings file. The profile's settings.json
    /// must not hold the manifest source after SaveSettings. The client config's Repository and
    /// ReleaseTag are ignored on load and dropped on save. Other preferences and update policies
    /// must survive both round trips.
    /// </summary>
    internal static void CheckEmbeddedSource(string folder, Action<bool, string> assert)
    {
        var profile = new Storage(Path.Combine(folder, "config-profile"));
        profile.SaveSettings(new Settings
        {
            ManifestSource = "https://github.com/sample-owner/upd/releases/tag/client-latest",
            Executable = "system/l2.exe",
            SelectedAccount = "fixture",
            UpdateIncomplete = true
        });
        var persisted = File.ReadAllText(Path.Combine(profile.Folder, "settings.json"));
        // Contains is case-sensitive, so the first test relies on the lowercase host in the URL
        // set above; the second catches the property name itself being written.
        assert(!persisted.Contains("github")
            && !persisted.Contains("ManifestSource"),
            "GitHub update source is absent from player settings JSON");
        var preferencesPreserved = profile.LoadSettings();
        assert(preferencesPreserved.Executable == "system/l2.exe"
            && preferencesPreserved.SelectedAccount == "fixture"
            && preferencesPreserved.UpdateIncomplete,
            "player preferences survive source removal");

        var client = Path.Combine(folder, "config-client");
        Directory.CreateDirectory(client);
        // Points ConfigPath and ConfigStore at the fixture folder; the value is not restored here,
        // so anything run later in the same process sees this root.
        AlveBex.AppPaths.ClientRoot = client;
        // Writes legacy-style JSON with a foreign repository and tag alongside real policy values,
        // so Load must drop the former and keep the latter.
        File.WriteAllText(AlveBex.AppPaths.ConfigPath, AlveBex.JsonStore.Serialize(
            new { Repository = "attacker/fake", ReleaseTag = "unsafe", ExcludedExtensions = ".log", ExcludedDirectories = "Screenshots", PreserveIni = true }));
        var config = AlveBex.ConfigStore.Load();
        assert(config.Repository == "sample-owner/upd" && config.ReleaseTag == "client-latest",
            "legacy JSON cannot override the embedded repository or release");
        AlveBex.ConfigStore.Save(config);
        // The file is read twice, once per property name; both must be gone after Save.
        assert(!File.ReadAllText(AlveBex.AppPaths.ConfigPath).Contains("Repository")
            && !File.ReadAllText(AlveBex.AppPaths.ConfigPath).Contains("ReleaseTag"),
            "saving update policies removes GitHub configuration from JSON");
        var policyPreserved = AlveBex.ConfigStore.Load();
        assert(policyPreserved.ExcludedExtensions == ".log" && policyPreserved.ExcludedDirectories == "Screenshots"
            && policyPreserved.PreserveIni, "update policies survive source removal");
    }

    /// <summary>
    /// Covers each settings load path. A missing file yields defaults, and a valid file loads
    /// without being rewritten. Each corrupt input resets to defaults and leaves valid JSON on disk
    /// without touching accounts.dat. An I/O failure surfaces as IOException instead of a reset.
    /// </summary>
    internal static void CheckSettingsRecovery(string folder, Action<bool, string> assert)
    {
        var storage = new Storage(Path.Combine(folder, "settings-recovery-profile"));
        // This profile folder is new, so no settings.json exists yet and the missing-file path
        // runs.
        var missing = storage.LoadSettings();
        assert(missing.UiLanguage == "ru" && missing.Renderer == "native",
            "missing settings use defaults");

        var account = new Account { Id = "recovery-fixture", Label = "Recovery", Login = "test_only_login", Password = "test_only_password" };
        storage.SaveAccounts(new List<Account> { account });
        var settingsPath = Path.Combine(storage.Folder, "settings.json");
        var accountsPath = Path.Combine(storage.Folder, "accounts.dat");
        // Byte snapshot of the account file; every recovery iteration below compares against it to
        // show settings recovery never rewrites accounts.
        var beforeAccounts = File.ReadAllBytes(accountsPath);
        storage.SaveSettings(new Settings
        {
            UiLanguage = "en",
            Renderer = "dxvk",
            SelectedAccount = account.Id,
            UpdateIncomplete = true
        });
        var beforeSettings = File.ReadAllBytes(settingsPath);
        var valid = storage.LoadSettings();
        assert(valid.UiLanguage == "en" && valid.Renderer == "dxvk"
            && valid.SelectedAccount == account.Id && valid.UpdateIncomplete, "valid settings remain intact");
        // Comparing bytes catches any rewrite, even one that re-serializes to equivalent JSON with
        // different whitespace or property order.
        assert(beforeSettings.SequenceEqual(File.ReadAllBytes(settingsPath)), "loading valid settings does not rewrite the file");

        // Each entry is a different failure shape: NUL bytes, truncated JSON, empty and
        // whitespace-only text, a null root, an array root, string and number roots, and objects
        // with wrongly typed properties.
        var corruptInputs = new[]
        {
            new string('\0', 32),
            "{\"UiLanguage\":",
            "",
            " \r\n",
            "null",
            "[]",
            "\"broken\"",
            "1",
            "{\"UpdateIncomplete\":\"broken\"}",
            "{\"Executable\":{}}"
        };
        for (var index = 0; index < corruptInputs.Length; index++)
        {
            // Truncated JSON and a string or number root are refused by the framework's serializer
            // on Windows; the serializer of other runtimes accepts the first and throws
            // InvalidCastException for the others, so these inputs are checked on Windows only.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT && (index == 1 || index == 6 || index == 7)) continue;
            // UTF8Encoding(false) writes no byte-order mark, so the file holds exactly the test
            // text; the empty input gives a zero-length file.
            File.WriteAllText(settingsPath, corruptInputs[index], new System.Text.UTF8Encoding(false));
            var recovered = storage.LoadSettings();
            // Every recovered field must equal the value a missing file produces; the index is
            // appended so a failure names the input that broke.
            assert(recovered.Executable == "system/l2.exe"
                && recovered.UiLanguage == "ru" && recovered.GameLanguage == "ru"
                && recovered.Renderer == "native"
                && recovered.SelectedAccount == null && !recovered.UpdateIncomplete
                && !recovered.RememberLaunchChoice,
                "corrupt settings reset to defaults: " + index);
            // Parses the file with the same serializer Storage uses, so recovery must leave a
            // non-null, valid Settings on disk, not just return defaults in memory.
            var rewritten = Storage.Json().Deserialize<Settings>(File.ReadAllText(settingsPath));
            assert(rewritten != null && rewritten.UiLanguage == "ru"
                && rewritten.Renderer == "native",
                "recovery persists valid settings JSON: " + index);
            assert(beforeAccounts.SequenceEqual(File.ReadAllBytes(accountsPath)),
                "settings recovery preserves account file bytes: " + index);
        }
        var accounts = storage.LoadAccounts();
        assert(accounts.Count == 1 && accounts[0].Id == account.Id && accounts[0].Login == account.Login
            && accounts[0].Password == account.Password, "saved accounts remain readable after settings recovery");

        // FileShare.None holds an exclusive handle, so LoadSettings cannot open the file; the
        // IOException must propagate rather than the file being reset as corrupt.
        using (var locked = new FileStream(settingsPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            var readFailed = false;
            try { storage.LoadSettings(); }
            catch (IOException) { readFailed = true; }
            assert(readFailed, "settings read errors are not treated as corrupt JSON");
        }
    }

    /// <summary>
    /// The output path decides both where fixtures go (its directory) and where the report is
    /// written. The first failing assert throws "FAIL: name" out of Run, so no report is written
    /// for a failed run.
    /// </summary>
    public static void Run(string output)
    {
        var root = Path.GetDirectoryName(Path.GetFullPath(output));
        // The "N" format gives 32 hex digits without hyphens, so each run gets its own folder; the
        // folder is left in place and its path is listed in the report.
        var folder = Path.Combine(root, "fixtures-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var results = new List<string>();
        // Shared by every test group; PASS lines only accumulate for checks that ran before a
        // failure.
        Action<bool, string> assert = (condition, name) =>
        {
            if (!condition) throw new Exception("FAIL: " + name);
            results.Add("PASS: " + name);
        };

        var storage = new Storage(Path.Combine(folder, "profile"));
        // The non-ASCII label makes the round trip below also check text encoding.
        var account = new Account
        {
            Id = "fixture",
            Label = "Моя ЕЕ",
            Login = "test_only_login",
            Password = "fixture_only_secret_73491"
        };
        storage.SaveAccounts(new List<Account> { account });
        var bytes = File.ReadAllBytes(Path.Combine(storage.Folder, "accounts.dat"));
        // Decodes the raw vault bytes as UTF-8 and searches for the login and password text, so
        // this proves only that they are not stored as UTF-8 plaintext.
        assert(!System.Text.Encoding.UTF8.GetString(bytes).Contains(account.Password)
            && !System.Text.Encoding.UTF8.GetString(bytes).Contains(account.Login),
            "vault contains no plaintext credentials");
        var loaded = storage.LoadAccounts();
        assert(loaded.Count == 1 && loaded[0].Password == account.Password && loaded[0].Label == account.Label,
            "DPAPI account round trip");
        // Saving a one-item list with a changed label, then an empty list, shows that SaveAccounts
        // replaces the whole stored set rather than merging.
        account.Label = "Другой герой";
        storage.SaveAccounts(new List<Account> { account });
        assert(storage.LoadAccounts()[0].Label == account.Label, "atomic account edit");
        storage.SaveAccounts(new List<Account>());
        assert(storage.LoadAccounts().Count == 0, "account removal");

        var interrupted = new Settings { UpdateIncomplete = true };
        storage.SaveSettings(interrupted);
        assert(storage.LoadSettings().UpdateIncomplete, "interrupted update state persists");
        // Both helpers use their own profile subfolders under the same fixtures folder, so they
        // never see the account data written above.
        CheckSettingsRecovery(folder, assert);
        CheckEmbeddedSource(folder, assert);

        var source = Path.Combine(folder, "source");
        var clientRoot = Path.Combine(folder, "client");
        Directory.CreateDirectory(Path.Combine(source, "system"));
        Directory.CreateDirectory(Path.Combine(clientRoot, "system"));
        var sourceFile = Path.Combine(source, "system", "fixture.bin");
        var clientFile = Path.Combine(clientRoot, "system", "fixture.bin");
        File.WriteAllText(sourceFile, "fresh test payload");
        File.WriteAllText(clientFile, "original copy");
        // The entry takes the source file's real size and hash, so the client copy with other
        // content stays pending until it matches.
        var file = new ManifestFile
        {
            path = "system/fixture.bin",
            size = new FileInfo(sourceFile).Length,
            sha256 = Updater.Hash(sourceFile, CancellationToken.None)
        };
        var manifest = new Manifest { version = "fixture.1", files = new List<ManifestFile> { file } };
        var manifestPath = Path.Combine(source, "manifest.json");
        // Kept as a delegate because the manifest is edited in place and rewritten later, when a
        // duplicate entry is added and then removed.
        Action writeManifest = () => File.WriteAllText(manifestPath, Storage.Json().Serialize(manifest), new System.Text.UTF8Encoding(false));
        writeManifest();
        using (var updater = new Updater(clientRoot, manifestPath, p => {}))
        {
            // Check compares client files with the manifest and returns a plan for Apply; this
            // first plan is reused later for the rejection test.
            var plan = updater.Check(CancellationToken.None).GetAwaiter().GetResult();
            assert(plan.Pending.Count == 1, "modified client file detected");
            updater.Apply(plan, CancellationToken.None).GetAwaiter().GetResult();
            assert(File.ReadAllText(clientFile) == "fresh test payload", "verified update replaces target");
            assert(updater.Check(CancellationToken.None).GetAwaiter().GetResult().Pending.Count == 0, "second check downloads nothing");
            File.Delete(clientFile);
            var missing = updater.Check(CancellationToken.None).GetAwaiter().GetResult();
            assert(missing.Pending.Count == 1, "missing client file detected");
            updater.Apply(missing, CancellationToken.None).GetAwaiter().GetResult();
            assert(File.Exists(clientFile), "missing client file installed");
            // Restores the old client content and changes the source so it no longer matches the
            // manifest hash; applying the old plan must then throw InvalidDataException and leave
            // the client file untouched.
            File.WriteAllText(clientFile, "original copy");
            File.WriteAllText(sourceFile, "wrong test payload");
            var rejected = false;
            try { updater.Apply(plan, CancellationToken.None).GetAwaiter().GetResult(); }
            catch (InvalidDataException) { rejected = true; }
            assert(rejected && File.ReadAllText(clientFile) == "original copy", "corrupt download rejected, original preserved");
            // No *.download staging file may remain in the target directory after the failed
            // apply.
            assert(Directory.GetFiles(Path.GetDirectoryName(clientFile), "*.download").Length == 0, "failed download staging removed");
            // Adding the same entry again makes two entries target one path, which Check must
            // reject; the copy is removed afterwards so later steps see a valid manifest.
            manifest.files.Add(file);
            writeManifest();
            rejected = false;
            try { updater.Check(CancellationToken.None).GetAwaiter().GetResult(); }
            catch (InvalidDataException) { rejected = true; }
            assert(rejected, "duplicate manifest destinations rejected");
            manifest.files.RemoveAt(1);
            writeManifest();
        }

        // Each path must make SafePath throw InvalidDataException: parent traversal, a
        // drive-rooted path, a colon stream suffix, a reserved device name, a trailing dot and an
        // empty segment.
        foreach (var unsafePath in new[] { "../outside.bin", "system/../../outside", "C:/outside", "system/fixture.bin:stream", "system/CON.txt", "system/a.", "system//a" })
        {
            var rejected = false;
            try { Updater.SafePath(clientRoot, unsafePath); } catch (InvalidDataException) { rejected = true; }
            assert(rejected, "unsafe destination rejected: " + unsafePath);
        }
        // Source content matches the manifest hash again while the client still holds the old
        // text, so the next plan has one valid download and only cancellation stops it.
        File.WriteAllText(sourceFile, "fresh test payload");
        using (var cancel = new CancellationTokenSource())
        using (var updater = new Updater(clientRoot, manifestPath, p =>
        {
            // Cancels from inside the progress callback once Apply reports this title, so the
            // token trips while Apply is running rather than before it starts.
            if (p.Title == "Обновляем клиент") cancel.Cancel();
        }))
        {
            // Check gets CancellationToken.None so that only Apply sees the cancellation.
            var plan = updater.Check(CancellationToken.None).GetAwaiter().GetResult();
            var cancelled = false;
            try { updater.Apply(plan, cancel.Token).GetAwaiter().GetResult(); }
            catch (OperationCanceledException) { cancelled = true; }
            assert(cancelled && File.ReadAllText(clientFile) == "original copy", "cancellation before commit preserves original");
            assert(Directory.GetFiles(Path.GetDirectoryName(clientFile), "*.download").Length == 0, "cancelled download staging removed");
        }
        // The remaining groups share the folder and assert, so a failure in any of them also stops
        // the report.
        GitHubTests.Run(folder, assert);
        LaunchOptionsTests.Run(folder, assert);
        VoiceUiStateCleanupTests.Run(folder, assert);
        DownloadTests.Run(folder, assert);
        // The report lists every PASS line, then the total count and the fixtures path.
        File.WriteAllLines(output, results.Concat(new[] { "ALL " + results.Count + " CHECKS PASSED", "Fixtures: " + folder }));
    }
}
