/*
 * Fetches the game server's online-player count over HTTP and tracks the outcome as a state shown
 * in the UI. A refresh marks the state Checking, awaits the load under its own cancellation
 * source, then settles on Current or Unavailable and redraws the text. A checking flag stops
 * refreshes from overlapping, and a closed flag stops state changes after shutdown.
 */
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
        private async Task RefreshServerContentOnUiAsync()
        {
            // Only one request and one cancellation source exist at a time, because a refresh is
            // skipped while another is running.
            if (closed || checkingServerContent) { return; }
            CancellationTokenSource request = new CancellationTokenSource();
            // Kept in a field so other code can cancel the request in flight; it is cleared and
            // disposed in finally.
            serverContentCancellation = request;
            checkingServerContent = true;
            serverContentState = ServerContentState.Checking;
            ApplyServerContentLanguage();
            try
            {
                await LoadServerOnline(request.Token);
                if (closed) { return; }
                serverContentState = ServerContentState.Current;
            }
            catch (Exception)
            {
                if (closed) { return; }
                // Any failure, including a timeout or cancellation, becomes Unavailable.
                serverContentState = ServerContentState.Unavailable;
            }
            finally
            {
                checkingServerContent = false;
                serverContentCancellation = null;
                request.Dispose();
                if (!closed) { ApplyServerContentLanguage(); }
            }
        }

        private static async Task<int> LoadServerOnlineOnce(CancellationToken token)
        {
            using (HttpClient client = new HttpClient()) {
            // A request that takes more than eight seconds fails with an exception.
            client.Timeout = TimeSpan.FromSeconds(8);
            using (HttpResponseMessage response = await client.GetAsync("https://game-server.example/api/stats/online", token).ConfigureAwait(false))
            {
            // Non-success status codes throw here, so the parser only sees successful responses.
            response.EnsureSuccessStatusCode();
            return ParseServerOnline(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            }}
        }

        /// <summary>
        /// Because this is async void, callers cannot await it or catch its exceptions.
        /// </summary>
        private async void RefreshServerContent()
        {
            await RefreshServerContentAsync();
        }

        private async void StartServerContentUpdates()
        {
            // The timer starts before the first refresh is awaited, so a slow first check does not
            // delay the timer.
            serverContentTimer.Start();
            await RefreshServerContentAsync();
        }
    }
}
