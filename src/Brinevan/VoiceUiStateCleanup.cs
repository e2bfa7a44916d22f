using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace Brinevan
{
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
}
