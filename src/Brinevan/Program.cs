/*
 * Starts the updater. Main matches the command line against self-update, test and diagnostic
 * modes, hands each to its runner and returns an exit code; anything else goes to RunWindow.
 * RunWindow relaunches itself elevated when needed and takes a per-user mutex so only one window
 * per mode runs. It then loads the theme into a WPF Application and either runs a UI test, renders
 * a preview or shows the launcher window. An exception that escapes startup becomes exit code 1,
 * written to a file named after the second argument or shown in a message box.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Markup;

namespace Brinevan {
    public static class Program {
        public static Stream Resource(string name) {
            // Resource names are the default namespace "Brinevan." plus the file name. An unknown
            // name returns null from GetManifestResourceStream.
            return Assembly.GetExecutingAssembly().GetManifestResourceStream("Brinevan." + name);
        }

        [STAThread]
        public static int Main(string[] args) {
            try {
                // Both switches are set before any path work so that file APIs accept paths longer
                // than the legacy length limit.
                AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
                AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
                // Assigning replaces the whole protocol set, so later web requests offer only TLS
                // 1.2.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // Each mode needs both the exact argument count and the exact switch. A known
                // switch with the wrong count falls through to RunWindow; for example,
                // "--self-test" without a path opens the normal window.
                if (args.Length == 2 && args[0] == "--apply-self-update")
                    return SelfUpdateInstall.Run(args[1]);
                if (args.Length == 2 && args[0] == "--self-update-test") { SelfUpdateTests.Run(args[1]); return 0; }
                if (args.Length == 2 && args[0] == "--self-test") { SelfTests.Run(args[1]); return 0; }
                if (args.Length == 2 && args[0] == "--publish-test") { SelectedPublishTests.RunStandalone(args[1], true); return 0; }
                if (args.Length == 2 && args[0] == "--support-chat-test") { SupportChatTests.RunStandalone(args[1]); return 0; }
                if (args.Length == 2 && args[0] == "--selected-publish-test") { SelectedPublishTests.RunStandalone(args[1], false); return 0; }
                if (args.Length == 2 && args[0] == "--changed-publish-test") { ChangedPublishTests.RunStandalone(args[1]); return 0; }
                if (args.Length == 2 && args[0] == "--release-metadata-test") { ReleaseMetadataTests.RunStandalone(args[1]); return 0; }
                if (args.Length == 4 && args[0] == "--publish-scan-diagnostic") { ChangedPublishTests.RunScanDiagnostic(args[1], args[2], args[3]); return 0; }
                if (args.Length == 2 && args[0] == "--receive-plan-test") { DownloadTests.RunReceivingStandalone(args[1]); return 0; }
                if (args.Length == 2 && args[0] == "--autologin-diagnostics-test") { AutoLoginDiagnosticsTests.RunStandalone(args[1]); return 0; }
                // Unlike the test modes above, this returns the probe's own result as the exit
                // code instead of 0.
                if (args.Length == 2 && args[0] == "--download-lock-probe") return DownloadTests.ProbeUpdateLock(args[1]);
                if (args.Length == 2 && args[0] == "--github-test") { GitHubTests.Live(args[1]); return 0; }
                if (args.Length == 3 && args[0] == "--renderer-test") {
                    LaunchOptionsTests.Probe(args[1], args[2]);
                    return 0;
                }
                if (args.Length == 3 && args[0] == "--autologin-test") {
                    return AutoLoginProbe.Run(args[1], args[2], 0);
                }
                // args[1] becomes the process id passed as the third argument, where the plain
                // test passes 0. A non-numeric value throws FormatException, which the catch below
                // writes to args[1] + ".error.txt".
                if (args.Length == 4 && args[0] == "--autologin-attach")
                    return AutoLoginProbe.Run(args[2], args[3], int.Parse(args[1]));
                return RunWindow(args);
            } catch (Exception error) {
                // args[1] is used as a path prefix, so "out/run" yields "out/run.error.txt". With
                // fewer than two arguments the error is shown in a message box instead.
                if (args.Length > 1) File.WriteAllText(args[1] + ".error.txt", error.ToString());
                else ShowStartupError(error);
                return 1;
            }
        }

        // The window start is kept out of Main: Mono compiles a method as a whole, and a method that
        // names a WPF type fails there, so the command-line and test modes above must not share it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int RunWindow(string[] args) {
            bool render = args.Length == 2 && args[0] == "--render";
            bool uiTest = args.Length > 0 && (args[0] == "--ui-test" || args[0] == "--appearance-test" || args[0] == "--admin-ui-test" || args[0] == "--self-update-ui-test" || args[0] == "--error-report-test");
            bool completeSelfUpdate = args.Length == 2 && args[0] == "--self-update-complete";
            // Render and UI-test modes never elevate, so they can run without administrator
            // rights.
            bool elevate = !render && !uiTest && !UpdaterElevation.IsAdministrator;
            // Restart relaunches with the same arguments, and this process exits with its result.
            // Completing a self-update is exempt: its window still opens, disabled, and restarts
            // elevated later.
            if (elevate && !completeSelfUpdate)
                return UpdaterElevation.Restart(args, null);
            bool restartElevated = false;
            Exception startupFailure = null;
            bool first;
            int exitCode;
            // The user's SID in the name gives each account its own instance. Render mode and
            // every UI-test mode use suffixed names, so they can run beside a normal window. first
            // is false when another process already owns the mutex.
            using (Mutex mutex = new Mutex(true, "Local\\PrinoVio-" + WindowsIdentity.GetCurrent().User.Value + (render ? "-render" : uiTest ? "-ui-test" : ""), out first)) {
            if (!first) {
                MessageBox.Show(Locale.T("Апдейтер BRINEVAN уже открыт."), "BRINEVAN");
                return 0;
            }
            // The theme becomes application-wide resources before any test or launcher window is
            // built, so that their resource lookups resolve.
            Application app = new Application();
            using (Stream stream = Resource("Theme.xaml"))
                app.Resources = (ResourceDictionary)XamlReader.Load(stream);
            if (args.Length == 2 && args[0] == "--error-report-test") {
                // Explicit shutdown keeps the application alive when a test closes one of its
                // windows.
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                ErrorReportingTests.RunStandalone(args[1]);
                return 0;
            }
            if (args.Length == 2 && args[0] == "--self-update-ui-test") {
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                SelfUpdateUiTests.RunStandalone(args[1]);
                return 0;
            }
            if (args.Length == 2 && args[0] == "--admin-ui-test") {
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                UiTests.Run(args[1], true, false);
                return 0;
            }
            if (args.Length == 2 && args[0] == "--appearance-test") {
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                UiTests.Run(args[1], false, true);
                return 0;
            }
            if (args.Length == 2 && args[0] == "--ui-test") {
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                UiTests.Run(args[1], false, false);
                return 0;
            }
            // For --render the profile sits in "preview-profile" beside the render target;
            // otherwise it lives under the user's local application data.
            string root = render ? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[1])), "preview-profile") :
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brinevan", "Launcher");
            Launcher launcher = new Launcher(new Storage(root), render, AppDomain.CurrentDomain.BaseDirectory, !render, !elevate);
            if (completeSelfUpdate) {
                if (elevate) launcher.Window.IsEnabled = false;
                // Acknowledge runs for every completion. Only an unelevated process then waits for
                // the install, flags the elevated restart and closes the window. Failures are
                // stored instead of thrown because this async void handler would lose them.
                launcher.Window.Loaded += async (s, e) => {
                    try {
                        SelfUpdateInstall.Acknowledge(args[1]);
                        if (!elevate) return;
                        await SelfUpdateInstall.WaitForCompletionAsync(args[1]);
                        restartElevated = true;
                        launcher.Window.Close();
                    } catch (Exception failure) {
                        startupFailure = failure;
                        launcher.Window.Close();
                    }
                };
            }
            if (args.Length == 2 && args[0] == "--self-update-rollback")
                launcher.Window.Loaded += delegate {
                    MessageBox.Show(launcher.Window, Locale.T("Новая версия апдейтера не запустилась. Предыдущая версия восстановлена."),
                        "BRINEVAN", MessageBoxButton.OK, MessageBoxImage.Information);
                };
            // Rendering returns before app.Run, so the window is never shown and the using block
            // releases the mutex.
            if (render) { launcher.Render(args[1]); return 0; }
            exitCode = app.Run(launcher.Window);
            }
            // This runs after the mutex is released. Main's catch then writes the failure to
            // args[1] + ".error.txt", since this mode always has two arguments.
            if (startupFailure != null) throw startupFailure;
            // The elevated restart gets no arguments, so the new process opens the plain launcher
            // window.
            return restartElevated ? UpdaterElevation.Restart(new string[0], null) : exitCode;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ShowStartupError(Exception error) {
            MessageBox.Show(Locale.T("Не удалось открыть апдейтер.\n") + error.Message, "BRINEVAN", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
