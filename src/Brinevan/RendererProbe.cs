/*
 * Decides whether the game's DXVK backend can run by starting an embedded helper program against
 * the installed dxvk_d3d9.dll. CheckCore writes the helper into a folder named after its SHA-256
 * hash, builds its start info with DXVK variables aimed at that folder, and hands it to Execute or
 * to a test delegate. Check wraps this: it lets cancellation through, turns listed Win32, I/O,
 * access and timeout errors into a logged negative result, and rethrows other errors. Execute
 * waits at most 15 seconds and reads the helper's SUPPORTED line from stdout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Brinevan {
  // Capability reported by the child process.
  internal sealed class RendererSupport { public bool Vulkan; public string Adapter = ""; }

  // Execute the exact helper embedded in this launcher from a private path.
  internal static class RendererProbe {
    internal static RendererSupport Check(string system, string dataFolder,
        CancellationToken token, Func<ProcessStartInfo, CancellationToken, RendererSupport> probe = null) {
      token.ThrowIfCancellationRequested();
      // The path is passed back through a callback so the error handler can log it; it stays empty
      // if the failure happens before the path is known.
      string helper = "";
      try {
        RendererSupport result = CheckCore(system, dataFolder, token, probe,
          path => helper = path);
        // A cancellation that arrives after the probe returns is still reported as a cancellation.
        token.ThrowIfCancellationRequested();
        // Record a negative result from the helper for support.
        if (!result.Vulkan && helper.Length > 0) Log(dataFolder, helper, "unsupported");
        return result;
      } catch (OperationCanceledException) {
        // Cancellation is not a device failure; let the caller see it.
        throw;
      } catch (Exception error) {
        // If the token is cancelled, that cancellation is thrown instead of the caught error.
        token.ThrowIfCancellationRequested();
        if (!(error is System.ComponentModel.Win32Exception
            || error is System.IO.IOException
            || error is UnauthorizedAccessException
            || error is TimeoutException)) throw;
        System.ComponentModel.Win32Exception win32 = error as System.ComponentModel.Win32Exception;
        // For an IOException with HResult 0x80070005, the masked lower half adds "Win32Error=5".
        string detail = error.GetType().FullName + " HResult=0x" + error.HResult.ToString("X8");
        if (win32 != null) detail += " Win32Error=" + win32.NativeErrorCode;
        else if ((error.HResult & unchecked((int)0xffff0000)) == unchecked((int)0x80070000))
          detail += " Win32Error=" + (error.HResult & 0xffff);
        Log(dataFolder, helper, detail);
        return new RendererSupport();
      }
    }

    /// <summary>
    /// Every logging error is swallowed, so a failed log write never replaces the probe result.
    /// </summary>
    private static void Log(string dataFolder, string helper, string detail) {
      try {
        // Persist only the helper path and outcome/status metadata for support.
        Directory.CreateDirectory(dataFolder);
        File.AppendAllText(Path.Combine(dataFolder, "renderer-probe.log"),
            DateTime.UtcNow.ToString("o") + " helper=" + helper + " " + detail
            + Environment.NewLine, Encoding.UTF8);
      } catch (Exception) { }
    }

    // The optional probe delegate lets tests observe the issued ProcessStartInfo and
    // cancellation behavior without starting a process.
    private static RendererSupport CheckCore(string system, string dataFolder, CancellationToken token,
        Func<ProcessStartInfo, CancellationToken, RendererSupport> probe, Action<string> helperPath) {
      RendererSupport result = new RendererSupport();
      string dxvk = Updater.SafePath(system, "dxvk_d3d9.dll");
      // Without both DLLs the result stays at its default, with Vulkan false, and nothing is
      // started or logged.
      if (!File.Exists(dxvk) || !File.Exists(Updater.SafePath(system, "d3d9.dll"))) return result;
      byte[] image;
      using (Stream stream = Program.Resource("BrinevanRendererProbe.exe"))
      using (MemoryStream memory = new MemoryStream()) { stream.CopyTo(memory); image = memory.ToArray(); }
      string hash;
      using (SHA256 sha = SHA256.Create())
        hash = BitConverter.ToString(sha.ComputeHash(image)).Replace("-", "").Substring(0, 16);
      string privateDirectory = Path.Combine(dataFolder, "renderer", hash);
      string helper = Path.Combine(privateDirectory, "BrinevanRendererProbe.exe");
      helperPath(helper);
      // An existing copy is reused only if its bytes equal the embedded image.
      if (!File.Exists(helper) || !File.ReadAllBytes(helper).SequenceEqual(image))
        Storage.WriteAtomic(helper, image);
      ProcessStartInfo start = new ProcessStartInfo {
        FileName = helper, Arguments = "\"" + dxvk + "\"",
        WorkingDirectory = privateDirectory, UseShellExecute = false, CreateNoWindow = true,
        WindowStyle = ProcessWindowStyle.Hidden,
        // Read stdout/stderr concurrently with WaitForExit. A synchronous
        // ReadToEnd/WaitForExit pair can stop draining either pipe once its buffer fills.
        RedirectStandardOutput = true, RedirectStandardError = true,
        StandardOutputEncoding = Encoding.UTF8
      };
      // Keep all backend diagnostics inside the private helper directory.
      start.EnvironmentVariables["DXVK_LOG_LEVEL"] = "none";
      start.EnvironmentVariables["DXVK_LOG_PATH"] = privateDirectory;
      start.EnvironmentVariables["DXVK_STATE_CACHE_PATH"] = privateDirectory;
      start.EnvironmentVariables["DXVK_CONFIG_FILE"] = Path.Combine(system, "dxvk.conf");
      token.ThrowIfCancellationRequested();
      // The token is checked once more before the start, so a cancellation during file setup
      // starts no process.
      return probe == null ? Execute(start, token) : probe(start, token);
    }

    private static RendererSupport Execute(ProcessStartInfo start, CancellationToken token) {
      RendererSupport result = new RendererSupport();
      using (Process p = Process.Start(start)) {
        // Both reads start before the wait loop, so a full pipe cannot block the child while it is
        // being waited on.
        Task<string> stdout = p.StandardOutput.ReadToEndAsync();
        Task<string> stderr = p.StandardError.ReadToEndAsync();
        try {
          Stopwatch time = Stopwatch.StartNew();
          // The 100 ms polling lets cancellation and the 15 second limit be checked while the
          // child runs.
          while (!p.WaitForExit(100)) {
            token.ThrowIfCancellationRequested();
            if (time.Elapsed > TimeSpan.FromSeconds(15)) throw new TimeoutException("Renderer probe timed out.");
          }
          string output = stdout.GetAwaiter().GetResult(); stderr.GetAwaiter().GetResult();
          // Lines keep any trailing CR; Trim below removes it from the adapter name.
          string[] lines = output.Split(new[] { '\n' });
          string line = lines.FirstOrDefault(
              text => text.StartsWith("SUPPORTED\t", StringComparison.Ordinal));
          // Support needs both exit code 0 and a line starting with SUPPORTED and a tab.
          result.Vulkan = p.ExitCode == 0 && line != null;
          if (result.Vulkan) {
            // The prefix SUPPORTED plus the tab is 10 characters, so the rest of the line is the
            // adapter name.
            result.Adapter = line.Substring(10).Trim();
          }
        } finally { if (!p.HasExited) { p.Kill(); p.WaitForExit(); } }
      }
      return result;
    }
  }
}
