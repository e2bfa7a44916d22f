/*
 * Tests the support chat client, the notification cursor and profile storage against an in-process
 * HttpMessageHandler that records every request and answers with canned JSON, image bytes or
 * failures. A loopback TCP server is also used to test cancelling a real body read. RunStandalone
 * makes a unique folder, runs every check through an assert delegate that stops at the first
 * failure, and writes the collected pass lines. Run uses one shared Fixture for its first block,
 * toggling and resetting its failure flags between steps, so each later check relies on earlier
 * steps having cleared them. Many checks compare the recorded request count before and after a
 * call to prove that input was rejected before any HTTP request was sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Brinevan
{
    internal static class SupportChatTests
    {
        /// <summary>
        /// Used both as the session sent by every request and as the value the history query is
        /// expected to carry.
        /// </summary>
        internal const string SessionId = "11111111-1111-4111-8111-111111111111";
        /// <summary>
        /// The fixture handler answers every history and send with this ticket, whatever ticket the
        /// request carried.
        /// </summary>
        internal const string TicketId = "SUP-12345";

        /// <summary>
        /// The fixture folder sits beside the output file. Its "N" GUID suffix is 32 hex digits
        /// without dashes, so repeated runs never reuse a folder. A failing check throws out of Run
        /// before WriteAllLines, so a log file is written only when every check passed.
        /// </summary>
        internal static void RunStandalone(string output)
        {
            var root = Path.GetDirectoryName(Path.GetFullPath(output));
            var folder = Path.Combine(root, "support-chat-fixtures-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var checks = new List<string>();
            // Throws with the check's name on the first failure. Passing checks append in call
            // order, so the summary count equals the number of checks reached.
            Action<bool, string> assert = delegate(bool ok, string name) { if (!ok) { throw new Exception("SUPPORT CHAT FAIL: " + name); } checks.Add("PASS: " + name); };
            Run(folder, assert);
            File.WriteAllLines(output, checks.Concat(new[] { "ALL " + checks.Count + " SUPPORT CHAT CHECKS PASSED", "Fixtures: " + folder }));
        }

        internal static void Run(string folder, Action<bool, string> assert)
        {
            using (var fixture = new Fixture())
            {
                // The ticket is empty here, and the handler's Messages list is still empty.
                // Single() also proves that exactly one HTTP request was made.
                var history = fixture.Client.ReadHistoryAsync(SessionId, "", CancellationToken.None).GetAwaiter().GetResult();
                var first = fixture.Requests.Single();
                assert(first.Method == "GET" && first.Uri.Scheme == Uri.UriSchemeHttps && first.Uri.AbsolutePath == "/api/support-request/history" && first.Uri.Query.Contains("sessionId=" + SessionId), "history uses only the website HTTPS history contract through the fake handler");
                assert(history.Messages.Count == 0, "empty history is not populated with invented messages");

                // Message gives a "gm" role the sender "FIXTURE_GM", so the later expectation of
                // "Support" requires the client to replace the GM's sender label.
                fixture.Messages.Add(Message("old", "gm", "Existing reply"));
                history = fixture.Client.ReadHistoryAsync(SessionId, TicketId, CancellationToken.None).GetAwaiter().GetResult();
                assert(history.TicketId == TicketId && history.Messages.Single().Id == "old" && history.Messages.Single().Sender == "Support" && fixture.Requests.Last().Uri.Query.Contains("ticketId=" + TicketId), "ticket hint and message fields survive history while the GM label is anonymized");

                // Cyrillic text and an embedded newline check that non-ASCII, multi-line text
                // survives JSON encoding unchanged.
                var request = SendRequest("Первая строка\nSecond line");
                var result = fixture.Client.SendAsync(request, CancellationToken.None).GetAwaiter().GetResult();
                var second = fixture.Requests.Last();
                assert(result.TicketId == TicketId && result.Created && !result.Reused, "send result preserves ticket and creation flags");
                // The handler stored the request body as a string. Deserializing it back to a
                // dictionary lets each JSON field be compared with the request.
                var body = Storage.Json().Deserialize<Dictionary<string, object>>(second.Body);
                assert(second.Method == "POST" && second.Uri.AbsolutePath == "/api/support-request/message" && second.ContentType.StartsWith("application/json") && (string)body["message"] == request.Message && (string)body["sessionId"] == SessionId && (string)body["locale"] == "en", "a text message uses the website JSON fields without a real POST");

                // 2000 and 2001 form the boundary pair. 'ж' is a single UTF-16 char but two UTF-8
                // bytes, so the limit has to count characters (4000 bytes still pass).
                request.Message = new string('ж', 2000);
                fixture.Client.SendAsync(request, CancellationToken.None).GetAwaiter().GetResult();
                assert((string)Storage.Json().Deserialize<Dictionary<string, object>>(fixture.Requests.Last().Body)["message"] == request.Message, "2000 characters reach the fake server unchanged");
                request.Message = new string('ж', 2001);
                Reject(fixture, request, assert, "2001 characters are rejected before HTTP");
                // A single space must count as empty, so the check is for blank text rather than
                // zero length.
                request = SendRequest(" ");
                Reject(fixture, request, assert, "an empty message without an image is rejected before HTTP");

                request = SendRequest("");
                // 8 * 1024 * 1024 = 8,388,608 bytes is accepted exactly at the limit. The body
                // check reads the multipart text and looks for the file name and MIME type in the
                // part headers.
                request.Attachment = new SupportChatAttachment { FileName = "fixture.png", MimeType = "image/png", Data = new byte[8 * 1024 * 1024] };
                fixture.Client.SendAsync(request, CancellationToken.None).GetAwaiter().GetResult();
                assert(fixture.Requests.Last().Body.Contains("fixture.png") && fixture.Requests.Last().Body.Contains("image/png"), "an image-only attachment at the 8 MiB limit uses multipart upload");
                // One byte over the limit, 8,388,609, must fail without any request being
                // recorded.
                request.Attachment.Data = new byte[(8 * 1024 * 1024) + 1];
                Reject(fixture, request, assert, "an image over 8 MiB is rejected before HTTP");
                // Shrinking the data to 3 bytes leaves the MIME type as the only reason for
                // rejection.
                request.Attachment.Data = new byte[3];
                request.Attachment.MimeType = "application/octet-stream";
                Reject(fixture, request, assert, "unsupported attachment MIME is rejected before HTTP");

                const string attachmentUrl = "/api/support-request/image/" + TicketId + "/fixture.png";
                // With no flags set, ImageReply returns these four bytes in a ByteArrayContent
                // with a 200 status.
                fixture.ImageData = new byte[] { 1, 2, 3, 4 };
                var downloaded = fixture.Client.ReadImageAsync(attachmentUrl, CancellationToken.None).GetAwaiter().GetResult();
                assert(downloaded.SequenceEqual(fixture.ImageData) && fixture.Requests.Last().Method == "GET" && fixture.Requests.Last().Uri.Host == "support-fixture.invalid" && fixture.Requests.Last().Uri.AbsolutePath == attachmentUrl, "image previews use the existing website image route through the fake handler");
                Uri absoluteImage;
                assert(fixture.Client.TryImageUri("https://support-fixture.invalid" + attachmentUrl, out absoluteImage) && absoluteImage.AbsolutePath == attachmentUrl, "absolute image URLs remain limited to the same support website");
                // Each URL differs from the accepted form in one way: another host, plain http,
                // another port, a non-image path, a file scheme, or an added query string. The
                // saved count proves each one failed before reaching the handler.
                foreach (var unsafeUrl in new[] { "https://attacker.invalid" + attachmentUrl, "http://support-fixture.invalid" + attachmentUrl, "https://support-fixture.invalid:444" + attachmentUrl, "/api/support-request/history", "file:///C:/fixture.png", attachmentUrl + "?redirect=other" })
                {
                    var count = fixture.Requests.Count;
                    bool rejected = false;
                    try { fixture.Client.ReadImageAsync(unsafeUrl, CancellationToken.None).GetAwaiter().GetResult(); }
                    catch (SupportChatException) { rejected = true; }
                    assert(rejected && fixture.Requests.Count == count, "image preview rejects unsafe URL before HTTP: " + unsafeUrl);
                }
                // ByteArrayContent reports its length, so a Content-Length of 8,388,609 lets the
                // client refuse before reading. The error code is matched as exact text.
                fixture.ImageData = new byte[(8 * 1024 * 1024) + 1]; bool oversized = false;
                try { fixture.Client.ReadImageAsync(attachmentUrl, CancellationToken.None).GetAwaiter().GetResult(); }
                catch (SupportChatException error) { oversized = error.ErrorCode == "Image is too large"; }
                assert(oversized, "oversized image previews are rejected from Content-Length");
                // OmitImageLength switches to StreamContent over a non-seekable stream, so no
                // Content-Length header is sent. The same error must then come from counting bytes
                // while reading.
                fixture.OmitImageLength = true; oversized = false;
                try { fixture.Client.ReadImageAsync(attachmentUrl, CancellationToken.None).GetAwaiter().GetResult(); }
                catch (SupportChatException error) { oversized = error.ErrorCode == "Image is too large"; }
                assert(oversized, "image preview download remains bounded when Content-Length is absent");
                // OmitImageLength is cleared so that the 404 status, and not size, is what fails.
                // FailImage still sends a body with the 404.
                fixture.ImageData = new byte[] { 1, 2, 3 }; fixture.OmitImageLength = false; fixture.FailImage = true; bool missing = false;
                try { fixture.Client.ReadImageAsync(attachmentUrl, CancellationToken.None).GetAwaiter().GetResult(); }
                catch (SupportChatException error) { missing = error.StatusCode == 404; }
                assert(missing, "missing preview images return a typed error for the UI fallback");
                // StallImage sends headers and then a body whose read never finishes. The 60 ms
                // deadline must surface as TimeoutException, not as a cancellation.
                fixture.FailImage = false; fixture.StallImage = true; fixture.Client.ImageReadTimeout = TimeSpan.FromMilliseconds(60);
                bool stalledTimeout = false;
                try { fixture.Client.ReadImageAsync(attachmentUrl, CancellationToken.None).GetAwaiter().GetResult(); }
                catch (TimeoutException) { stalledTimeout = true; }
                assert(stalledTimeout, "the image deadline also cancels a stalled body after headers arrive");
                // The deadline goes back to 15 s so that the 30 ms caller cancellation fires
                // first. The two failure kinds can then be told apart by exception type.
                fixture.Client.ImageReadTimeout = TimeSpan.FromSeconds(15);
                using (var cancelled = new CancellationTokenSource())
                {
                    cancelled.CancelAfter(30);
                    bool canceled = false;
                    try { fixture.Client.ReadImageAsync(attachmentUrl, cancelled.Token).GetAwaiter().GetResult(); }
                    catch (OperationCanceledException) { canceled = true; }
                    assert(canceled, "closing the chat keeps caller cancellation distinct from an image timeout");
                }
                fixture.StallImage = false;

                // The default name "Fixture Player" was accepted earlier, so these boundary values
                // are the only cause of rejection.
                request = SendRequest("Name validation");
                request.Name = "x";
                Reject(fixture, request, assert, "a one-character optional name is rejected before HTTP");
                request.Name = new string('x', 81);
                Reject(fixture, request, assert, "an optional name above 80 characters is rejected before HTTP");
                request = SendRequest("Telegram validation");
                // "@fixture_player" was accepted in earlier sends, while this URL form must be
                // refused.
                request.Telegram = "https://invalid.example/player";
                Reject(fixture, request, assert, "invalid optional Telegram contact is rejected before HTTP");

                // FailHistory makes the handler return 503 with a JSON error field, which the
                // client is expected to expose as a non-blank ErrorCode.
                fixture.FailHistory = true;
                SupportChatException failure = null;
                try { fixture.Client.ReadHistoryAsync(SessionId, TicketId, CancellationToken.None).GetAwaiter().GetResult(); } catch (SupportChatException error) { failure = error; }
                assert(failure != null && failure.StatusCode == 503 && !string.IsNullOrWhiteSpace(failure.ErrorCode), "HTTP 503 is returned as a typed support error");
                fixture.FailHistory = false;
                // FailSend is not reset because the fixture is disposed at the end of this block.
                fixture.FailSend = true;
                failure = null;
                try { fixture.Client.SendAsync(SendRequest("Retry message"), CancellationToken.None).GetAwaiter().GetResult(); } catch (SupportChatException error) { failure = error; }
                assert(failure != null && failure.StatusCode == 503, "a failed send is not reported as successful");
            }

            HttpImageCancellation(assert);
            CursorAndStorage(folder, assert);

            // This state has no loaded profile. The first Observe uses the old ticket, with one GM
            // reply as its baseline.
            var state = new SupportChatState { SessionId = SessionId, TicketId = TicketId };
            var cursor = new SupportChatNotificationCursor(state);
            cursor.Observe(new SupportChatHistory { TicketId = TicketId, Messages = new List<SupportChatMessage> { Message("expired-reply", "gm", "Reply on expired ticket") } });

            const string replacementTicket = "SUP-54321";
            // Switching tickets must drop the old ticket's seen ids. An empty history on the new
            // ticket then primes a baseline with zero seen ids.
            state.TicketId = replacementTicket;
            cursor.Observe(new SupportChatHistory { TicketId = replacementTicket });
            assert(state.Notifications.Initialized && state.Notifications.TicketId == replacementTicket && state.Notifications.SeenMessageIds.Count == 0, "a newly created ticket is primed with an empty baseline after an expired ticket");
            // Because that empty baseline is already set, the first GM reply on the new ticket
            // counts as new and is returned, rather than being absorbed as the baseline.
            var restored = cursor.Observe(new SupportChatHistory { TicketId = replacementTicket, Messages = new List<SupportChatMessage> { Message("first-recreated-reply", "gm", "First reply on new ticket") } });
            assert(restored.Select(delegate(SupportChatMessage message) { return message.Id; }).SequenceEqual(new[] { "first-recreated-reply" }), "the first GM reply after ticket recreation is notified instead of becoming the baseline");
        }

        /// <summary>
        /// Runs twice against a real HttpClientHandler: once letting the 350 ms deadline fire, and
        /// once cancelling the caller's token. Redirects and the proxy are disabled so the request
        /// goes straight to loopback. The 3 s HttpClient timeout is longer than the deadline, so it
        /// cannot be the cause of the failure.
        /// </summary>
        private static void HttpImageCancellation(Action<bool, string> assert)
        {
            foreach (var cancelDuringStall in new[] { false, true })
            using (var server = new StalledImageServer())
            using (var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false }, true) { Timeout = TimeSpan.FromSeconds(3) })
            using (var client = new SupportChatClient(http, server.Website))
            using (var cancellation = new CancellationTokenSource())
            {
                client.ImageReadTimeout = TimeSpan.FromMilliseconds(350);
                // The task is started but not awaited, so the check can see it still pending once
                // the headers have arrived.
                var download = client.ReadImageAsync("/api/support-request/image/SUP-12345/stalled.png", cancellation.Token);
                // Waits up to 2 s for the server to have sent the headers, then checks that the
                // download is still waiting on its body.
                assert(server.HeadersSent.Task.Wait(2000) && !download.IsCompleted, "loopback HTTP image has received headers while its body remains pending: " + cancelDuringStall);
                if (cancelDuringStall) cancellation.Cancel();
                // The 1200 ms race turns a hang into a failed check instead of blocking the run.
                var completed = Task.WhenAny(download, Task.Delay(1200)).GetAwaiter().GetResult();
                Exception caught = null;
                if (completed == download) { try { download.GetAwaiter().GetResult(); } catch (Exception error) { caught = error; } }
                assert(completed == download && (cancelDuringStall ? caught is OperationCanceledException : caught is TimeoutException), cancelDuringStall ? "caller cancellation interrupts a real Framework HTTP body read" : "image deadline interrupts a real Framework HTTP body read");
            }
        }

        /// <summary>
        /// Listens on port 0 so the OS picks a free port. It accepts one connection, reads up to
        /// the blank line that ends the request headers, and replies claiming 1000 body bytes while
        /// sending one. It then holds the connection open until Dispose, leaving the client stuck
        /// reading the body.
        /// </summary>
        private sealed class StalledImageServer : IDisposable
        {
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly Task server;
            /// <summary>
            /// Completed only by Dispose. Until then the server task keeps the connection open.
            /// </summary>
            private readonly TaskCompletionSource<bool> release = new TaskCompletionSource<bool>();
            /// <summary>
            /// Completed once the response headers and the single body byte are flushed, so the
            /// test knows the client is past its headers.
            /// </summary>
            internal readonly TaskCompletionSource<bool> HeadersSent = new TaskCompletionSource<bool>();
            internal readonly Uri Website;
            internal StalledImageServer()
            {
                listener.Start();
                Website = new Uri("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/");
                server = Task.Run(async delegate
                {
                    using (var client = await listener.AcceptTcpClientAsync())
                    using (var stream = client.GetStream())
                    {
                        var request = new StringBuilder();
                        var buffer = new byte[1024];
                        // The request can arrive in several reads, so the text is rebuilt until
                        // the header terminator appears.
                        while (!request.ToString().Contains("\r\n\r\n"))
                        {
                            var read = await stream.ReadAsync(buffer, 0, buffer.Length);
                            // A connection closed before the headers finished ends the server task
                            // without replying.
                            if (read == 0) return;
                            request.Append(Encoding.ASCII.GetString(buffer, 0, read));
                        }
                        // Content-Length 1000 with only "x" in the body leaves 999 bytes the
                        // client keeps waiting for.
                        var response = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: image/png\r\nContent-Length: 1000\r\nConnection: close\r\n\r\nx");
                        await stream.WriteAsync(response, 0, response.Length);
                        await stream.FlushAsync();
                        HeadersSent.TrySetResult(true);
                        await release.Task;
                    }
                });
            }
            /// <summary>
            /// Release comes first so the server task can leave its using blocks and close the
            /// socket. The listener is stopped next, and the task is awaited last so its end is
            /// observed before returning.
            /// </summary>
            public void Dispose()
            {
                release.TrySetResult(true);
                listener.Stop();
                server.GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Uses a fresh subfolder, so the first Load creates new state. Each Save then Load pair,
        /// followed by a new cursor, simulates an application restart.
        /// </summary>
        private static void CursorAndStorage(string folder, Action<bool, string> assert)
        {
            var directory = Path.Combine(folder, "support-profile");
            var storage = new SupportChatStorage(directory);
            var loaded = storage.Load();
            assert(!string.IsNullOrWhiteSpace(loaded.SessionId), "a new support profile gets one stable session");
            var firstSessionId = loaded.SessionId;
            loaded.TicketId = TicketId;
            loaded.Draft = "private fixture draft";
            loaded.Name = "Fixture Player";
            loaded.Telegram = "@fixture_player";
            var cursor = new SupportChatNotificationCursor(loaded);
            var freshHistory = new SupportChatHistory { TicketId = TicketId, Messages = new List<SupportChatMessage> { Message("old-gm", "gm", "An old reply"), Message("old-user", "user", "Old question") } };
            // The first Observe only records a baseline. The old GM and user messages produce
            // neither notifications nor unread ids.
            assert(cursor.Observe(freshHistory).Count == 0 && loaded.UnreadMessageIds.Count == 0, "first history is a baseline without notifications for old replies");
            storage.Save(loaded);
            loaded = storage.Load();
            cursor = new SupportChatNotificationCursor(loaded);
            assert(loaded.SessionId == firstSessionId && loaded.TicketId == TicketId && loaded.Draft == "private fixture draft" && loaded.Name == "Fixture Player" && loaded.Telegram == "@fixture_player", "session, ticket, draft and contact survive profile reopening");
            // Reads the raw file bytes as UTF-8 and requires that the draft text not appear in
            // them.
            assert(!Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(directory, "support-chat.dat"))).Contains("private fixture draft"), "support profile is protected instead of storing its draft as plaintext");

            // Of these three new messages, the user and system messages must be ignored and only
            // the GM reply reported.
            freshHistory.Messages.Add(Message("new-user", "user", "Own question"));
            freshHistory.Messages.Add(Message("new-system", "system", "Ticket update"));
            freshHistory.Messages.Add(Message("new-gm", "gm", "New operator reply"));
            var notifications = cursor.Observe(freshHistory);
            assert(notifications.Select(delegate(SupportChatMessage message) { return message.Id; }).SequenceEqual(new[] { "new-gm" }) && loaded.UnreadMessageIds.SequenceEqual(new[] { "new-gm" }), "only a new GM reply becomes pending and unread");
            // A second Observe returns the same pending reply again, because it stays pending
            // until acknowledged. Unread still holds one id, not two.
            assert(cursor.Observe(freshHistory).Select(delegate(SupportChatMessage message) { return message.Id; }).SequenceEqual(new[] { "new-gm" }) && loaded.UnreadMessageIds.Count == 1, "repeated polling does not duplicate pending notifications or unread state");

            storage.Save(loaded);
            loaded = storage.Load();
            cursor = new SupportChatNotificationCursor(loaded);
            assert(cursor.Observe(freshHistory).Select(delegate(SupportChatMessage message) { return message.Id; }).SequenceEqual(new[] { "new-gm" }), "a pending reply survives restart until notification acknowledgement");
            // Acknowledge clears only the pending notification. Unread state stays until MarkRead,
            // as the next two checks show.
            cursor.Acknowledge(new[] { "new-gm" });
            storage.Save(loaded);
            loaded = storage.Load();
            cursor = new SupportChatNotificationCursor(loaded);
            assert(cursor.Observe(freshHistory).Count == 0 && loaded.UnreadMessageIds.SequenceEqual(new[] { "new-gm" }), "an acknowledged notification is not repeated after restart while unread state remains");
            cursor.MarkRead(new[] { "new-gm" });
            storage.Save(loaded);
            loaded = storage.Load();
            cursor = new SupportChatNotificationCursor(loaded);
            assert(cursor.Observe(freshHistory).Count == 0 && loaded.UnreadMessageIds.Count == 0, "reading the chat clears unread state and does not re-notify on restart");

            // An empty but successful history must not clear the seen ids. Otherwise restoring the
            // full history at the next step would re-notify old replies.
            assert(cursor.Observe(new SupportChatHistory { TicketId = TicketId }).Count == 0, "an empty successful history does not invent an unread reply");
            storage.Save(loaded);
            loaded = storage.Load();
            cursor = new SupportChatNotificationCursor(loaded);
            assert(cursor.Observe(freshHistory).Count == 0 && loaded.UnreadMessageIds.Count == 0, "restoring history after an empty response does not repeat a read or acknowledged GM reply");

            // A separate handler serves the earlier messages plus one new GM reply. Because the
            // 503 throws before Observe runs, the cursor is left untouched, and the empty catch
            // lets the test continue.
            using (var outage = new SupportChatTests.Fixture())
            {
                outage.Messages.AddRange(freshHistory.Messages);
                outage.Messages.Add(Message("after-outage", "gm", "Reply during outage"));
                outage.FailHistory = true;
                try { cursor.Observe(outage.Client.ReadHistoryAsync(firstSessionId, TicketId, CancellationToken.None).GetAwaiter().GetResult()); } catch (SupportChatException) { }
                storage.Save(loaded);
                loaded = storage.Load();
                cursor = new SupportChatNotificationCursor(loaded);
                assert(!loaded.Notifications.SeenMessageIds.Contains("after-outage") && loaded.UnreadMessageIds.Count == 0, "a 503 does not advance or discard the saved notification cursor");
                outage.FailHistory = false;
                // After recovery, the reply that arrived during the outage is the only new GM
                // message, so it alone is returned.
                var recovered = cursor.Observe(outage.Client.ReadHistoryAsync(firstSessionId, TicketId, CancellationToken.None).GetAwaiter().GetResult());
                assert(recovered.Select(delegate(SupportChatMessage message) { return message.Id; }).SequenceEqual(new[] { "after-outage" }), "a reply missed during a 503 is delivered after recovery");
            }
        }

        /// <summary>
        /// Accepts any of three exception types, so it does not depend on which one the client's
        /// validation throws. The unchanged request count is what proves the rejection happened
        /// before HTTP.
        /// </summary>
        private static void Reject(Fixture fixture, SupportChatSendRequest request, Action<bool, string> assert, string name)
        {
            var before = fixture.Requests.Count; bool rejected = false;
            try { fixture.Client.SendAsync(request, CancellationToken.None).GetAwaiter().GetResult(); } catch (ArgumentException) { rejected = true; } catch (InvalidDataException) { rejected = true; } catch (SupportChatException) { rejected = true; }
            assert(rejected && fixture.Requests.Count == before, name);
        }

        /// <summary>
        /// A "gm" role gets the sender "FIXTURE_GM", and every other role gets "Fixture player".
        /// The fixed timestamp keeps serialized histories identical between runs.
        /// </summary>
        internal static SupportChatMessage Message(string id, string role, string text)
        {
            return new SupportChatMessage { Id = id, Role = role, Text = text, Sender = role == "gm" ? "FIXTURE_GM" : "Fixture player", CreatedAt = "2026-10-08T01:02:00.000Z" };
        }

        /// <summary>
        /// Returns a request that passes validation, so each test changes one field to isolate the
        /// rule being checked.
        /// </summary>
        private static SupportChatSendRequest SendRequest(string message)
        {
            return new SupportChatSendRequest { SessionId = SessionId, TicketId = TicketId, Message = message, Name = "Fixture Player", Telegram = "@fixture_player", Locale = "en" };
        }

        internal sealed class RequestRecord
        {
            internal string Method, Body, ContentType;
            internal Uri Uri;
        }

        /// <summary>
        /// Acts as the message handler behind its own HttpClient. Every request is recorded and
        /// then answered according to the public flags. The Delay flags are one-shot: the handler
        /// clears the flag and parks the response on a TaskCompletionSource that the matching
        /// Release method completes.
        /// </summary>
        internal sealed class Fixture : HttpMessageHandler
        {
            internal readonly HttpClient Http;
            internal readonly SupportChatClient Client;
            internal readonly List<RequestRecord> Requests = new List<RequestRecord>();
            internal readonly List<SupportChatMessage> Messages = new List<SupportChatMessage>();
            internal bool SendCreated = true;
            /// <summary>
            /// The image delay waits only for ReleaseDelayedImage and then sets
            /// DelayedImageCompleted. The history and send delays also end when the request token
            /// is cancelled.
            /// </summary>
            internal bool FailHistory, FailSend, FailImage, StallImage, OmitImageLength, DelayNextHistory, DelayNextSend, DelayNextImage, DelayedImageCompleted;
            internal byte[] ImageData;
            internal TaskCompletionSource<HttpResponseMessage> DelayedHistory, DelayedSend, DelayedImage;
            internal Fixture()
            {
                Http = new HttpClient(this);
                Client = new SupportChatClient(Http, new Uri("https://support-fixture.invalid/"));
            }
            internal void ReleaseDelayedHistory(string ticket, List<SupportChatMessage> messages)
            {
                DelayedHistory.SetResult(HistoryReply(ticket, messages));
            }
            internal void ReleaseDelayedSend()
            {
                DelayedSend.SetResult(Reply(HttpStatusCode.OK, new { ok = true, ticketId = TicketId, created = SendCreated, resumed = false }));
            }
            internal void ReleaseDelayedImage()
            {
                DelayedImage.SetResult(ImageReply());
            }
            /// <summary>
            /// Checks the token, then records the method, URI, body text and content type before
            /// routing. Requests that go on to get a 503 are therefore still counted. Routing
            /// matches method and exact path, and any other request throws
            /// InvalidOperationException.
            /// </summary>
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            {
                token.ThrowIfCancellationRequested();
                var requests = Requests;
                // ContentType.ToString includes parameters such as charset or the multipart
                // boundary, which is why the JSON check uses StartsWith.
                var record = new RequestRecord { Method = request.Method.Method, Uri = request.RequestUri, Body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(), ContentType = request.Content == null ? "" : request.Content.Headers.ContentType.ToString() };
                requests.Add(record);
                if (request.Method == HttpMethod.Get && request.RequestUri.AbsolutePath == "/api/support-request/history")
                {
                    if (DelayNextHistory)
                    {
                        DelayNextHistory = false;
                        var delayed = new TaskCompletionSource<HttpResponseMessage>();
                        DelayedHistory = delayed;
                        // The registration is disposed after the await, so the cancel callback
                        // does not outlive the request. TrySetCanceled does nothing if Release has
                        // already completed the task.
                        using (token.Register(delegate { delayed.TrySetCanceled(); })) return await delayed.Task;
                    }
                    if (FailHistory) return Reply(HttpStatusCode.ServiceUnavailable, new { ok = false, error = "fixture_support_unavailable" });
                    return HistoryReply(TicketId, Messages);
                }
                if (request.Method == HttpMethod.Post && request.RequestUri.AbsolutePath == "/api/support-request/message")
                {
                    if (DelayNextSend)
                    {
                        DelayNextSend = false;
                        var delayed = new TaskCompletionSource<HttpResponseMessage>();
                        DelayedSend = delayed;
                        using (token.Register(delegate { delayed.TrySetCanceled(); })) return await delayed.Task;
                    }
                    if (FailSend) return Reply(HttpStatusCode.ServiceUnavailable, new { ok = false, error = "fixture_support_unavailable" });
                    return Reply(HttpStatusCode.OK, new { ok = true, ticketId = TicketId, created = SendCreated, resumed = false });
                }
                if (request.Method == HttpMethod.Get && request.RequestUri.AbsolutePath.StartsWith("/api/support-request/image/", StringComparison.Ordinal))
                {
                    if (DelayNextImage)
                    {
                        DelayNextImage = false;
                        DelayedImage = new TaskCompletionSource<HttpResponseMessage>();
                        var response = await DelayedImage.Task;
                        DelayedImageCompleted = true;
                        return response;
                    }
                    return ImageReply();
                }
                throw new InvalidOperationException("Unexpected fake support request: " + request.Method + " " + request.RequestUri.AbsolutePath);
            }
            /// <summary>
            /// Reporting CanSeek as false keeps StreamContent from computing a length, so the
            /// response has no Content-Length header.
            /// </summary>
            private sealed class UnseekableImageStream : MemoryStream
            {
                internal UnseekableImageStream(byte[] bytes) : base(bytes, false) {}
                public override bool CanSeek { get { return false; } }
            }
            /// <summary>
            /// Task.Delay(-1, token) waits indefinitely, and cancelling the token throws
            /// TaskCanceledException. The body read can therefore end only through cancellation.
            /// </summary>
            private sealed class StalledImageStream : MemoryStream
            {
                public override bool CanSeek { get { return false; } }
                public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token)
                {
                    await Task.Delay(-1, token);
                    return 0;
                }
            }
            private HttpResponseMessage ImageReply()
            {
                // Content is chosen in priority order: the stalled stream, then the length-less
                // stream, then ByteArrayContent. A missing ImageData becomes an empty array.
                // FailImage changes only the status to 404.
                var response = new HttpResponseMessage(FailImage ? HttpStatusCode.NotFound : HttpStatusCode.OK) { Content = StallImage ? new StreamContent(new StalledImageStream()) : OmitImageLength ? new StreamContent(new UnseekableImageStream(ImageData ?? new byte[0])) : new ByteArrayContent(ImageData ?? new byte[0]) };
                response.Content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                return response;
            }
            private static HttpResponseMessage HistoryReply(string ticket, List<SupportChatMessage> messages)
            {
                // Maps each message to the lowercase JSON names the client parses. ImageUrl is
                // null for every message built by Message.
                return Reply(HttpStatusCode.OK, new { ok = true, ticketId = ticket, messages = messages.Select(delegate(SupportChatMessage message) { return new { id = message.Id, role = message.Role, text = message.Text, imageUrl = message.ImageUrl, sender = message.Sender, createdAt = message.CreatedAt }; }).ToArray() });
            }
            private static HttpResponseMessage Reply(HttpStatusCode status, object value)
            {
                // Serializes the value with Storage.Json() into UTF-8 application/json content
                // with the given status.
                return new HttpResponseMessage(status) { Content = new StringContent(Storage.Json().Serialize(value), Encoding.UTF8, "application/json") };
            }
        }
    }
}
