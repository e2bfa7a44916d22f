/*
 * Drives the launcher's self-update flow through real WPF windows and records each expectation
 * through a caller-supplied assert callback. The Launcher's hooks are replaced with stubs whose
 * results are controlled by TaskCompletionSource objects. Private fields are set by reflection to
 * simulate blocking states. Each scenario then checks whether an update handoff starts, how often
 * the check and start hooks run, and what happens to the window and update controls. Three
 * launchers are built in turn, each reusing one profile and client folder, and every window is
 * shown off-screen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using AlveBex;

namespace Brinevan {
internal static class SelfUpdateUiTests {
    /// <summary>
    /// Builds a fixture folder with a unique name next to the output file. The first failing check
    /// throws, so the output file is only written when every check passed. It then holds one PASS
    /// line per check plus a closing total.
    /// </summary>
    internal static void RunStandalone(string output) {
        string folder = Path.Combine(Path.GetDirectoryName(output), "self-update-ui-fixtures-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        List<string> results = new List<string>();
        Run(folder, delegate(bool ok, string name) {
            if (!ok) throw new Exception("SELF UPDATE UI FAIL: " + name);
            results.Add("PASS: " + name);
        });
        File.WriteAllLines(output, results.Concat(new[] { "ALL " + results.Count + " SELF UPDATE UI CHECKS PASSED" }));
    }

    /// <summary>
    /// The scenarios run in a fixed order and share one storage profile. The starts counter carries
    /// over from the second launcher into the third, which is why the final check expects exactly
    /// one start.
    /// </summary>
    internal static void Run(string folder, Action<bool, string> assert) {
        string clientFolder = Path.Combine(folder, "self-update-ui-client");
        Directory.CreateDirectory(clientFolder);
        Storage storage = new Storage(Path.Combine(folder, "self-update-ui-profile"));
        storage.SaveSettings(new Settings { ManifestSource = "https://github.com/fixture/updater/releases/tag/fixture" });
        Launcher launcher = new Launcher(storage, false, clientFolder, true, false);
        Window window = launcher.Window;
        assert(launcher.VersionCheck == null && launcher.CheckSelfUpdate == null, "unelevated startup confirmation creates no background update queries");
        Show(window);
        assert(launcher.VersionCheck == null && launcher.CheckSelfUpdate == null, "loading the confirmation window does not start background update monitors");
        window.Close();
        // VersionCheck reports Current immediately, so this launcher's own version query resolves
        // at once and the test drives only the self-update path.
        launcher = new Launcher(storage, false, clientFolder, false, true);
        window = launcher.Window;
        launcher.VersionCheck = delegate(CancellationToken token) {
            return Task.FromResult(UpdateAvailability.Current);
        };
        Show(window);

        // The check stays incomplete until the test calls SetResult, so the test controls exactly
        // when a prepared update arrives.
        TaskCompletionSource<PreparedUpdater> pending = new TaskCompletionSource<PreparedUpdater>();
        int starts = 0;
        int checks = 0;
        launcher.CheckSelfUpdate = delegate (CancellationToken token) {
            checks += 1;
            return pending.Task;
        };
        TaskCompletionSource<string> handoff = new TaskCompletionSource<string>();
        launcher.StartSelfUpdate = delegate (PreparedUpdater prepared, CancellationToken token) {
            starts += 1;
            return handoff.Task;
        };
        Task checking = launcher.RefreshSelfUpdateAsync();
        // An owned dialog is open when the prepared update arrives. The check must finish without
        // calling StartSelfUpdate, leaving the update pending.
        Window playerDialog = new Window { Owner = window, Width = 300, Height = 100 };
        Show(playerDialog);
        pending.SetResult(new PreparedUpdater());
        UiTests.WaitFor(window, delegate {
            return checking.IsCompleted;
        });
        checking.GetAwaiter().GetResult();
        assert(starts == 0 && checks == 1 && !launcher.CanInstallSelfUpdate, "ready self-update waits while a player dialog is open");
        playerDialog.Close();
        // Sets the private busy flag directly. With it set, RefreshSelfUpdateAsync must return an
        // already-completed task and start nothing.
        FieldInfo busy = typeof(Launcher).GetField("busy", BindingFlags.Instance | BindingFlags.NonPublic);
        busy.SetValue(launcher, true);
        Task busyCheck = launcher.RefreshSelfUpdateAsync();
        assert(busyCheck.IsCompleted && starts == 0 && !launcher.CanInstallSelfUpdate, "download-busy state prevents self-update handoff");
        busy.SetValue(launcher, false);
        // Any non-null loginCancellation counts as a login in progress. It is cleared again before
        // the disposable source goes out of scope.
        FieldInfo login = typeof(Launcher).GetField("loginCancellation", BindingFlags.Instance | BindingFlags.NonPublic);
        using (CancellationTokenSource running = new CancellationTokenSource()) {
            login.SetValue(launcher, running);
            Task loginCheck = launcher.RefreshSelfUpdateAsync();
            assert(loginCheck.IsCompleted && starts == 0 && !launcher.CanInstallSelfUpdate, "automatic-login state prevents self-update handoff");
            login.SetValue(launcher, null);
        }
        ToggleButton menuButton = (ToggleButton)window.FindName("UpdateMenuToggle");
        Popup updateMenu = (Popup)window.FindName("UpdateActionsMenu");
        Button repairButton = (Button)window.FindName("RepairClientAction");
        // Opens the update menu first, so the test can verify that the handoff closes it.
        menuButton.IsChecked = true;
        UiTests.WaitFor(window, delegate { return updateMenu.IsOpen; });
        assert(updateMenu.IsOpen, "repair popup is open before self-update handoff");
        // All blockers are now cleared. The later assertion expects checks to still be 1, so this
        // call must reuse the earlier prepared update rather than query again.
        Task install = launcher.RefreshSelfUpdateAsync();
        UiTests.WaitFor(window, delegate {
            return starts == 1 && !window.IsEnabled;
        });
        assert(!install.IsCompleted && !updateMenu.IsOpen && !menuButton.IsEnabled && !repairButton.IsEnabled,
            "self-update handoff closes the repair popup and disables update actions while installation is pending");
        // GetResult below would rethrow if the refresh task faulted or was cancelled. It therefore
        // also checks that a cancelled handoff is absorbed and the window is re-enabled.
        handoff.SetCanceled();
        UiTests.WaitFor(window, delegate { return install.IsCompleted; });
        install.GetAwaiter().GetResult();
        assert(starts == 1 && checks == 1 && window.IsEnabled, "pending self-update resumes after busy states clear; cancelled handoff keeps the window usable");
        assert(!updateMenu.IsOpen && menuButton.IsEnabled && repairButton.IsEnabled,
            "cancelled self-update restores update actions without reopening the repair popup");
        window.Close();

        // A fresh launcher for the closing race: the check is started, the window is closed, and
        // only then does the prepared update arrive.
        launcher = new Launcher(storage, false, clientFolder, false, true);
        window = launcher.Window;
        launcher.VersionCheck = delegate (CancellationToken token) {
            return Task.FromResult(UpdateAvailability.Current);
        };
        Show(window);
        pending = new TaskCompletionSource<PreparedUpdater>();
        launcher.CheckSelfUpdate = delegate (CancellationToken token) {
            return pending.Task;
        };
        // Completes immediately with an empty string, so any start after the window closed would
        // raise the shared starts count above 1.
        launcher.StartSelfUpdate = delegate (PreparedUpdater prepared, CancellationToken token) {
            starts += 1;
            return Task.FromResult("");
        };
        checking = launcher.RefreshSelfUpdateAsync();
        window.Close();
        pending.SetResult(new PreparedUpdater());
        UiTests.WaitFor(window, delegate { return checking.IsCompleted; });
        checking.GetAwaiter().GetResult();
        assert(starts == 1, "late self-update response cannot restart a closed window");

        assert(Locale.Has("Обновляем апдейтер") && Locale.Has("Новая версия апдейтера не запустилась. Предыдущая версия восстановлена.") && Locale.Has("Опубликовать этот апдейтер"), "self-update status, rollback notice and publisher are translated");
    }

    /// <summary>
    /// Places the window far off-screen and does not activate it, so it loads and lays out without
    /// taking focus.
    /// </summary>
    private static void Show(Window window) {
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = -12000;
        window.Top = -12000;
        window.ShowActivated = false;
        window.Show();
    }
}
}
