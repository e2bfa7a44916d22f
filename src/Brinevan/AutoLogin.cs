using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using AlveBex;

namespace Brinevan {
  // Starts the game client and signs the selected account in through the game window.
  internal static class AutoLogin {
    const uint WM_NULL = 0, WM_KEYDOWN = 0x0100, WM_KEYUP = 0x0101, WM_CHAR = 0x0102, SMTO_ABORTIFHUNG = 0x0002;
    const int VK_TAB = 0x09, VK_RETURN = 0x0D;

    [StructLayout(LayoutKind.Sequential)] struct RECT { public int Left, Top, Right, Bottom; }
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll", SetLastError = true)] static extern bool GetClientRect(IntPtr window, out RECT rect);
    [DllImport("user32.dll", SetLastError = true)] static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll", SetLastError = true)] static extern IntPtr SendMessageTimeout(IntPtr window, uint message, IntPtr wParam, IntPtr lParam, uint flags, uint timeout, out IntPtr result);

    /// <summary>
    /// The saved setting is not trusted: whatever it names, the game starts from system/l2.exe.
    /// </summary>
    internal static string SelectExecutable(string clientFolder, string saved) {
      return Path.Combine(clientFolder, "system", "l2.exe");
    }

    /// <summary>
    /// Before credentials are typed into it, the executable must match the installed manifest.
    /// </summary>
    internal static void VerifyClient(string exe) {
      UpdateManifest installed = ManifestValidator.TryLoadInstalled();
      if (installed == null) return;
      UpdateFileRecord record;
      string published = AppPaths.PublishedGamePath(PathSafety.MakeRelative(AppPaths.RootDirectory, exe));
      if (ManifestValidator.ToPathMap(installed).TryGetValue(published, out record) &&
          !string.Equals(HashUtil.ComputeSha256(exe), record.Sha256, StringComparison.OrdinalIgnoreCase))
        throw new InvalidDataException(Locale.T("Файл игры изменён. Нажмите «Починить клиент»."));
    }

