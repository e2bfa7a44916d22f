using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using UpdaterService = AlveBex.UpdateService;
using UpdaterProgress = AlveBex.UpdateProgressInfo;
using UpdaterAvailability = AlveBex.UpdateAvailability;
using UpdaterConfig = AlveBex.UpdaterConfig;

namespace Brinevan
{
	internal static class UpdaterElevation
	{
		internal static bool IsAdministrator
		{
			get
			{
				using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent())
				{
					return new System.Security.Principal.WindowsPrincipal(identity)
						.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
				}
			}
		}

		internal static ProcessStartInfo StartInfo(string[] args)
		{
			// Only a two-item rollback request is forwarded; every other argument list restarts
			// with no arguments. The path is made absolute because the new instance starts in the
			// executable's folder, where a relative path would resolve differently.
			var arguments = args.Length == 2 && args[0] == "--self-update-rollback"
				? "--self-update-rollback \"" + Path.GetFullPath(args[1]) + "\"" : "";
			// With UseShellExecute and the "runas" verb, Windows shows the elevation prompt before
			// the new instance starts.
			return new ProcessStartInfo(SelfUpdateInstall.Executable, arguments)
			{
				UseShellExecute = true,
				// Prompt only at needed boundaries. The elevated instance inherits and passes through
				// the update hand-off, cancellation, or rollback instead of re-prompting/orphaning.
				Verb = "runas",
				WorkingDirectory = Path.GetDirectoryName(SelfUpdateInstall.Executable)
			};
		}

