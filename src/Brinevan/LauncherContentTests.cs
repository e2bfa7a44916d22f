/*
 * Drives the launcher's server status text and dot through success, language switches, failure and
 * closing, using replaced LoadServerOnline delegates instead of network calls. One Launcher and
 * its window are built over a fresh folder under the given one, and the assertions run in order
 * because each step starts from the state left by the previous one. The shared Locale.Language is
 * switched during the run and always restored in finally. ParseServerOnline is also checked
 * directly on fixed JSON strings.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Brinevan {
  // Exercises the server status indicator with a stubbed website loader, so no request
  // reaches the real website.
  internal static class LauncherContentTests {
    internal static void Run(string folder, Action<bool, string> assert) {
      // Locale.Language is global, so its previous value is saved and put back in finally.
      string original = Locale.Language;
      Locale.Language = "ru";
      string client = System.IO.Path.Combine(folder, "server-content-client");
      Directory.CreateDirectory(client);
      Launcher launcher = new Launcher(new Storage(System.IO.Path.Combine(
          folder, "server-content-profile")), true, client, false, true);
      Window window = launcher.Window;
      TextBlock state = (TextBlock)window.FindName("ServerState");
      Ellipse stateDot = (Ellipse)window.FindName("ServerStateDot");
      int requests = 0;
      // The stub counts calls, so later assertions can prove that showing the window or switching
      // language issues no load.
      launcher.LoadServerOnline = token => { ++requests; return Task.FromResult(17); };
      window.WindowStartupLocation = WindowStartupLocation.Manual;
      // The window is placed far off screen and not activated, so it can be shown without taking
      // focus.
      window.Left = -12000;
      window.Top = -12000;
      window.ShowActivated = false;
      try {
        window.Show();
        assert(requests == 0 && state.Text == "ПРОВЕРКА"
            && window.FindName("ServerOnline") == null
            && window.FindName("ServerCheckedAt") == null,
            "preview mode does not fetch website data or restore removed "
            + "online and check-time counters");
        Task refresh = launcher.RefreshServerContentAsync();
        // GetResult below rethrows any exception from the refresh, so an error in refresh fails
        // the test there instead of being lost.
        UiTests.WaitFor(window, () => refresh.IsCompleted);
        refresh.GetAwaiter().GetResult();
        assert(requests == 1 && state.Text == "АКТУАЛЬНО"
            && ((SolidColorBrush)stateDot.Fill).Color == Color.FromRgb(69, 224, 172),
            "successful website data updates the retained status indicator");

        // Only the language changes here; requests staying at 1 shows the text is re-rendered from
        // stored state.
        Locale.Language = "en";
        launcher.ApplyServerContentLanguage();
        assert(requests == 1 && state.Text == "CURRENT"
            && state.ToolTip.ToString() == "Fresh statistics from the Brinevan website.",
            "website status and tooltip switch to English without another request");

        // An already faulted task makes the next refresh take the failure path at once.
        TaskCompletionSource<int> failed = new TaskCompletionSource<int>();
        failed.SetException(new HttpRequestException("Fixture HTTP 503"));
        launcher.LoadServerOnline = token => failed.Task;
        refresh = launcher.RefreshServerContentAsync();
        UiTests.WaitFor(window, () => refresh.IsCompleted);
        refresh.GetAwaiter().GetResult();
        // The language is still English at this point, so the failure state is checked in English.
        assert(state.Text == "UNAVAILABLE"
            && ((SolidColorBrush)stateDot.Fill).Color == Color.FromRgb(116, 132, 125),
            "an unavailable website clears the current status indicator");

        Locale.Language = "ru";
        launcher.ApplyServerContentLanguage();
        assert(state.Text == "НЕТ ДАННЫХ"
            && state.ToolTip.ToString() == "Свежая статистика с сайта Brinevan.",
            "unavailable website data and tooltip switch back to Russian");

        // The parser contract is exercised without opening an HTTP connection.
        // It preserves every count published by the website, including zero.
        assert(Launcher.ParseServerOnline("{\"online\":5}") == 5
            && Launcher.ParseServerOnline("{\"online\":0}") == 0,
            "website response parser preserves both the published count and a valid zero");
        // A JSON body with no online field must throw InvalidDataException instead of yielding 0.
        bool rejectedError = false;
        try { Launcher.ParseServerOnline("{\"error\":\"Statistics unavailable\"}"); }
        catch (InvalidDataException) { rejectedError = true; }
        assert(rejectedError,
            "an error response without online cannot become a fabricated zero");

        // pending is never completed before the close, which keeps the request in flight.
        TaskCompletionSource<int> pending = new TaskCompletionSource<int>();
        CancellationToken received = CancellationToken.None;
        launcher.LoadServerOnline = token => { received = token; return pending.Task; };
        refresh = launcher.RefreshServerContentAsync();
        // A captured token that can be cancelled shows the refresh has reached the loader.
        UiTests.WaitFor(window, () => received.CanBeCanceled);
        string retained = state.Text;
        window.Close();
        assert(received.IsCancellationRequested,
            "closing the launcher cancels an in-flight website request");
        // Completing with 99 after the close checks that the late value leaves the status text as
        // it was.
        pending.SetResult(99);
        UiTests.WaitFor(window, () => refresh.IsCompleted);
        refresh.GetAwaiter().GetResult();
        assert(state.Text == retained,
            "a late website response cannot change the closed launcher");
      } finally {
        window.Close();
        Locale.Language = original;
      }
    }
  }
}
