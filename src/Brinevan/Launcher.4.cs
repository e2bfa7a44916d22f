using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using Forms = System.Windows.Forms;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using ContextMenu = System.Windows.Controls.ContextMenu;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using UserControl = System.Windows.Controls.UserControl;
using Point = System.Windows.Point;
using Path = System.IO.Path;
using Application = System.Windows.Application;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Window = System.Windows.Window;
using Cursors = System.Windows.Input.Cursors;
using AlveBex;

namespace Brinevan {
    public sealed partial class Launcher {
        internal Task SendSupportAsync() {
            return SendSupportMessageAsync(null, supportAttachment, supportInput, true);
        }

        internal Task SendSupportErrorAsync(string message) {
            var attachment = supportAttachment;
            // Error reports always carry their attachment with the second field set to 0. An
            // existing draft attachment is copied with that field replaced, so the draft object
            // itself stays unchanged.
            attachment = attachment == null
                ? MakeErrorAttachment(message, 0)
                : new SupportChatAttachment(attachment.Content, 0, attachment.Nonce, attachment.Thumbnail, attachment.App, attachment.ErrorMac, attachment.ErrorSize);
            return SendSupportMessageAsync(message, attachment, null, false);
        }

        private async Task SendSupportMessageAsync(
            string message,
            SupportChatAttachment attachment,
            TextBox sendingInput,
            bool clearDraft
        ) {
            // A null message means an ordinary send. The text comes from supportMessage when it is
            // set, otherwise from the trimmed input box. Error reports always pass explicit text.
            if (message == null) {
                message = supportMessage == null ? supportInput.Text.Trim() : supportMessage.Text;
            }
            // An empty or whitespace-only text is allowed only when an attachment goes with it.
            if (string.IsNullOrWhiteSpace(message) && attachment == null) {
                SupportStatus(Locale.T("Введите сообщение или прикрепите изображение."), true);
                return;
            }

            // The cached key is reused only while it is still valid. Otherwise it is reloaded from
            // the trust store for the stable account and repository, and a null result stops the
            // send before anything is encrypted.
            var key = supportKey != null && supportKey.IsValid
                ? supportKey
                : new SupportTrustStore(clientFolder).Load(
                    Account.Stable(settings.SelectedAccounts).Nickname,
                    GitHubConfig()
                );
            if (key == null) {
                SupportStatus(Locale.T("Не удалось проверить поддержку перед отправкой. Повторите попытку."), true);
                return;
            }

            // The box stays disabled for the whole send so the same draft cannot be submitted
            // twice. The finally block always re-enables it, even on failure or cancellation.
            if (sendingInput != null) {
                sendingInput.IsEnabled = false;
            }
            SupportStatus(Locale.T("Проверяем поддержку перед отправкой…"), false);
            try {
                var encrypted = await new SupportCryptoService().EncryptAsync(
                    key.PublicKey,
                    key.Fingerprint,
                    message,
                    attachment,
                    supportCancellation.Token
                );
                SupportStatus(Locale.T("Безопасно отправляем…"), false);
                var state = await new SupportChatService().SendAsync(
                    GitHubConfig(),
                    encrypted.Body,
                    supportCancellation.Token
                );
                // The draft and attachment are cleared only after the server accepted the message.
                // A failed send keeps them for a retry.
                if (clearDraft) {
                    supportAttachment = null;
                    await new SupportChatStore(clientFolder).ClearDraftAsync(
                        key.Fingerprint,
                        supportCancellation.Token
                    );
                }
                supportState = state;
                supportKey = key;
                // Bumping the generation marks state loaded before this send as stale.
                // supportMessage is reset so the next plain send reads the input box again.
                supportGeneration++;
                supportMessage = null;
                supportLastLoad = DateTime.UtcNow;
                if (clearDraft) {
                    supportInput.Clear();
                } else {
                    // After an error report, cards for accounts that are not touchable under the
                    // current selection and client lose their shown error.
                    var errorClient = settings.SelectedClient;
                    foreach (var item in stableCards) {
                        if (!AccountSelection.IsTouchable(item.Key, settings.SelectedAccounts, errorClient)) {
                            item.Value.ClearError();
                        }
                    }
                    CloseMenus();
                }
                RenderSupportState();
                supportScroll.ScrollToEnd();
                supportInput.Focus();
                // Polling restarts after each successful send so the reply can be picked up.
                StartSupportPolling();
            } catch (OperationCanceledException) when (supportCancellation.IsCancellationRequested) {
            } catch (Exception error) {
                SupportStatus(SupportError(error), true);
            } finally {
                if (sendingInput != null) {
                    sendingInput.IsEnabled = true;
                    // Focus goes back only to the main input; other inputs are just re-enabled.
                    if (sendingInput == supportInput) {
                        sendingInput.Focus();
                    }
                }
            }
        }

