/*
 * Part of the launcher window that handles the banner image and looping banner video, the animated
 * download progress bar, the error reports sent to the support backend, the GitHub publishing
 * admin dialog, polling of the site's online count, and switching the interface language. Most
 * methods run on the window's dispatcher and work on controls fetched with Find by name. Error
 * reports are built as a list of messages, each no longer than SupportChatClient.MaxMessageLength:
 * one summary, plus numbered file-diagnostic parts when the diagnostic text does not fit into the
 * summary. Window Loaded, Closed, StateChanged and visibility events drive video playback,
 * progress-bar layout and the content timer, so those handlers must be registered before the
 * window loads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Brinevan {
    public sealed partial class Launcher {
        private const string WebsiteUrl = "https://brinevan.example";
        private const string CabinetUrl = "https://brinevan.example/account";
        internal const string TelegramUrl = "https://t.me/BRINEVANChat";
        internal const string DiscordUrl = "https://discord.gg/example";

        /// <summary>
        /// Optional hooks that replace the built-in behaviour. When ConfirmErrorReport is null,
        /// ShowUpdaterErrorAsync asks through its own invisible owner window. When OpenErrorSupport
        /// is null, it opens the support chat itself.
        /// </summary>
        internal Func<string, bool> ConfirmErrorReport;
        internal Action<string, bool> OpenErrorSupport;
        internal Action<string> NotifyGameRunning;
        /// <summary>
        /// True only while ShowUpdaterErrorAsync awaits the backend upload of a report, and reset
        /// in a finally block even when the upload fails.
        /// </summary>
        private bool reportingError;
        private ServerContentState serverContentState;
        private bool checkingServerContent;
        private DispatcherTimer serverContentTimer;
        private CancellationTokenSource serverContentCancellation;
        private List<Action> localizedControls;
        public readonly Window Window;
        private readonly Storage storage;
        private readonly string clientFolder;
        private Settings settings;
        private List<Account> accounts;
        private bool busy;
        private CancellationTokenSource cancellation;
        private CancellationTokenSource loginCancellation;
        private UpdatePlan plan;
        private DispatcherTimer selfUpdateTimer;
        private CancellationTokenSource selfUpdateCancellation;
        private PreparedUpdater pendingSelfUpdate;
        private bool selfChecking;
        private bool selfInstalling;
        private DateTime nextSelfCheck;
        internal Func<CancellationToken, Task<PreparedUpdater>> CheckSelfUpdate;
        private DispatcherTimer telegramFeedTimer;
        private CancellationTokenSource telegramFeedCancellation;
        private bool telegramFeedPolling;
        private bool socialClosed;
        internal Action<SupportChatMessage> SupportNotification;
        private SupportChatStorage supportStorage;
        private SupportChatState supportState;
        private SupportChatClient supportClient;
        private SupportChatNotificationCursor supportCursor;
        private DispatcherTimer supportTimer;
        private DispatcherTimer supportDraftTimer;
        private Window supportWindow;
        private StackPanel supportMessages;
        private ScrollViewer supportScroll;
        private TextBox supportInput;
        private TextBox supportName;
        private TextBox supportTelegram;
        private TextBlock supportStatus;
        private TextBlock supportTicket;
        private TextBlock supportAttachmentLabel;
        private Image supportAttachmentPreview;
        private Button supportSend;
        private Button supportAttach;
        private Button supportRemoveAttachment;
        private SupportChatAttachment supportAttachment;
        private CancellationTokenSource supportImageCancellation;
        private System.Windows.Forms.NotifyIcon supportTray;
        private string supportFingerprint;
        private bool supportPolling;
        private bool supportSending;
        private bool supportClosed;
        private AlveBex.UpdateAvailability availability;
        private CancellationTokenSource versionCancellation;
        private DispatcherTimer versionTimer;
        private bool checkingVersion;
        private bool versionCheckFailed;
        private bool closed;
        private bool closeRequested;
        private int versionGeneration;
        internal Func<CancellationToken, Task<AlveBex.UpdateAvailability>> VersionCheck;

        /// <summary>
        /// Win32 import from user32 that releases an icon handle.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)] private static extern bool DestroyIcon(IntPtr handle);
        /// <summary>
        /// Loads an embedded image resource into the named Image control. With OnLoad caching the
        /// bitmap is fully decoded inside EndInit, so the resource stream can be disposed when the
        /// using block ends. Freezing the bitmap makes it immutable. A decodeWidth of 0 leaves
        /// DecodePixelWidth unset, so the image is decoded at its natural size.
        /// </summary>
        private void LoadBannerImage(string name, string resource, int decodeWidth = 0) {
            using (var stream = Program.Resource(resource)) {
                var image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = stream;
                image.DecodePixelWidth = decodeWidth;
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze();
                Find<Image>(name).Source = image;
            }
        }

        /// <summary>
        /// Sets up the looping banner video. The embedded clip is copied to a cache file, because
        /// the MediaElement is given a file Uri. Playback is tied to window state so the clip only
        /// runs while it can be seen.
        /// </summary>
        private void ConfigureBannerVideo() {
            var video = Find<MediaElement>("HeroVideo");
            bool opened = false;
            // Plays only after MediaOpened has fired and while the window is visible, not
            // minimized and active; in every other case it pauses. Every window event below calls
            // this, so the decision is made again on each change.
            Action playback = () => {
                if (!opened) return;
                if (Window.IsVisible && Window.WindowState != WindowState.Minimized && Window.IsActive) video.Play(); else video.Pause();
            };
            video.MediaOpened += (sender, e) => { opened = true; video.Opacity = 1; playback(); };
            // Loops the clip by rewinding to zero when it ends, then applies the same visibility
            // rule instead of always restarting.
            video.MediaEnded += (sender, e) => { video.Position = TimeSpan.Zero; playback(); };
            // A failed clip is hidden and closed. Clearing opened stops later window events from
            // calling Play on it.
            video.MediaFailed += (sender, e) => { opened = false; video.Opacity = 0; video.Close(); };
            Window.StateChanged += (sender, e) => playback();
            Window.IsVisibleChanged += (sender, e) => playback();
            Window.Activated += (sender, e) => playback();
            Window.Deactivated += (sender, e) => playback();
            Window.Closed += (sender, e) => { opened = false; video.Close(); };
            Window.Loaded += (sender, e) => {
                try {
                    using (var stream = Program.Resource("banner-loop.mp4")) {
                        string hash;
                        // The cache file name is the lowercase hex SHA-256 of the resource bytes,
                        // so a changed clip gets a new file instead of reusing an old one. Hashing
                        // reads the stream to its end, which is why the position is reset before
                        // copying.
                        using (var digest = SHA256.Create()) hash = BitConverter.ToString(digest.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                        stream.Position = 0;
                        string folder = Path.Combine(storage.Folder, "media");
                        Directory.CreateDirectory(folder);
                        string cached = Path.Combine(folder, "banner-" + hash + ".mp4");
                        // The file is rewritten when it is missing or its length differs from the
                        // resource. A file of the same length under the same hash name is reused
                        // as it is.
                        if (!File.Exists(cached) || new FileInfo(cached).Length != stream.Length) {
                            using (var destination = File.Create(cached)) stream.CopyTo(destination);
                        }
                        video.Source = new Uri(cached, UriKind.Absolute);
                        video.Play();
                    }
                } catch (IOException) {
                    video.Opacity = 0;
                } catch (UnauthorizedAccessException) {
                    video.Opacity = 0;
                }
            };
        }

        /// <summary>
        /// State of the custom progress bar drawn over the track: a fill whose width follows the
        /// percentage, plus a moving shine. downloadProgressShining records whether the shine
        /// animation is running, so it is started and stopped only when its state changes.
        /// </summary>
        private Grid downloadProgressTrack;
        private Border downloadProgressFill;
        private Border downloadProgressShine;
        private TranslateTransform downloadProgressShineTransform;
        private RectangleGeometry downloadProgressClip;
        private double downloadProgressPercent;
        private bool downloadProgressActive;
        private bool downloadProgressShining;

        /// <summary>
        /// Wires the custom progress bar. The fill is clipped to a rounded rectangle that follows
        /// the fill's size. Track resizes and window changes snap the width without animation.
        /// After a track resize the shine is stopped and then re-evaluated, so it restarts with the
        /// new track width as its end point.
        /// </summary>
        private void ConfigureDownloadProgress() {
            downloadProgressTrack = Find<Grid>("DownloadProgressTrack");
            downloadProgressFill = Find<Border>("DownloadProgressFill");
            downloadProgressShine = Find<Border>("DownloadProgressShine");
            downloadProgressShineTransform = new TranslateTransform(-64, 0);
            downloadProgressShine.RenderTransform = downloadProgressShineTransform;
            downloadProgressClip = new RectangleGeometry { RadiusX = 4, RadiusY = 4 };
            downloadProgressFill.Clip = downloadProgressClip;
            downloadProgressFill.SizeChanged += (sender, e) => downloadProgressClip.Rect = new Rect(0, 0, e.NewSize.Width, e.NewSize.Height);
            downloadProgressTrack.SizeChanged += (sender, e) => { SetDownloadProgressWidth(false); StopDownloadProgressShine(); UpdateDownloadProgressShine(); };
            Window.Loaded += (sender, e) => { SetDownloadProgressWidth(false); UpdateDownloadProgressShine(); };
            Window.IsVisibleChanged += (sender, e) => { SetDownloadProgressWidth(false); UpdateDownloadProgressShine(); };
            Window.StateChanged += (sender, e) => { SetDownloadProgressWidth(false); UpdateDownloadProgressShine(); };
            Window.Closed += (sender, e) => SetDownloadProgressActive(false);
        }

        /// <summary>
        /// Clamps the percentage to 0..100, for example 130 becomes 100 and -5 becomes 0. It also
        /// mirrors the value into the standard ProgressBar, and animates the fill only while the
        /// window is visible and not minimized.
        /// </summary>
        private void AnimateDownloadProgress(double percent) {
            downloadProgressPercent = Math.Max(0, Math.Min(100, percent));
            Find<ProgressBar>("Progress").Value = downloadProgressPercent;
            SetDownloadProgressWidth(Window.IsVisible && Window.WindowState != WindowState.Minimized);
            UpdateDownloadProgressShine();
        }

        /// <summary>
        /// Turning the bar off snaps the fill to the current percentage and lets
        /// UpdateDownloadProgressShine stop the shine.
        /// </summary>
        private void SetDownloadProgressActive(bool value) {
            downloadProgressActive = value;
            if (!value) SetDownloadProgressWidth(false);
            UpdateDownloadProgressShine();
        }

        /// <summary>
        /// Target width is the track width times the percentage; a 400-pixel track at 25 % gives
        /// 100. The current width is read before the old animation is removed, so a new animation
        /// starts from where a running one had reached. The local value is set to the target first,
        /// and the animation uses FillBehavior.Stop, so the fill stays at the target once the 220
        /// ms ease ends. An unset Width is NaN, which fails the 0.5 test, so the first call jumps
        /// straight to the target.
        /// </summary>
        private void SetDownloadProgressWidth(bool animate) {
            double target = downloadProgressTrack.ActualWidth * downloadProgressPercent / 100d;
            double current = downloadProgressFill.Width;
            downloadProgressFill.BeginAnimation(FrameworkElement.WidthProperty, null);
            downloadProgressFill.Width = target;
            if (animate && Math.Abs(target - current) > .5) {
                downloadProgressFill.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(current, target, TimeSpan.FromMilliseconds(220)) {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                    FillBehavior = FillBehavior.Stop
                });
            }
        }

        /// <summary>
        /// The shine runs only while the bar is active, strictly between 0 and 100 %, the track has
        /// a width and the window is visible and not minimized. Comparing with
        /// downloadProgressShining means repeated calls neither restart nor stack the endless
        /// animation.
        /// </summary>
        private void UpdateDownloadProgressShine() {
            bool shouldShine = downloadProgressActive && downloadProgressPercent > 0 && downloadProgressPercent < 100
                && downloadProgressTrack.ActualWidth > 0
                && Window.IsVisible && Window.WindowState != WindowState.Minimized;
            if (shouldShine == downloadProgressShining) return;
            if (!shouldShine) {
                StopDownloadProgressShine();
                return;
            }
            downloadProgressShining = true;
            downloadProgressShine.Opacity = .62;
            // Sweeps the shine from 64 pixels left of the track to its right edge every 2.2
            // seconds, forever, until StopDownloadProgressShine clears it.
            downloadProgressShineTransform.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-64, downloadProgressTrack.ActualWidth, TimeSpan.FromSeconds(2.2)) {
                RepeatBehavior = RepeatBehavior.Forever
            });
        }

        /// <summary>
        /// Removes the animation, moves the shine back to its start and hides it. The early return
        /// makes extra calls harmless.
        /// </summary>
        private void StopDownloadProgressShine() {
            if (!downloadProgressShining) return;
            downloadProgressShining = false;
            downloadProgressShineTransform.BeginAnimation(TranslateTransform.XProperty, null);
            downloadProgressShineTransform.X = -64;
            downloadProgressShine.Opacity = 0;
        }

        /// <summary>
        /// Adds the failing file's path on a second line when the update service has failure
        /// details for the exception; otherwise returns only the exception message.
        /// </summary>
        internal static string UpdateErrorMessage(Exception error) {
            var details = AlveBex.UpdateService.FailureDetails(error);
            return error.Message + (details == null ? "" : "\n" + Locale.T("Файл: ") + details.Path);
        }
        /// <summary>
        /// Builds a single support message. The technical block comes first: updater version,
        /// operation, the optional auto-login summary and one line for each exception in the
        /// inner-exception chain. The shortened error message is then inserted in front of it, and
        /// the full exception text is appended. The result never exceeds MaxMessageLength; when it
        /// is longer, it is cut to MaxMessageLength - 1 characters plus an ellipsis.
        /// </summary>
        internal static string BuildErrorReport(Exception error, string operation) {
            StringBuilder technical = new StringBuilder();
            technical.AppendLine("Апдейтер: " + SelfUpdateService.CurrentVersion.ToString(3));
            technical.AppendLine("Операция: " + operation);
            string autoLogin = error.Data["Brinevan.AutoLogin.Summary"] as string;
            if (!string.IsNullOrEmpty(autoLogin)) technical.AppendLine("Автологин: " + autoLogin);
            for (Exception current = error; current != null; current = current.InnerException) {
                string line = current.GetType().FullName + " HResult=0x" + current.HResult.ToString("X8", CultureInfo.InvariantCulture);
                Win32Exception win32 = current as Win32Exception;
                if (win32 != null) line += " Win32Error=" + win32.NativeErrorCode;
                else if ((current.HResult & unchecked((int)0xffff0000)) == unchecked((int)0x80070000)) line += " Win32Error=" + (current.HResult & 0xffff);
                technical.AppendLine(line);
            }
            var diagnostic = AlveBex.UpdateService.FailureDetails(error);
            if (diagnostic != null) {
                string prefix = "У пользователя ошибка (", closing = ")\n\n";
                string suffix = "Полная диагностика файлов отправлена в следующих сообщениях.";
                // The file diagnostic is placed in this message only if it fits together with the
                // wrapper text. Otherwise a note says it follows in further messages, and
                // BuildErrorReports sends it in parts.
                if (prefix.Length + closing.Length + technical.Length + diagnostic.Text.Length < SupportChatClient.MaxMessageLength) technical.Append(diagnostic.Text);
                else technical.AppendLine(suffix);
            }
            string prefix2 = "У пользователя ошибка (", suffix2 = ")\n\n";
            // The error message gets whatever room is left, capped at 800 characters and never
            // below 0. For example, with 10 characters left, a 50-character message becomes its
            // first 9 characters plus an ellipsis. With 0 left it becomes empty.
            int messageLength = Math.Max(0, Math.Min(800, SupportChatClient.MaxMessageLength - prefix2.Length - suffix2.Length - technical.Length - 1));
            string message = error.Message;
            if (message.Length > messageLength) message = messageLength == 0 ? "" : message.Substring(0, messageLength - 1) + "…";
            technical.Insert(0, prefix2 + message + suffix2);
            technical.AppendLine(error.ToString());
            string report = technical.ToString();
            return report.Length > SupportChatClient.MaxMessageLength ? report.Substring(0, SupportChatClient.MaxMessageLength - 1) + "…" : report;
        }

        /// <summary>
        /// Returns the summary report and, when file diagnostics exist but were not placed in it,
        /// splits the diagnostic text into numbered parts. Each part, header included, fits
        /// MaxMessageLength.
        /// </summary>
        internal static List<string> BuildErrorReports(Exception error, string operation) {
            string first = BuildErrorReport(error, operation);
            List<string> reports = new List<string> { first };
            var diagnostic = AlveBex.UpdateService.FailureDetails(error);
            if (diagnostic == null || first.Contains(diagnostic.Text)) return reports;
            int offset = 0, part = 0;
            while (offset < diagnostic.Text.Length) {
                string header = "Диагностика файлов (часть " + (++part) + "):\n";
                int length = Math.Min(SupportChatClient.MaxMessageLength - header.Length, diagnostic.Text.Length - offset);
                if (offset + length < diagnostic.Text.Length) {
                    // Looks backwards for a newline within the current chunk, from its last
                    // character to its first, so parts break after whole lines. When a chunk has
                    // no newline it is cut at the size limit. A chunk that would end on a high
                    // surrogate drops one character, so a surrogate pair is never split across two
                    // messages. The final chunk is taken as is.
                    int boundary = diagnostic.Text.LastIndexOf('\n', offset + length - 1, length);
                    if (boundary >= offset) length = boundary - offset + 1;
                    if (char.IsHighSurrogate(diagnostic.Text[offset + length - 1])) length--;
                }
                reports.Add(header + diagnostic.Text.Substring(offset, length));
                offset += length;
            }
            return reports;
        }

        /// <summary>
        /// Asks the user whether to send a report, uploads the report messages if they agree, then
        /// opens the support chat. The chat is told whether the upload succeeded, so a declined or
        /// failed send shows the error as unsent.
        /// </summary>
        internal async Task ShowUpdaterErrorAsync(Exception error, string operation, string diagnostic = null) {
            // When a caller supplies its own diagnostic text, the report is cut to 2000 characters
            // the same way BuildErrorReport cuts its own.
            string fullReport = diagnostic == null
                ? BuildErrorReport(error, operation)
                : "Апдейтер: " + SelfUpdateService.CurrentVersion.ToString(3) + "\nОперация: " + operation + "\n\nУ пользователя ошибка (" + error.Message + ")\n\n" + diagnostic + "\n" + error;
            if (fullReport.Length > SupportChatClient.MaxMessageLength) fullReport = fullReport.Substring(0, SupportChatClient.MaxMessageLength - 1) + "…";
            List<string> reports = new List<string> { fullReport };
            var details = AlveBex.UpdateService.FailureDetails(error);
            // Builds the same numbered diagnostic parts as BuildErrorReports, so oversized file
            // diagnostics still reach the backend as extra messages.
            if (details != null && !fullReport.Contains(details.Text)) {
                int offset = 0, part = 0;
                while (offset < details.Text.Length) {
                    string header = "Диагностика файлов (часть " + (++part) + "):\n";
                    int length = Math.Min(SupportChatClient.MaxMessageLength - header.Length, details.Text.Length - offset);
                    if (offset + length < details.Text.Length) {
                        int boundary = details.Text.LastIndexOf('\n', offset + length - 1, length);
                        if (boundary >= offset) length = boundary - offset + 1;
                        if (char.IsHighSurrogate(details.Text[offset + length - 1])) length--;
                    }
                    reports.Add(header + details.Text.Substring(offset, length));
                    offset += length;
                }
            }
            GhostMessageWindow ghost = null;
            Exception ghostError = null;
            ManualResetEventSlim ghostReady = null;
            Thread ghostThread = null;
            // Without a confirmation hook, a separate STA thread hosts an invisible owner window
            // for the message box. Its callback stores GhostMessageWindow.Current and signals
            // ghostReady. A failure while starting also signals, so the Wait below cannot hang on
            // that path.
            if (ConfirmErrorReport == null) {
                ghostReady = new ManualResetEventSlim(false);
                ghostThread = new Thread(delegate () {
                    try {
                        ExceptionHandler.RunWindowedInvisibleMessage(
                            "Brinevan",
                            Locale.T("Отправка отчета…"),
                            delegate () {
                                ghost = GhostMessageWindow.Current;
                                ghostReady.Set();
                            });
                    } catch (Exception exception) {
                        ghostError = exception;
                        ghostReady.Set();
                    }
                });
                ghostThread.SetApartmentState(ApartmentState.STA);
                ghostThread.Name = "Brinevan error dialog owner";
                ghostThread.IsBackground = true;
                ghostThread.Start();
            }
            bool sendNow;
            try {
                // Blocks until the owner thread has either published its window or recorded an
                // error. That error is then rethrown on this thread.
                if (ghostReady != null) ghostReady.Wait();
                if (ghostError != null) throw ghostError;
                if (ConfirmErrorReport != null) sendNow = ConfirmErrorReport(error.Message);
                else {
                    if (ghost == null) throw new InvalidOperationException("Failed to create updater error dialog owner.");
                    // Runs the question on the owner window's thread. choice stays Yes unless the
                    // delegate passed to ExceptionHandler.Show runs the Yes/No box and the user
                    // picks otherwise. Both texts are upper-cased with the current language's
                    // rules.
                    sendNow = ghost.Invoke(delegate () {
                        string message = Locale.T("У вас возникла ошибка:") + "\n" + error.Message + "\n\n" + Locale.T("Отправить отчет о проблеме для разработчика?");
                        MessageBoxResult choice = MessageBoxResult.Yes;
                        ExceptionHandler.Show(
                            ghost,
                            ToUpperByLanguage(message),
                            delegate () { choice = MessageBox.Show(ghost, ToUpperByLanguage(message), "Brinevan", MessageBoxButton.YesNo, MessageBoxImage.Warning); },
                            "Brinevan",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return choice == MessageBoxResult.Yes;
                    });
                }
            } finally {
                // Always closes the owner window and joins its thread, even when asking failed, so
                // the background STA thread does not outlive the prompt.
                if (ghost != null) ghost.CloseFromAnyThread();
                if (ghostThread != null) ghostThread.Join();
            }
            if (sendNow) {
                reportingError = true;
                try {
                    await BrinevanSupportBackend.ReportUpdaterErrorReportsAsync(reports, CancellationToken.None);
                } catch (Exception) {
                    // A failed upload counts as not sent. The user gets a notice and the support
                    // chat still opens below.
                    sendNow = false;
                    Notice(Locale.T("Не удалось отправить отчет в бэкенд."));
                } finally { reportingError = false; }
            }
            if (OpenErrorSupport != null) OpenErrorSupport.Invoke(error.Message, sendNow);
            else OpenSupportAfterError(error.Message, sendNow);
        }

        /// <summary>
        /// Opens the support chat with the error as its status, shown as an error while no report
        /// was sent.
        /// </summary>
        private void OpenSupportAfterError(string message, bool sent) {
            ShowSupport(message, !sent);
        }

        /// <summary>
        /// Upper-cases the message box text with the casing rules of the selected language.
        /// </summary>
        private static string ToUpperByLanguage(string text) {
            return CultureInfo.GetCultureInfo(Locale.Language).TextInfo.ToUpper(text);
        }

        /// <summary>
        /// True only when the saved manifest source parses as an absolute https URI whose host is
        /// exactly github.com.
        /// </summary>
        private bool IsGitHubSource {
            get {
                Uri uri;
                return Uri.TryCreate(settings.ManifestSource, UriKind.Absolute, out uri)
                    && uri.Scheme == "https" && uri.Host == "github.com";
            }
        }

        private string GitHubSource() {
            return AlveBex.EmbeddedUpdateSource.Url;
        }

        private AlveBex.UpdaterConfig GitHubConfig() {
            return AlveBex.ConfigStore.Load();
        }

        /// <summary>
        /// Modal admin dialog for publishing the client folder to a GitHub release. Repository and
        /// tag are shown read-only from the stored config. Exclusions, the delete option and the
        /// token are editable. The token exists only in the PasswordBox and is cleared once the
        /// dialog closes.
        /// </summary>
        private void ShowGitHubAdmin() {
            AlveBex.UpdaterConfig config;
            try {
                config = IsGitHubSource ? GitHubConfig() : AlveBex.ConfigStore.Load();
            } catch (Exception error) { Notice(error.Message); return; }
            StackPanel panel;
            Window dialog = Dialog(Locale.T("Панель администратора"), 700, out panel);
            dialog.MaxHeight = SystemParameters.WorkArea.Height - 40;
            Description(panel, Locale.T("Файлы публикуются из папки апдейтера: ") + clientFolder);
            TextBox repository = Field(panel, "GitHub repository", config.Repository);
            TextBox tag = Field(panel, "Release tag", config.ReleaseTag);
            repository.IsReadOnly = true; tag.IsReadOnly = true;
            Description(panel, Locale.T("Источник GitHub встроен в апдейтер. Для его изменения нужна новая сборка."));
            TextBox extensions = Field(panel, Locale.T("Не публиковать расширения · через запятую"), config.ExcludedExtensions);
            TextBox directories = Field(panel, Locale.T("Игнорируемые папки · через запятую"), config.ExcludedDirectories);
            Description(panel, Locale.T("Существующие .ini сохраняются. Отсутствующие .ini скачиваются из опубликованных шаблонов, в том числе при полной проверке."));
            CheckBox delete = new CheckBox { Content = Locale.T("Удалить файлы из клиента игры?"), IsChecked = false, Margin = new Thickness(0,0,0,10) };
            panel.Children.Add(delete);
            Description(panel, Locale.T("Удаление касается ранее опубликованных файлов, которых больше нет в этой папке. Перед публикацией появится их список. Игнорируемые папки и защищённые .ini сохраняются."));
            panel.Children.Add(new TextBlock { Text = Locale.T("GitHub token · Contents: Read and write · на диск не сохраняется"), FontSize = 12, Margin = new Thickness(0, 0, 0, 7) });
            PasswordBox token = new PasswordBox();
            panel.Children.Add(token);
            TextBlock publicationMode = new TextBlock { Name = "PublicationMode", Text = Locale.T("Режим: быстрое обновление по размеру и дате"), TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 12, 0, 0) };
            panel.Children.Add(publicationMode);
            TextBlock status = new TextBlock { Text = Locale.T("Готово к публикации"), TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 12, 0, 12) };
            panel.Children.Add(status);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(buttons);
            Button save = new Button { Content = Locale.T("Сохранить"), Margin = new Thickness(0, 0, 12, 0) };
            buttons.Children.Add(save);
            Button publishChanged = new Button { Name = "PublishChangedFiles", Content = Locale.T("Обновить только изменённые файлы"), Style = (Style)Application.Current.FindResource("Primary") };
            buttons.Children.Add(publishChanged);
            Button cancel = new Button { Content = Locale.T("Отменить"), Visibility = Visibility.Collapsed, Margin = new Thickness(12, 0, 0, 0) };
            buttons.Children.Add(cancel);
            Description(panel, Locale.T("Быстрый режим сравнивает размер и дату файла. Для изменений с сохранённой датой используйте полную проверку."));
            Button publish = new Button { Name = "PublishFullFiles", Content = Locale.T("Полная проверка и публикация"), Margin = new Thickness(0, 12, 0, 0) };
            panel.Children.Add(publish);
            Description(panel, Locale.T("Полная публикация проверяет все файлы по SHA-256."));
            Button publishSelected = new Button { Name = "PublishSelectedFiles", Content = Locale.T("Опубликовать выбранные файлы"), Margin = new Thickness(0, 12, 0, 0) };
            panel.Children.Add(publishSelected);
            Description(panel, Locale.T("Публикуются только выбранные файлы, без полной проверки клиента."));
            Button publishUpdater = new Button { Content = Locale.T("Опубликовать этот апдейтер") + " · " + SelfUpdateService.CurrentVersion.ToString(3), Margin = new Thickness(0, 12, 0, 0) };
            panel.Children.Add(publishUpdater);
            SelectionUpdateOperation operation = null;
            // Takes a fresh snapshot of the form for every action. Repository, tag and token are
            // trimmed; the exclusion lists are passed as typed.
            Func<AlveBex.UpdaterConfig> read = () => new AlveBex.UpdaterConfig {
                Repository = repository.Text.Trim(), ReleaseTag = tag.Text.Trim(),
                Token = token.Password.Trim(), ExcludedExtensions = extensions.Text,
                DeleteMissingFiles = delete.IsChecked == true,
                ExcludedDirectories = directories.Text
            };
            // Runs after a successful save or publish. It stores the config, points the manifest
            // source at the embedded GitHub URL and clears the cached update plan so the next
            // check rebuilds it.
            Action<AlveBex.UpdaterConfig> persist = next => {
                ResetVersionStatus();
                AlveBex.ConfigStore.Save(next);
                settings.ManifestSource = GitHubSource();
                storage.SaveSettings(settings);
                plan = null; SetBusy(false); UpdateSettingsStatus();
            };
            // Saving first checks the repository with a 30-second timeout and persists only when
            // that check succeeds. A failure shows its message in the status line and saves
            // nothing. A version check then runs when no availability result is known.
            save.Click += (s, e) => Async(new Func<Task>(async () => {
                ExtendVersionCheckTimeout(60000);
                try {
                    AlveBex.UpdaterConfig next = read();
                    GitHubUpdatePublisher publisher = new GitHubUpdatePublisher(next.Repository, next.ReleaseTag, next.Token, clientFolder, next.ExcludedExtensions, next.ExcludedDirectories);
                    status.Text = Locale.T("Проверка репозитория"); save.IsEnabled = false; publishChanged.IsEnabled = false; publish.IsEnabled = false; publishSelected.IsEnabled = false; publishUpdater.IsEnabled = false;
                    CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                    try { await publisher.ValidateAsync(timeout.Token); }
                    finally { timeout.Dispose(); }
                    persist(next); status.Text = Locale.T("Сохранено");
                } catch (Exception error) { SetBusy(busy); status.Text = error.Message; }
                finally { ResetVersionStatus(); }
                if (availability == null) await CheckVersionAsync();
            }));
            // Cancellation is requested from the running operation and takes effect after the
            // current file. The dialog refuses to close while an operation is set.
            cancel.Click += (s, e) => { operation.Cancel(); cancel.IsEnabled = false; status.Text = Locale.T("Отмена после текущего файла"); };
            dialog.Closing += (s, e) => { if (operation != null) e.Cancel = true; };
            // Shared publish path. With selected == null it publishes the whole client, fully
            // checked when full is true and by size and date otherwise; with a list it publishes
            // only those relative paths. It needs a token and requires the game to be closed
            // before anything is prepared.
            Func<string[], bool, Task> publishFiles = async (selected, full) => {
                ExtendVersionCheckTimeout(60000);
                publicationMode.Text = Locale.T(selected != null
                    ? "Режим: выбранные файлы"
                    : !full
                        ? "Режим: быстрое обновление по размеру и дате"
                        : "Режим: полная проверка SHA-256");
                AlveBex.UpdaterConfig next = read();
                if (String.IsNullOrWhiteSpace(token.Password)) { throw new InvalidDataException(Locale.T("Введите GitHub token для публикации.")); }
                Updater.EnsureGameClosed(clientFolder);
                // Asks for approval on the dialog's thread. When the release would delete files,
                // the full list is shown and only the explicit publish button approves; closing
                // that window declines. With no deletions a plain Yes/No box is used.
                Func<int, List<string>, Task<bool>> reviewFiles = async (count, removed) => await dialog.Dispatcher.InvokeAsync(() => {
                    string summary = Locale.T("Репозиторий: ") + next.Repository + Locale.T("\nИзменено файлов: ") + count +
                        Locale.T("\nУдалить у игроков: ") + removed.Count;
                    if (removed.Count > 0) {
                        Window review = Dialog(Locale.T("Файлы для удаления"), 650, out System.Windows.Controls.StackPanel panel);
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
                GitHubUpdatePublisher publisher = new GitHubUpdatePublisher(next.Repository, next.ReleaseTag, next.Token, clientFolder, next.ExcludedExtensions, next.ExcludedDirectories, next.DeleteMissingFiles);
                // The operation prepares the change set first, then passes it to the
                // review-and-upload step. The prepare step receives the full flag and true.
                operation = new SelectionUpdateOperation(clientFolder,
                    (catalog, cancellation, reportStatus) => publisher.PrepareAsync(catalog, full, true, cancellation, reportStatus),
                    async (changes, cancellation, reportStatus) => {
                        // Declining the review cancels the operation, so the run stops before any upload.
                        if (!await reviewFiles(changes.Changed, changes.Deleted)) operation.Cancel();
                        return await publisher.PublishPreparedAsync(changes, cancellation, reportStatus);
                    });
                save.IsEnabled = publishChanged.IsEnabled = publish.IsEnabled = publishSelected.IsEnabled = publishUpdater.IsEnabled = false; cancel.Visibility = Visibility.Visible; cancel.IsEnabled = true;
                try {
                    PublishResult result = await operation.PublishAsync(selected, new Progress<string>(message => status.Text = Locale.T(message)));
                    persist(next);
                    status.Text = Locale.T("Опубликовано") + ": " + result.Files + " · " + Locale.T("пропущено") + ": " + result.Reused + (result.Deleted == 0 ? "" : " · " + Locale.T("удалено") + ": " + result.Deleted) + " · " + Locale.T("активных") + ": " + result.RetainedRelease;
                } finally {
                    operation = null; cancel.Visibility = Visibility.Collapsed;
                    save.IsEnabled = publishChanged.IsEnabled = publish.IsEnabled = publishSelected.IsEnabled = publishUpdater.IsEnabled = true;
                }
                SetBusy(busy);
            };
            publish.Click += (s, e) => Async(new Func<Task>(delegate() { return publishFiles(null, true); }));
            publishChanged.Click += (s, e) => Async(new Func<Task>(delegate() { return publishFiles(null, false); }));
            // Lets the admin pick files, converts them to paths relative to the client folder and
            // publishes only those with the full check. Closing the picker returns a completed
            // task and publishes nothing.
            publishSelected.Click += (s, e) => Async(new Func<Task>(delegate() {
                var dialogFile = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Title = Locale.T("Выберите файлы для публикации") };
                if (dialogFile.ShowDialog() != true) return Task.FromResult(0);
                var relative = new List<string>();
                var folder = Path.GetFullPath(clientFolder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                foreach (var file in dialogFile.FileNames) {
                    var path = Path.GetFullPath(file);
                    // Selected files must be inside the client folder, not in a sibling whose name
                    // starts with its name. Their paths are made relative with forward slashes,
                    // for example "data/a.pak".
                    if (!path.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(Locale.T("Файл должен находиться в папке апдейтера."));
                    relative.Add(path.Substring(folder.Length).Replace("\\", "/"));
                }
                return publishFiles(relative.ToArray(), true);
            }));
            // Publishes the running updater executable after showing its version, size in MB and
            // SHA-256 for confirmation. It uses the application's base directory instead of the
            // client folder. Errors go through the usual report flow and are also shown in the
            // status line.
            publishUpdater.Click += (s, e) => Async(new Func<Task>(async delegate() {
                publicationMode.Text = Locale.T("Режим: публикация апдейтера");
                if (String.IsNullOrWhiteSpace(token.Password)) { throw new InvalidDataException(Locale.T("Введите GitHub token для публикации.")); }
                try {
                    ExtendVersionCheckTimeout(60000);
                    AlveBex.UpdaterConfig next = read();
                    String executable = SelfUpdateInstall.Executable;
                    UpdaterRelease release = UpdaterRelease.FromFile(executable);
                    String message = Locale.T("Версия апдейтера: ") + release.Version
                        + "\n" + next.Repository + " / " + next.ReleaseTag + "\n"
                        + (release.Size / 1048576D).ToString("0.0") + " MB\nSHA-256: " + release.Sha256;
                    if (MessageBox.Show(dialog,
                            message + Locale.T("\n\nИгроки получат эту версию автоматически. Опубликовать?"),
                            Locale.T("Публикация апдейтера"),
                            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        // Declining publishes nothing; the finally block still restores the buttons.
                        return;
                    }
                    GitHubUpdatePublisher publisher = new GitHubUpdatePublisher(
                        next.Repository, next.ReleaseTag, next.Token, AppDomain.CurrentDomain.BaseDirectory,
                        next.ExcludedExtensions, next.ExcludedDirectories);
                    status.Text = Locale.T("Публикация апдейтера") + " · " + SelfUpdateService.CurrentVersion.ToString(3);
                    save.IsEnabled = publishChanged.IsEnabled = publish.IsEnabled = publishSelected.IsEnabled = publishUpdater.IsEnabled = false;
                    PublishResult result = await publisher.PublishUpdaterAsync(SelfUpdateService.CurrentVersion, SelfUpdateService.CurrentVersion);
                    persist(next);
                    status.Text = Locale.T("Опубликовано") + ": " + result.Files + " · " + Locale.T("удалено") + ": " + result.Deleted + " · " + Locale.T("активных") + ": " + result.RetainedRelease;
                } catch (Exception error) {
                    await ShowUpdaterErrorAsync(error, Locale.T("Публикация апдейтера"));
                    status.Text = error.Message;
                } finally { save.IsEnabled = publishChanged.IsEnabled = publish.IsEnabled = publishSelected.IsEnabled = publishUpdater.IsEnabled = true; SetBusy(busy); }
            }));
            dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            dialog.ShowDialog(); token.Clear();
        }

        /// <summary>
        /// The Closed handler is registered even when content updates are disabled. It sets closed,
        /// stops the timer and cancels any in-flight refresh. When enabled, a one-minute timer
        /// refreshes the content and the first refresh starts once the window has loaded.
        /// </summary>
        private void ConfigureLauncherContent(bool enabled) {
            ApplyServerContentLanguage();
            Window.Closed += (s, e) => {
                closed = true;
                if (serverContentTimer != null) serverContentTimer.Stop();
                var cancellation = serverContentCancellation;
                if (cancellation != null) { cancellation.Cancel(); cancellation.Dispose(); }
            };
            if (!enabled) return;
            serverContentTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            serverContentTimer.Tick += async delegate { await RefreshServerContentAsync(); };
            Window.Loaded += delegate { StartServerContentUpdates(); };
        }

        internal void ApplyServerContentLanguage() {
            // Maps the three content states to their localized labels. Any state other than
            // Current or Unavailable shows the checking label. The dot is green only for Current.
            string key = serverContentState == ServerContentState.Current ? "АКТУАЛЬНО"
                : serverContentState == ServerContentState.Unavailable ? "НЕТ ДАННЫХ" : "ПРОВЕРКА";
            Find<TextBlock>("ServerState").Text = Locale.T(key);
            Find<TextBlock>("ServerState").ToolTip = Locale.T("Свежая статистика с сайта Brinevan.");
            Find<System.Windows.Shapes.Ellipse>("ServerStateDot").Fill = Brush(serverContentState == ServerContentState.Current ? "#45E0AC" : "#74847D");
        }

        /// <summary>
        /// Returns an already completed task after the window has closed. Otherwise it runs the
        /// refresh on the window's dispatcher and unwraps the nested task so callers can await the
        /// refresh itself.
        /// </summary>
        internal Task RefreshServerContentAsync() {
            if (closed) return Task.FromResult(0);
            return Window.Dispatcher.InvokeAsync(new Func<Task>(RefreshServerContentOnUiAsync)).Task.Unwrap();
        }

        /// <summary>
        /// Fetches the site's stats over HTTP/1.1 and reads at most 16384 bytes. The limit is
        /// checked once against a declared Content-Length and again while streaming, because the
        /// header may be missing or wrong. The body is decoded as strict UTF-8, so invalid bytes
        /// throw instead of being replaced.
        /// </summary>
        private static async Task<int> ReadServerOnlineAsync(CancellationToken token) {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, "https://brinevan.example/api/stats/") { Version = new Version(1, 1) };
            HttpResponseMessage response = await BrinevanSupportBackend.Http().SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            using (response) {
                response.EnsureSuccessStatusCode();
                if (response.Content.Headers.ContentLength > 16384) throw new InvalidDataException("Website response is too large.");
                using (Stream source = await response.Content.ReadAsStreamAsync())
                using (MemoryStream buffer = new MemoryStream()) {
                    byte[] bytes = new byte[4096]; int count;
                    while ((count = await source.ReadAsync(bytes, 0, bytes.Length, token)) > 0) {
                        if (buffer.Length + count > 16384) throw new InvalidDataException("Website response is too large.");
                        buffer.Write(bytes, 0, count);
                    }
                    Encoding utf8 = new UTF8Encoding(false, true);
                    return ParseServerOnline(utf8.GetString(buffer.ToArray()));
                }
            }
        }

        /// <summary>
        /// Accepts only a non-negative boxed int under "online". A null document, a missing key,
        /// any other value type or a negative number throws InvalidDataException.
        /// </summary>
        internal static int ParseServerOnline(string json) {
            var document = Storage.Json().Deserialize<Dictionary<string, object>>(json);
            object value;
            if (document == null || !document.TryGetValue("online", out value) || !(value is int) || (int)value < 0)
                throw new InvalidDataException("Invalid website online response.");
            return (int)value;
        }

        /// <summary>
        /// Failures to open a link are shown as a notice instead of being thrown to the caller.
        /// </summary>
        private void OpenWebsite(string url) {
            try {
                OpenLink(url);
            } catch (Exception error) {
                Notice(Locale.T("Не удалось открыть сайт: ") + error.Message);
            }
        }

        /// <summary>
        /// Any language other than "en" is treated as Russian. Each registered localizer runs
        /// again, followed by the labels built in code; SetBusy(busy) re-applies the current busy
        /// state so its texts are refreshed too.
        /// </summary>
        private void ApplyLanguage(string language) {
            Locale.Language = language == "en" ? "en" : "ru";
            if (localizedControls != null) foreach (var apply in localizedControls) apply();
            Find<Button>("LanguageButton").Content = Locale.Language == "en" ? "EN" : "RU";
            ApplyServerContentLanguage();
            UpdateSupportBadge();
            RefreshAccounts();
            UpdateSettingsStatus();
            SetBusy(busy);
        }

        /// <summary>
        /// Ignored while an update or login is running. The toggled language is saved before it is
        /// applied, and the previous setting is restored in memory if saving or applying throws.
        /// </summary>
        internal void SwitchLanguage() {
            if (busy || loginCancellation != null) return;
            string previous = settings.UiLanguage;
            settings.UiLanguage = Locale.Language == "en" ? "ru" : "en";
            try {
                storage.SaveSettings(settings);
                ApplyLanguage(settings.UiLanguage);
            } catch (Exception error) {
                settings.UiLanguage = previous;
                Notice(error.Message);
            }
        }
    }
}
