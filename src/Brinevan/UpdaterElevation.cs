/*
 * Relaunches the updater executable through the runas verb to gain administrator rights: StartInfo
 * builds the launch and forwards only a rollback path, and Restart starts the process and returns
 * 0 without waiting for it to finish.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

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
			// Only the exact two-argument rollback form is forwarded. The path is made absolute
			// because the new process runs from the executable's directory, where a relative path
			// would resolve differently.
			var arguments = args.Length == 2 && args[0] == "--self-update-rollback"
				? "--self-update-rollback \"" + Path.GetFullPath(args[1]) + "\"" : "";
			return new ProcessStartInfo(SelfUpdateInstall.Executable, arguments)
			{
				UseShellExecute = true,
				// Prompt only at needed boundaries. The elevated instance inherits and passes through
				// the update hand-off, cancellation, or rollback instead of re-prompting/orphaning.
				Verb = "runas",
				WorkingDirectory = Path.GetDirectoryName(SelfUpdateInstall.Executable)
			};
		}

		internal static int Restart(string[] args, Func<ProcessStartInfo, Process> start = null)
		{
			try
			{
				using (var elevated = (start ?? new Func<ProcessStartInfo, Process>(Process.Start))(StartInfo(args)))
				{
				}
				return 0;
			}
			catch (Win32Exception error)
			{
				// Native code 1223 also yields 0, the same result as a successful launch.
				if (error.NativeErrorCode == 1223) return 0;
				throw;
			}
		}
	}
}
