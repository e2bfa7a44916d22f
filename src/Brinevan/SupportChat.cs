using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Brinevan
{
    /// <summary>
    /// A support request that failed: ErrorCode is the server's error text (or a local validation
    /// text), StatusCode the HTTP status, 400 for local validation and 0 for an unusable body.
    /// </summary>
    public sealed class SupportChatException : Exception
    {
        public readonly string ErrorCode;
        public readonly int StatusCode;

        public SupportChatException(string errorCode, int statusCode) : base(errorCode)
        {
            ErrorCode = errorCode;
            StatusCode = statusCode;
        }
    }

    public sealed class SupportChatAttachment
    {
        public string FileName { get; set; }
        public string MimeType { get; set; }
        public byte[] Data { get; set; }
    }

    public sealed class SupportChatMessage
    {
        public string Id { get; set; }
        /// <summary>
        /// "user", "gm" (a support reply) or "system".
        /// </summary>
        public string Role { get; set; }
        public string Text { get; set; }
        public string ImageUrl { get; set; }
        public string Sender { get; set; }
        public string CreatedAt { get; set; }
    }

    public sealed class SupportChatHistory
    {
        public string TicketId { get; set; }
        public List<SupportChatMessage> Messages { get; set; }
        public SupportChatHistory() { TicketId = ""; Messages = new List<SupportChatMessage>(); }
    }

    public sealed class SupportChatSendRequest
    {
        public string SessionId { get; set; }
        public string TicketId { get; set; }
        public string Message { get; set; }
        public string Name { get; set; }
        public string Telegram { get; set; }
        public string Locale { get; set; }
        public SupportChatAttachment Attachment { get; set; }
    }

    public sealed class SupportChatSendResult
    {
        public string TicketId { get; set; }
        public bool Created { get; set; }
        public bool Reused { get; set; }
    }

    public sealed class SupportChatNotificationState
    {
        public bool Initialized { get; set; }
        public string TicketId { get; set; }
        public List<string> SeenMessageIds { get; set; }
        public List<string> PendingMessageIds { get; set; }
        public SupportChatNotificationState() { TicketId = ""; SeenMessageIds = new List<string>(); PendingMessageIds = new List<string>(); }
    }

    /// <summary>
    /// Everything the chat keeps between runs: the session and ticket, the composer, and which
    /// support replies were already seen, notified and read.
    /// </summary>
    public sealed class SupportChatState
    {
        public string SessionId { get; set; }
        public string TicketId { get; set; }
        public string Draft { get; set; }
        public string Name { get; set; }
        public string Telegram { get; set; }
        public List<string> UnreadMessageIds { get; set; }
        public SupportChatNotificationState Notifications { get; set; }
        public SupportChatState()
        {
            SessionId = ""; TicketId = ""; Draft = ""; Name = ""; Telegram = "";
            UnreadMessageIds = new List<string>(); Notifications = new SupportChatNotificationState();
        }
    }

    /// <summary>
    /// Keeps the chat state in support-chat.dat, protected for the current user like accounts.dat.
    /// A file that cannot be read throws, so a damaged profile is never replaced by a new one.
    /// </summary>
    public sealed class SupportChatStorage
    {
        private readonly string path;

        public SupportChatStorage(string folder) { path = Path.Combine(folder, "support-chat.dat"); }

        public SupportChatState Load()
        {
            if (!File.Exists(path)) return new SupportChatState { SessionId = Guid.NewGuid().ToString() };
            byte[] bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            try
            {
                SupportChatState state = Storage.Json().Deserialize<SupportChatState>(Encoding.UTF8.GetString(bytes));
                if (state == null) throw new InvalidDataException("Invalid support chat profile.");
                return state;
            }
            finally { Array.Clear(bytes, 0, bytes.Length); }
        }

        public void Save(SupportChatState state)
        {
            byte[] plain = Encoding.UTF8.GetBytes(Storage.Json().Serialize(state));
            try { Storage.WriteAtomic(path, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser)); }
            finally { Array.Clear(plain, 0, plain.Length); }
        }
    }

    /// <summary>
    /// Decides which support replies notify. The first history of a ticket is a baseline; after
    /// that each new "gm" reply is pending until acknowledged and unread until read. Seen ids only
    /// grow, so a short or empty history never brings old replies back.
    /// </summary>
    public sealed class SupportChatNotificationCursor
    {
        private readonly SupportChatState state;

        public SupportChatNotificationCursor(SupportChatState state) { this.state = state; }

        public List<SupportChatMessage> Observe(SupportChatHistory history)
        {
            SupportChatNotificationState notifications = state.Notifications;
            string ticket = history.TicketId ?? "";
            List<SupportChatMessage> replies = history.Messages.Where(m => m.Role == "gm").ToList();
            if (!notifications.Initialized || ticket != notifications.TicketId)
            {
                notifications.Initialized = true;
                notifications.TicketId = ticket;
                notifications.SeenMessageIds = replies.Select(m => m.Id).Distinct().ToList();
                notifications.PendingMessageIds.Clear();
                state.UnreadMessageIds.Clear();
                return new List<SupportChatMessage>();
            }
            foreach (SupportChatMessage reply in replies)
            {
                if (notifications.SeenMessageIds.Contains(reply.Id)) continue;
                notifications.SeenMessageIds.Add(reply.Id);
                notifications.PendingMessageIds.Add(reply.Id);
                state.UnreadMessageIds.Add(reply.Id);
            }
            return replies.Where(m => notifications.PendingMessageIds.Contains(m.Id)).ToList();
        }

        public void Acknowledge(IEnumerable<string> ids)
        {
            foreach (string id in ids.ToList()) state.Notifications.PendingMessageIds.Remove(id);
        }

        public void MarkRead(IEnumerable<string> ids)
        {
            foreach (string id in ids.ToList())
            {
                state.UnreadMessageIds.Remove(id);
                state.Notifications.PendingMessageIds.Remove(id);
            }
        }
    }

    /// <summary>
    /// The website backend shared by the launcher: one HttpClient for its plain requests, and error
    /// reports, which go to the support chat of the open launcher one message at a time.
    /// </summary>
    internal static class BrinevanSupportBackend
    {
        private static readonly HttpClient http = new HttpClient();
        /// <summary>
        /// Set by the launcher to its support chat send.
        /// </summary>
        internal static Func<string, Task> SendReport;

        internal static HttpClient Http() { return http; }

        internal static async Task ReportUpdaterErrorReportsAsync(List<string> reports, CancellationToken token)
        {
            if (SendReport == null) throw new InvalidOperationException("Support chat is not available.");
            // Reports are sent one after another; the first failure stops the rest.
            foreach (string report in reports)
            {
                token.ThrowIfCancellationRequested();
                await SendReport(report);
            }
        }
    }
}
