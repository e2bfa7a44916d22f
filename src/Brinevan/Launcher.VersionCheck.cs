/*
 * Runs a time-limited version check, offers a client repair entry point, and sends support chat
 * messages. Each version check gets a generation number, and it writes availability and status
 * only if no newer check has started. Support sends go through a gate one at a time. They save
 * support state before and after the network call, then poll for replies.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

namespace Brinevan
{
	public sealed partial class Launcher
	{
		async void CheckFiles(object sender, RoutedEventArgs e) { await RepairClientAsync(); }
		async Task RepairClientAsync()
		{
			CloseUpdateActions();
			await Update(true);
		}

		async Task CheckVersionAsync(bool manual = true)
		{
			if (closed || busy || loginCancellation != null || selfInstalling || checkingVersion || !IsGitHubSource)
				return;

			var cancellation = new CancellationTokenSource();
			cancellation.CancelAfter(TimeSpan.FromSeconds(30));
			versionCancellation = cancellation;
			// unchecked lets the counter wrap from int.MaxValue to int.MinValue instead of
			// throwing, so each new generation still differs from the previous one.
			int generation = unchecked(versionGeneration + 1);
			versionGeneration = generation;
			checkingVersion = true;
			versionCheckFailed = false;
			UpdateSettingsStatus();
			try
			{
				var result = await VersionCheck(cancellation.Token);
				// If versionGeneration has changed since this run started, its result, failure
				// flag and cleanup are all dropped.
				if (generation == versionGeneration)
					availability = result;
			}
			catch (OperationCanceledException)
			{
				if (generation == versionGeneration)
					versionCheckFailed = true;
			}
			catch (Exception)
			{
				if (generation == versionGeneration)
					versionCheckFailed = true;
			}
			finally
			{
				if (generation == versionGeneration)
				{
					versionCancellation = null;
					checkingVersion = false;
					if (!closed && !busy && loginCancellation == null)
						UpdateSettingsStatus();
				}
				// Each run disposes its own source, even when a newer run owns
				// versionCancellation.
				cancellation.Dispose();
			}
		}

		async Task SendSupportMessageAsync(string message, SupportChatAttachment attachment,
			TextBox sendingInput, bool clearDraft)
		{
			// If this wait is cancelled, the gate is never taken and the finally block below is
			// not reached, so nothing is released.
			await supportSendGate.WaitAsync(supportCancellation.Token);
			supportSending = true;
			UpdateSupportSendEnabled();
			try
			{
				// With no ticket yet, the cursor is reset to an empty history before the first
				// send.
				if (string.IsNullOrEmpty(supportState.TicketId))
					supportCursor.Observe(new SupportChatHistory { TicketId = "", Messages = new List<SupportChatMessage>() });
				supportStorage.Save(supportState);
				var result = await supportClient.SendAsync(new SupportChatSendRequest
				{
					SessionId = supportState.SessionId,
					TicketId = supportState.TicketId,
					Message = message,
					Name = supportState.Name,
					Telegram = supportState.Telegram,
					Locale = Locale.Language,
					Attachment = attachment
				}, supportCancellation.Token);
				supportState.TicketId = result.TicketId;
				if (result.Created)
					supportCursor.Observe(new SupportChatHistory { TicketId = result.TicketId });
				if (clearDraft)
					supportState.Draft = "";
				supportStorage.Save(supportState);
				supportTimer.Start();
				// If supportInput was replaced during the send, the new box and its attachment are
				// left alone.
				if (clearDraft && ReferenceEquals(supportInput, sendingInput))
				{
					supportInput.Clear();
					SetSupportAttachment(null);
				}
				await PollSupportAsync();
			}
			finally
			{
				supportSending = false;
				supportSendGate.Release();
				if (supportWindow != null)
					UpdateSupportSendEnabled();
			}
		}

		private enum ServerContentState
		{
			Checking,
			Current,
			Unavailable
		}
	}
}
