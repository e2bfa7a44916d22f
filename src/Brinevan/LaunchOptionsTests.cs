/*
 * Exercises launch-option persistence and the renderer probe as one ordered scenario over a shared
 * "launch-options" folder, so each step depends on the files earlier steps left behind.
 * GameOptions.Apply is checked byte for byte against INI text written in code page 1251.
 * GameOptions.SetIniValue is checked on byte arrays in Unicode encodings. RendererProbe.Check is
 * driven through a delegate that replaces starting the helper process, so failures, cancellation
 * and results can be injected without a real GPU. Probe instead runs the real check and writes its
 * outcome as JSON.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Brinevan {
    internal static class LaunchOptionsTests {
        internal static void Run(string folder, Action<bool, string> assert) {
            string client = Path.Combine(folder, "launch-options");
            Directory.CreateDirectory(client);
            // Code page 1251 keeps the Cyrillic comment single-byte, so the raw-byte comparisons
            // below show that the INI files are not re-encoded.
            Encoding encoding = Encoding.GetEncoding(1251);
            string russian = "[LanguageSet]\r\nLanguage=1\r\n\r\n[Russia]\r\nRussia_Code=ru\r\n; Русский комментарий\r\nFont=unchanged\r\n\r\n[Other]\r\nRussia_Code=keep\r\n";
            string proxy = "[Renderer]\r\n; Native or Vulkan\r\nBackend=native ; keep comment\r\nHookSetRenderState=0\r\n\r\n[Other]\r\nBackend=keep\r\n";
            string localization = Path.Combine(client, "Localization.ini");
            string proxyPath = Path.Combine(client, "d3d9_proxy.ini");
            File.WriteAllBytes(localization, encoding.GetBytes(russian));
            File.WriteAllBytes(proxyPath, encoding.GetBytes(proxy));

            GameOptions.Apply(client, "e", "dxvk");
            // The expected text uses string replacements, so "Russia_Code=keep" under [Other] must
            // stay as it is. Only the key in the [Russia] section may change, along with Language
            // going from 1 to 8.
            assert(File.ReadAllBytes(localization).SequenceEqual(encoding.GetBytes(russian.Replace("Language=1", "Language=8").Replace("Russia_Code=ru", "Russia_Code=e"))),
                "English changes the actual Russia_Code key, preserving ANSI bytes and other settings");
            // "[Other] Backend=keep" and the "; keep comment" after the value must survive, so
            // only the value in [Renderer] is replaced.
            assert(File.ReadAllBytes(proxyPath).SequenceEqual(encoding.GetBytes(proxy.Replace("Backend=native", "Backend=dxvk"))),
                "Vulkan sets Renderer.Backend=dxvk and preserves other sections and comments");
            // The same options are applied a second time, so an unchanged write time shows that
            // Apply skips writing when no value differs.
            DateTime locTime = File.GetLastWriteTimeUtc(localization);
            GameOptions.Apply(client, "e", "dxvk");
            assert(File.GetLastWriteTimeUtc(localization) == locTime, "unchanged launch options do not rewrite INI files");
            GameOptions.Apply(client, "ru", "native");
            // Language stays 8 after switching back to Russian, while Russia_Code returns to ru
            // and the proxy file returns to its exact original bytes.
            assert(File.ReadAllBytes(localization).SequenceEqual(encoding.GetBytes(russian.Replace("Language=1", "Language=8"))) &&
                File.ReadAllBytes(proxyPath).SequenceEqual(encoding.GetBytes(proxy)), "Russian and DX9 round trip preserves unrelated INI content");

            // The write is refused only where share locks hold (Windows).
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
            // At this point Localization.ini holds Language=8 and Russia_Code=ru, and the proxy
            // file holds the native backend; these bytes are the rollback target.
            byte[] beforeFailure = File.ReadAllBytes(localization);
            bool lockFailed = false;
            // FileShare.Read lets other readers in but refuses writers, so Apply's renderer write
            // is expected to fail with IOException after the language write.
            using (FileStream blocker = new FileStream(proxyPath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                try { GameOptions.Apply(client, "e", "dxvk"); } catch (IOException) { lockFailed = true; }
            }
            assert(lockFailed && File.ReadAllBytes(localization).SequenceEqual(beforeFailure) &&
                File.ReadAllBytes(proxyPath).SequenceEqual(encoding.GetBytes(proxy)), "failed renderer write rolls back the language change");
            }
            // Runs on every platform, including the successful runs above, not only after the
            // locked write.
            assert(!Directory.GetFiles(client, "*.tmp").Any(), "failed INI write leaves no temporary files");

            // These three encodings all have a BOM, so the test shows that the preamble is kept
            // and the text is decoded through it.
            Encoding[] encodings = { new UTF8Encoding(true), Encoding.Unicode, Encoding.BigEndianUnicode };
            foreach (Encoding candidate in encodings) {
                // The mixed-case section and key, the indentation and the spaces around "=" must
                // all come back unchanged, with only "ru" becoming "e". This relies on the section
                // and key names matching regardless of case.
                string input = "[rUsSiA]\n  rUsSiA_cOdE = ru\n; Кириллица и 日本語\n[Other]\nvalue=stay\n";
                byte[] original = candidate.GetPreamble().Concat(candidate.GetBytes(input)).ToArray();
                byte[] expected = candidate.GetPreamble().Concat(candidate.GetBytes(input.Replace("= ru", "= e"))).ToArray();
                assert(GameOptions.SetIniValue(original, "Russia", "Russia_Code", "e").SequenceEqual(expected),
                    "INI change preserves BOM, encoding and key case: " + candidate.WebName);
            }
            string fourRussianRows = "[Russia]\r\nFont=old\r\n[Other]\r\nFont=other\r\n";
            string fourRussianRowsResult = encoding.GetString(GameOptions.SetIniValue(encoding.GetBytes(fourRussianRows), "Russia", "Russia_Code", "ru"));
            // The missing key is appended after the last line of [Russia] and before [Other],
            // using the file's CRLF line ending.
            assert(fourRussianRowsResult == "[Russia]\r\nFont=old\r\nRussia_Code=ru\r\n[Other]\r\nFont=other\r\n",
                "missing INI key is inserted in its own section");

            // Deleting the proxy file checks that Apply creates a [Renderer] section from nothing
            // instead of failing.
            File.Delete(proxyPath);
            GameOptions.Apply(client, "e", "dxvk");
            assert(File.ReadAllText(proxyPath).Contains("[Renderer]") && File.ReadAllText(proxyPath).Contains("Backend=dxvk"),
                "missing proxy configuration is created with selected backend");
            bool started = false;
            // No dxvk_d3d9.dll exists in the client yet, so Check must return no Vulkan before it
            // calls the delegate; "started" would show a helper launch.
            assert(!RendererProbe.Check(client, Path.Combine(folder, "probe"), CancellationToken.None, delegate(ProcessStartInfo start,
                CancellationToken token) { started = true; return new RendererSupport(); }).Vulkan && !started,
                "missing client DXVK disables Vulkan without starting a helper");
            // Empty files are enough to pass the presence check, so every later Check call reaches
            // the delegate.
            File.WriteAllBytes(Path.Combine(client, "dxvk_d3d9.dll"), new byte[0]);
            File.WriteAllBytes(Path.Combine(client, "d3d9.dll"), new byte[0]);
            ProbeFailures(client, folder, assert);
            File.Delete(localization);
            bool missingLanguageStopped = false;
            // The proxy file still holds Backend=dxvk from the Apply above, so a failed
            // Russian/native apply must leave it as it was.
            try { GameOptions.Apply(client, "ru", "native"); } catch (FileNotFoundException) { missingLanguageStopped = true; }
            assert(missingLanguageStopped && File.ReadAllText(proxyPath).Contains("Backend=dxvk"),
                "missing Localization.ini stops launch without changing the renderer");
        }

        private static void ProbeFailures(string system, string folder, Action<bool, string> assert) {
            // Each failure message carries the same marker, so the log can be checked for leaking
            // exception text while it keeps the type name and code.
            Exception[] failures = {
                new Win32Exception(4556, "fixture secret"),
                new IOException("fixture secret", unchecked((int)0x80070020)),
                new UnauthorizedAccessException("fixture secret"),
                new TimeoutException("fixture secret"),
            };
            for (int i = 0; i < failures.Length; i++) {
                // A separate folder per case gives each case its own renderer-probe.log, so one
                // case's diagnostic is never read by another.
                string failureFolder = Path.Combine(folder, "probe-failure-" + i);
                string helper = "";
                Exception error = failures[i];
                RendererSupport support = RendererProbe.Check(system, failureFolder, CancellationToken.None,
                    delegate(ProcessStartInfo start, CancellationToken token) { helper = start.FileName; throw error; });
                string diagnostic = File.ReadAllText(Path.Combine(failureFolder, "renderer-probe.log"));
                assert(!support.Vulkan && support.Adapter.Length == 0 && helper.Length > 0 && diagnostic.Contains("helper=" + helper) &&
                    diagnostic.Contains(error.GetType().FullName) && !diagnostic.Contains("fixture secret"),
                    "optional renderer failure falls back to native with bounded diagnostic: " + error.GetType().Name);
                if (i == 0) assert(diagnostic.Contains("Win32Error=4556"), "blocked renderer helper retains the exact Windows application-control error");
                // The HResult 0x80070020 carries Windows code 0x20 in its low 16 bits, which is
                // 32, and the log is expected to show that code.
                if (i == 1) assert(diagnostic.Contains("Win32Error=32"), "renderer helper I/O failure retains the Windows sharing-violation code");
            }
            string unsupportedFolder = Path.Combine(folder, "probe-unsupported");
            // A default RendererSupport reports no Vulkan, and the log is expected to say
            // "unsupported" rather than record an error.
            assert(!RendererProbe.Check(system, unsupportedFolder, CancellationToken.None, delegate(ProcessStartInfo start,
                CancellationToken token) { return new RendererSupport(); }).Vulkan &&
                File.ReadAllText(Path.Combine(unsupportedFolder, "renderer-probe.log")).Contains("unsupported"), "unsupported Vulkan remains a native-renderer choice");
            RendererSupport supported = RendererProbe.Check(system, Path.Combine(folder, "probe-supported"), CancellationToken.None,
                delegate(ProcessStartInfo start, CancellationToken token) { return new RendererSupport { Vulkan = true, Adapter = "fixture adapter" }; });
            assert(supported.Vulkan && supported.Adapter == "fixture adapter", "successful renderer probe retains Vulkan and adapter selection");
            bool cancelled = false;
            // OperationCanceledException thrown by the helper must escape Check even when the
            // token passed in was never cancelled.
            try { RendererProbe.Check(system, Path.Combine(folder, "probe-cancelled"), CancellationToken.None, delegate(ProcessStartInfo start,
                CancellationToken token) { throw new OperationCanceledException(); }); }
            catch (OperationCanceledException) { cancelled = true; }
            assert(cancelled, "renderer cancellation propagates instead of starting native after a cancelled launch");
            using (CancellationTokenSource stopped = new CancellationTokenSource()) {
                stopped.Cancel();
                bool started = false;
                cancelled = false;
                // The token is cancelled before the call, so Check must throw without ever
                // invoking the delegate.
                try { RendererProbe.Check(system, Path.Combine(folder, "probe-already-cancelled"), stopped.Token, delegate(ProcessStartInfo start,
                    CancellationToken token) { started = true; return new RendererSupport(); }); }
                catch (OperationCanceledException) { cancelled = true; }
                assert(cancelled && !started, "an already cancelled launch never starts the renderer helper");
            }
            using (CancellationTokenSource stopping = new CancellationTokenSource()) {
                cancelled = false;
                // The token is cancelled and then an IOException is thrown; Check must report
                // cancellation instead of treating the IOException as a failure it can fall back
                // from.
                try { RendererProbe.Check(system, Path.Combine(folder, "probe-cancelled-during-failure"), stopping.Token, delegate(ProcessStartInfo start,
                    CancellationToken token) { stopping.Cancel(); throw new IOException("fixture I/O"); }); }
                catch (OperationCanceledException) { cancelled = true; }
                assert(cancelled, "cancellation during a recoverable probe failure is preserved");
            }
            bool unexpected = false;
            // Only the listed failure types fall back to native; an InvalidOperationException must
            // reach the caller.
            try { RendererProbe.Check(system, Path.Combine(folder, "probe-unexpected"), CancellationToken.None, delegate(ProcessStartInfo start,
                CancellationToken token) { throw new InvalidOperationException("unexpected fixture failure"); }); }
            catch (InvalidOperationException) { unexpected = true; }
            assert(unexpected, "unexpected renderer logic errors remain visible");
            string blockedProfile = Path.Combine(folder, "probe-blocked-profile");
            // A file occupies the profile path, so that folder cannot be created. The check must
            // still return without throwing and report no Vulkan.
            File.WriteAllText(blockedProfile, "occupied");
            assert(!RendererProbe.Check(system, blockedProfile, CancellationToken.None, null).Vulkan, "unwritable probe extraction and diagnostic destination do not block native launch");
        }

        internal static void Probe(string output, string system) {
            Stopwatch clock = Stopwatch.StartNew();
            // A null delegate is passed here, so the launch is left to Check itself, with the
            // profile folder placed next to the output file.
            RendererSupport support = RendererProbe.Check(system, Path.Combine(Path.GetDirectoryName(Path.GetFullPath(output)), "renderer-probe-profile"), CancellationToken.None, null);
            // The JSON records the support flag, the adapter name and the elapsed milliseconds
            // measured across the whole Check call.
            File.WriteAllText(output, Storage.Json().Serialize(new {
                supported = support.Vulkan,
                adapter = support.Adapter,
                milliseconds = clock.ElapsedMilliseconds
            }), Encoding.UTF8);
        }
    }
}
