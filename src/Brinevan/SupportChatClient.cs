/*
 * Wraps a support-chat HTTP API: reading a ticket's message history, posting a message with an
 * optional image, and downloading images attached to messages. Both ReadHistoryAsync and SendAsync
 * validate and normalize their input locally, then go through ReadAsync, which turns every non-ok
 * reply into a SupportChatException that carries the HTTP status. Images are fetched separately
 * through TryImageUri and ReadImageAsync, which accept only paths on the configured host and
 * enforce a size cap and a timeout. The HttpClient is disposed only when this class created it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Brinevan
{
    public sealed class SupportChatClient : IDisposable
    {
        public static readonly Uri Website = new Uri("https://launcher-support.example/");
        public const int MaxMessageLength = 2000;
        /// <summary>
        /// 8 &lt;&lt; 20 is 8,388,608 bytes (8 MiB). The limit applies both to uploads in
        /// ValidateAttachment and to downloads in ReadImageAsync.
        /// </summary>
        public const int MaxImageBytes = 8 << 20;

        private readonly HttpClient http;
        private readonly Uri baseUri;
        /// <summary>
        /// True only for the parameterless constructor, so Dispose leaves a caller-supplied
        /// HttpClient alone.
        /// </summary>
        private readonly bool ownsHttp;
        /// <summary>
        /// Internal and writable so a shorter timeout can be set. It is read once per
        /// ReadImageAsync call.
        /// </summary>
        internal TimeSpan ImageReadTimeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// With automatic redirects off, a 3xx reply is returned as it is. ReadAsync then reports
        /// it as a failure instead of following it elsewhere.
        /// </summary>
        public SupportChatClient() : this(new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }), Website, true) {}

        public SupportChatClient(HttpClient http, Uri baseUri) : this(http, baseUri, false) {}

        private SupportChatClient(HttpClient http, Uri baseUri, bool ownsHttp)
        {
            if (http == null) throw new ArgumentNullException("http");
            if (baseUri == null || !baseUri.IsAbsoluteUri ||
                (baseUri.Scheme != Uri.UriSchemeHttps &&
                 !(baseUri.Scheme == Uri.UriSchemeHttp && baseUri.IsLoopback)))
                throw new ArgumentException("Support requires HTTPS.", "baseUri");

            this.http = http;
            this.baseUri = baseUri;
            this.ownsHttp = ownsHttp;
        }

        public async Task<SupportChatHistory> ReadHistoryAsync(string sessionId, string ticketId, CancellationToken token)
        {
            ValidateSession(sessionId);
            string ticket = NormalizeTicket(ticketId);
            string query = "?sessionId=" + Uri.EscapeDataString(sessionId);
            // An empty or missing ticket leaves the ticketId parameter out, so the request carries
            // only the session.
            if (ticket.Length != 0) query += "&ticketId=" + Uri.EscapeDataString(ticket);
            using (HttpRequestMessage request = new HttpRequestMessage(
                HttpMethod.Get, new Uri(baseUri, "/api/support-request/history" + query)))
            {
                // Asks intermediaries not to serve a cached copy, so a new reply appears on the
                // next read.
                request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                SupportWireResponse value = await ReadAsync(request, token).ConfigureAwait(false);
                SupportChatHistory result = new SupportChatHistory { TicketId = value.ticketId ?? "" };
                if (value.messages != null)
                {
                    foreach (SupportWireMessage message in value.messages)
                    {
                        // Entries that are null or lack an id or role are silently skipped.
                        // Messages with role "gm" always show "Support" as the sender, whatever
                        // the server sent.
                        if (message != null && !String.IsNullOrEmpty(message.id) && !String.IsNullOrEmpty(message.role))
                            result.Messages.Add(new SupportChatMessage {
                                Id = message.id,
                                Role = message.role,
                                Text = message.text ?? "",
                                ImageUrl = message.imageUrl ?? "",
                                Sender = message.role == "gm" ? "Support" : message.sender ?? "",
                                CreatedAt = message.createdAt ?? ""
                            });
                    }
                }
                return result;
            }
        }

        public async Task<SupportChatSendResult> SendAsync(SupportChatSendRequest value, CancellationToken token)
        {
            if (value == null) throw new ArgumentNullException("value");
            ValidateSession(value.SessionId);
            string ticket = NormalizeTicket(value.TicketId);
            string message = (value.Message ?? "").Trim();
            string name = (value.Name ?? "").Trim();
            string telegram = NormalizeTelegram(value.Telegram);
            // An empty message is allowed only when an image is attached. Otherwise the request
            // fails with a 400-style error before any network call.
            if (message.Length == 0 && value.Attachment == null)
                throw new SupportChatException("Message or image is required", 400);
            if (message.Length > MaxMessageLength)
                throw new SupportChatException("Invalid message length", 400);
            // Name is optional, but if it is given after trimming it must be 2 to 80 characters.
            if (name.Length != 0 && (name.Length < 2 || name.Length > 80))
                throw new SupportChatException("Invalid name length", 400);
            if ((value.Telegram ?? "").Trim().Length > 80 ||
                (telegram.Length != 0 && !Regex.IsMatch(telegram, "^@[a-zA-Z0-9_]{3,64}$")))
                throw new SupportChatException("Invalid telegram format", 400);
            if (value.Attachment != null) ValidateAttachment(value.Attachment);
            // A blank or missing locale falls back to "ru".
            string locale = String.IsNullOrWhiteSpace(value.Locale) ? "ru" : value.Locale.Trim();

            using (HttpRequestMessage request = new HttpRequestMessage(
                HttpMethod.Post, new Uri(baseUri, "/api/support-request/message")))
            {
                request.Headers.UserAgent.ParseAdd("PrinoVio");
                // Without an attachment the fields go as a JSON body. With one, the same fields
                // plus the image go as multipart form data.
                if (value.Attachment == null)
                {
                    string json = Storage.Json().Serialize(new {
                        sessionId = value.SessionId, ticketId = ticket, message,
                        name, telegram, locale,
                        pageUrl = Website.AbsoluteUri + "?source=windows-launcher"
                    });
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                }
                else
                {
                    MultipartFormDataContent form = new MultipartFormDataContent();
                    // Assigning the form to the request before filling it means disposing the
                    // request also disposes the form and its parts.
                    request.Content = form;
                    AddField(form, "sessionId", value.SessionId);
                    AddField(form, "ticketId", ticket);
                    AddField(form, "message", message);
                    AddField(form, "name", name);
                    AddField(form, "telegram", telegram);
                    AddField(form, "locale", locale);
                    AddField(form, "pageUrl", Website.AbsoluteUri + "?source=windows-launcher");
                    ByteArrayContent content = new ByteArrayContent(value.Attachment.Data);
                    content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(
                        value.Attachment.MimeType.ToLowerInvariant());
                    // Path.GetFileName strips any directory part. An empty result falls back to
                    // "support-image".
                    string fileName = Path.GetFileName(value.Attachment.FileName ?? "");
                    form.Add(content, "image", String.IsNullOrEmpty(fileName) ? "support-image" : fileName);
                }

                SupportWireResponse body = await ReadAsync(request, token).ConfigureAwait(false);
                // An ok reply without a ticket id is still treated as a failure. The status 0
                // marks it as a client-side check, not an HTTP status.
                if (String.IsNullOrEmpty(body.ticketId))
                    throw new SupportChatException("Invalid support response", 0);
                return new SupportChatSendResult {
                    TicketId = body.ticketId,
                    Created = body.created,
                    Reused = body.reused
                };
            }
        }

        internal bool TryImageUri(string imageUrl, out Uri imageUri)
        {
            // The URL is resolved against baseUri, so relative paths work. The result must keep
            // the same scheme, host and port, carry no user info, query or fragment, and match the
            // image path pattern. For example, "/api/support-request/image/SUP-12345/a.png"
            // passes; a path with "?x=1" or another host fails.
            if (!Uri.TryCreate(baseUri, imageUrl, out imageUri) ||
                imageUri.Scheme != baseUri.Scheme || imageUri.Host != baseUri.Host || imageUri.Port != baseUri.Port ||
                imageUri.UserInfo.Length != 0 || imageUri.Query.Length != 0 || imageUri.Fragment.Length != 0 ||
                !Regex.IsMatch(imageUri.AbsolutePath,
                    @"^/api/support-request/image/SUP-\d{5,12}/[A-Za-z0-9._-]+\.(png|jpg|jpeg|webp|gif)$",
                    RegexOptions.IgnoreCase))
            {
                imageUri = null;
                return false;
            }
            return true;
        }

        internal async Task<byte[]> ReadImageAsync(string imageUrl, CancellationToken token)
        {
            Uri imageUri;
            if (!TryImageUri(imageUrl, out imageUri)) throw new SupportChatException("Invalid image path", 400);

            // Linking the timeout to the caller's token lets either one stop the download. The
            // outer catch tells them apart.
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                timeout.CancelAfter(ImageReadTimeout);
                try
                {
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, imageUri))
                    using (HttpResponseMessage response = await http.SendAsync(
                        request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                            throw new SupportChatException("Image not found", (int)response.StatusCode);
                        long? length = response.Content.Headers.ContentLength;
                        // A missing Content-Length compares as false and is allowed through. The
                        // loop below then enforces the cap on the bytes actually received.
                        if (length > MaxImageBytes)
                            throw new SupportChatException("Image is too large", 400);
                        using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (timeout.Token.Register(input.Dispose))
                        using (MemoryStream output = new MemoryStream())
                        {
                            try
                            {
                                byte[] buffer = new byte[8192];
                                int read;
                                while ((read = await input.ReadAsync(buffer, 0, buffer.Length, timeout.Token)
                                    .ConfigureAwait(false)) != 0)
                                {
                                    // The check runs before writing, so output never grows past
                                    // MaxImageBytes. A body of exactly 8 MiB is accepted.
                                    if (output.Length + read > MaxImageBytes)
                                        throw new SupportChatException("Image is too large", 400);
                                    output.Write(buffer, 0, read);
                                }
                                // A read cut short by the registered disposal may end the loop.
                                // This check keeps a truncated image from being returned.
                                timeout.Token.ThrowIfCancellationRequested();
                                return output.ToArray();
                            }
                            catch (IOException)
                            {
                                // If the timeout fired, the IO error is reported as cancellation.
                                // Otherwise the original error is rethrown.
                                timeout.Token.ThrowIfCancellationRequested();
                                throw;
                            }
                            catch (ObjectDisposedException)
                            {
                                timeout.Token.ThrowIfCancellationRequested();
                                throw;
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation by the caller's own token propagates as is. Any other
                    // cancellation here came from CancelAfter and is reported as a timeout.
                    if (token.IsCancellationRequested) throw;
                    throw new TimeoutException("Support image request timed out.");
                }
            }
        }

        private static void AddField(MultipartFormDataContent form, string name, string value)
        {
            // A null value is sent as an empty field, so every field is always present in the
            // form.
            form.Add(new StringContent(value ?? "", Encoding.UTF8), name);
        }

        private static void ValidateAttachment(SupportChatAttachment attachment)
        {
            if (attachment.Data == null || attachment.Data.Length == 0)
                throw new SupportChatException("Message or image is required", 400);
            if (attachment.Data.Length > MaxImageBytes)
                throw new SupportChatException("Image is too large", 400);
            // Only the five listed image types are accepted, case-insensitively. A null type is
            // treated as empty and rejected.
            if (!Regex.IsMatch(attachment.MimeType ?? "", @"^image/(jpeg|jpg|png|webp|gif)$",
                RegexOptions.IgnoreCase))
                throw new SupportChatException("Unsupported image format", 400);
        }

        internal static void ValidateSession(string sessionId)
        {
            // Session ids are limited to 1 to 120 letters, digits, underscores and hyphens.
            if (String.IsNullOrEmpty(sessionId) || !Regex.IsMatch(sessionId, "^[a-zA-Z0-9_-]{1,120}$"))
                throw new SupportChatException("Invalid support session", 400);
        }

        private static string NormalizeTicket(string ticketId)
        {
            // Uppercasing first lets "sup-12345" pass as "SUP-12345". Empty input stays empty,
            // meaning no ticket.
            string value = (ticketId ?? "").Trim().ToUpperInvariant();
            if (value.Length != 0 && !Regex.IsMatch(value, "^SUP-\\d{5,12}$"))
                throw new SupportChatException("Invalid support ticket", 400);
            return value;
        }

        private static string NormalizeTelegram(string telegram)
        {
            string value = (telegram ?? "").Trim();
            if (value.StartsWith("https://t.me/", StringComparison.Ordinal)) value = value.Substring(13).TrimStart('@');
            else if (value.StartsWith("t.me/", StringComparison.Ordinal)) value = value.Substring(5).TrimStart('@');
            return value.Length != 0 && !value.StartsWith("@", StringComparison.Ordinal) ? "@" + value : value;
        }

        /// <summary>
        /// The property names are lowercase so they match the keys of the JSON reply as
        /// deserialized in ReadAsync.
        /// </summary>
        public sealed class SupportWireResponse
        {
            public bool ok { get; set; }
            public string error { get; set; }
            public string ticketId { get; set; }
            public bool created { get; set; }
            public bool reused { get; set; }
            public List<SupportWireMessage> messages { get; set; }
        }

        public sealed class SupportWireMessage
        {
            public string id { get; set; }
            public string role { get; set; }
            public string text { get; set; }
            public string imageUrl { get; set; }
            public string sender { get; set; }
            public string createdAt { get; set; }
        }

        private async Task<SupportWireResponse> ReadAsync(HttpRequestMessage request, CancellationToken token)
        {
            using (HttpResponseMessage response = await http.SendAsync(request, token).ConfigureAwait(false))
            {
                // The body is read before the status is checked, so an error text sent with a
                // failing status can be shown to the user.
                string raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                SupportWireResponse body;
                // Parse failures of the two caught kinds become SupportChatException with the HTTP
                // status. Other exception types propagate unchanged.
                try { body = Storage.Json().Deserialize<SupportWireResponse>(raw); }
                catch (ArgumentException) { throw new SupportChatException("Invalid support response", (int)response.StatusCode); }
                catch (InvalidOperationException) { throw new SupportChatException("Invalid support response", (int)response.StatusCode); }
                // A reply counts as success only with a 2xx status, a parsed body and ok set to
                // true. The server's error text is preferred over the generic message.
                if (!response.IsSuccessStatusCode || body == null || !body.ok)
                    throw new SupportChatException(
                        body != null && !String.IsNullOrEmpty(body.error) ? body.error : "Support request failed",
                        (int)response.StatusCode);
                return body;
            }
        }

        public void Dispose()
        {
            // A client passed in through the public constructor stays open for its owner to
            // dispose.
            if (ownsHttp) http.Dispose();
        }
    }
}
