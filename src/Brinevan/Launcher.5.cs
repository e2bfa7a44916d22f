using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Security;
using System.Drawing;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.IO.Compression;
using Microsoft.Win32;
using DrawingColor = System.Drawing.Color;
using DrawingFont = System.Drawing.Font;
using DrawingGraphics = System.Drawing.Graphics;
using DrawingSize = System.Drawing.Size;
using DrawingPoint = System.Drawing.Point;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using CommonDialogResult = System.Nullable<bool>;

namespace Brinevan
{
    public sealed partial class Launcher
    {
        private async Task PublishFiles(String[] selectedFiles, Boolean changedOnly)
        {
            // While operation is non-null, a publication is running. Returning here stops a second
            // one from starting. The finally block always resets operation to null, so the next
            // attempt is allowed again.
            if (operation != null) { return; }
            publicationMode.Text = Locale.T(selectedFiles != null
                ? "Режим: выбранные файлы"
                : changedOnly
                    ? "Режим: быстрое обновление по размеру и дате"
                    : "Режим: полная проверка SHA-256");
            try
            {
                GitHubUpdateConfig next = read();
                if (String.IsNullOrWhiteSpace(token.Password)) { throw new InvalidDataException(Locale.T("Введите GitHub token для публикации.")); }
                // This must pass before persist and before the controls are disabled. If the game
                // is running, the method throws, and nothing has been saved or locked yet.
                Updater.EnsureGameClosed(settings.clientFolder);
                persist(next);
                operation = new CancellationTokenSource();
                // With an explicit selection, only those files are pushed, so DeleteMissingFiles
                // is forced off. Otherwise every client file outside the selection could count as
                // missing and be deleted from the release.
                AlveBex.UpdaterConfig publishConfig = selectedFiles == null ? next : new AlveBex.UpdaterConfig
                {
                    Repository = next.Repository,
                    ReleaseTag = next.ReleaseTag,
                    ExcludedExtensions = next.ExcludedExtensions,
                    ExcludedDirectories = next.ExcludedDirectories,
                    PreserveIni = next.PreserveIni,
                    DeleteMissingFiles = false
                };
                Control[] controls = { repository, tag, extensions, directories, delete, token, save, publish, publishChanged, publishSelected, publishUpdater };
                foreach (Control control in controls) { control.IsEnabled = false; }
                cancel.Visibility = Visibility.Visible;
                // Progress<T> is created on the UI thread, so its handler runs there, and writing
                // status.Text from worker reports is allowed.
                var progress = new Progress<String>(message => status.Text = message);
                var updater = new AlveBex.SyncService(message => Console.WriteLine(LauncherDiagnostics.Log("GitHubUpdater", message)));
                // The password is copied to a local before Task.Run, because the worker thread
                // must not read the WPF PasswordBox. The same applies to the copy in
                // PublishUpdater.
                string accessToken = token.Password;
                // This is the review hook for changed files. It receives the total number checked
                // and the changed paths, and it hands a copy of the paths to the preview on the UI
                // thread. Returning its answer lets the user stop the publication before anything
                // is uploaded.
                Func<int, List<string>, Task<bool>> reviewFiles = async (totalCount, paths) =>
                {
                    status.Text = $"Проверено {totalCount}; пути к изменённым файлам формируются потоками…";
                    return await dialog.Dispatcher.InvokeAsync<bool>(
                        () => EnsureSafeSyncPreview(totalCount, paths.ToArray())).Task.ConfigureAwait(false);
                };
                // The sync runs on a worker thread, and both preview callbacks marshal onto the
                // dialog's dispatcher with InvokeAsync, because EnsureSafeSyncPreview shows UI.
                // The worker waits on the result. Blocking the UI thread here instead would
                // deadlock, since the UI thread must stay free to run those callbacks.
                Task<AlveBex.SyncResult> work = Task.Run(() => updater.Sync(settings.clientFolder, accessToken,
                    publishConfig, operation.Token, progress,
                    dialog.Dispatcher.InvokeAsync<bool>(EnsureSafeSyncPreview).Task.Result, selectedFiles, changedOnly, reviewFiles));
                // ConfigureAwait(true) resumes on the UI thread, because the code after it updates
                // status.Text.
                AlveBex.SyncResult result = await work.ConfigureAwait(true);
                status.Text = result.WasCurrent
                    ? Locale.T("Изменений нет.")
                    : Locale.T("Опубликовано: ") + result.Version + Locale.T(" · файлов: ") + result.ChangedFiles + Locale.T(", удалений: ") + result.DeletedFiles;
            }
            catch (OperationCanceledException) { status.Text = Locale.T("Публикация отменена."); }
            catch (Exception error) { status.Text = Locale.T("Ошибка: ") + error.Message; }
            finally
            {
                // The token is cleared on success, cancel and error alike, so it has to be entered
                // again for every publication.
                token.Clear();
                // Disposal happens here and not next to the await, so the source is also released
                // when an exception is thrown. The null check covers failures that occur before
                // operation is assigned.
                if (operation != null) { operation.Dispose(); operation = null; }
                foreach (Control control in new Control[] { repository, tag, extensions, directories, delete, token, save, publish, publishChanged, publishSelected, publishUpdater }) { control.IsEnabled = true; }
                cancel.Visibility = Visibility.Collapsed;
            }
        }