		/// <summary>
		/// Returns 0 once the elevated instance has been launched, or when the start fails with
		/// native code 1223. Any other Win32 failure is rethrown to the caller. The start parameter
		/// lets tests replace Process.Start.
		/// </summary>
		internal static int Restart(string[] args, Func<ProcessStartInfo, Process> start = null)
		{
			try
			{
				// The returned handle is disposed at once, and the caller never waits for the
				// elevated instance. A null result from the start delegate is allowed, because a
				// using block skips disposal of null.
				using (var elevated = (start ?? new Func<ProcessStartInfo, Process>(Process.Start))(StartInfo(args)))
				{
				}
				return 0;
			}
			catch (Win32Exception error)
			{
				// This code is treated the same as a successful launch, so the caller exits either
				// way rather than failing.
				if (error.NativeErrorCode == 1223) return 0;
				throw;
			}
		}
	}

	internal static class UpdateUiTests
	{
		internal static void Run(string folder, string output, Action<bool, string> assert)
		{
			var root = Path.Combine(folder, "resume-ui-client");
			Directory.CreateDirectory(root);
			var fixture = DownloadTests.Create(false);
			// Requests over 800000 bytes read slowly, so the download is still active when the
			// window closes mid-update.
			fixture.ReadDelay = request => request.Length > 800000L ? 25 : 1;
			var storage = new Storage(Path.Combine(folder, "resume-ui-profile"));
			storage.SaveSettings(new Settings { ManifestSource =
				"https://github.com/quanevel/upd/releases/tag/client-latest" });
			var profile = new Launcher(storage, false, root, false, true);
			var window = profile.Window;
			profile.VersionCheck = cancellation => fixture.Service(null)
				.CheckAsync(new UpdaterConfig(), cancellation);
			Show(window);
			UiTests.WaitFor(window, () =>
				((TextBlock)window.FindName("StatusTitle")).Text == "Клиент игры устарел");
			assert(((TextBlock)window.FindName("StatusDetail")).Text == "Требуется обновление"
				&& fixture.Requests.Count == 0,
				"startup shows outdated client without downloading game files");
			profile.Render(Path.Combine(Path.GetDirectoryName(output), "outdated-ru-preview.png"));
			((ToggleButton)window.FindName("UpdateMenuToggle")).IsChecked = true;
			UiTests.RenderUpdateMenu(profile,
				Path.Combine(Path.GetDirectoryName(output), "update-menu-ru-preview.png"));
			((ToggleButton)window.FindName("UpdateMenuToggle")).IsChecked = false;
			// The live text combines the existing download status with AlveBex's estimate.
			// This isolates how the footer presentation changes as that supplied text changes.
			profile.SetStatus("Готово файлов: 40 из 4498", "Файл: animations/LineageMonsters5.ukx  " +
				"•  22.2 MB/sec", 37, "Осталось примерно: " + AlveBex.DownloadEstimate.Duration(8100));
			assert(((TextBlock)window.FindName("FooterStatus")).Text ==
				"Осталось примерно: 2 ч 15 мин" &&
				((ProgressBar)window.FindName("Progress")).Value == 37 &&
				((TextBlock)window.FindName("Percent")).Text == "37%",
				"remaining time replaces the footer hint and preserves the existing progress and percentage");
			profile.Render(Path.Combine(Path.GetDirectoryName(output), "remaining-ru-preview.png"));
			Click((Button)window.FindName("LanguageButton"));
			assert(((TextBlock)window.FindName("StatusTitle")).Text ==
				"Game client is out of date" && ((TextBlock)window.FindName("StatusDetail")).Text ==
				"An update is required", "outdated client status switches to English");
			profile.Render(Path.Combine(Path.GetDirectoryName(output), "outdated-en-preview.png"));
			((ToggleButton)window.FindName("UpdateMenuToggle")).IsChecked = true;
			UiTests.RenderUpdateMenu(profile, Path.Combine(Path.GetDirectoryName(output),
				"update-menu-en-preview.png"));
			((ToggleButton)window.FindName("UpdateMenuToggle")).IsChecked = false;
			profile.SetStatus("Files ready: 40 of 4498", "File: animations/LineageMonsters5." +
				"ukx  •  22.2 MB/sec", 37, Locale.T("Осталось примерно: ") +
				AlveBex.DownloadEstimate.Duration(8100));
			assert(((TextBlock)window.FindName("FooterStatus")).Text ==
				"Time remaining: about 2 h 15 min", "download footer displays localized remaining time in English");
			profile.Render(Path.Combine(Path.GetDirectoryName(output), "remaining-en-preview.png"));
			Click((Button)window.FindName("LanguageButton"));
			var closed = false;
			var remainingReported = false;
			window.Closed += delegate { closed = true; };
			profile.GitHubUpdater = report => fixture.Service(progress =>
			{
				if (!string.IsNullOrEmpty(progress.RemainingText)) remainingReported = true;
				report(progress);
				// Close as soon as the first file exists, so the close path runs during an active
				// download and must save partial progress.
				if (File.Exists(Path.Combine(root, "system/a.bin")))
					window.Dispatcher.BeginInvoke((Action)window.Close);
			});
			Click((Button)window.FindName("CheckFiles"));
			// Exercise the actual asynchronous close path, rather than just overriding its result.
			UiTests.WaitFor(window, () => closed);
			assert(storage.LoadSettings().UpdateIncomplete && File.Exists(Path.Combine(root,
				"system/a.bin")), "closing an active updater saves installed files and closes automatically after cancellation");
			assert(remainingReported, "real download progress supplies remaining-time text to the UI bridge");

			profile = new Launcher(storage, false, root, false, true);
			window = profile.Window;
			profile.VersionCheck = cancellation => fixture.Service(null)
				.CheckAsync(new UpdaterConfig(), cancellation);
			var updatesStarted = 0;
			profile.GitHubUpdater = report =>
			{
				updatesStarted++;
				return fixture.Service(report);
			};
			Show(window);
			assert(((Button)window.FindName("CheckFiles")).Content.ToString() == "Докачать клиент",
				"reopening an interrupted update offers Resume update");
			profile.Render(Path.Combine(Path.GetDirectoryName(output), "resume-ru-preview.png"));
			var toggle = (ToggleButton)window.FindName("UpdateMenuToggle");
			var menu = (Popup)window.FindName("UpdateActionsMenu");
			var repairButton = (Button)window.FindName("RepairClientAction");
			toggle.IsChecked = true;
			UiTests.WaitFor(window, () => menu.IsOpen);
			Click((Button)window.FindName("CheckFiles"));
			// The private cancellation field is read by reflection to prove the repair click
			// neither swaps nor cancels the active token.
			var cancellationField = typeof(Launcher).GetField("cancellation",
				BindingFlags.Instance | BindingFlags.NonPublic);
			var activeCancellation = (CancellationTokenSource)cancellationField.GetValue(profile);
			assert(!menu.IsOpen && !toggle.IsEnabled && !repairButton.IsEnabled &&
				((Button)window.FindName("CheckFiles")).IsEnabled &&
				((Button)window.FindName("CheckFiles")).Content.ToString() == "Отменить",
				"starting an update closes and disables repair actions while preserving Cancel");
			var startedBeforeRepair = updatesStarted;
			Click(repairButton);
			assert(updatesStarted == startedBeforeRepair && ReferenceEquals(cancellationField.GetValue(profile),
				activeCancellation) && !activeCancellation.IsCancellationRequested,
				"a repair click during an update neither starts another update nor cancels the active download");
			UiTests.WaitFor(window, () => ((Button)window.FindName("Play")).IsEnabled);
			assert(!storage.LoadSettings().UpdateIncomplete && AlveBex.HashUtil.ComputeSha256(
				Path.Combine(root, "textures/b.utx")) == fixture.Manifest.Files[1].Sha256,
				"Resume update finishes remaining files through the UI");
			// Auto-check and manual check both use the same final bridge. Its footer copy
			// returns to the ready/login prompt, dropping the estimate and separator.
			assert(((TextBlock)window.FindName("FooterStatus")).Text ==
				"Для автоматического входа выберите сохранённый аккаунт",
				"remaining-time footer resets after the download finishes");

			var check = profile.RefreshVersionAsync();
			UiTests.WaitFor(window, () => check.IsCompleted);
			check.GetAwaiter().GetResult();
			assert(((TextBlock)window.FindName("StatusTitle")).Text == "Клиент актуален",
				"successful install and fresh metadata check show client current");

			// Repair replaces hash-mismatched files with the last installed manifest, without a
			// second confirmation or re-selecting the separately saved manifest source.
			var corrupted = Path.Combine(root, "system/a.bin");
			var corruptedBytes = File.ReadAllBytes(corrupted);
			// Flipping one bit keeps the size equal to the manifest, so only a hash check can
			// detect the corruption.
			corruptedBytes[0] ^= 0x01;
			File.WriteAllBytes(corrupted, corruptedBytes);
			assert(new FileInfo(corrupted).Length == fixture.Manifest.Files[0].Size &&
				AlveBex.HashUtil.ComputeSha256(corrupted) != fixture.Manifest.Files[0].Sha256,
				"repair fixture corrupts an installed file without changing its published size or manifest");
			toggle.IsChecked = true;
			UiTests.WaitFor(window, () => menu.IsOpen);
			startedBeforeRepair = updatesStarted;
			Click(repairButton);
			UiTests.WaitFor(window, () => ((Button)window.FindName("Play")).IsEnabled);
			assert(updatesStarted == startedBeforeRepair + 1 && AlveBex.HashUtil.ComputeSha256(corrupted) ==
				fixture.Manifest.Files[0].Sha256 && !storage.LoadSettings().UpdateIncomplete,
				"Repair client restores same-size corruption from an installed GitHub baseline in one action");

			fixture.Manifest.Version = "newer";
			// A changed version and hash simulate a later publication for the next metadata check.
			fixture.Manifest.Files[0].Sha256 = new string('f', 64);
			check = profile.RefreshVersionAsync();
			UiTests.WaitFor(window, () => check.IsCompleted);
			check.GetAwaiter().GetResult();
			assert(((TextBlock)window.FindName("StatusTitle")).Text ==
				"Клиент игры устарел", "later publication is detected while the updater remains open");

			profile.VersionCheck = cancellation => Task.FromResult(UpdaterAvailability.Current);
			check = profile.RefreshVersionAsync();
			UiTests.WaitFor(window, () => check.IsCompleted);
			profile.VersionCheck = cancellation => Task.Run(new Func<UpdaterAvailability>(() =>
			{
				throw new System.IO.IOException("Fixture offline");
			}));
			check = profile.RefreshVersionAsync();
			UiTests.WaitFor(window, () => check.IsCompleted);
			assert(((TextBlock)window.FindName("StatusTitle")).Text ==
				"Не удалось проверить обновления",
				"failed background check does not claim the client is current");

			// The check stays pending until after the window closes, so the late result must not
			// change the status text.
			var pending = new TaskCompletionSource<UpdaterAvailability>();
			profile.VersionCheck = cancellation => pending.Task;
			check = profile.RefreshVersionAsync();
			var unchanged = ((TextBlock)window.FindName("StatusTitle")).Text;
			window.Close();
			pending.SetResult(UpdaterAvailability.Current);
			UiTests.WaitFor(window, () => check.IsCompleted);
			assert(((TextBlock)window.FindName("StatusTitle")).Text == unchanged,
				"late background response cannot change a closed window");
		}

		/// <summary>
		/// The window is placed far off-screen and shown without activation, so tests render
		/// without taking focus.
		/// </summary>
		private static void Show(Window window)
		{
			window.WindowStartupLocation = WindowStartupLocation.Manual;
			window.Left = -12000;
			window.Top = -12000;
			window.ShowActivated = false;
			window.Show();
		}

		private static void Click(Button button)
		{
			// This raises the routed Click event directly rather than simulating input. The
			// repair-during-update check therefore depends on the handler itself ignoring the
			// click.
			button.RaiseEvent(new System.Windows.RoutedEventArgs(ButtonBase.ClickEvent));
		}
	}

	internal static class VoiceUiStateCleanup
	{
		// These files are named `l2voice_ui_<client pid>.ini`. Decimal digits without
		// leading zeros keep the match to plain process ids.
		private static readonly System.Text.RegularExpressions.Regex FileName =
			new System.Text.RegularExpressions.Regex(
				@"\Al2voice_ui_([1-9][0-9]*)\.ini\z",
				System.Text.RegularExpressions.RegexOptions.IgnoreCase |
				System.Text.RegularExpressions.RegexOptions.CultureInvariant);

	/// <summary>
	/// Deletes top-level system files named l2voice_ui_&lt;pid&gt;.ini whose process is not
	/// running. An optional isRunning replaces the live process lookup. A missing system folder,
	/// files that cannot be reached, and an uncertain process status all leave files in place.
	/// Failures outside the Unavailable set are rethrown.
	/// </summary>
	internal static void Run(string clientRoot, Func<int, bool> isRunning = null)
	{
		try
		{
			// The folder is resolved through Updater.SafePath. The junction self-test expects a
			// redirected system folder to be refused here rather than followed.
			var system = Updater.SafePath(clientRoot, "system");
			// Return early so a missing client or system folder is never created.
			if (!Directory.Exists(system)) return;
			// The wildcard is broad and only pre-filters; the regex decides. TopDirectoryOnly
			// leaves nested folders untouched. EnumerateFiles yields files only, so a folder with
			// a matching name is never passed to File.Delete.
			foreach (var candidate in Directory.EnumerateFiles(system, "l2voice_ui_*.ini",
				SearchOption.TopDirectoryOnly))
			{
				var match = FileName.Match(Path.GetFileName(candidate));
				int pid;
				// NumberStyles.None rejects signs and whitespace. Values past int.MaxValue, such
				// as 2147483648, fail to parse and are skipped rather than wrapped.
				if (!match.Success || !int.TryParse(match.Groups[1].Value,
					System.Globalization.NumberStyles.None,
					System.Globalization.CultureInfo.InvariantCulture, out pid)) continue;
				try
				{
					// Each file is resolved again by its bare name under system, so the per-file
					// check covers it and not only the enumerated path.
					var resolved = Updater.SafePath(clientRoot, "system/" + Path.GetFileName(candidate));
					// Never remove state for the updater itself or any live process with that id.
					if (isRunning != null ? isRunning(pid) : IsRunning(pid)) continue;
					File.Delete(resolved);
				}
				catch (Exception stale)
				{
					// A race or an individually unsafe/locked file must not prevent cleanup of other
					// stale files.
					if (!Unavailable(stale)) throw;
				}
			}
		}
		catch (Exception error)
		{
			// Unexpected failures remain hard failures; unavailable files are skipped.
			if (!Unavailable(error)) throw;
		}
	}

	/// <summary>
	/// A process that cannot be found counts as not running. Win32Exception or
	/// InvalidOperationException from HasExited propagate to Run, which keeps the file.
	/// </summary>
	private static bool IsRunning(int pid)
	{
		try
		{
			using (var process = Process.GetProcessById(pid)) return !process.HasExited;
		}
		catch (ArgumentException)
		{
			return false;
		}
	}

	/// <summary>
	/// These are the failure types treated as per-file or per-pass skips. Anything else is treated
	/// as a real failure.
	/// </summary>
	private static bool Unavailable(Exception error)
	{
		return error is IOException || error is UnauthorizedAccessException ||
			error is Win32Exception || error is InvalidOperationException ||
			error is System.Security.SecurityException;
	}
	}

	internal static class VoiceUiStateCleanupTests
	{
		internal static void Run(string folder, Action<bool, string> assert)
		{
			var clientRoot = Path.Combine(folder, "voice-ui-cleanup");
			var system = Path.Combine(clientRoot, "system");
			Directory.CreateDirectory(system);
			// Pick a PID that no running process uses.
			var existing = new System.Collections.Generic.HashSet<int>();
			foreach (var process in Process.GetProcesses()) using (process) existing.Add(process.Id);
			// Search downward from int.MaxValue for an id that no current process holds, so the
			// "stale" file is truly orphaned.
			var stalePid = int.MaxValue;
			while (existing.Contains(stalePid)) stalePid--;
			int livePid;
			using (var current = Process.GetCurrentProcess()) livePid = current.Id;
			var liveFile = Path.Combine(system, "l2voice_ui_" + livePid + ".ini");
			// Upper-case name and extension check that matching ignores case.
			var staleFile = Path.Combine(system, "L2VOICE_UI_" + stalePid + ".INI");
			File.WriteAllText(liveFile, "active fixture");
			File.WriteAllText(staleFile, "stale fixture");

			// Each name breaks one rule of the pattern: no id, a different prefix, zero, a sign, a
			// decimal, leading zeros, overflow, letters or an extra suffix.
			var retained = new[] { "l2voice_ui.ini", "l2voice_user.ini",
				"l2voice_state_" + stalePid + ".ini", "l2voice_ui_0.ini", "l2voice_ui_-1.ini",
				"l2voice_ui_+1.ini", "l2voice_ui_1.0.ini", "l2voice_ui_0001.ini",
				"l2voice_ui_2147483648.ini", "l2voice_ui_1a.ini", "l2voice_ui_1.ini.bak" };
			foreach (var name in retained) File.WriteAllText(Path.Combine(system, name), "retained fixture");
			var nested = Path.Combine(system, "nested");
			Directory.CreateDirectory(nested);
			var nestedFile = Path.Combine(nested, "l2voice_ui_" + stalePid + ".ini");
			File.WriteAllText(nestedFile, "nested fixture");
			var self = Path.Combine(clientRoot, "l2voice_ui_" + stalePid + ".ini");
			File.WriteAllText(self, "root fixture");
			// A folder with a valid stale name must survive, because only files are enumerated.
			var stalePidDirectory = Path.Combine(system, "l2voice_ui_" + (stalePid - 1) + ".ini");
			Directory.CreateDirectory(stalePidDirectory);

			VoiceUiStateCleanup.Run(clientRoot);
			assert(File.Exists(liveFile) && File.ReadAllText(liveFile) == "active fixture",
				"voice cleanup preserves a live process of any type, including the updater itself");
			// Names match regardless of case only on a Windows file system.
			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
			assert(!File.Exists(staleFile),
				"voice cleanup removes a stale numeric PID file regardless of filename case");
			var preserved = true;
			foreach (var name in retained)
				preserved &= File.ReadAllText(Path.Combine(system, name)) == "retained fixture";
			assert(preserved && File.Exists(nestedFile) && File.Exists(self) &&
				Directory.Exists(stalePidDirectory),
				"voice cleanup leaves preferences, legacy names, invalid PIDs, directories and files outside system top level untouched");

			// A failed check is not proof of absence. Every documented inability, including UAC
			// denial and an inaccessible/exited process, must fail closed during this best-effort
			// update phase instead of allowing a client to be deleted on a misreported status.
			var uncertainRoot = Path.Combine(folder, "voice-ui-uncertain");
			var uncertainSystem = Path.Combine(uncertainRoot, "system");
			Directory.CreateDirectory(uncertainSystem);
			var uncertainFile = Path.Combine(uncertainSystem, "l2voice_ui_" + stalePid + ".ini");
			File.WriteAllText(uncertainFile, "uncertain fixture");
			// Each exception type comes from the injected status check and must leave the file in
			// place.
			foreach (var uncertainFailure in new Exception[] {
				new Win32Exception(5), new UnauthorizedAccessException(), new InvalidOperationException() })
			{
				VoiceUiStateCleanup.Run(uncertainRoot, pid => { throw uncertainFailure; });
				assert(File.Exists(uncertainFile), "voice cleanup preserves state when process status is uncertain: " +
					uncertainFailure.GetType().Name);
			}
			// One deliberately locked file must not block unrelated work or prevent its own later
			// removal once unlocked.
			var lockedRoot = Path.Combine(folder, "voice-ui-locked");
			var lockedSystem = Path.Combine(lockedRoot, "system");
			Directory.CreateDirectory(lockedSystem);
			var lockedFile = Path.Combine(lockedSystem, "l2voice_ui_" + stalePid + ".ini");
			var removableFile = Path.Combine(lockedSystem, "l2voice_ui_" + (stalePid - 1) + ".ini");
			File.WriteAllText(lockedFile, "locked fixture");
			File.WriteAllText(removableFile, "unlocked fixture");
			// Sharing only Read makes the delete fail while the handle is open, which exercises
			// the per-file catch.
			using (var lockedHandle = new FileStream(lockedFile, FileMode.Open,
				FileAccess.Read, FileShare.Read))
			{
				VoiceUiStateCleanup.Run(lockedRoot, pid => false);
				// Only Windows refuses the delete of a file held open.
				if (Environment.OSVersion.Platform == PlatformID.Win32NT)
				assert(File.Exists(lockedFile) && !File.Exists(removableFile),
					"a locked stale voice file is retained without preventing cleanup of other stale files");
			}
			VoiceUiStateCleanup.Run(lockedRoot, pid => false);
			assert(!File.Exists(lockedFile), "voice cleanup can remove a previously locked stale file on a later pass");
			// A missing client root must not be created by cleanup.
			var missingRoot = Path.Combine(folder, "voice-ui-missing");
			VoiceUiStateCleanup.Run(missingRoot, pid => false);
			assert(!Directory.Exists(missingRoot), "voice cleanup does not create a missing client or system directory");
			// The junction fixture needs cmd.exe mklink /J (Windows).
			if (Environment.OSVersion.Platform == PlatformID.Win32NT) Junction(folder, stalePid, assert);
		}

		private static void Junction(string folder, int pid, Action<bool, string> assert)
		{
			var root = Path.Combine(folder, "voice-ui-linked");
			var outside = Path.Combine(folder, "voice-ui-linked-target");
			Directory.CreateDirectory(root);
			Directory.CreateDirectory(outside);
			var link = Path.Combine(root, "system");
			var target = Path.Combine(outside, "l2voice_ui_" + pid + ".ini");
			File.WriteAllText(target, "outside fixture");
			// A directory junction, created with mklink /J, points system at a folder outside the
			// root. Output is read before WaitForExit so a full pipe cannot stall the child.
			using (var process = Process.Start(new ProcessStartInfo(Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe"),
				"/d /c mklink /J \"" + link + "\" \"" + outside + "\"")
				{ UseShellExecute = false, CreateNoWindow = true,
					RedirectStandardOutput = true, RedirectStandardError = true }))
			{
				var output = process.StandardOutput.ReadToEnd();
				var error = process.StandardError.ReadToEnd();
				process.WaitForExit();
				if (process.ExitCode != 0)
					throw new IOException("Voice cleanup fixture junction failed: " + output + error);
			}
			try
			{
				VoiceUiStateCleanup.Run(root, value => false);
				assert(File.ReadAllText(target) == "outside fixture",
					"voice cleanup rejects a system junction instead of deleting a redirected file");
			}
			finally
			{
				// Removing the junction itself is ownership of fixture metadata, not its target.
				if ((File.GetAttributes(link) & FileAttributes.ReparsePoint) == 0)
					throw new IOException("Voice cleanup fixture expected its owned junction.");
				Directory.Delete(link, false);
			}
		}
	}

}
