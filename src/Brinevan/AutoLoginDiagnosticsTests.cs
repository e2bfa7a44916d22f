/*
 * Checks AutoLoginDiagnostics against real files and processes: a trace line's layout, error codes
 * that drop the exception message, process state for a missing, unqueryable, running and exited
 * process, and the failure summary and log paths that Failure stores in Exception.Data. Run shares
 * one diagnostics object and one log across all checks, so the order matters. The first failure
 * summary has no host; the second has one. RunStandalone wraps Run so that a failed check throws
 * at once and the output file is written only when every check passes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Brinevan {
    internal static class AutoLoginDiagnosticsTests {
        internal static void RunStandalone(string output) {
            var root = Path.GetDirectoryName(Path.GetFullPath(output));
            // A fresh folder per run keeps the log empty, so the Single() read below finds only
            // this run's line.
            var folder = Path.Combine(root, "autologin-diagnostics-" + Guid.NewGuid().ToString("N"));
            var checks = new List<string>();
            Action<bool, string> assert = delegate(bool ok, string name) { if (!ok) { throw new Exception("AUTOLOGIN DIAGNOSTICS FAIL: " + name); } checks.Add("PASS: " + name); };
            Run(folder, assert);
            File.WriteAllLines(output, checks.Concat(new[] { "ALL " + checks.Count + " AUTOLOGIN DIAGNOSTICS CHECKS PASSED", "Fixtures: " + folder }));
        }

        /// <summary>
        /// Nothing here creates the folder, so the first Trace must create it before ReadAllLines
        /// can find the log.
        /// </summary>
        internal static void Run(string folder, Action<bool, string> assert) {
            string log = Path.Combine(folder, "autologin.log");
            // The current process is passed as the game; it is running, so its state reads its pid
            // and exited=False throughout.
            using (Process current = Process.GetCurrentProcess()) {
                var diagnostics = new AutoLoginDiagnostics(folder, "fixture-run", current);
                diagnostics.Trace("STEP one");
                // Single() also proves that constructing the diagnostics writes no line of its
                // own.
                string line = File.ReadAllLines(log).Single();
                DateTime time;
                // The first space-separated field must parse as a round-trip timestamp. The run,
                // pid, thread and elapsed fields follow, and the step text comes last.
                assert(DateTime.TryParse(line.Split(' ')[0], null, System.Globalization.DateTimeStyles.RoundtripKind, out time) &&
                    line.Contains(" run=fixture-run pid=" + current.Id + " tid=") && line.Contains(" elapsed_ms=") && line.EndsWith(" STEP one"),
                    "a trace line carries the time, run, game pid, thread and elapsed time before the step");

                // HResult 0x80070020 carries Win32 error 0x20 in its low 16 bits, which is 32, so
                // the code ends with Win32Error=32 and omits the message text.
                assert(AutoLoginDiagnostics.ErrorCode(new IOException("fixture secret", unchecked((int)0x80070020))) == "System.IO.IOException HResult=0x80070020 Win32Error=32",
                    "an error code is the type and hex HResult with the Win32 error it wraps, without the message");
                // Only the prefix of the HResult is pinned here; the native error 1460 must come
                // through as it was given.
                string win32 = AutoLoginDiagnostics.ErrorCode(new Win32Exception(1460, "fixture secret"));
                assert(win32.StartsWith("System.ComponentModel.Win32Exception HResult=0x") && win32.EndsWith(" Win32Error=1460") && !win32.Contains("fixture secret"),
                    "a Win32 error code keeps the native error");
                assert(AutoLoginDiagnostics.ErrorCode(new InvalidOperationException("fixture secret")) == "System.InvalidOperationException HResult=0x80131509",
                    "an error outside the Win32 range has no Win32 code");

                assert(AutoLoginDiagnostics.ProcessState(null, "host") == "host=not_started", "a process never started is reported as such");
                assert(AutoLoginDiagnostics.ProcessState(current, "game") == "game_pid=" + current.Id + " game_exited=False", "a running process reports its pid and that it runs");
                // A Process object that was never started has no process behind it, so reading its
                // state throws InvalidOperationException, which is reported by its code.
                using (Process unknown = new Process())
                    assert(AutoLoginDiagnostics.ProcessState(unknown, "game").StartsWith("game_state_unavailable=System.InvalidOperationException HResult=0x"),
                        "a process that cannot be queried reports the error code");
                // Exit code 3 comes from cmd.exe on Windows (/d skips AutoRun commands) or from
                // /bin/sh elsewhere. It is then expected as eight hex digits, 0x00000003.
                Process exited = Environment.OSVersion.Platform == PlatformID.Win32NT
                    ? Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), "/d /c exit 3") { UseShellExecute = false, CreateNoWindow = true })
                    : Process.Start(new ProcessStartInfo("/bin/sh", "-c \"exit 3\"") { UseShellExecute = false });
                using (exited) {
                    // The exit code can be read only after the process has ended.
                    exited.WaitForExit();
                    assert(AutoLoginDiagnostics.ProcessState(exited, "host") == "host_pid=" + exited.Id + " host_exited=True host_exit=0x00000003",
                        "an exited process reports its exit code in hex");

                    Exception error;
                    // Throwing and catching gives the exception a stack trace. The timeout below
                    // is never thrown, so the two cases differ.
                    try { throw new IOException("fixture secret", unchecked((int)0x80070020)); } catch (IOException thrown) { error = thrown; }
                    // The arguments are error, phase, stage, state, credentials-sent, timeout and
                    // cancelled, in the order the summary prints them.
                    diagnostics.Failure(error, "credentials", 2, "client=800x600", true, false, false);
                    string summary = error.Data[AutoLoginDiagnostics.SummaryKey] as string;
                    // Host is not set yet, so the summary ends with the game state followed by
                    // host=not_started.
                    assert(summary != null && summary.StartsWith("run=fixture-run phase=credentials last_stage=2 last_state=client=800x600 credentials_sent=True timeout=False cancelled=False elapsed_ms=") &&
                        summary.EndsWith(" game_pid=" + current.Id + " game_exited=False host=not_started"),
                        "the failure summary holds the phase, stage, state, flags and both processes");
                    // The logs value holds two paths joined by a newline: the managed log and
                    // autologin-native.log in the same folder.
                    assert(error.Data[AutoLoginDiagnostics.LogsKey] as string == log + Environment.NewLine + Path.Combine(folder, "autologin-native.log"),
                        "the failure data names the managed and the native log");
                    assert(AutoLoginDiagnostics.SummaryKey == "Brinevan.AutoLogin.Summary" && AutoLoginDiagnostics.LogsKey == "Brinevan.AutoLogin.Logs",
                        "the failure data keys are the ones the error report reads");
                    string text = File.ReadAllText(log);
                    assert(text.Contains(" FAILED run=fixture-run phase=credentials ") && text.Contains(" System.IO.IOException HResult=0x80070020 Win32Error=32") &&
                        text.Contains(" FAILURE_STACK ") && !text.Contains("fixture secret"),
                        "a failure is traced with its code and stack, never its message");

                    // Once Host is set, the summary's last field reports that process with its
                    // exit code instead of not_started.
                    diagnostics.Host = exited;
                    Exception timeout = new TimeoutException("fixture secret");
                    diagnostics.Failure(timeout, "login-screen", 1, "window=0x1", false, true, false);
                    assert(((string)timeout.Data[AutoLoginDiagnostics.SummaryKey]).Contains(" credentials_sent=False timeout=True cancelled=False ") &&
                        ((string)timeout.Data[AutoLoginDiagnostics.SummaryKey]).EndsWith(" host_pid=" + exited.Id + " host_exited=True host_exit=0x00000003"),
                        "a timeout is flagged and a helper host is reported with its exit");
                    // Still exactly one FAILURE_STACK line: the second failure adds none because
                    // it has no stack.
                    assert(File.ReadAllLines(log).Count(entry => entry.Contains(" FAILURE_STACK ")) == 1 && !File.ReadAllText(log).Contains("fixture secret"),
                        "an exception never thrown adds no stack line");
                }

                // A file named "blocked" takes the place of the log folder, so the log cannot be
                // created. Trace must swallow that and leave the file unchanged.
                string blocked = Path.Combine(folder, "blocked");
                File.WriteAllText(blocked, "occupied");
                new AutoLoginDiagnostics(blocked, "fixture-run", current).Trace("STEP blocked");
                assert(File.ReadAllText(blocked) == "occupied", "an unwritable log never fails the login");
            }
        }
    }
}
