/*
 * Builds and runs the launcher's modal support-chat window. ShowSupport reuses an open window, or
 * else loads chat state and any saved draft, builds the whole WPF layout in code, wires the input,
 * paste, send and close handlers, and shows it as a dialog. RenderSupportHistory redraws the
 * message list only when the serialized messages change, and it records the support replies it
 * drew so that MarkSupportRead marks only those. Images come from the clipboard (re-encoded to PNG
 * through a size-limited stream) or from a file dialog (checked by size and extension). Both paths
 * go through SetSupportAttachment, which holds the single pending attachment and its preview.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Windows.Input;
using Microsoft.Win32;
using System.Linq;
using System.Windows.Resources;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Brinevan
{
    public sealed partial class Launcher
    {
        private void ShowSupport(string status = null, bool statusError = false)
        {
            // Only one support window exists at a time. A second call passes on the status, brings
            // the open window forward and returns without rebuilding anything.
            if (supportWindow != null)
            {
                if (status != null) SupportStatus(status, statusError);
                supportWindow.Activate();
                return;
            }
            // If chat initialization throws, the window is not opened at all and only a notice is
            // shown.
            try { InitializeSupportChat(); }
            catch
            {
                Notice(Locale.T("Не удалось прочитать историю чата. Сохранённый файл оставлен без изменений."));
                return;
            }
            // The stored draft is merged only when there is no in-chat draft and no ticket yet, so
            // an ongoing conversation's composer is never overwritten. A failed draft read shows a
            // notice and the window still opens.
            if (string.IsNullOrEmpty(supportState.Draft) &&
                string.IsNullOrEmpty(supportState.TicketId))
            {
                try
                {
                    var draft = storage.LoadSupportDraft();
                    // Subject and message are joined by a newline and trimmed. For example, a null
                    // subject and the message "hi" give "\nhi", which becomes "hi".
                    if (!string.IsNullOrEmpty(draft.Message))
                        supportState.Draft = ((draft.Subject ?? "") + "\n" + draft.Message).Trim();
                    if (string.IsNullOrEmpty(supportState.Name)) supportState.Name = draft.Login;
                }
                catch
                {
                    Notice(Locale.T("Не удалось прочитать черновик обращения. Сохранённый файл оставлен без изменений."));
                }
            }
            // As a last fallback, the selected account's login fills an empty name, but only when
            // it is 2 to 80 characters long. The upper bound matches the name box's MaxLength of
            // 80.
            var selected = accounts.FirstOrDefault(a => a.Id == settings.SelectedAccount);
            if (string.IsNullOrEmpty(supportState.Name) && selected != null &&
                selected.Login.Length >= 2 && selected.Login.Length <= 80)
                supportState.Name = selected.Login;

            // The window is borderless and not resizable. Its height is capped at 720 or the work
            // area minus 32, so a 680 px work area gives 648, and WPF still enforces MinHeight 510
            // if that cap is smaller.
            supportWindow = new Window
            {
                Title = Locale.T("Техническая поддержка") + " — BRINEVAN",
                Owner = Window, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Width = 620, Height = Math.Min(720, SystemParameters.WorkArea.Height - 32),
                MinHeight = 510,
                ResizeMode = ResizeMode.NoResize, WindowStyle = WindowStyle.None,
                Style = (Style)Application.Current.FindResource("DialogShell"),
                Background = Brush("#181B22"), Foreground = System.Windows.Media.Brushes.White,
                ShowInTaskbar = false, Icon = Window.Icon
            };
            // Gives the dialog its own NameScope, a separate namespace for the named elements
            // inside it.
            NameScope.SetNameScope(supportWindow, new NameScope());
            // With WindowStyle None, the top 48 px act as the caption for dragging. The resize
            // border is zero and the corners are rounded to 14.
            WindowChrome.SetWindowChrome(supportWindow, new WindowChrome
            {
                CaptionHeight = 48, ResizeBorderThickness = new Thickness(0),
                GlassFrameThickness = new Thickness(0), CornerRadius = new CornerRadius(14),
                UseAeroCaptionButtons = false
            });
            // Any element that raises the system close command inside this window closes it.
            supportWindow.CommandBindings.Add(new CommandBinding(
                SystemCommands.CloseWindowCommand, (s, e) => supportWindow.Close()));
            var root = new Grid { Margin = new Thickness(24, 4, 24, 24) };
            // The five rows are title, history (the star row takes the remaining height), contact
            // details, status and composer, matching the Grid.SetRow indices 0 to 4 used below.
            foreach (var h in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star),
                GridLength.Auto, GridLength.Auto, GridLength.Auto })
                root.RowDefinitions.Add(new RowDefinition { Height = h });
            supportWindow.Content = root;

            var title = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
            root.Children.Add(title);
            title.Children.Add(new TextBlock { Text = Locale.T("Техническая поддержка"),
                FontSize = 23, FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.White });
            title.Children.Add(new TextBlock { Text = Locale.T("Задайте вопрос. Support ответит прямо в этом чате."),
                FontSize = 12, Foreground = Brush("#CCD2DD"), Margin = new Thickness(0, 7, 0, 0),
                TextWrapping = TextWrapping.Wrap });
            // Starts empty; RenderSupportHistory fills in the ticket text once history arrives.
            supportTicket = new TextBlock { FontSize = 10, Foreground = Brush("#70E8B5"), Margin = new Thickness(0, 8, 0, 0) };
            RegisterSupport("SupportTicket", supportTicket);
            title.Children.Add(supportTicket);

            supportMessages = new StackPanel { Margin = new Thickness(14, 12, 14, 12) };
            RegisterSupport("SupportMessages", supportMessages);
            // Horizontal scrolling is disabled so message text wraps to the panel width instead of
            // widening it.
            supportScroll = new ScrollViewer { Content = supportMessages, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            RegisterSupport("SupportScroll", supportScroll);
            var history = new Border { Background = Brush("#22262F"), BorderBrush = Brush("#38414E"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10), Child = supportScroll };
            Grid.SetRow(history, 1); root.Children.Add(history);

            // The optional contact fields sit collapsed in an Expander, in two columns separated
            // by a 10 px gap column.
            var details = new Expander { Header = Locale.T("Контакт (необязательно)"), Foreground = Brush("#D9DEE8"),
                Margin = new Thickness(0, 14, 0, 0), FontSize = 12 };
            var detailsGrid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            detailsGrid.ColumnDefinitions.Add(new ColumnDefinition());
            detailsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            detailsGrid.ColumnDefinitions.Add(new ColumnDefinition());
            var nameBox = new StackPanel(); detailsGrid.Children.Add(nameBox);
            nameBox.Children.Add(new TextBlock { Text = Locale.T("Логин аккаунта · необязательно"), Foreground = Brush("#CDD4E0"), FontSize = 11, Margin = new Thickness(0, 0, 0, 6) });
            supportName = new TextBox { Text = supportState.Name ?? "", MaxLength = 80, FontSize = 12, Background = Brush("#20242D") };
            RegisterSupport("SupportNameInput", supportName);
            nameBox.Children.Add(supportName);
            var tgBox = new StackPanel(); Grid.SetColumn(tgBox, 2); detailsGrid.Children.Add(tgBox);
            tgBox.Children.Add(new TextBlock { Text = "Telegram", Foreground = Brush("#CDD4E0"), FontSize = 11, Margin = new Thickness(0, 0, 0, 6) });
            supportTelegram = new TextBox { Text = supportState.Telegram ?? "", MaxLength = 80, FontSize = 12, Background = Brush("#20242D") };
            RegisterSupport("SupportTelegramInput", supportTelegram);
            tgBox.Children.Add(supportTelegram);
            details.Content = detailsGrid;
            Grid.SetRow(details, 2); root.Children.Add(details);

            supportStatus = new TextBlock {
                Text = Locale.T("Подключаемся к чату…"),
                FontSize = 11, Foreground = Brush("#CCD2DD"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 9) };
            RegisterSupport("SupportStatus", supportStatus);
            Grid.SetRow(supportStatus, 3); root.Children.Add(supportStatus);

            var composer = new Grid();
            composer.RowDefinitions.Add(new RowDefinition());
            composer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            composer.ColumnDefinitions.Add(new ColumnDefinition());
            composer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            composer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The composer is preloaded with the current draft, and its length is capped by the
            // client's message limit.
            supportInput = new TextBox { Text = supportState.Draft ?? "", MaxLength = SupportChatClient.MaxMessageLength, Height = 88,
                AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                VerticalContentAlignment = VerticalAlignment.Top, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Background = Brush("#20242D"), Foreground = System.Windows.Media.Brushes.White,
                ToolTip = Locale.T("Введите сообщение или вставьте скриншот (Ctrl+V). Enter — отправить, Shift+Enter — новая строка.") };
            RegisterSupport("SupportMessageInput", supportInput);
            composer.Children.Add(supportInput);
            var actions = new StackPanel { }; Grid.SetColumn(actions, 2); composer.Children.Add(actions);
            // Send and attach start disabled if a send is already in flight when the window is
            // built.
            supportSend = new Button { Content = Locale.T("Отправить"), IsEnabled = !supportSending,
                Height = 44, Style = (Style)Application.Current.FindResource("FooterAction"), MinHeight = 44,
                Background = Brush("#67E3AB"), Foreground = Brush("#082A1C"),
                BorderBrush = Brush("#67E3AB"), Padding = new Thickness(15, 8, 15, 8) };
            RegisterSupport("SupportSendButton", supportSend);
            actions.Children.Add(supportSend);
            supportAttach = new Button { Content = Locale.T("Прикрепить фото"), IsEnabled = !supportSending,
                MinHeight = 34, FontSize = 11, Padding = new Thickness(12, 6, 12, 6),
                Style = (Style)Application.Current.FindResource("Quiet"), Margin = new Thickness(0, 4, 0, 0) };
            RegisterSupport("SupportAttachButton", supportAttach);
            actions.Children.Add(supportAttach);
            // The attachment bar spans all three composer columns under the input. The remove
            // button docks right, the preview docks left, and the label, added last, fills the
            // space between them.
            var attachmentBar = new DockPanel { Margin = new Thickness(0, 5, 0, 0) };
            Grid.SetRow(attachmentBar, 1); Grid.SetColumnSpan(attachmentBar, 3); composer.Children.Add(attachmentBar);
            supportRemoveAttachment = new Button { Content = "×", Style = (Style)Application.Current.FindResource("Quiet"),
                MinHeight = 28, Padding = new Thickness(8, 2, 8, 2), Visibility = Visibility.Collapsed,
                ToolTip = Locale.T("Удалить вложение") };
            RegisterSupport("SupportRemoveAttachment", supportRemoveAttachment);
            DockPanel.SetDock(supportRemoveAttachment, Dock.Right);
            attachmentBar.Children.Add(supportRemoveAttachment);
            supportAttachmentPreview = new Image { MaxWidth = 150, MaxHeight = 88,
                Stretch = Stretch.Uniform, Visibility = Visibility.Collapsed,
                Margin = new Thickness(0, 0, 10, 0) };
            RegisterSupport("SupportAttachmentPreview", supportAttachmentPreview);
            DockPanel.SetDock(supportAttachmentPreview, Dock.Left);
            attachmentBar.Children.Add(supportAttachmentPreview);
            supportAttachmentLabel = new TextBlock { FontSize = 11, Foreground = Brush("#B5DFC9"),
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            attachmentBar.Children.Add(supportAttachmentLabel);
            Grid.SetRow(composer, 4); root.Children.Add(composer);

            // Resets per-window render state. A null fingerprint forces the first render to draw,
            // and clearing the rendered reply ids ensures nothing counts as read before it has
            // been drawn again.
            supportFingerprint = null; supportAttachment = null; supportRenderedReplyIds.Clear();
            supportSend.Click += async (s, e) => await SendSupportAsync();
            supportAttach.Click += (s, e) => SelectSupportAttachment();
            supportRemoveAttachment.Click += (s, e) => SetSupportAttachment(null);
            // A TextBox normally enables Paste only for text, so the command is forced on when the
            // clipboard holds an image. A busy clipboard (ExternalException) also enables it, so
            // the executed handler can report the problem. While sending, default behaviour
            // applies.
            CommandManager.AddPreviewCanExecuteHandler(supportInput, (s, e) =>
            {
                if (!ReferenceEquals(e.Command, ApplicationCommands.Paste) || supportSending) return;
                try { if (ContainsSupportClipboardImage()) { e.CanExecute = true; e.Handled = true; } }
                catch (ExternalException) { e.CanExecute = true; e.Handled = true; }
            });
            // When PasteSupportClipboardImage returns true the paste is consumed; when it returns
            // false, the normal text paste goes ahead.
            CommandManager.AddPreviewExecutedHandler(supportInput, (s, e) =>
            { if (ReferenceEquals(e.Command, ApplicationCommands.Paste) && !supportSending) e.Handled = PasteSupportClipboardImage(); });
            // Plain Enter sends. Shift+Enter is not handled here, so AcceptsReturn inserts a
            // newline.
            supportInput.PreviewKeyDown += async (s, e) =>
            { if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0) { e.Handled = true; await SendSupportAsync(); } };
            // Each edit restarts supportDraftTimer, so its tick fires only after edits pause, and
            // the send button's state is refreshed.
            foreach (var input in new[] { supportInput, supportName, supportTelegram })
                input.TextChanged += (s, e) => { supportDraftTimer.Stop(); supportDraftTimer.Start(); UpdateSupportSendEnabled(); };
            supportWindow.PreviewKeyDown += (s, e) =>
            { if (e.Key == Key.Escape) supportWindow.Close(); };
            // Activation marks messages read only after at least one render has happened (non-null
            // fingerprint).
            supportWindow.Activated += (s, e) => { if (supportFingerprint != null) MarkSupportRead(); };
            // The first poll waits for Loaded, so every control above exists and has been laid
            // out.
            supportWindow.Loaded += async (s, e) => await PollSupportAsync();
            // On close, image loads are cancelled, the draft timer is stopped and the composer is
            // saved. The fields are then nulled so the next ShowSupport builds a fresh window, and
            // RenderSupportHistory's null check stops it from touching the closed one.
            supportWindow.Closed += (s, e) =>
            { CancelSupportImages(); supportDraftTimer.Stop(); SaveSupportComposer(); supportWindow = null; supportInput = null; supportStatus = null; supportMessages = null; };
            UpdateSupportSendEnabled();
            if (status != null) SupportStatus(status, statusError);
            // ShowDialog blocks until the window closes, so the initial status is applied before
            // this call.
            supportWindow.ShowDialog();
        }

        /// <summary>
        /// Marks only ids that are both unread and actually rendered. For example, unread {5, 7}
        /// with rendered {5} marks just 5.
        /// </summary>
        private void MarkSupportRead()
        {
            if (supportState == null || supportState.UnreadMessageIds == null ||
                supportState.UnreadMessageIds.Count == 0) return;
            var ids = supportState.UnreadMessageIds.Intersect(supportRenderedReplyIds).ToArray();
            if (ids.Length == 0) return;
            supportCursor.MarkRead(ids);
            // The badge is updated only after the state is saved successfully. A save failure is
            // reported in the status line instead.
            try { supportStorage.Save(supportState); UpdateSupportBadge(); }
            catch { SupportStatus(Locale.T("Не удалось сохранить состояние чата."), true); }
        }

        private void RenderSupportHistory(SupportChatHistory history)
        {
            if (supportMessages == null) return;
            // Rendered reply ids and the ticket line are recomputed on every call, even when the
            // fingerprint check below skips the redraw.
            supportRenderedReplyIds = history.Messages
                .Where(m => m.Role == "gm").Select(m => m.Id).ToList();
            supportTicket.Text = string.IsNullOrEmpty(history.TicketId) ? "" : Locale.T("Тикет: ") + history.TicketId;
            // The JSON of the messages serves as the fingerprint. An identical fingerprint skips
            // the redraw, which keeps the scroll position and the images already loaded.
            var fingerprint = Storage.Json().Serialize(history.Messages);
            if (fingerprint == supportFingerprint) return;
            supportFingerprint = fingerprint;
            CancelSupportImages();
            // The new linked token is cancelled when supportCancellation is cancelled, or by the
            // next redraw or window close through CancelSupportImages.
            supportImageCancellation = CancellationTokenSource.CreateLinkedTokenSource(supportCancellation.Token);
            // The view counts as at the bottom when it cannot scroll or is within 30 px of the
            // end. For example, with a scrollable height of 500, an offset of 475 counts and 460
            // does not.
            var atEnd = supportScroll.ScrollableHeight == 0 ||
                supportScroll.VerticalOffset >= supportScroll.ScrollableHeight - 30;
            supportMessages.Children.Clear();
            if (history.Messages.Count == 0)
                supportMessages.Children.Add(new TextBlock { Text = Locale.T("Опишите проблему — начнём с вашего сообщения."),
                    Foreground = Brush("#CCD2DD"), TextWrapping = TextWrapping.Wrap,
                    FontSize = 13, Margin = new Thickness(5, 18, 5, 18),
                    TextAlignment = TextAlignment.Center });
            foreach (var message in history.Messages)
            {
                // A "user" message is right-aligned in green and a "system" message is centred
                // with no header. Any other role is shown on the left as Support.
                var user = message.Role == "user";
                var system = message.Role == "system";
                var panel = new StackPanel();
                if (!system) panel.Children.Add(new TextBlock { Text = user ? Locale.T("Вы") : "Support",
                    FontWeight = FontWeights.Bold, FontSize = 10, Foreground = Brush(user ? "#D0F3E0" : "#8FE7BA"),
                    Margin = new Thickness(0, 0, 0, 5) });
                if (!string.IsNullOrEmpty(message.Text)) panel.Children.Add(new TextBlock { Text = message.Text,
                    Foreground = System.Windows.Media.Brushes.White, FontSize = 13, TextWrapping = TextWrapping.Wrap,
                    LineHeight = 21 });
                // An image is shown only if TryImageUri accepts the URL. The preview starts
                // collapsed behind a loading text, and LoadSupportImageAsync runs without being
                // awaited, under the current image token.
                if (!string.IsNullOrEmpty(message.ImageUrl) && supportClient.TryImageUri(message.ImageUrl, out var uri))
                {
                    var preview = new Image { MaxWidth = 400, MaxHeight = 220, Stretch = Stretch.Uniform,
                        HorizontalAlignment = HorizontalAlignment.Left, Visibility = Visibility.Collapsed,
                        Margin = new Thickness(0, 7, 0, 0) };
                    panel.Children.Add(preview);
                    var fallback = new TextBlock { Text = Locale.T("Загружаем изображение…"),
                        Foreground = Brush("#CCD2DD"), FontSize = 11, Margin = new Thickness(0, 7, 0, 0) };
                    panel.Children.Add(fallback);
                    var open = new Button { Content = Locale.T("Открыть изображение ↗"),
                        Style = (Style)Application.Current.FindResource("Quiet"),
                        HorizontalAlignment = HorizontalAlignment.Left, MinHeight = 30,
                        Padding = new Thickness(0, 6, 0, 6), Foreground = Brush("#99EDC8"), FontSize = 12 };
                    // The absolute URI is copied into a local so each button's handler opens its
                    // own message's link.
                    var url = uri.AbsoluteUri;
                    open.Click += (s, e) => OpenWebsite(url);
                    panel.Children.Add(open);
                    LoadSupportImageAsync(message.ImageUrl, preview, fallback, supportMessages,
                        supportImageCancellation.Token, atEnd);
                }
                DateTimeOffset createdAt;
                // CreatedAt is parsed with the invariant culture and shown in local time. An
                // unparseable value simply leaves out the timestamp.
                if (DateTimeOffset.TryParse(message.CreatedAt, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out createdAt))
                    panel.Children.Add(new TextBlock {
                        Text = createdAt.LocalDateTime.ToString("dd.MM · HH:mm"),
                        FontSize = 10, Foreground = Brush("#C3D0DC"),
                        Margin = new Thickness(0, 5, 0, 0), HorizontalAlignment = HorizontalAlignment.Right });
                supportMessages.Children.Add(new Border { Child = panel, CornerRadius = new CornerRadius(10),
                    Background = Brush(system ? "#282D36" : user ? "#214E3C" : "#303743"),
                    BorderBrush = Brush(system ? "#38404C" : user ? "#397C5B" : "#465161"),
                    BorderThickness = new Thickness(1), Padding = new Thickness(13, 10, 13, 10),
                    MaxWidth = 440, HorizontalAlignment = system ? HorizontalAlignment.Center : user ?
                        HorizontalAlignment.Right : HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 12) });
            }
            // Scrolling is queued at Loaded priority so it runs after the new children are laid
            // out. The local copy keeps the call valid even if the field is nulled on close first.
            if (atEnd)
            {
                var scroll = supportScroll;
                scroll.Dispatcher.BeginInvoke((Action)(() => scroll.ScrollToEnd()), DispatcherPriority.Loaded);
            }
        }

        private void CancelSupportImages()
        {
            if (supportImageCancellation == null) return;
            // The source is cancelled before being disposed. Nulling it makes repeated calls do
            // nothing.
            supportImageCancellation.Cancel(); supportImageCancellation.Dispose(); supportImageCancellation = null;
        }

        /// <summary>
        /// With OnLoad caching, the whole stream is read during EndInit, so disposing it afterwards
        /// is fine. DecodePixelWidth scales to the given width while keeping the aspect ratio, and
        /// Freeze makes the bitmap usable from other threads. Invalid data throws to the caller.
        /// </summary>
        private static BitmapSource DecodeSupportImage(byte[] data, int width)
        {
            using (var stream = new System.IO.MemoryStream(data, false))
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.DecodePixelWidth = width;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze(); return bitmap;
            }
        }

        /// <summary>
        /// Holds at most one pending attachment, and null clears it. If the preview fails to
        /// decode, the attachment is still kept and only the preview is missing.
        /// </summary>
        private void SetSupportAttachment(SupportChatAttachment attachment)
        {
            supportAttachment = attachment;
            supportAttachmentLabel.Text = attachment == null ? "" : attachment.FileName;
            supportRemoveAttachment.Visibility = attachment == null ? Visibility.Collapsed : Visibility.Visible;
            supportAttachmentPreview.Source = null;
            supportAttachmentPreview.Visibility = Visibility.Collapsed;
            if (attachment != null)
            {
                try
                {
                    supportAttachmentPreview.Source = DecodeSupportImage(attachment.Data, 150);
                    supportAttachmentPreview.Visibility = Visibility.Visible;
                }
                catch { SupportStatus(Locale.T("Не удалось показать превью. Изображение можно отправить."), true); }
            }
            UpdateSupportSendEnabled();
        }

        /// <summary>
        /// Returns true whenever the paste was dealt with here, including errors, and false only
        /// when the clipboard has no image so normal text paste proceeds.
        /// </summary>
        private bool PasteSupportClipboardImage()
        {
            BitmapSource image;
            try { image = ReadSupportClipboardImage(); }
            catch (ExternalException) { SupportStatus(Locale.T("Буфер обмена занят. Повторите вставку."), true); return true; }
            try
            {
                if (image == null) return false;
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(image));
                using (var output = new SupportPngStream())
                {
                    // If saving fails because the size-limited stream reports LimitExceeded, a
                    // size message is shown. Any other failure is rethrown to the outer catches.
                    try { encoder.Save(output); }
                    catch
                    {
                        if (!output.LimitExceeded) throw;
                        SupportStatus(Locale.T("Размер изображения — до 8 МБ."), true); return true;
                    }
                    // Pasted images always become a PNG named screenshot.png, whatever format the
                    // clipboard held.
                    SetSupportAttachment(new SupportChatAttachment { FileName = "screenshot.png",
                        MimeType = "image/png", Data = output.ToArray() });
                }
            }
            catch (SupportChatException exception)
            { SupportStatus(SupportError(exception), true); }
            catch { SupportStatus(Locale.T("Не удалось открыть изображение."), true); }
            return true;
        }

        private void SelectSupportAttachment()
        {
            var dialog = new OpenFileDialog { Filter = Locale.T("Изображения") + "|*.jpg;*.jpeg;*.png;*.webp;*.gif",
                CheckFileExists = true };
            // Returns quietly if the dialog is cancelled.
            if (dialog.ShowDialog(supportWindow) != true) return;
            try
            {
                // The file size is checked before any bytes are read, so oversized files are never
                // loaded into memory.
                if (new FileInfo(dialog.FileName).Length > SupportChatClient.MaxImageBytes)
                { SupportStatus(Locale.T("Размер изображения — до 8 МБ."), true); return; }
                var extension = Path.GetExtension(dialog.FileName).ToLowerInvariant();
                // The MIME type comes only from the extension, and the file content is not
                // inspected. Any extension outside the four listed gives an empty type and is
                // rejected.
                var mime = extension == ".jpg" || extension == ".jpeg" ? "image/jpeg" :
                    extension == ".png" ? "image/png" : extension == ".gif" ? "image/gif" :
                    extension == ".webp" ? "image/webp" : "";
                if (mime.Length == 0)
                { SupportStatus(Locale.T("Выберите JPG, PNG, WEBP или GIF."), true); return; }
                SetSupportAttachment(new SupportChatAttachment { FileName = Path.GetFileName(dialog.FileName),
                    MimeType = mime, Data = File.ReadAllBytes(dialog.FileName) });
            }
            catch { SupportStatus(Locale.T("Не удалось открыть изображение."), true); }
        }
    }
}
