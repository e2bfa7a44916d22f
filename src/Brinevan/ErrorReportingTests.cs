/*
 * Builds error reports through Launcher.BuildErrorReport and BuildErrorReports and checks the
 * 2000-character limit and how file diagnostics are split. It then drives ShowUpdaterErrorAsync on
 * a real Launcher whose confirm prompt, support opener and support client are replaced with
 * recording delegates. Each asynchronous report is completed by pumping the window's dispatcher
 * through UiTests.WaitFor. The messages sent are read from the JSON bodies of the fixture's POST
 * requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Brinevan
{
    /// <summary>
    /// The error report path: reports cut to the chat's 2000 characters, file diagnostics split
    /// into parts, and ShowUpdaterErrorAsync sending through the support chat only when confirmed.
    /// </summary>
    internal static class ErrorReportingTests
    {
        /// <summary>
        /// A fixture folder with a unique name beside the output holds the profile and client
        /// folders used below.
        /// </summary>
        internal static void RunStandalone(string output)
        {
            var folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(output)), "error-report-fixtures-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var checks = new List<string>();
            // The first failed check throws, so the output file is written only when all checks
            // pass.
            Action<bool, string> assert = delegate(bool ok, string name) { if (!ok) throw new Exception("ERROR REPORT FAIL: " + name); checks.Add("PASS: " + name); };
            Run(folder, assert);
            File.WriteAllLines(output, checks.Concat(new[] { "ALL " + checks.Count + " ERROR REPORT CHECKS PASSED" }));
        }

        internal static void Run(string folder, Action<bool, string> assert)
        {
            var plain = new InvalidOperationException("Fixture failure");
            var report = Launcher.BuildErrorReport(plain, "fixture-operation");
            assert(report.StartsWith("У пользователя ошибка (Fixture failure)\n\n") && report.Contains("Операция: fixture-operation") && report.Contains(typeof(InvalidOperationException).FullName), "a report names the error, the operation and the exception type");
            // A 5000-character message with no file details still yields a single report, cut to
            // 2000 characters.
            var reports = Launcher.BuildErrorReports(new InvalidOperationException(new string('x', 5000)), "long");
            assert(reports.Count == 1 && reports[0].Length <= 2000, "a long error message is cut to the 2000-character chat limit");

            // 200 lines of 49 to 51 characters come to 10,090 characters. Each part is also
            // prefixed with a numbered header, so they need at least six parts of 2000 characters.
            var lines = string.Concat(Enumerable.Range(0, 200).Select(i => "entry " + i + " " + new string('d', 40) + "\n"));
            var detailed = WithDetails(new IOException("Fixture file failure"), lines);
            reports = Launcher.BuildErrorReports(detailed, "apply");
            assert(reports.Count > 2 && reports.All(r => r.Length <= 2000) && reports[0].Contains("Полная диагностика файлов отправлена в следующих сообщениях.") &&
                string.Concat(reports.Skip(1).Select(r => r.Substring(r.IndexOf('\n') + 1))) == lines && reports[1].StartsWith("Диагностика файлов (часть 1):\n"),
                "long file diagnostics follow in numbered parts of at most 2000 characters that join to the whole text");
            // Diagnostics short enough to fit are kept inline, with no extra parts.
            var shortDetails = WithDetails(new IOException("Short file failure"), "phase=apply\n");
            reports = Launcher.BuildErrorReports(shortDetails, "apply");
            assert(reports.Count == 1 && reports[0].Contains("phase=apply\n"), "short file diagnostics stay inside the one report");

            var store = new Storage(Path.Combine(folder, "error-report-profile"));
            Directory.CreateDirectory(store.Folder);
            var client = Path.Combine(folder, "error-report-client");
            Directory.CreateDirectory(client);
            var launcher = new Launcher(store, false, client, false, false);
            // The report path resumes on the window's dispatcher, which WaitFor pumps.
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(launcher.Window.Dispatcher));
            var fixture = new SupportChatTests.Fixture();
            // Requests go to the fixture's client and land in fixture.Requests, not on the
            // network.
            launcher.CreateSupportClient = () => fixture.Client;
            try
            {
                var prompts = new List<string>();
                var opened = new List<Tuple<string, bool>>();
                launcher.OpenErrorSupport = (text, sent) => opened.Add(Tuple.Create(text, sent));
                // Declining records the prompt, which holds only the exception message, and stops
                // any sending.
                launcher.ConfirmErrorReport = text => { prompts.Add(text); return false; };
                Task declined = launcher.ShowUpdaterErrorAsync(plain, "fixture-operation");
                UiTests.WaitFor(launcher.Window, () => declined.IsCompleted, "declined error report");
                // GetResult rethrows any failure that the report task finished with.
                declined.GetAwaiter().GetResult();
                assert(prompts.SequenceEqual(new[] { "Fixture failure" }) && fixture.Requests.Count == 0 && opened.Single().Item1 == "Fixture failure" && !opened.Single().Item2,
                    "a declined report sends nothing and opens support as not sent");

                opened.Clear();
                launcher.ConfirmErrorReport = text => true;
                Task confirmed = launcher.ShowUpdaterErrorAsync(detailed, "apply");
                UiTests.WaitFor(launcher.Window, () => confirmed.IsCompleted, "confirmed error report");
                confirmed.GetAwaiter().GetResult();
                // Only POST bodies count. Comparing them with freshly built reports checks both
                // their content and their order.
                var sent = fixture.Requests.Where(r => r.Method == "POST").Select(r => (string)Storage.Json().Deserialize<Dictionary<string, object>>(r.Body)["message"]).ToList();
                var expected = Launcher.BuildErrorReports(detailed, "apply");
                assert(sent.SequenceEqual(expected) && fixture.Requests.All(r => r.Uri.AbsolutePath.StartsWith("/api/support-request/")),
                    "a confirmed report sends each part through the support chat in order");
                // The ticket id from the fixture's answer must be stored in the profile's
                // SupportChatStorage.
                assert(opened.Single().Item1 == "Fixture file failure" && opened.Single().Item2 && new SupportChatStorage(store.Folder).Load().TicketId == SupportChatTests.TicketId,
                    "after sending, support opens as sent and the chat keeps the report's ticket");

                // The request log is cleared so that only the next run's POSTs are counted.
                fixture.Requests.Clear();
                // The caller's 3000-character diagnostic exceeds one message. The second message
                // still opening with file part 1 shows it was cut inside the first message rather
                // than sent as a part of its own.
                Task withDiagnostic = launcher.ShowUpdaterErrorAsync(detailed, "apply", new string('d', 3000));
                UiTests.WaitFor(launcher.Window, () => withDiagnostic.IsCompleted, "error report with a caller's diagnostic");
                withDiagnostic.GetAwaiter().GetResult();
                sent = fixture.Requests.Where(r => r.Method == "POST").Select(r => (string)Storage.Json().Deserialize<Dictionary<string, object>>(r.Body)["message"]).ToList();
                assert(sent.Count > 2 && sent.All(m => m.Length <= 2000) && sent[1].StartsWith("Диагностика файлов (часть 1):\n"),
                    "a report with a long caller diagnostic is cut to 2000 characters and the file diagnostics follow in parts");
            }
            finally { launcher.Window.Close(); fixture.Http.Dispose(); }
        }

        /// <summary>
        /// The same exception is changed and returned. The Data key must match the one
        /// BuildErrorReports reads for file diagnostics.
        /// </summary>
        private static Exception WithDetails(Exception error, string text)
        {
            error.Data["Brinevan.UpdateFailure.Details"] = new AlveBex.UpdateService.UpdateFailureDetails { Path = "system/fixture.dat", Text = text };
            return error;
        }
    }
}