    /// <summary>
    /// The path comes back as the full path that was started.
    /// </summary>
    internal static Process StartGame(ref string exe) {
      exe = Path.GetFullPath(exe);
      return Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false });
    }

    /// <summary>
    /// An l2.exe with L2.bin beside it only starts L2.bin, which is then the game; a started
    /// L2.bin, or an l2.exe alone, is the game itself.
    /// </summary>
    internal static async Task<Process> ResolveGame(Process process, string exe, CancellationToken token) {
      string bin = Path.Combine(Path.GetDirectoryName(exe), "L2.bin");
      if (!string.Equals(Path.GetFileName(exe), "l2.exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(bin)) return process;
      Stopwatch time = Stopwatch.StartNew();
      while (true) {
        token.ThrowIfCancellationRequested();
        Process found = null;
        foreach (Process candidate in Process.GetProcesses()) {
          if (found == null && candidate.Id != process.Id && candidate.ProcessName.StartsWith("L2", StringComparison.OrdinalIgnoreCase) && Started(candidate, bin, process)) found = candidate;
          else candidate.Dispose();
        }
        if (found != null) return found;
        if (time.Elapsed > TimeSpan.FromSeconds(60)) throw new TimeoutException(Locale.T("Игра не запустилась."));
        await Task.Delay(250, token);
      }
    }

    // A game already running before this launch is not the one to sign in.
    private static bool Started(Process candidate, string bin, Process launcher) {
      try { return string.Equals(candidate.MainModule.FileName, bin, StringComparison.OrdinalIgnoreCase) && candidate.StartTime >= launcher.StartTime; }
      catch (Win32Exception) { return false; }
      catch (InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Waits for the game window and its login screen, then types the login, Tab, the password
    /// and Enter into it. Each step is traced (never the credentials); a failure is recorded on
    /// the exception through AutoLoginDiagnostics.Failure and rethrown.
    /// </summary>
    internal static async Task<AutoLoginResult> Run(Process process, Account account, string profileFolder, Action<string> progress, CancellationToken token) {
      AutoLoginDiagnostics diagnostics = new AutoLoginDiagnostics(profileFolder, Guid.NewGuid().ToString("N").Substring(0, 12), process);
      string phase = "window", state = "starting";
      int stage = 0;
      bool sent = false;
      try {
        diagnostics.Trace("START " + AutoLoginDiagnostics.ProcessState(process, "game"));
        progress(Locale.T("Ожидаем окно игры"));
        IntPtr window = IntPtr.Zero;
        await Poll(() => { process.Refresh(); window = process.MainWindowHandle; return window != IntPtr.Zero && IsWindowVisible(window); }, process, TimeSpan.FromMinutes(2), token);
        stage = 1; state = "window=0x" + window.ToString("X");
        diagnostics.Trace("WINDOW " + state);
        phase = "login-screen";
        progress(Locale.T("Ожидаем экран входа"));
        // The login screen counts as shown once the window answers messages and keeps one client
        // size for three seconds.
        RECT last = new RECT();
        int steady = 0;
        await Poll(() => {
          RECT now;
          IntPtr answer;
          bool ready = GetClientRect(window, out now) && now.Right > 0 && now.Bottom > 0 &&
            SendMessageTimeout(window, WM_NULL, IntPtr.Zero, IntPtr.Zero, SMTO_ABORTIFHUNG, 1000, out answer) != IntPtr.Zero;
          steady = ready && now.Right == last.Right && now.Bottom == last.Bottom ? steady + 1 : 0;
          last = now;
          return steady >= 6;
        }, process, TimeSpan.FromMinutes(2), token);
        stage = 2; state = "client=" + last.Right + "x" + last.Bottom;
        diagnostics.Trace("LOGIN_SCREEN " + state);
        phase = "credentials";
        progress(Locale.T("Вводим данные аккаунта"));
        token.ThrowIfCancellationRequested();
        TypeText(window, account.Login);
        Key(window, VK_TAB);
        sent = true;
        TypeText(window, account.Password);
        Key(window, VK_RETURN);
        stage = 3; state = "credentials_sent";
        diagnostics.Trace("CREDENTIALS_SENT");
        return AutoLoginResult.ServerList;
      } catch (Exception error) {
        diagnostics.Failure(error, phase, stage, state, sent, error is TimeoutException, error is OperationCanceledException);
        throw;
      }
    }

    private static async Task Poll(Func<bool> ready, Process process, TimeSpan limit, CancellationToken token) {
      Stopwatch time = Stopwatch.StartNew();
      while (!ready()) {
        if (process.HasExited) throw new InvalidOperationException(Locale.T("Игра закрылась до входа."));
        if (time.Elapsed > limit) throw new TimeoutException(Locale.T("Экран входа в игру не появился."));
        await Task.Delay(500, token);
      }
    }

    private static void TypeText(IntPtr window, string text) {
      foreach (char character in text ?? "") Post(window, WM_CHAR, character, 1);
    }

    private static void Key(IntPtr window, int key) {
      Post(window, WM_KEYDOWN, key, 1);
      Post(window, WM_KEYUP, key, unchecked((int)0xC0000001));
    }

    private static void Post(IntPtr window, uint message, int wParam, int lParam) {
      if (!PostMessage(window, message, (IntPtr)wParam, (IntPtr)lParam)) throw new Win32Exception(Marshal.GetLastWin32Error());
    }
  }

  /// <summary>
  /// Manual check against a real client, with the account selected in the launcher's profile:
  /// <c>--autologin-test &lt;output&gt; &lt;client folder&gt;</c> starts the game,
  /// <c>--autologin-attach &lt;pid&gt; &lt;output&gt; &lt;client folder&gt;</c> signs in through a running one.
  /// The auto-login log is written beside the output.
  /// </summary>
  internal static class AutoLoginProbe {
    internal static int Run(string output, string clientFolder, int attachPid) {
      Storage storage = new Storage(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brinevan", "Launcher"));
      Settings settings = storage.LoadSettings();
      Account account = storage.LoadAccounts().FirstOrDefault(item => item.Id == settings.SelectedAccount);
      if (account == null) throw new InvalidOperationException("No saved account is selected in the launcher.");
      AppPaths.ClientRoot = Path.GetFullPath(clientFolder);
      List<string> lines = new List<string>();
      Process process;
      if (attachPid != 0) process = Process.GetProcessById(attachPid);
      else {
        string exe = AutoLogin.SelectExecutable(clientFolder, settings.Executable);
        AutoLogin.VerifyClient(exe);
        Process started = AutoLogin.StartGame(ref exe);
        process = AutoLogin.ResolveGame(started, exe, CancellationToken.None).GetAwaiter().GetResult();
        if (process.Id != started.Id) started.Dispose();
      }
      using (process) {
        AutoLoginResult result = AutoLogin.Run(process, account, Path.GetDirectoryName(Path.GetFullPath(output)),
          line => lines.Add(line), CancellationToken.None).GetAwaiter().GetResult();
        lines.Add("RESULT " + result);
      }
      File.WriteAllLines(output, lines);
      return 0;
    }
  }
}
