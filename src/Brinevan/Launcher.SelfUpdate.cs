/*
 * Launches the game with optional automatic login, runs the launcher's own self-update cycle, and
 * refreshes a Telegram post feed. Each flow guards entry with shared flags (busy,
 * loginCancellation, selfChecking, selfInstalling, telegramFeedPolling) and clears them in finally
 * blocks so that a later attempt can start. Launch and self-update both call StopVersionCheck, and
 * each checks the other's state before re-enabling update actions. A five-second timer drives
 * self-update polling, while nextSelfCheck limits real network checks to one every five minutes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Brinevan
{
    public sealed partial class Launcher
    {
        /// <summary>
        /// Refuses to start while a launch is running, while a GitHub-sourced client is outdated,
        /// or while an update is unfinished or has pending plan entries.
        /// </summary>
        private async Task PlayAsync()
        {
            if (busy || loginCancellation != null) return;
            if (IsGitHubSource && availability == AlveBex.UpdateAvailability.Outdated) { UpdateSettingsStatus(); Notice(Locale.T("Клиент игры устарел, требуется обновление.")); return; }
            if (settings.UpdateIncomplete || (plan != null && plan.Pending.Count > 0)) { Notice(Locale.T("Сначала завершите обновление и проверку клиента.")); return; }
            StopVersionCheck();
            // loginCancellation doubles as the "launch in progress" flag. The outer finally
            // disposes it, nulls it, and honours any close requested during the launch.
            loginCancellation = new CancellationTokenSource(); SetLaunchBusy(true);
            Exception launchError = null;
            try
            {
                try
                {
                    var exe = AutoLogin.SelectExecutable(clientFolder, settings.Executable);
                    if (!File.Exists(exe)) { Notice(Locale.T("Файл игры не найден. Нажмите «Починить клиент».")); return; }
                    var system = Path.GetDirectoryName(exe);
                    await Task.Run(() => MigrateLegacyLauncherData(clientFolder));
                    loginCancellation.Token.ThrowIfCancellationRequested();
                    // A dialog is needed when choices aren't remembered or a stored value is not
                    // one of the accepted codes. For example, with remember on, language "ru" and
                    // renderer "dxvk", nothing is asked, but the Vulkan probe still runs and the
                    // dialog appears only if Vulkan is missing.
                    var askLanguage = !settings.RememberLaunchChoice || (settings.GameLanguage != "ru" && settings.GameLanguage != "e");
                    bool askRenderer = askLanguage || settings.Renderer != "native" && settings.Renderer != "dxvk";
                    if (askRenderer || settings.Renderer == "dxvk")
                    {
                        SetStatus(Locale.T("Проверка видеокарты"), Locale.T("Проверяем доступность Vulkan"), 0, null);
                        var support = await Task.Run(() => RendererProbe.Check(system, storage.Folder, loginCancellation.Token, null));
                        loginCancellation.Token.ThrowIfCancellationRequested();
                        // Returning false from the options dialog aborts the launch without
                        // starting the game.
                        if ((askRenderer || !support.Vulkan) && !ShowLaunchOptions(support)) { UpdateSettingsStatus(); return; }
                    }
                    loginCancellation.Token.ThrowIfCancellationRequested();
                    var account = accounts.FirstOrDefault(IsSelectedAccount);
                    // The client is verified only when a saved account will be used for automatic
                    // login.
                    if (account != null) AutoLogin.VerifyClient(exe);
                    GameOptions.Apply(system, settings.GameLanguage, settings.Renderer);
                    // exe is passed by ref, so StartGame may replace the path, and the updated
                    // path is what ResolveGame receives.
                    var process = AutoLogin.StartGame(ref exe);
                    try
                    {
                        if (account == null) { SetStatus(Locale.T("Клиент запущен"), Locale.T("Вход без сохранённого аккаунта"), 0, null); return; }
                        IProgress<string> progress = new Progress<string>(value => SetStatus(Locale.T("Автоматический вход"), value, 0, null));
                        SetStatus(Locale.T("Автоматический вход"), Locale.T("Ожидаем игровой процесс"), 0, null);
                        var resolved = await AutoLogin.ResolveGame(process, exe, loginCancellation.Token);
                        // If ResolveGame yields a different process, the original is disposed and
                        // replaced, so the finally below disposes whichever process is current.
                        if (resolved.Id != process.Id) { process.Dispose(); process = resolved; }
                        await AutoLogin.Run(process, account, storage.Folder, value => progress.Report(value), loginCancellation.Token);
                    }
                    finally { process.Dispose(); }
                }
                catch (OperationCanceledException) { SetStatus(Locale.T("Автовход отменён"), Locale.T("Запуск отменён пользователем"), 0, null); }
                catch (Exception ex) { SetStatus(Locale.T("Запуск / автологин"), ex.Message, 0, null); launchError = ex; }
                // The error dialog is awaited after the catch blocks, so the status line is
                // already set and the outer finally still resets launch state afterwards.
                if (launchError != null) await ShowUpdaterErrorAsync(launchError, "Запуск / автологин");
            }
            finally { loginCancellation.Dispose(); loginCancellation = null; SetLaunchBusy(false); if (closeRequested) Window.Close(); }
        }

        /// <summary>
        /// Does nothing if no checker is set, the source is not GitHub, a check or install is
        /// already running, or installing is not possible. A cached pendingSelfUpdate skips the
        /// time throttle, so each timer tick retries installing it. One three-minute token covers
        /// both the check and the install.
        /// </summary>
        internal async Task RefreshSelfUpdateAsync()
        {
            if (CheckSelfUpdate == null || !IsGitHubSource || selfChecking || selfInstalling || !CanInstallSelfUpdate) return;
            if (pendingSelfUpdate == null && DateTime.UtcNow < nextSelfCheck) return;
            var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            selfUpdateCancellation = cts;
            selfChecking = true;
            Exception error = null;
            try
            {
                try
                {
                    if (pendingSelfUpdate == null)
                    {
                        // The next-check deadline is set before the request, so a slow or failing
                        // check still waits five minutes before the next one.
                        nextSelfCheck = DateTime.UtcNow.AddMinutes(5);
                        pendingSelfUpdate = await CheckSelfUpdate(cts.Token);
                        cts.Token.ThrowIfCancellationRequested();
                    }
                    if (pendingSelfUpdate == null || !CanInstallSelfUpdate) return;
                    selfInstalling = true;
                    StopVersionCheck();
                    SetUpdateActionsEnabled(false);
                    Window.IsEnabled = false;
                    SetStatus(Locale.T("Обновляем апдейтер"), Locale.T("Сейчас он закроется и откроется снова"), 0, null);
                    var planPath = await StartSelfUpdate(pendingSelfUpdate, cts.Token);
                    cts.Token.ThrowIfCancellationRequested();
                    // The commit marker, keyed by the plan's nonce, is written next to the plan
                    // file before the window closes. This is skipped if the window is already
                    // closing.
                    if (!closed && !closeRequested)
                    {
                        var claimed = SelfUpdateInstall.ReadPlan(planPath);
                        SelfUpdateInstall.Marker(Path.GetDirectoryName(planPath), "commit", claimed.Nonce);
                        Window.Close();
                    }
                }
                catch (OperationCanceledException) { DiscardSelfUpdate(); }
                catch (Exception ex)
                {
                    // The pending update is dropped, and the failure is written with a UTC
                    // timestamp to last-error.txt. Write failures are ignored so logging cannot
                    // hide the original error.
                    DiscardSelfUpdate();
                    try
                    {
                        var path = SelfUpdateService.WorkPath(clientFolder, "last-error.txt");
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        File.WriteAllText(path, DateTime.UtcNow.ToString("O") + Environment.NewLine + ex);
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                    // Only failures during the install phase, with the window still open, reach
                    // the user. Check failures are only logged and retried after the deadline.
                    if (selfInstalling && !closed) error = ex;
                }
                if (error != null)
                {
                    Window.IsEnabled = true;
                    await ShowUpdaterErrorAsync(error, "Обновление апдейтера", Locale.T("Не удалось обновить апдейтер. Текущая версия продолжит работу."));
                }
            }
            finally
            {
                selfChecking = false;
                selfInstalling = false;
                selfUpdateCancellation = null;
                cts.Dispose();
                // Update actions are re-enabled only when no launch or login holds the UI.
                if (!closed)
                {
                    Window.IsEnabled = true;
                    SetUpdateActionsEnabled(!busy && loginCancellation == null);
                    if (!busy && loginCancellation == null) UpdateSettingsStatus();
                }
            }
        }

        /// <summary>
        /// Runs once as fire-and-forget. It removes finished self-update leftovers, ignoring file
        /// errors, then starts the polling timer and checks immediately.
        /// </summary>
        private async void CleanupSelfUpdateAsync()
        {
            try { SelfUpdateInstall.CleanCompleted(clientFolder); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            selfUpdateTimer = new DispatcherTimer(); selfUpdateTimer.Interval = TimeSpan.FromSeconds(5);
            selfUpdateTimer.Tick += (s, e) => RefreshSelfUpdate();
            selfUpdateTimer.Start();
            await RefreshSelfUpdateAsync();
        }
        /// <summary>
        /// Timer tick wrapper. Overlapping ticks return early because selfChecking is still set.
        /// </summary>
        private async void RefreshSelfUpdate() { await RefreshSelfUpdateAsync(); }

        /// <summary>
        /// Allows only one poll at a time and swallows every exception. socialClosed is re-checked
        /// after the await so a closed panel is not updated.
        /// </summary>
        private async Task RefreshTelegramFeedOnUiAsync()
        {
            if (socialClosed || telegramFeedPolling) return;
            var cancellation = new CancellationTokenSource();
            telegramFeedCancellation = cancellation;
            telegramFeedPolling = true;
            try
            {
                var postIds = await LoadTelegramFeed(cancellation.Token);
                if (socialClosed) return;
                telegramCursor.Observe(postIds);
                UpdateTelegramBadge();
            }
            catch (Exception) { }
            finally
            {
                telegramFeedPolling = false;
                telegramFeedCancellation = null;
                cancellation.Dispose();
            }
        }
        private async void RefreshTelegramFeed() { await RefreshTelegramFeedAsync(); }
        /// <summary>
        /// Starts the timer and also refreshes right away instead of waiting for the first tick.
        /// </summary>
        private async void StartTelegramFeedUpdates() { telegramFeedTimer.Start(); await RefreshTelegramFeedAsync(); }
    }
}
