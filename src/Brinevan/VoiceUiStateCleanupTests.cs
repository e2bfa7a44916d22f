/*
 * Exercises VoiceUiStateCleanup.Run against fixture folders under the given folder and reports
 * each outcome through the assert callback. A first pass places a live-PID file, a stale-PID file
 * and many near-miss names, then checks what survives. Later passes inject an isRunning delegate
 * that throws or returns false, to cover uncertain status, a locked file and a missing root. On
 * Windows it also checks that a system junction pointing elsewhere is not followed.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace Brinevan
{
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
			// Counting down from int.MaxValue picks the highest id absent from the snapshot; if
			// int.MaxValue were taken, int.MaxValue - 1 would be tried next.
			var stalePid = int.MaxValue;
			while (existing.Contains(stalePid)) stalePid--;
			int livePid;
			// The test's own process id is certainly live, so the file named after it must survive
			// the default IsRunning check.
			using (var current = Process.GetCurrentProcess()) livePid = current.Id;
			var liveFile = Path.Combine(system, "l2voice_ui_" + livePid + ".ini");
			// The upper-case name checks that both the search pattern and the regex ignore case.
			var staleFile = Path.Combine(system, "L2VOICE_UI_" + stalePid + ".INI");
			File.WriteAllText(liveFile, "active fixture");
			File.WriteAllText(staleFile, "stale fixture");

			// Each name misses the cleanup pattern in one way: no id, another prefix, zero, a
			// sign, a dot, leading zeros, a value one above int.MaxValue, a letter, or an extra
			// extension.
			var retained = new[] { "l2voice_ui.ini", "l2voice_user.ini",
				"l2voice_state_" + stalePid + ".ini", "l2voice_ui_0.ini", "l2voice_ui_-1.ini",
				"l2voice_ui_+1.ini", "l2voice_ui_1.0.ini", "l2voice_ui_0001.ini",
				"l2voice_ui_2147483648.ini", "l2voice_ui_1a.ini", "l2voice_ui_1.ini.bak" };
			foreach (var name in retained) File.WriteAllText(Path.Combine(system, name), "retained fixture");
			var nested = Path.Combine(system, "nested");
			Directory.CreateDirectory(nested);
			var nestedFile = Path.Combine(nested, "l2voice_ui_" + stalePid + ".ini");
			File.WriteAllText(nestedFile, "nested fixture");
			var rootFile = Path.Combine(clientRoot, "l2voice_ui_" + stalePid + ".ini");
			File.WriteAllText(rootFile, "root fixture");
			// A directory with a matching name must be skipped, since only files are enumerated.
			var stalePidDirectory = Path.Combine(system, "l2voice_ui_" + (stalePid - 1) + ".ini");
			Directory.CreateDirectory(stalePidDirectory);

			// No isRunning delegate is passed, so real process lookups decide which files go.
			VoiceUiStateCleanup.Run(clientRoot);
			assert(File.Exists(liveFile) && File.ReadAllText(liveFile) == "active fixture",
				"voice cleanup preserves a live process of any type, including the updater itself");
			// Names match regardless of case only on a Windows file system.
			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
			assert(!File.Exists(staleFile),
				"voice cleanup removes a stale numeric PID file regardless of filename case");
			// Using &= keeps checking every name after a mismatch, and ReadAllText would throw if
			// a retained file had been deleted.
			var preserved = true;
			foreach (var name in retained)
				preserved &= File.ReadAllText(Path.Combine(system, name)) == "retained fixture";
			assert(preserved && File.Exists(nestedFile) && File.Exists(rootFile) &&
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
			// Run classes each of these exception types as unavailable and skips that file, so
			// every call returns normally and the file stays.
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
			// FileShare.Read keeps the file open without delete sharing, so on Windows its delete
			// fails while the other stale file is still removed.
			using (var lockedHandle = new FileStream(lockedFile, FileMode.Open,
				FileAccess.Read, FileShare.Read))
			{
				VoiceUiStateCleanup.Run(lockedRoot, pid => false);
				// Only Windows refuses the delete of a file held open.
				if (Environment.OSVersion.Platform == PlatformID.Win32NT)
				assert(File.Exists(lockedFile) && !File.Exists(removableFile),
					"a locked stale voice file is retained without preventing cleanup of other stale files");
			}
			// With the handle closed, the same pass must now delete the formerly locked file.
			VoiceUiStateCleanup.Run(lockedRoot, pid => false);
			assert(!File.Exists(lockedFile), "voice cleanup can remove a previously locked stale file on a later pass");
			// A missing client root must not be created by cleanup.
			var missingRoot = Path.Combine(folder, "voice-ui-missing");
			// Run returns early when the system directory does not exist, before any enumeration.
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
			// mklink is a cmd.exe built-in, so it runs through the system folder's cmd.exe with
			// output captured for the failure message.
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
				// Even with every id reported as not running, the outside target must keep its
				// text, so nothing reached through the junction may be deleted.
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