        private async void PublishAll()
        {
            await PublishFiles(null, false);
        }

        private async void PublishChanged()
        {
            await PublishFiles(null, true);
        }

        private async void PublishUpdater()
        {
            if (operation != null) { return; }
            publicationMode.Text = Locale.T("Режим: публикация апдейтера");
            try
            {
                GitHubUpdateConfig next = read();
                if (String.IsNullOrWhiteSpace(token.Password)) { throw new InvalidDataException(Locale.T("Введите GitHub token для публикации.")); }
                String executable = SelfUpdateInstall.Executable;
                // The version, size and SHA-256 are read from the running updater executable. That
                // same file path is what gets uploaded, so the confirmation shows exactly what
                // players will receive.
                UpdaterRelease release = UpdaterRelease.FromFile(executable);
                String message = Locale.T("Версия апдейтера: ") + release.Version
                    + "\n" + next.Repository + " / " + next.ReleaseTag + "\n"
                    + (release.Size / 1048576D).ToString("0.0") + " MB\nSHA-256: " + release.Sha256;
                if (MessageBox.Show(dialog,
                        message + Locale.T("\n\nИгроки получат эту версию автоматически. Опубликовать?"),
                        Locale.T("Публикация апдейтера"),
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    // Declining returns before operation is assigned. The finally block still
                    // clears the token and re-enables the controls.
                    return;
                }
                persist(next);
                operation = new CancellationTokenSource();
                Control[] controls = { repository, tag, extensions, directories, delete, token, save, publish, publishChanged, publishSelected, publishUpdater };
                foreach (Control control in controls) { control.IsEnabled = false; }
                cancel.Visibility = Visibility.Visible;
                status.Text = Locale.T("Публикуем апдейтер…");
                string accessToken = token.Password;
                await Task.Run(() => UpdaterReleasePublisher.Publish(
                    next, accessToken, executable, operation.Token)).ConfigureAwait(true);
                status.Text = Locale.T("Апдейтер опубликован: ") + release.Version;
            }
            catch (OperationCanceledException) { status.Text = Locale.T("Публикация отменена."); }
            catch (Exception error) { status.Text = Locale.T("Ошибка: ") + error.Message; }
            finally
            {
                token.Clear();
                if (operation != null) { operation.Dispose(); operation = null; }
                foreach (Control control in new Control[] { repository, tag, extensions, directories, delete, token, save, publish, publishChanged, publishSelected, publishUpdater }) { control.IsEnabled = true; }
                cancel.Visibility = Visibility.Collapsed;
            }
        }

        private async Task RefreshServerContentAsync()
        {
            // Only one online check runs at a time, and none start after the launcher is closed.
            // The timer and manual refreshes both come through here.
            if (closed || checkingServerContent) { return; }
            CancellationTokenSource request = new CancellationTokenSource();
            serverContentCancellation = request;
            checkingServerContent = true;
            serverContentState = ServerContentState.Checking;
            ApplyServerContentLanguage();
            try
            {
                await LoadServerOnline(request.Token);
                // The window may close while the request is in flight. State is not touched after
                // close.
                if (closed) { return; }
                serverContentState = ServerContentState.Current;
            }
            catch (Exception)
            {
                if (closed) { return; }
                serverContentState = ServerContentState.Unavailable;
            }
            finally
            {
                checkingServerContent = false;
                // The field is cleared before disposing, so other code never cancels a disposed
                // source through it.
                serverContentCancellation = null;
                request.Dispose();
                if (!closed) { ApplyServerContentLanguage(); }
            }
        }

        private static async Task<int> LoadServerOnlineOnce(CancellationToken token)
        {
            using (HttpClient client = new HttpClient()) {
            // The timeout applies on top of the caller's cancellation token. Either one ends the
            // request with an exception.
            client.Timeout = TimeSpan.FromSeconds(8);
            using (HttpResponseMessage response = await client.GetAsync("https://game-server.example/api/stats/online", token).ConfigureAwait(false))
            {
            response.EnsureSuccessStatusCode();
            string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return ParseServerOnline(json);
            }}
        }

        private async void RefreshServerContent()
        {
            await RefreshServerContentAsync();
        }

        private async void StartServerContentUpdates()
        {
            // The timer starts before the first refresh. If the first tick overlaps the initial
            // check, the checkingServerContent guard drops that tick.
            serverContentTimer.Start();
            await RefreshServerContentAsync();
        }

        private void OpenSettings()
        {
            Window dialog = new Window();
            dialog.Title = L("SettingsTitle", "Настройки");
            dialog.Width = 400; dialog.Height = 236; dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner; dialog.Owner = window; dialog.ResizeMode = ResizeMode.NoResize;
            dialog.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(23, 23, 23));
            Grid content = new Grid { Margin = new Thickness(18) };
            content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            StackPanel panel = new StackPanel();
            Grid.SetRow(panel, 0);
            TextBlock caption = new TextBlock { Text = L("SettingsLanguage", "ЯЗЫК ИНТЕРФЕЙСА"), Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(190, 190, 190)), Margin = new Thickness(0, 0, 0, 8), FontSize = 11 };
            Grid languages = new Grid { Margin = new Thickness(0, 0, 0, 18) };
            languages.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            languages.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            RadioButton russian = new RadioButton { Content = "Русский", IsChecked = settings.UiLanguage == "ru", GroupName = "ui-language", Margin = new Thickness(0, 0, 8, 0) };
            RadioButton english = new RadioButton { Content = "English", IsChecked = settings.UiLanguage == "en", GroupName = "ui-language", Margin = new Thickness(8, 0, 0, 0) };
            Grid.SetColumn(english, 1); languages.Children.Add(russian); languages.Children.Add(english);
            // The checkbox is the inverse of RememberLaunchChoice. Checked means "show the choice
            // each launch", so it is stored as false.
            CheckBox rememberChoice = new CheckBox {
                Content = L("SettingsShowChoice", "Показывать выбор языка при каждом запуске"),
                IsChecked = !settings.RememberLaunchChoice,
                Margin = new Thickness(0, -6, 0, 0)
            };
            panel.Children.Add(caption); panel.Children.Add(languages); panel.Children.Add(rememberChoice);
            Button save = new Button { Content = L("SettingsApply", "Применить"), Width = 112, Height = 28, Margin = new Thickness(0, 18, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            Grid.SetRow(save, 1);
            save.Click += delegate {
                // The previous values are kept so that a failed SaveSettings rolls the in-memory
                // settings back. The dialog then stays open and shows the error.
                String originalLanguage = settings.UiLanguage;
                Boolean originalRememberChoice = settings.RememberLaunchChoice;
                // Any state other than English checked falls back to "ru".
                settings.UiLanguage = english.IsChecked == true ? "en" : "ru";
                settings.RememberLaunchChoice = rememberChoice.IsChecked != true;
                try { storage.SaveSettings(settings); ApplyLanguage(settings.UiLanguage); dialog.Close(); }
                catch (Exception error) { settings.UiLanguage = originalLanguage; settings.RememberLaunchChoice = originalRememberChoice; Notice(error.Message); }
            };
            content.Children.Add(panel); content.Children.Add(save);
            dialog.Content = content;
            dialog.ShowDialog();
        }

        private async void ChooseAndPublishFiles()
        {
            if (operation != null) { return; }
            OpenFileDialog chooser = new OpenFileDialog();
            chooser.Title = Locale.T("Выберите файлы для публикации");
            chooser.InitialDirectory = settings.clientFolder;
            chooser.Multiselect = true;
            chooser.Filter = Locale.T("Все файлы") + " (*.*)|*.*";
            // Cancelling the file dialog publishes nothing. The operation check is repeated inside
            // PublishFiles, because a publication may start while the chooser is open.
            if (chooser.ShowDialog(dialog) == true) { await PublishFiles(chooser.FileNames.ToArray(), false); }
        }
    }
}
