/*
 * Runs the launcher's WPF window off-screen through layout, rendering and support-chat race
 * checks, and writes a pass report. Run creates a throwaway fixtures folder beside the output
 * file. Every check goes through one shared assert delegate, which throws on the first failure and
 * otherwise records a PASS line. Modal dialogs are checked by queuing an ApplicationIdle callback
 * before raising the click that opens them. The race tests hold and release fixture HTTP responses
 * and use WaitFor to pump the dispatcher until a condition holds, while the Render helpers save
 * windows to PNG files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AlveBex;
using SysIO = System.IO;

namespace Brinevan
{
    public static class UiTests
    {
        /// <summary>
        /// Every mode checks the main window and the support chat layout. The plain run adds the
        /// support races, the server status and the update flow; appearance renders the windows at
        /// two sizes; admin opens and renders the admin panel. The report is written only when
        /// every check passes.
        /// </summary>
        internal static void Run(string output, bool admin, bool appearance)
        {
            // Previews are written to the output file's directory. The fixtures folder gets a GUID
            // suffix, so repeated runs never reuse an earlier run's profile or client folder.
            string root = Path.GetDirectoryName(Path.GetFullPath(output));
            string folder = Path.Combine(root, "ui-fixtures-" + Guid.NewGuid().ToString("N"));
            string client = Path.Combine(folder, "ui-client");
            Directory.CreateDirectory(client);
            // Admin wins over appearance when both flags are set, so admin=true, appearance=true
            // gives the label "ADMIN UI".
            string label = admin ? "ADMIN UI" : appearance ? "APPEARANCE" : "UI";
            var results = new List<string>();
            // A failed check throws at once, so later checks never run and the report is not
            // written; a passing check appends its name with a PASS prefix.
            Action<bool, string> assert = delegate(bool ok, string name) { if (!ok) throw new Exception(label + " FAIL: " + name); results.Add("PASS: " + name); };
            var launcher = new Launcher(new Storage(Path.Combine(folder, "ui-profile")), true, client, false, true);
            var window = launcher.Window;
            var fixture = new SupportChatTests.Fixture();
            // Every support client the launcher asks for is the fixture's client, so chat traffic
            // goes to the fixture instead of a server.
            launcher.CreateSupportClient = () => fixture.Client;
            launcher.SupportNotification = delegate { };
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            // The window is placed far outside any screen and is not activated when shown, so the
            // test needs no visible or focused window.
            window.Left = -12000; window.Top = -12000; window.ShowActivated = false;
            try {
                window.Show();
                CheckMainLayout(window, assert);
                if (appearance) {
                    launcher.Render(Path.Combine(root, "main-preview.png"));
                    // Shrinking to the minimum size and checking again makes sure the sidebar and
                    // header rules hold at both the default and the compact size.
                    window.Width = window.MinWidth; window.Height = window.MinHeight;
                    CheckMainLayout(window, assert);
                    launcher.Render(Path.Combine(root, "main-compact-preview.png"));
                }
                // The dialogs are modal, so each check runs inside their modal loop and closes
                // them; a failure is kept and rethrown once the click has returned.
                Exception callbackError = null;
                // The callback runs once the dispatcher is idle, which is after the click below
                // has opened the dialog and entered its modal loop. Single() requires that the
                // main window owns exactly one window at that point.
                window.Dispatcher.BeginInvoke(new Action(delegate {
                    Window dialog = window.OwnedWindows.Cast<Window>().Single();
                    try {
                        CheckSupportLayout(dialog, assert);
                        if (appearance) RenderDialog(dialog, Path.Combine(root, "support-preview.png"));
                    } catch (Exception e) { callbackError = e; }
                    // The dialog is closed even after a failed check, so the modal call inside the
                    // click handler returns and the test can go on.
                    dialog.Close();
                }), DispatcherPriority.ApplicationIdle);
                ((Button)window.FindName("SupportButton")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                // Rethrowing here reports a layout failure from inside the modal loop as a normal
                // failure of Run.
                if (callbackError != null) throw callbackError;
                if (admin) {
                    window.Dispatcher.BeginInvoke(new Action(delegate {
                        Window dialog = window.OwnedWindows.Cast<Window>().Single();
                        try {
                            assert(Descendants(dialog).OfType<Button>().Any(button => button.Name == "PublishChangedFiles"), "admin panel opens with its publish actions");
                            RenderDialog(dialog, Path.Combine(root, "admin-preview.png"));
                        } catch (Exception e) { callbackError = e; }
                        dialog.Close();
                    }), DispatcherPriority.ApplicationIdle);
                    // OpenAdmin returns only after the queued callback above has closed the admin
                    // dialog.
                    launcher.OpenAdmin();
                    if (callbackError != null) throw callbackError;
                }
            } finally { window.Close(); fixture.Http.Dispose(); }
            // The race, content and update suites run only in the plain mode. Each race builds its
            // own launcher and profile inside the same fixtures folder.
            if (!admin && !appearance) {
                string manifestPath = Path.Combine(folder, "manifest.json");
                SupportImageRace(folder, client, manifestPath, assert);
                SupportHistoryRace(folder, client, manifestPath, assert);
                LauncherContentTests.Run(folder, assert);
                UpdateUiTests.Run(folder, output, assert);
            }
            // The report holds each PASS line, then a summary and the fixtures path. For example,
            // 12 passing checks in plain mode end with "ALL 12 UI CHECKS PASSED".
            File.WriteAllLines(output, results.Concat(new[] { "ALL " + results.Count + " " + label + " CHECKS PASSED", "Fixtures: " + folder }));
        }

        /// <summary>
        /// Walks the logical tree depth-first, yielding each node before its children. Children
        /// that are not DependencyObjects, such as plain string content, are skipped. Elements that
        /// exist only inside control templates are not reached.
        /// </summary>
        static IEnumerable<DependencyObject> Descendants(DependencyObject root)
        {
            foreach (object child in LogicalTreeHelper.GetChildren(root)) {
                var element = child as DependencyObject;
                if (element == null) continue;
                yield return element;
                foreach (var grandchild in Descendants(element)) yield return grandchild;
            }
        }

        static void CheckMainLayout(Window window, Action<bool, string> assert)
        {
            // Forces measure and arrange, so ActualHeight values reflect a resize made just before
            // the call.
            window.UpdateLayout();
            var sidebar = (Border)window.FindName("AccountSidebar");
            var content = (FrameworkElement)sidebar.Parent;
            var addAccount = (Button)window.FindName("AddAccount");
            // This is the button's top-left corner in the sidebar's own coordinates, so it can be
            // compared directly with the sidebar height.
            Point addAccountOrigin = addAccount.TranslatePoint(new Point(0, 0), sidebar);
            // The sidebar must be visible and match its parent's height within one pixel.
            assert(sidebar.ActualHeight > 0 && Math.Abs(sidebar.ActualHeight - content.ActualHeight) < 1,
                "account sidebar fills the main content height at " + window.Width + "x" + window.Height);
            // The button must lie fully inside the sidebar and sit near its bottom. For example,
            // with a 600 px sidebar, a 40 px button at Y=540 leaves a 20 px gap and passes, while
            // one at Y=500 leaves 60 px and fails.
            assert(addAccountOrigin.Y >= 0 && addAccountOrigin.Y + addAccount.ActualHeight <= sidebar.ActualHeight &&
                sidebar.ActualHeight - addAccountOrigin.Y - addAccount.ActualHeight < 24,
                "Add Account remains at the bottom of the expanded sidebar");
            // The status panel must stay at or below an 82 px height at every size checked.
            assert(((Border)window.FindName("StatusPanel")).ActualHeight <= 82, "server header uses the compact layout");
        }

        /// <summary>
        /// Each of the three chat controls must be visible and lie inside the dialog's root Grid.
        /// The one-pixel tolerance on the right and bottom edges absorbs layout rounding.
        /// </summary>
        static void CheckSupportLayout(Window dialog, Action<bool, string> assert)
        {
            dialog.UpdateLayout();
            // The cast throws if the dialog content is not a Grid, which surfaces as a check
            // failure through the callback's catch.
            var root = (Grid)dialog.Content;
            foreach (string name in new[] { "SupportMessageInput", "SupportSendButton", "SupportAttachButton" }) {
                var element = (FrameworkElement)dialog.FindName(name);
                Point origin = element.TranslatePoint(new Point(0, 0), root);
                assert(element.IsVisible && origin.X >= 0 && origin.Y >= 0 &&
                    origin.X + element.ActualWidth <= root.ActualWidth + 1 &&
                    origin.Y + element.ActualHeight <= root.ActualHeight + 1,
                    "support control fits within the chat: " + name);
            }
        }

        /// <summary>
        /// Builds a frozen 96-DPI Bgr32 bitmap. The default is a 320x180 image with a lighter inner
        /// panel. The oversized one is 2000x1600 of random bytes from a fixed seed, so every run
        /// produces the same pixels.
        /// </summary>
        static BitmapSource SupportClipboardImage(bool oversized = false)
        {
            int width = oversized ? 2000 : 320, height = oversized ? 1600 : 180;
            // Four bytes per pixel: the default image needs 320*180*4 = 230400 bytes.
            byte[] pixels = new byte[width * height * 4];
            if (oversized) new Random(17).NextBytes(pixels);
            else {
                // For the default size the panel covers x from 25 to 295 and y from 31 to 153. The
                // margins outside it get the flat background colour.
                for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) {
                    int index = (y * width + x) * 4;
                    bool panel = x > 24 && x < width - 24 && y > 30 && y < height - 26;
                    // Bytes go in blue, green, red order. The fourth byte stays 0, which Bgr32
                    // ignores. Green rises with y, so at y=153 it is 85+30=115; red rises with x,
                    // so at x=295 it is 36+29=65.
                    pixels[index] = (byte)(panel ? 38 : 22);
                    pixels[index + 1] = (byte)(panel ? 85 + y / 5 : 35);
                    pixels[index + 2] = (byte)(panel ? 36 + x / 10 : 22);
                }
            }
            // The stride is one row of width*4 bytes, matching the buffer layout above.
            var image = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null, pixels, width * 4);
            image.Freeze(); return image;
        }
        /// <summary>
        /// Encodes the bitmap as PNG bytes, which the image race serves as fixture.ImageData.
        /// </summary>
        static byte[] EncodeSupportImage(BitmapSource image)
        {
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(image));
            using (var stream = new MemoryStream()) { encoder.Save(stream); return stream.ToArray(); }
        }

        /// <summary>
        /// Checks that a held chat-image download which finishes after the chat history has
        /// changed, or after the chat has closed, never sets a preview. It also checks that an
        /// undecodable or stalled image shows the fallback text and the open-image button instead
        /// of a picture.
        /// </summary>
        static void SupportImageRace(string folder, string client, string manifestPath, Action<bool, string> assert)
        {
            Storage store = new Storage(Path.Combine(folder, "support-image-race-profile"));
            Directory.CreateDirectory(store.Folder);
            // The profile is seeded with a settings file that points at the fixture client and
            // manifest before the Launcher reads the storage.
            File.WriteAllText(Path.Combine(store.Folder, "settings.json"), Storage.Json().Serialize(new {
                ClientExecutable = client, ClientProcess = "system/l2.exe", ManifestPath = manifestPath }));
            var launcher = new Launcher(store, false, client, false, true);
            var window = launcher.Window;
            var fixture = new SupportChatTests.Fixture { ImageData = EncodeSupportImage(SupportClipboardImage()) };
            launcher.CreateSupportClient = () => fixture.Client;
            launcher.SupportNotification = delegate { };
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = -12000; window.Top = -12000; window.ShowActivated = false;
            Exception callbackError = null;
            // Declared outside the callback, so the closed-chat pass can inspect the discarded
            // preview after the dialog is gone.
            System.Windows.Controls.Image oldPreview = null;
            try {
                window.Show();
                // The first pass replaces the history while the image GET is held. The second pass
                // closes the chat while it is held.
                foreach (bool closeBeforeReply in new[] { false, true }) {
                    fixture.Messages.Clear();
                    // The fixture holds the next image GET, and DelayedImage becomes non-null once
                    // that request has arrived.
                    fixture.DelayNextImage = true; fixture.DelayedImage = null;
                    var stale = SupportChatTests.Message("stale-image", "user", "");
                    stale.ImageUrl = "/api/support-request/image/SUP-12345/fixture.png";
                    // One history message with an image URL makes the opened chat render exactly
                    // one image bubble, whose download is then held.
                    fixture.Messages.Add(stale);
                    window.Dispatcher.BeginInvoke(new Action(delegate {
                        Window modal = window.OwnedWindows.Cast<Window>().Single();
                        try {
                            WaitFor(modal, delegate { return fixture.DelayedImage != null; }, "delayed chat image GET");
                            var body = (StackPanel)modal.FindName("SupportMessages");
                            oldPreview = Descendants(body).OfType<System.Windows.Controls.Image>().Single();
                            // In the close pass, the held image is released after the click
                            // returns, because the dialog's modal loop has ended by then.
                            if (closeBeforeReply) { modal.Close(); return; }
                            fixture.Messages.Clear();
                            Task poll = launcher.PollSupportAsync();
                            WaitFor(modal, delegate { return poll.IsCompleted; }, "replace history while image waits");
                            // GetResult rethrows a failed poll instead of letting it pass
                            // silently.
                            poll.GetAwaiter().GetResult();
                            fixture.ReleaseDelayedImage();
                            // The old preview must stay empty, and the replaced history must leave
                            // no image bubble at all.
                            WaitFor(modal, delegate { return fixture.DelayedImageCompleted; }, "old image HTTP completion after history replacement");
                            assert(oldPreview.Source == null && !Descendants(body).OfType<System.Windows.Controls.Image>().Any(), "an image reply from replaced history cannot update old or current chat bubbles");
                            modal.Close();
                        } catch (Exception e) { callbackError = e; modal.Close(); }
                    }), DispatcherPriority.ApplicationIdle);
                    ((Button)window.FindName("SupportButton")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    if (callbackError != null) throw callbackError;
                    if (closeBeforeReply) {
                        fixture.ReleaseDelayedImage(); WaitFor(window, delegate { return fixture.DelayedImageCompleted; }, "old image HTTP completion after closing chat");
                        assert(oldPreview.Source == null, "an image reply after closing the support window cannot update its discarded preview");
                    }
                    // Resetting the flag keeps the next pass's WaitFor from seeing this pass's
                    // completion.
                    fixture.DelayedImageCompleted = false;
                }
                // Four arbitrary bytes are not a decodable image, so the preview has to fail.
                fixture.Messages.Clear(); fixture.ImageData = new byte[] { 1, 2, 3, 4 };
                var broken = SupportChatTests.Message("broken-image", "gm", "");
                broken.ImageUrl = "/api/support-request/image/SUP-12345/broken.png";
                fixture.Messages.Add(broken);
                // The first pass serves the bad bytes. The second stalls the image body, so the 60
                // ms read timeout expires. Both passes expect the same fallback.
                foreach (bool timeout in new[] { false, true }) {
                    fixture.StallImage = timeout; fixture.Client.ImageReadTimeout = TimeSpan.FromMilliseconds(60);
                    window.Dispatcher.BeginInvoke(new Action(delegate {
                        Window modal = window.OwnedWindows.Cast<Window>().Single();
                        try {
                            var messages = (StackPanel)modal.FindName("SupportMessages");
                            // Waits for the fallback text block to appear in the message list.
                            WaitFor(modal, delegate { return Descendants(messages).OfType<TextBlock>().Any(text => text.Text == "Не удалось показать превью. Откройте изображение по ссылке."); }, "invalid image preview fallback");
                            // The open-image button must be present and no Image element may have
                            // a source.
                            assert(Descendants(messages).OfType<Button>().Any(button => button.Content.ToString() == "Открыть изображение ↗") &&
                                Descendants(messages).OfType<System.Windows.Controls.Image>().All(image => image.Source == null),
                                timeout ? "an image body timeout shows fallback and keeps its safe image link" :
                                    "failed preview preserves a safe image link and a visible explanation");
                            modal.Close();
                        } catch (Exception e) { callbackError = e; modal.Close(); }
                    }), DispatcherPriority.ApplicationIdle);
                    ((Button)window.FindName("SupportButton")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    if (callbackError != null) throw callbackError;
                }
            } finally { window.Close(); fixture.Http.Dispose(); }
        }

        /// <summary>
        /// Checks that a stale, empty history GET which returns after the first send cannot
        /// overwrite the saved ticket. It also checks that self-update stays blocked while a send
        /// is in flight after the chat has closed.
        /// </summary>
        static void SupportHistoryRace(string folder, string client, string manifestPath, Action<bool, string> assert)
        {
            Storage store = new Storage(Path.Combine(folder, "support-race-profile"));
            Directory.CreateDirectory(store.Folder);
            File.WriteAllText(Path.Combine(store.Folder, "settings.json"), Storage.Json().Serialize(new {
                ClientExecutable = client, ClientProcess = "system/l2.exe", ManifestPath = manifestPath }));
            var launcher = new Launcher(store, false, client, false, true);
            var window = launcher.Window;
            // The first history GET is held, so a send can complete while it waits.
            var fixture = new SupportChatTests.Fixture { DelayNextHistory = true };
            launcher.CreateSupportClient = () => fixture.Client;
            var notified = new List<SupportChatMessage>();
            // Notifications are collected, so the test can later assert exactly which message IDs
            // were notified.
            launcher.SupportNotification = notified.Add;
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = -12000; window.Top = -12000; window.ShowActivated = false;
            // Kept outside the callback because this send is still pending after the modal closes.
            Task finalSend = null;
            Exception callbackError = null;
            try {
                window.Show();
                window.Dispatcher.BeginInvoke(new Action(delegate {
                    Window modal = window.OwnedWindows.Cast<Window>().Single();
                    try {
                        WaitFor(modal, delegate { return fixture.DelayedHistory != null; }, "race initial history GET is held");
                        // The first request carries no ticketId query, since the profile is new.
                        assert(!fixture.Requests.First().Uri.Query.Contains("ticketId="), "fresh support profile starts history without a ticket");
                        var input = (TextBox)modal.FindName("SupportMessageInput");
                        input.Text = "Create ticket while history waits";
                        Task firstSend = launcher.SendSupportAsync();
                        WaitFor(modal, delegate { return firstSend.IsCompleted; }, "race first send receipt");
                        firstSend.GetAwaiter().GetResult();
                        // The fixture answers the send with ticket SUP-12345, and it must already
                        // be stored while the old GET is still held.
                        assert(new SupportChatStorage(store.Folder).Load().TicketId == "SUP-12345", "successful first send saves its ticket before the old GET returns");
                        // The held GET now returns an empty ticket and no messages, playing the
                        // stale response.
                        fixture.ReleaseDelayedHistory("", new List<SupportChatMessage>());
                        // Reads the private supportPolling field by reflection and waits until it
                        // is false. Renaming that field breaks this lookup.
                        WaitFor(modal, delegate { return !(bool)typeof(Launcher).GetField("supportPolling", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(launcher); }, "race stale empty history completion");
                        SupportChatState staleState = new SupportChatStorage(store.Folder).Load();
                        // The stale response must keep the ticket and must leave notification
                        // state initialized for SUP-12345 with no seen messages.
                        assert(staleState.TicketId == "SUP-12345" && staleState.Notifications.TicketId == "SUP-12345" &&
                            staleState.Notifications.Initialized && staleState.Notifications.SeenMessageIds.Count == 0,
                            "an older empty GET cannot overwrite the receipt ticket or observe a stale history");
                        // The next poll will see this GM reply as the first new message.
                        fixture.Messages.Add(SupportChatTests.Message("race-new-gm", "gm", "First reply after delayed history"));
                        // The next POST is held, and SendCreated is reset for it.
                        fixture.DelayNextSend = true; fixture.SendCreated = false;
                        input.Text = "Send held while closing chat";
                        finalSend = launcher.SendSupportAsync();
                        WaitFor(modal, delegate { return fixture.DelayedSend != null; }, "race second POST is held");
                        // The chat closes while the second POST is still held by the fixture.
                        modal.Close();
                    } catch (Exception e) { callbackError = e; modal.Close(); }
                }), DispatcherPriority.ApplicationIdle);
                ((Button)window.FindName("SupportButton")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                if (callbackError != null) throw callbackError;
                // While that POST is pending, CanInstallSelfUpdate must be false.
                assert(finalSend != null && !finalSend.IsCompleted && !launcher.CanInstallSelfUpdate,
                    "self-update stays blocked after closing a chat with an in-flight POST");
                // Waiting pumps the main window, since the chat dialog no longer exists.
                fixture.ReleaseDelayedSend(); WaitFor(window, delegate { return finalSend.IsCompleted; }, "race delayed POST completion");
                finalSend.GetAwaiter().GetResult();   // propagates a failed send instead of timing out
                assert(launcher.CanInstallSelfUpdate, "self-update becomes available after the support receipt is saved");
                // Only the GM reply may be notified: the stale empty history must not cause
                // earlier or duplicate notifications.
                assert(notified.Select(m => m.Id).SequenceEqual(new[] { "race-new-gm" }),
                    "the next poll notifies the first GM reply after the stale history was discarded");
                SupportChatState raceState = new SupportChatStorage(store.Folder).Load();
                // After the delayed send, the ticket is kept, the draft is empty and the GM reply
                // is the single unread ID.
                assert(raceState.TicketId == "SUP-12345" && raceState.Draft == "" &&
                    raceState.UnreadMessageIds.SequenceEqual(new[] { "race-new-gm" }),
                    "the delayed send keeps its ticket and first unread reply in protected storage");
            } finally { window.Close(); fixture.Http.Dispose(); }
        }

        /// <summary>
        /// Saves the window with the update actions menu drawn on top of it. The popup's content
        /// has its own presentation source, so rendering the main window alone would not include
        /// it. The popup must be open, or FromVisual yields no source.
        /// </summary>
        internal static void RenderUpdateMenu(Launcher launcher, string output)
        {
            Window window = launcher.Window;
            window.UpdateLayout();
            var root = (FrameworkElement)window.Content;
            var popup = (Popup)window.FindName("UpdateActionsMenu");
            var child = (FrameworkElement)PresentationSource.FromVisual(popup.Child).RootVisual;
            child.UpdateLayout();

            var background = (MediaElement)window.FindName("HeroVideo");
            double originalOpacity = background.Opacity;
            // The background is rendered with the hero video fully transparent, and its opacity is
            // restored right after the capture.
            background.Opacity = 0;
            var backgroundBitmap = new RenderTargetBitmap((int)Math.Ceiling(root.ActualWidth),
                (int)Math.Ceiling(root.ActualHeight), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            backgroundBitmap.Render(root);
            background.Opacity = originalOpacity;

            var menuBitmap = new RenderTargetBitmap((int)Math.Ceiling(child.ActualWidth),
                (int)Math.Ceiling(child.ActualHeight), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            menuBitmap.Render(child);

            var group = (FrameworkElement)window.FindName("UpdateActionGroup");
            // The menu is drawn with its bottom edge on the action group's top. For example, with
            // the group at Y=500 and a 120 px menu, the menu covers Y=380 to 500.
            Point offset = group.TranslatePoint(new Point(0, 0), root);
            var visual = new DrawingVisual();
            using (DrawingContext drawing = visual.RenderOpen()) {
                drawing.DrawImage(backgroundBitmap, new Rect(0, 0, root.ActualWidth, root.ActualHeight));
                drawing.DrawImage(menuBitmap, new Rect(offset.X, offset.Y - child.ActualHeight,
                    child.ActualWidth, child.ActualHeight));
            }
            // The combined image has the background's pixel size, so any part of the menu drawn
            // outside it is clipped.
            var combined = new RenderTargetBitmap(backgroundBitmap.PixelWidth, backgroundBitmap.PixelHeight,
                96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            combined.Render(visual);
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(combined));
            using (FileStream file = File.Create(output)) encoder.Save(file);
        }

        /// <summary>
        /// Runs a nested dispatcher frame that checks done every 20 ms and ends the frame when done
        /// is true or 15 seconds have passed. A final check throws TimeoutException, with the
        /// context text when given, if the condition still fails.
        /// </summary>
        internal static void WaitFor(Window window, Func<bool> done, string context = null)
        {
            DispatcherFrame frame = new DispatcherFrame();
            DateTime start = DateTime.UtcNow;
            DispatcherTimer timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(20);
            timer.Tick += delegate(object sender, EventArgs e) {
                if (done() || DateTime.UtcNow - start > TimeSpan.FromSeconds(15)) {
                    timer.Stop();
                    frame.Continue = false;
                }
            };
            timer.Start();
            // PushFrame keeps processing dispatcher work, such as HTTP continuations and layout,
            // while the caller waits. It returns once the timer clears Continue.
            Dispatcher.PushFrame(frame);
            if (!done()) throw new TimeoutException("UI operation did not finish" + (context == null ? "." : ": " + context + "."));
        }

        /// <summary>
        /// Renders the dialog's first visual child at 96 DPI and saves it as a PNG file.
        /// </summary>
        static void RenderDialog(Window dialog, string output)
        {
            dialog.UpdateLayout();
            var root = (FrameworkElement)VisualTreeHelper.GetChild(dialog, 0);
            // Rounding up keeps fractional sizes from cutting off the last pixel row or column: a
            // width of 420.4 becomes 421.
            int width = (int)Math.Ceiling(root.ActualWidth), height = (int)Math.Ceiling(root.ActualHeight);
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(root);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var file = File.Create(output)) encoder.Save(file);
        }
    }
}