        /// <summary>
        /// Maps known server error codes to localized text. A 503 gets its own text. Everything
        /// else gets a neutral message asking the user to check the history before resending, since
        /// the message may already have arrived.
        /// </summary>
        private static string SupportError(Exception error) {
            var supportError = error as SupportChatException;
            if (supportError != null) {
                switch (supportError.ErrorCode) {
                    case "Message or image is required": return Locale.T("Введите сообщение или прикрепите изображение.");
                    case "Invalid message length": return Locale.T("Сообщение должно содержать не более 2000 символов.");
                    case "Invalid name length": return Locale.T("Логин должен содержать от 2 до 80 символов. Поле можно оставить пустым.");
                    case "Invalid telegram format": return Locale.T("Проверьте Telegram: укажите @username или оставьте поле пустым.");
                    case "Image is too large": return Locale.T("Размер изображения — до 8 МБ.");
                    case "Unsupported image format": return Locale.T("Выберите JPG, PNG, WEBP или GIF.");
                }
                if (supportError.StatusCode == 503) return Locale.T("Поддержка временно недоступна. Попробуйте позже.");
            }
            return Locale.T("Не удалось подтвердить отправку. Проверьте историю перед повторной отправкой.");
        }

        private void NotifySupportReply(SupportChatMessage message) {
            // The tray icon is created once, on the first reply, and then reused.
            if (supportTray == null) {
                supportTray = new System.Windows.Forms.NotifyIcon {
                    Text = "BRINEVAN · Support",
                    Visible = false
                };
                using (var stream = Program.Resource("brinevan-logo.png"))
                using (var bitmap = new Bitmap(stream)) {
                    // GetHicon returns an unmanaged handle that Icon.FromHandle does not own. The
                    // icon is cloned before the handle is destroyed, so the tray keeps a copy that
                    // stays valid.
                    var handle = bitmap.GetHicon();
                    try {
                        using (var icon = Icon.FromHandle(handle)) supportTray.Icon = (Icon)icon.Clone();
                    } finally {
                        DestroyIcon(handle);
                    }
                }
                // Tray events arrive on the Windows Forms side, so window work is sent to the WPF
                // dispatcher.
                supportTray.BalloonTipClicked += (s, e) => Window.Dispatcher.BeginInvoke(new Action(OpenSupportNotification));
                supportTray.DoubleClick += (s, e) => Window.Dispatcher.BeginInvoke(new Action(OpenSupportNotification));
                supportTray.Visible = true;
            }
            var text = string.IsNullOrWhiteSpace(message.Text) ? Locale.T("Support отправил изображение.") : message.Text;
            // Balloon text is cut to 220 characters in total: 217 characters plus the ellipsis.
            supportTray.ShowBalloonTip(6000, "BRINEVAN · Support", text.Length > 220 ? text.Substring(0, 217) + "…" : text, System.Windows.Forms.ToolTipIcon.Info);
        }

        internal void OpenSupportNotification() {
            // Does nothing once support is closed, so a late balloon click cannot reopen the
            // window.
            if (supportClosed) return;
            if (Window.WindowState == WindowState.Minimized) Window.WindowState = WindowState.Normal;
            Window.Show();
            Window.Activate();
            ShowSupport(null, false);
        }

        private void ConfigureUpdateActions() {
            var menu = Find<Popup>("UpdateActionsMenu");
            var repair = Find<Button>("RepairClientAction");
            repair.Click += async (s, e) => { await AssistClientMergeAsync(); };
            menu.Opened += (s, e) => repair.Focus();
            // The same handler is attached to the window and to the popup content, because the
            // popup is its own visual tree and key presses inside it do not reach the window's
            // preview handlers.
            KeyEventHandler close = (s, e) => {
                if (e.Key == Key.Escape && menu.IsOpen) {
                    CloseUpdateActions();
                    Find<ToggleButton>("UpdateMenuToggle").Focus();
                    e.Handled = true;
                }
            };
            Window.PreviewKeyDown += close;
            menu.Child.PreviewKeyDown += close;
            // Any move, resize, state change, focus loss or close shuts the popup, so it never
            // stays floating away from its toggle.
            Window.LocationChanged += (s, e) => CloseUpdateActions();
            Window.SizeChanged += (s, e) => CloseUpdateActions();
            Window.StateChanged += (s, e) => CloseUpdateActions();
            Window.Deactivated += (s, e) => CloseUpdateActions();
            Window.Closing += (s, e) => CloseUpdateActions();
        }

