/*
 * Runs the launcher's two long operations from the UI thread: a renderer check that leads to the
 * launch options, and a client update or repair. Each one returns early while the busy flag or
 * either cancellation source is set, so only one runs at a time. Each pushes its heavy work
 * through Task.Run. Each disposes its cancellation source and clears busy state in finally, then
 * honours a pending closeRequested. Update keeps the plan field between calls: a plain check
 * stores a plan and the next call applies it. settings.UpdateIncomplete is saved as true before an
 * apply and as false after it, so an interrupted run stays marked incomplete.
 */
using AlveBex;
using System;
using System.IO;
using System.Net.Http;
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
        async Task ChooseLaunchOptions()
        {
            // Refuses to start while an update is busy or another renderer check holds
            // loginCancellation. Update tests the same pair of conditions, which keeps the two
            // operations from running together.
            if (busy || loginCancellation != null) return;
            StopVersionCheck();
            loginCancellation = new CancellationTokenSource();
            SetLaunchBusy(true);
            try
            {
                // The probe gets the folder of the executable that AutoLogin.SelectExecutable
                // picks, not the client folder itself.
                string system = Path.GetDirectoryName(AutoLogin.SelectExecutable(clientFolder, settings.Executable));
                SetStatus(Locale.T("Проверка видеокарты"), Locale.T("Проверяем доступность Vulkan"), 0, null);
                RendererSupport support = await Task.Run(() => RendererProbe.Check(system, storage.Folder, loginCancellation.Token, null));
                // A cancel that the probe did not observe still stops here, so options are never
                // shown after cancellation. The exception is swallowed below.
                loginCancellation.Token.ThrowIfCancellationRequested();
                ShowLaunchOptions(support);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                Notice(exception.Message);
            }
            finally
            {
                // Disposing and nulling the source lets both this method and Update run again.
                // closeRequested is checked last, so a close deferred during the probe happens
                // only after cleanup.
                loginCancellation.Dispose();
                loginCancellation = null;
                SetLaunchBusy(false);
                UpdateSettingsStatus();
                if (closeRequested) Window.Close();
            }
        }
        /// <summary>
        /// async void is needed for the event handler signature. Exceptions escaping PlayAsync are
        /// not caught here.
        /// </summary>
        async void PlayClick(object sender, RoutedEventArgs e)
        {
            await PlayAsync();
        }
        async Task CheckAsync()
        {
            // While an operation runs, the same command acts as cancel: it signals the token and
            // returns without starting Update.
            if (busy)
            {
                cancellation.Cancel();
                return;
            }
            await Update(false);
        }
        async Task Update(bool fullCheck)
        {
            // selfInstalling also blocks updates. With no manifest source, the settings view opens
            // instead of an update.
            if (busy || loginCancellation != null || selfInstalling) return;
            if (string.IsNullOrEmpty(settings.ManifestSource))
            {
                ShowSettings();
                return;
            }
            StopVersionCheck();
            cancellation = new CancellationTokenSource();
            SetBusy(true);
            Exception error = null;
            string logMessage = null;
            try
            {
                try
                {
                    var progress = new Progress<UpdateProgress>(ReportProgress);
                    // This path ignores any stored plan. It marks the update incomplete, runs
                    // GitHubUpdater, then marks it complete and records the client as current.
                    // EnsureGameClosed runs first, so a GameRunningException is raised before any
                    // settings change.
                    if (IsGitHubSource)
                    {
                        Updater.EnsureGameClosed(clientFolder);
                        settings.UpdateIncomplete = true;
                        storage.SaveSettings(settings);
                        // Each callback is rebuilt as an UpdateProgress from its fields and
                        // reported through the Progress instance, which posts to the context it
                        // was created on.
                        var github = GitHubUpdater(p => ((IProgress<UpdateProgress>)progress).Report(new UpdateProgress(p.StatusText, p.DetailText, p.Percentage, p.RemainingText)));
                        var config = GitHubConfig();
                        await Task.Run(() => github.UpdateAsync(config, cancellation.Token, fullCheck));
                        settings.UpdateIncomplete = false;
                        storage.SaveSettings(settings);
                        plan = null;
                        availability = UpdateAvailability.Current;
                        versionCheckFailed = false;
                        return;
                    }
                    using (var updater = new Updater(clientFolder, settings.ManifestSource, p => ((IProgress<UpdateProgress>)progress).Report(p)))
                    {
                        // A full check always runs a fresh check and applies whatever is pending
                        // in the same call, discarding any stored plan.
                        if (fullCheck)
                        {
                            settings.UpdateIncomplete = true;
                            storage.SaveSettings(settings);
                            UpdatePlan repairPlan = await Task.Run(() => updater.Check(cancellation.Token));
                            if (repairPlan.Pending.Count > 0)
                                await Task.Run(() => updater.Apply(repairPlan, cancellation.Token));
                            plan = null;
                            settings.UpdateIncomplete = false;
                            storage.SaveSettings(settings);
                            return;
                        }
                        // Two-step flow. A first call with plan null checks and stores, say, a
                        // plan with 3 pending files. The next call applies those 3 and clears
                        // plan. The local copy keeps the lambda independent of the field.
                        UpdatePlan pendingPlan = plan;
                        if (pendingPlan != null && pendingPlan.Pending.Count > 0)
                        {
                            settings.UpdateIncomplete = true;
                            storage.SaveSettings(settings);
                            await Task.Run(() => updater.Apply(pendingPlan, cancellation.Token));
                            plan = null;
                            settings.UpdateIncomplete = false;
                            storage.SaveSettings(settings);
                        }
                        else
                        {
                            plan = await Task.Run(() => updater.Check(cancellation.Token));
                            settings.UpdateIncomplete = plan.Pending.Count > 0;
                            storage.SaveSettings(settings);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Every failure or cancel drops the plan, so the next call checks again
                    // instead of applying a stale one. UpdateIncomplete keeps its last saved
                    // value.
                    plan = null;
                    SetStatus(Locale.T("Загрузка приостановлена"), IsGitHubSource ? Locale.T("Загруженные файлы сохранены. Можно продолжить позже.") : Locale.T("Повторите проверку, чтобы продолжить"), 0, null);
                }
                catch (GameRunningException exception)
                {
                    plan = null;
                    SetStatus(Locale.T("Клиент запущен"), exception.Message, 0, null);
                    error = exception;
                }
                catch (Exception exception)
                {
                    plan = null;
                    // The log path goes into the status line and the error dialog. A null path is
                    // reported as a failed log write.
                    string logPath = UpdateService.LogUpdateFailure(fullCheck ? "launcher-repair" : "launcher-update", clientFolder, exception, null, storage.Folder);
                    logMessage = logPath == null
                        ? Locale.T("Не удалось записать лог ошибки.")
                        : Locale.T("Лог ошибки: ") + logPath;
                    SetStatus(Locale.T("Не удалось завершить операцию"), UpdateErrorMessage(exception), 0, logMessage);
                    error = exception;
                }
                // The dialog is awaited inside the try, so busy stays set until it finishes.
                if (error != null)
                    await ShowUpdaterErrorAsync(error, fullCheck ? "Восстановление клиента" : "Обновление клиента", logMessage);
            }
            finally
            {
                cancellation.Dispose();
                cancellation = null;
                SetBusy(false);
                if (closeRequested) Window.Close();
            }
        }
    }
}
