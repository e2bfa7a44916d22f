/*
 * Turns support-chat failures into user messages, shows a tray balloon when support replies, wires
 * the update actions menu, runs version checks, and sends error reports to support. Version
 * monitoring makes its first check when the window loads, then checks every 60 seconds, and
 * StopVersionCheck cancels the running check when the window closes. ReportErrorAsync builds a
 * prompt from an exception and, once the user confirms, sends each report through
 * SendSupportTextAsync. If sending fails, SupportError supplies the wording before the support
 * view opens. The code shares the closed, closeRequested and reportingError flags, the version
 * cancellation source and the tray icon, which is created lazily.
 */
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
        /// <summary>
        /// Maps a SupportChatException's server error code to a localized message. Any other
        /// exception, or an unknown code that is not a 503, gets the generic fallback message.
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
                // Checked only after no error code matched, so a 503 that carries a known code
                // still shows that code's message.
                if (supportError.StatusCode == 503) return Locale.T("Поддержка временно недоступна. Попробуйте позже.");
            }
            return Locale.T("Не удалось подтвердить отправку. Проверьте историю перед повторной отправкой.");
        }

        /// <summary>
        /// The tray icon is created on the first reply and reused afterwards. It stays hidden until
        /// both handlers are attached.
        /// </summary>
        private void NotifySupportReply(SupportChatMessage message) {
            if (supportTray == null) {
                supportTray = new System.Windows.Forms.NotifyIcon {
                    Text = "BRINEVAN · Support",
                    Visible = false
                };
                using (var stream = Program.Resource("brinevan-logo.png"))
                using (var bitmap = new Bitmap(stream)) {
                    // GetHicon yields an unmanaged handle. The tray keeps a clone, so the finally
                    // block can destroy the handle even if cloning throws.
                    var handle = bitmap.GetHicon();
                    try {
                        using (var icon = Icon.FromHandle(handle)) supportTray.Icon = (Icon)icon.Clone();
                    } finally {
                        DestroyIcon(handle);
                    }
                }
                // Both tray events queue OpenSupportNotification on the window's dispatcher
                // instead of running it inline.
                supportTray.BalloonTipClicked += (s, e) => Window.Dispatcher.BeginInvoke(new Action(OpenSupportNotification));
                supportTray.DoubleClick += (s, e) => Window.Dispatcher.BeginInvoke(new Action(OpenSupportNotification));
                supportTray.Visible = true;
            }
            // A reply with no text is treated as image-only and gets a placeholder.
            var text = string.IsNullOrWhiteSpace(message.Text) ? Locale.T("Support отправил изображение.") : message.Text;
            // Long text is cut for the balloon: 300 characters become the first 217 plus an
            // ellipsis, while exactly 220 is shown unchanged.
            supportTray.ShowBalloonTip(6000, "BRINEVAN · Support", text.Length > 220 ? text.Substring(0, 217) + "…" : text, System.Windows.Forms.ToolTipIcon.Info);
        }

        /// <summary>
        /// Does nothing once support is closed. A minimized window is restored before Show and
        /// Activate so it comes forward, and ShowSupport gets no status text.
        /// </summary>
        internal void OpenSupportNotification() {
            if (supportClosed) return;
            if (Window.WindowState == WindowState.Minimized) Window.WindowState = WindowState.Normal;
            Window.Show();
            Window.Activate();
            ShowSupport(null, false);
        }

        private void ConfigureUpdateActions() {
            var menu = Find<Popup>("UpdateActionsMenu");
            var repair = Find<Button>("RepairClientAction");
            repair.Click += async (s, e) => { await RepairClientAsync(); };
            menu.Opened += (s, e) => repair.Focus();
            // Escape closes the menu only while it is open and returns focus to the toggle.
            // Handling the key stops it from reaching other handlers.
            KeyEventHandler close = (s, e) => {
                if (e.Key == Key.Escape && menu.IsOpen) {
                    CloseUpdateActions();
                    Find<ToggleButton>("UpdateMenuToggle").Focus();
                    e.Handled = true;
                }
            };
            // The same handler is attached to the window and to the popup content, so Escape is
            // caught wherever focus sits.
            Window.PreviewKeyDown += close;
            menu.Child.PreviewKeyDown += close;
            // Moving, resizing, minimizing, deactivating or closing the window all close the menu,
            // so it never stays open away from its toggle.
            Window.LocationChanged += (s, e) => CloseUpdateActions();
            Window.SizeChanged += (s, e) => CloseUpdateActions();
            Window.StateChanged += (s, e) => CloseUpdateActions();
            Window.Deactivated += (s, e) => CloseUpdateActions();
            Window.Closing += (s, e) => CloseUpdateActions();
        }

        private void CloseUpdateActions() { Find<ToggleButton>("UpdateMenuToggle").IsChecked = false; }

        private void SetUpdateActionsEnabled(bool value) {
            // The menu is closed before its controls are disabled, so an open popup is not left
            // holding a disabled button.
            if (!value) CloseUpdateActions();
            Find<ToggleButton>("UpdateMenuToggle").IsEnabled = value;
            Find<Button>("RepairClientAction").IsEnabled = value;
        }

        /// <summary>
        /// The first check is awaited before the timer is created, so periodic checks start 60
        /// seconds after that first check finishes.
        /// </summary>
        private void StartVersionMonitoring() {
            VersionCheck = token => new UpdateService(null).CheckAsync(GitHubConfig(), token);
            Window.Loaded += async (s, e) => {
                await CheckVersionAsync(false);
                versionTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
                versionTimer.Tick += async (sender, arguments) => {
                    await CheckVersionAsync(false);
                };
                versionTimer.Start();
            };
            // Setting closed here makes ReportErrorAsync drop any later reports.
            Window.Closed += (s, e) => { closed = true; if (versionTimer != null) versionTimer.Stop(); StopVersionCheck(); };
        }

        private void StopVersionCheck() {
            // Cancels the running check and clears the in-progress flag. The source is set to
            // null, so a later ExtendVersionCheckTimeout does nothing.
            versionGeneration++;
            checkingVersion = false;
            if (versionCancellation != null) { versionCancellation.Cancel(); versionCancellation = null; }
        }

        /// <summary>
        /// Manual refreshes pass true, whereas the load and timer checks pass false.
        /// </summary>
        internal Task RefreshVersionAsync() { return CheckVersionAsync(true); }

        /// <summary>
        /// A check in flight gets the longer limit instead of its own 30 seconds.
        /// </summary>
        private void ExtendVersionCheckTimeout(int milliseconds) { if (versionCancellation != null) versionCancellation.CancelAfter(milliseconds); }

        /// <summary>
        /// Runs a click handler's work without blocking the click; a failure is shown to the user.
        /// </summary>
        private async void Async(Func<Task> action) {
            // This method is async void, so an exception not caught here would escape with no
            // awaiting caller. Instead it becomes a notice.
            try { await action(); }
            catch (Exception error) { Notice(error.Message); }
        }

        private void ResetVersionStatus() {
            StopVersionCheck();
            StopSelfUpdate();
            // MinValue puts the next self-check time in the past.
            nextSelfCheck = DateTime.MinValue;
            availability = UpdateAvailability.Unknown;
            versionCheckFailed = false;
        }
        private void ReportProgress(UpdateProgress progress) { SetStatus(progress.Title, progress.Detail, progress.Percent, progress.Remaining); }
        private static void MigrateLegacyLauncherData(string clientFolder) { VoiceUiStateCleanup.Run(clientFolder, null); }
        private bool IsSelectedAccount(Account account) { return account.Id == settings.SelectedAccount; }
        private void ShowAutoLoginStatus(string text) { SetStatus(Locale.T("Автоматический вход"), text, 0d, null); }

        /// <summary>
        /// The lowercase property names match the JSON keys that the serializer binds.
        /// </summary>
        private sealed class TelegramFeedData {
            public List<TelegramFeedMessage> messages { get; set; }
        }

        private sealed class TelegramFeedMessage {
            /// <summary>
            /// Nullable, so a message without an id deserializes as null rather than zero.
            /// </summary>
            public int? id { get; set; }
        }

        /// <summary>
        /// A memory stream that refuses to grow past SupportChatClient.MaxImageBytes. LimitExceeded
        /// lets a caller tell an oversize image apart from other encoding failures.
        /// </summary>
        private sealed class SupportPngStream : MemoryStream {
            internal bool LimitExceeded;
            public override void Write(byte[] buffer, int offset, int count) {
                var length = Position + count;
                if (length > SupportChatClient.MaxImageBytes) { LimitExceeded = true; throw new SupportChatException("Image is too large", 400); }
                // Capacity doubles but is capped at the limit. For example, a 5 MB buffer reaching
                // 6 MB asks for 10 MB, and the cap lowers that. 2L keeps the doubling in long
                // arithmetic.
                if (length > Capacity) Capacity = (int)Math.Min(SupportChatClient.MaxImageBytes, Math.Max(length, Capacity * 2L));
                base.Write(buffer, offset, count);
            }
            /// <summary>
            /// Routed through Write so single bytes also count against the limit.
            /// </summary>
            public override void WriteByte(byte value) { Write(new[] { value }, 0, 1); }
            public override void SetLength(long length) {
                if (length > SupportChatClient.MaxImageBytes) { LimitExceeded = true; throw new SupportChatException("Image is too large", 400); }
                base.SetLength(length);
            }
        }

        private async Task ReportErrorAsync(Exception error, string operation) {
            if (closed || closeRequested) return;
            // A game-running error is only shown, never offered for reporting.
            if (error is GameRunningException) {
                if (NotifyGameRunning != null) NotifyGameRunning(error.Message); else Notice(error.Message);
                return;
            }
            // Auto-login logs attached to the exception's Data are appended to the message.
            string logs = error.Data["Brinevan.AutoLogin.Logs"] as string;
            string diagnostic = string.IsNullOrEmpty(logs) ? "" : Locale.T("Логи автологина: ") + logs;
            string message = UpdateErrorMessage(error) + (string.IsNullOrEmpty(diagnostic) ? "" : "\n\n" + diagnostic);
            // Only one report prompt runs at a time. Later errors are dropped until the finally
            // block clears the flag.
            if (reportingError) return; reportingError = true;
            try {
            string prompt = message + "\n\n" + Locale.T("Сообщить администрации?") + "\n" +
                Locale.T("Будут отправлены текст ошибки и технические сведения. Ответ появится в чате поддержки.");
            // A ConfirmErrorReport hook replaces the message box. The box's default answer is No.
            bool confirmed = ConfirmErrorReport != null ? ConfirmErrorReport(prompt) :
                System.Windows.MessageBox.Show(Window, prompt, "BRINEVAN", MessageBoxButton.YesNo, MessageBoxImage.Error, MessageBoxResult.No) == MessageBoxResult.Yes;
            if (!confirmed) return;
            Find<TextBlock>("FooterStatus").Text = Locale.T("Отправляем ошибку администрации…");
            bool failed = false;
            string result;
            try {
                // Reports are sent one after another, so a failure part-way leaves the earlier
                // ones already sent.
                foreach (string report in BuildErrorReports(error, operation)) await SendSupportTextAsync(report);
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
            // Checked again because the window may have closed during the awaits.
            if (closed || closeRequested) return;
            if (OpenErrorSupport != null) OpenErrorSupport(result, failed); else ShowSupport(result, failed);
            } finally { reportingError = false; }
        }
    }
}