        /// <summary>
        /// Unchecking the toggle is what closes the popup.
        /// </summary>
        private void CloseUpdateActions() { Find<ToggleButton>("UpdateMenuToggle").IsChecked = false; }

        private void SetUpdateActionsEnabled(bool value) {
            if (!value) CloseUpdateActions();
            Find<ToggleButton>("UpdateMenuToggle").IsEnabled = value;
            Find<Button>("RepairClientAction").IsEnabled = value;
        }

        private void StartVersionMonitoring() {
            // The update service gets no logger, so background checks produce no progress text.
            VersionCheck = token => new UpdateService((Action<string>)null).CheckAsync(GitHubConfig(), token);
            // The first check runs on load. The 60-second timer is created only after that check
            // finishes, so the two do not overlap at startup.
            Window.Loaded += async (s, e) => {
                await CheckVersionAsync(false);
                versionTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
                versionTimer.Tick += async (sender, arguments) => {
                    // Timer checks are skipped while publishing is marked unavailable.
                    if (!availability.PublishingUnavailable) await CheckVersionAsync(false);
                };
                versionTimer.Start();
            };
            // The closed flag also makes ReportErrorAsync return early after the window is gone.
            Window.Closed += (s, e) => { closed = true; if (versionTimer != null) versionTimer.Stop(); StopVersionCheck(); };
        }

        private void StopVersionCheck() {
            // Bumping the generation makes any check still running treat its result as stale. Its
            // cancellation source is cancelled and dropped.
            versionGeneration++;
            checkingVersion = false;
            if (versionCancellation != null) { versionCancellation.Cancel(); versionCancellation = null; }
        }

        internal Task RefreshVersionAsync() { return CheckVersionAsync(true); }

        private void ResetVersionStatus() {
            StopVersionCheck();
            StopSelfUpdate();
            nextSelfCheck = DateTime.MinValue;
            availability = UpdateAvailability.Unknown;
            versionCheckFailed = false;
        }
        private void ShowUpdateProgress(UpdateProgress progress) { SetStatus(progress.Title, progress.Detail, progress.Percent, progress.Remaining); }
        private void CleanupVoiceUiState() { VoiceUiStateCleanup.Run(clientFolder, null); }
        private bool IsSelectedAccount(Account account) { return account.Id == settings.SelectedAccount; }
        private void ShowAutoLoginStatus(string text) { SetStatus(Locale.T("Автоматический вход"), text, 0d, null); }
        private void CleanupVoiceUiStateBefore() { VoiceUiStateCleanup.Run(clientFolder, null); }
        private void CleanupVoiceUiStateAfter() { VoiceUiStateCleanup.Run(clientFolder, null); }

        private sealed class TelegramFeedData {
            public List<TelegramFeedMessage> messages { get; set; }
        }

        private sealed class TelegramFeedMessage {
            public int? id { get; set; }
        }

        private sealed class SupportPngStream : MemoryStream {
            internal bool LimitExceeded;
            public override void Write(byte[] buffer, int offset, int count) {
                // Rejects before growing so the buffer never exceeds 8388608 bytes; Position +
                // count is long, so a huge count cannot wrap. LimitExceeded lets callers tell an
                // over-size image from other write failures after the throw.
                var length = Position + count;
                if (length > 8388608) { LimitExceeded = true; throw new SupportChatException("Image is too large", 400); }
                // Capacity at least doubles but is capped at the limit. For example, at capacity
                // 6000000 a write ending at 6000100 grows it to 8388608, not 12000000.
                if (length > Capacity) Capacity = (int)Math.Min(8388608, Math.Max(length, Capacity * 2L));
                base.Write(buffer, offset, count);
            }
            /// <summary>
            /// Routes single bytes through Write so the size limit also covers WriteByte.
            /// </summary>
            public override void WriteByte(byte value) { Write(new[] { value }, 0, 1); }
            /// <summary>
            /// Guards SetLength too, since growing the length directly would bypass the check in
            /// Write.
            /// </summary>
            public override void SetLength(long length) {
                if (length > 8388608) { LimitExceeded = true; throw new SupportChatException("Image is too large", 400); }
                base.SetLength(length);
            }
        }

