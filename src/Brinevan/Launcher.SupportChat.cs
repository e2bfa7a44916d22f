/*
 * The code runs a support chat panel and also fetches a Telegram feed of ids. Click and tab
 * handlers open the chat, start the poll timer and poll once, and the timer tick keeps polling.
 * PollSupportAsync reads the current ticket's history, passes it through supportCursor to find new
 * messages, saves supportState, redraws the panel, and then marks the messages read or raises a
 * notification. SendSupportAsync and SendSupportTextAsync both go through SendSupportMessageAsync.
 * The shared flags supportPolling, supportSending and supportClosed and the supportCancellation
 * token stop overlapping work, and they keep late results from showing up after the chat closes.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Forms = System.Windows.Forms;
using Native = System.Windows.Interop;
using WpfPoint = System.Windows.Point;
using WpfColor = System.Windows.Media.Color;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfImage = System.Windows.Controls.Image;
using WpfApp = System.Windows.Application;

namespace Brinevan
{
    public sealed partial class Launcher
    {
        /// <summary>
        /// Requests that run past eight seconds or are cancelled through the caller's token are
        /// abandoned, and nothing is cached.
        /// </summary>
        private static async Task<List<int>> ReadTelegramFeedAsync(CancellationToken token)
        {
            using (HttpClient http = new HttpClient())
            {
                http.Timeout = TimeSpan.FromSeconds(8);
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, "https://game-portal.example/api/telegram-feed"))
                {
                    // No-cache and no-store ask intermediaries for a fresh feed on every request.
                    request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
                    using (HttpResponseMessage response = await http.SendAsync(request, token).ConfigureAwait(false))
                    {
                        // A non-success status throws here, so an error body is never parsed as
                        // ids.
                        response.EnsureSuccessStatusCode();
                        return ParseTelegramFeedIds(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                    }
                }
            }
        }

        /// <summary>
        /// When monitor is false the returned handler does nothing. When it is true, any exception
        /// from setting up or polling only changes the button tooltip.
        /// </summary>
        private RoutedEventHandler CreateMonitorButtonHandler(bool monitor)
        {
            return async (s, e) =>
            {
                if (!monitor)
                {
                    return;
                }
                try
                {
                    InitializeSupportChat();
                    // Without a saved ticket there is no history to read, so the timer stays
                    // stopped.
                    if (!string.IsNullOrEmpty(supportState.TicketId))
                    {
                        supportTimer.Start();
                        await PollSupportAsync();
                    }
                }
                catch
                {
                    Find<Button>("SupportButton").ToolTip = Locale.T("Не удалось прочитать историю чата. Сохранённый файл оставлен без изменений.");
                }
            };
        }

        private async void OnSupportInputKeyDown(object s, KeyEventArgs e)
        {
            // Only a bare Return sends the message. Return with Shift or any other modifier is
            // left unhandled, so the text box processes it normally.
            if (e.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.None)
            {
                // The key is marked handled before the await, so the text box does not also
                // process this Return.
                e.Handled = true;
                await SendSupportAsync();
            }
        }

        private async void OnSupportSendKeyClick(object s, RoutedEventArgs e)
        {
            await SendSupportAsync();
        }

        private RoutedEventHandler CreateSupportTabHandler(string status, bool statusError)
        {
            return async (s, e) =>
            {
                supportInput.Focus();
                supportTimer.Start();
                await PollSupportAsync();
                // The caller's status is applied after the poll, because a successful poll writes
                // its own status line and would otherwise replace it.
                if (status != null && ReferenceEquals(s, supportWindow))
                {
                    SupportStatus(status, statusError);
                }
            };
        }

        private async void OnSupportPollTimerTick(object s, RoutedEventArgs e)
        {
            await PollSupportAsync();
        }

        internal async Task PollSupportAsync()
        {
            // This guard stops a timer tick from starting a second poll while one is still
            // running, and stops polling once the chat is closed.
            if (supportState == null || supportPolling || supportClosed)
            {
                return;
            }
            supportPolling = true;
            try
            {
                // The ticket id is captured before the await. If the chat closed or the ticket
                // changed while the request was running, the result is stale and is dropped.
                string ticketId = supportState.TicketId;
                SupportChatHistory history = await supportClient.ReadHistoryAsync(supportState.SessionId, ticketId, supportCancellation.Token);
                if (supportClosed || ticketId != supportState.TicketId)
                {
                    return;
                }
                List<SupportChatMessage> fresh = supportCursor.Observe(history);
                // The ticket id from the server response replaces the stored one, and the state is
                // saved before rendering.
                supportState.TicketId = history.TicketId;
                supportStorage.Save(supportState);
                RenderSupportHistory(history);
                // If the window is visible and focused, the user can see the messages, so they are
                // marked read. Otherwise only the newest fresh message is shown as a notification,
                // but all fresh ids are acknowledged. For example, three new messages give one
                // notification, and none of the three notify again on the next tick.
                if (supportWindow != null && supportWindow.IsActive && Window.WindowState != WindowState.Minimized)
                {
                    MarkSupportRead();
                }
                else if (fresh.Count > 0)
                {
                    SupportNotification(fresh.Last());
                    supportCursor.Acknowledge(fresh.Select(m => m.Id));
                    supportStorage.Save(supportState);
                }
                UpdateSupportBadge();
                // The idle hint is not shown while a send is in progress, so it cannot overwrite
                // the sending status.
                if (!supportSending)
                {
                    SupportStatus(Locale.T("Support ответит здесь. Пароль указывать не нужно."), false);
                }
            }
            catch (OperationCanceledException)
            {
                // A cancellation that did not come from our own token, such as a request timeout,
                // is reported and retried on the next tick. Cancellation at shutdown stays silent.
                if (!supportCancellation.IsCancellationRequested)
                {
                    SupportStatus(Locale.T("Не удалось обновить чат. Повторим подключение автоматически."), true);
                }
            }
            catch
            {
                if (!supportClosed)
                {
                    SupportStatus(Locale.T("Не удалось обновить чат. Повторим подключение автоматически."), true);
                }
            }
            finally
            {
                // The flag is cleared on every path, so a failed poll does not block later ticks.
                supportPolling = false;
            }
        }

        /// <summary>
        /// Each check compares against supportMessages, because a re-render can replace the panel
        /// while the download is running. An image for a replaced panel is never applied.
        /// </summary>
        private async void LoadSupportImageAsync(string url, WpfImage image, TextBlock fallback, StackPanel messages, CancellationToken token, bool atEnd)
        {
            try
            {
                byte[] bytes = await supportClient.ReadImageAsync(url, token);
                if (!token.IsCancellationRequested && ReferenceEquals(messages, supportMessages))
                {
                    image.Source = DecodeSupportImage(bytes, 400);
                    image.Visibility = Visibility.Visible;
                    fallback.Visibility = Visibility.Collapsed;
                    if (atEnd)
                    {
                        ScrollViewer scroll = supportScroll;
                        // Scrolling at Loaded priority runs after layout, so the image's height is
                        // already counted when the view jumps to the end.
                        await scroll.Dispatcher.InvokeAsync(() =>
                        {
                            if (!token.IsCancellationRequested && ReferenceEquals(messages, supportMessages))
                            {
                                scroll.ScrollToEnd();
                            }
                        }, DispatcherPriority.Loaded);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
                // On failure the image stays hidden and only the fallback text changes.
                if (!token.IsCancellationRequested && ReferenceEquals(messages, supportMessages))
                {
                    fallback.Text = Locale.T("Не удалось показать превью. Откройте изображение по ссылке.");
                }
            }
        }

        internal async Task SendSupportAsync()
        {
            // The method returns early while a send is already in progress, or if the input box
            // has not been created yet.
            if (supportSending || supportInput == null)
            {
                return;
            }
            string message = supportInput.Text.Trim();
            // Because of Trim, whitespace-only text counts as empty. Empty text is still allowed
            // when an image is attached.
            if (message.Length == 0 && supportAttachment == null)
            {
                SupportStatus(Locale.T("Введите сообщение или прикрепите изображение."), true);
                return;
            }
            SaveSupportComposer();
            // The input box that held the message is captured and passed to the send.
            TextBox sendingInput = supportInput;
            SupportStatus(Locale.T("Отправляем сообщение…"), false);
            try
            {
                await SendSupportMessageAsync(message, supportAttachment, sendingInput, true);
                SupportStatus(Locale.T("Сообщение отправлено."), false);
            }
            catch (OperationCanceledException)
            {
                // If a send is cut off by something other than our token, the server may already
                // have received the message. The user is therefore told to check the history
                // rather than resend blindly.
                if (!supportCancellation.IsCancellationRequested)
                {
                    SupportStatus(Locale.T("Не удалось подтвердить отправку. Проверьте историю перед повторной отправкой."), true);
                }
            }
            catch (Exception ex)
            {
                SupportStatus(SupportError(ex), true);
            }
        }

        /// <summary>
        /// This sends text from code with no attachment and no input box, passing false where
        /// SendSupportAsync passes true. Unlike SendSupportAsync, it lets exceptions reach the
        /// caller.
        /// </summary>
        private async Task SendSupportTextAsync(string message)
        {
            InitializeSupportChat();
            SaveSupportComposer();
            await SendSupportMessageAsync(message, null, null, false);
        }
    }
}