        private async Task ReportErrorAsync(Exception error, string operation) {
            // Reports are suppressed during shutdown. A game already running is shown as a notice,
            // not reported as an error.
            if (closed || closeRequested) return;
            if (error is GameRunningException) {
                if (NotifyGameRunning != null) NotifyGameRunning(error.Message); else Notice(error.Message);
                return;
            }
            // Auto-login logs, when attached to the exception data, are shown in the prompt after
            // the error text.
            string logs = error.Data["Brinevan.AutoLogin.Logs"] as string;
            string diagnostic = string.IsNullOrEmpty(logs) ? "" : Locale.T("Логи автологина: ") + logs;
            string message = UpdateErrorMessage(error) + (string.IsNullOrEmpty(diagnostic) ? "" : "\n\n" + diagnostic);
            // Only one report dialog runs at a time; a second error arriving meanwhile is dropped,
            // not queued. The finally block always clears the flag.
            if (reportingError) return; reportingError = true;
            try {
            string prompt = message + "\n\n" + Locale.T("Сообщить администрации?") + "\n" +
                Locale.T("Будут отправлены текст ошибки и технические сведения. Ответ появится в чате поддержки.");
            // The default button is No, so pressing Enter without reading does not send anything.
            bool confirmed = ConfirmErrorReport != null ? ConfirmErrorReport(prompt) :
                System.Windows.MessageBox.Show(Window, prompt, "BRINEVAN", MessageBoxButton.YesNo, MessageBoxImage.Error, MessageBoxResult.No) == MessageBoxResult.Yes;
            if (!confirmed) return;
            Find<TextBlock>("FooterStatus").Text = Locale.T("Отправляем ошибку администрации…");
            bool failed = false;
            string result;
            try {
                // Reports are sent one after another; the first failure stops the rest.
                foreach (string report in BuildErrorReports(error, operation)) await SendSupportErrorAsync(report);
                result = Locale.T("Ошибка отправлена администрации. Ответ появится здесь.");
            } catch (OperationCanceledException) when (supportCancellation.IsCancellationRequested) {
                return;
            } catch (OperationCanceledException) {
                failed = true;
                result = Locale.T("Не удалось подтвердить отправку. Проверьте историю перед повторной отправкой.");
            } catch (Exception sendError) {
                failed = true;
                result = Locale.T("Не удалось отправить ошибку администрации. ") + SupportError(sendError);
            }
            // The window may have closed while sending, so this is checked again before showing
            // the result.
            if (closed || closeRequested) return;
            if (OpenErrorSupport != null) OpenErrorSupport(result, failed); else ShowSupport(result, failed);
            } finally { reportingError = false; }
        }

        private sealed partial class PublishDialogState {
            public Window dialog;
            public TextBox repository, tag, extensions, directories;
            public CheckBox delete;
            public PasswordBox token;
            public TextBlock publicationMode, status;
            public Button save, publishChanged, cancel, publish, publishSelected, publishUpdater;
            public CancellationTokenSource operation;
            public Func<UpdaterConfig> read;
            public Action<UpdaterConfig> persist;
            public Func<string[], bool, Task> publishFiles;
            public Launcher owner;
            public UpdaterConfig ReadConfig() {
                // PreserveIni is always forced on; it cannot be switched off from this dialog.
                UpdaterConfig u = new UpdaterConfig {
                    Repository = AlveBex.RepositoryRef.Parse(repository.Text).FullName,
                    ReleaseTag = tag.Text.Trim(),
                    ExcludedExtensions = extensions.Text.Trim(),
                    ExcludedDirectories = directories.Text.Trim(),
                    PreserveIni = true
                };
                u.DeleteMissingFiles = delete.IsChecked == true;
                // An empty tag is rejected here, before any network call.
                if (u.ReleaseTag.Length == 0) throw new InvalidDataException(Locale.T("Укажите Release tag."));
                // Built only so an invalid directory list throws during validation.
                new DirectoryFilter(u.ExcludedDirectories);
                return u;
            }
            public void SaveClick(object s, RoutedEventArgs e) {
                try { persist(read()); status.Text = Locale.T("Настройки сохранены."); }
                catch (Exception error) { status.Text = error.Message; }
            }
            public void CancelClick(object s, RoutedEventArgs e) { if (operation != null) operation.Cancel(); }
            public void DialogClosing(object s, System.ComponentModel.CancelEventArgs e) {
                // While an operation runs, closing is blocked and turned into a cancel request.
                // The dialog can be closed once the operation has ended.
                if (operation != null) { e.Cancel = true; operation.Cancel(); status.Text = Locale.T("Отмена публикации…"); }
            }
            public async Task PublishFilesAsync(string[] selectedFiles, bool changedOnly) {
                string text = selectedFiles != null ? Locale.T("Проверяем выбранные файлы…") :
                    changedOnly ? Locale.T("Проверяем изменённые файлы…") : Locale.T("Проверяем релиз и файлы…");
                status.Text = text;
                // operation is non-null exactly while a publish runs; Cancel and closing rely on
                // that. The finally block always disposes and clears it.
                operation = new CancellationTokenSource();
                try {
                    UpdaterConfig next = read();
                    UpdaterConfig publishConfig = next;
                    var progress = new Progress<string>(message => status.Text = message);
                    SyncService service = new SyncService(progress);
                    string accessToken = await acquire(true, next);
                    // The review callback may be called from the sync service on another thread,
                    // so the dialogs are shown through the dialog's dispatcher.
                    Func<int, List<string>, Task<bool>> reviewFiles = async (count, removed) => await dialog.Dispatcher.InvokeAsync(() => {
                        string summary = Locale.T("Репозиторий: ") + next.Repository + Locale.T("\nИзменено файлов: ") + count +
                            Locale.T("\nУдалить у игроков: ") + removed.Count;
                        // When files would be deleted for players, the full list is shown for
                        // review. Only the explicit publish button approves; closing the window
                        // means no.
                        if (removed.Count > 0) {
                            Window review = owner.Dialog(Locale.T("Файлы для удаления"), 650, out System.Windows.Controls.StackPanel panel);
                            review.Owner = dialog;
                            Description(panel, summary);
                            panel.Children.Add(new TextBox {
                                Text = string.Join(Environment.NewLine, removed),
                                IsReadOnly = true,
                                Height = 220,
                                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                            });
                            bool approved = false;
                            var publishButton = new Button {
                                Content = Locale.T("Опубликовать обновление и удаления"),
                                Margin = new Thickness(0, 12, 0, 0)
                            };
                            panel.Children.Add(publishButton);
                            publishButton.Click += (sender, arguments) => { approved = true; review.Close(); };
                            review.ShowDialog();
                            return approved;
                        }
                        return System.Windows.MessageBox.Show(dialog,
                            summary + Locale.T("\n\nОпубликовать?"), Locale.T("Публикация в GitHub"),
                            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
                    });
                    SyncResult result = selectedFiles != null ? await service.SyncSelectedAsync(publishConfig, accessToken, selectedFiles, operation.Token, reviewFiles) :
                        changedOnly ? await service.SyncChangedAsync(publishConfig, accessToken, operation.Token, reviewFiles) :
                        await service.SyncAsync(publishConfig, accessToken, operation.Token, reviewFiles);
                    // The returned config is saved, and its publication is copied onto the config
                    // that was used for this run.
                    persist(result.Config); publishConfig.Publication = result.Config.Publication;
                } finally { operation.Dispose(); operation = null; }
            }
            public async void PublishClick(object s, RoutedEventArgs e) {
                try {
                    await publishFiles(null, false);
                    status.Text = Locale.T("Релиз опубликован.");
                } catch (Exception error) {
                    status.Text = Locale.T("Ошибка: ") + UpdateErrorMessage(error);
                }
            }

            public async void PublishSelectedClick(object s, RoutedEventArgs e) {
                try {
                    Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog {
                        Multiselect = true, CheckFileExists = true, Filter = Locale.T("Файлы клиента") + "|*.*"
                    };
                    if (dialog.ShowDialog(this.dialog) != true) return;
                    await PublishFilesAsync(dialog.FileNames, false);
                    status.Text = Locale.T("Выбранные файлы опубликованы.");
                } catch (Exception error) { status.Text = Locale.T("Ошибка: ") + UpdateErrorMessage(error); }
            }

            public async void PublishChangedClick(object s, RoutedEventArgs e) {
                try { await PublishFilesAsync(null, true); status.Text = Locale.T("Изменённые файлы опубликованы."); }
                catch (Exception error) { status.Text = Locale.T("Ошибка: ") + UpdateErrorMessage(error); }
            }
        }
    }
}
