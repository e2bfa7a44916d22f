using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace Brinevan
{
    /// <summary>
    /// An invisible window that owns the updater's error message box on its own STA thread, so the
    /// box runs its own message loop beside the launcher window.
    /// </summary>
    internal sealed class GhostMessageWindow : Window
    {
        /// <summary>
        /// The owner window of the thread that runs ExceptionHandler.RunWindowedInvisibleMessage.
        /// </summary>
        [ThreadStatic] internal static GhostMessageWindow Current;

        internal GhostMessageWindow()
        {
            WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
            Opacity = 0; ShowInTaskbar = false; ShowActivated = false; Topmost = true;
            Width = 1; Height = 1; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        internal T Invoke<T>(Func<T> callback) { return Dispatcher.Invoke(callback); }

        internal void CloseFromAnyThread() { Dispatcher.BeginInvoke(new Action(Close)); }
    }

    internal static class ExceptionHandler
    {
        /// <summary>
        /// Shows an invisible owner window on the current STA thread, publishes it as
        /// GhostMessageWindow.Current, calls ready and runs the thread's message loop until the
        /// window is closed.
        /// </summary>
        internal static void RunWindowedInvisibleMessage(string caption, string text, Action ready)
        {
            var window = new GhostMessageWindow { Title = caption, Content = text };
            window.Closed += delegate { window.Dispatcher.BeginInvokeShutdown(DispatcherPriority.Background); };
            window.Show();
            GhostMessageWindow.Current = window;
            try
            {
                ready();
                Dispatcher.Run();
            }
            finally { GhostMessageWindow.Current = null; }
        }

        /// <summary>
        /// Runs show; when it fails, the text is shown in a plain message box over owner.
        /// </summary>
        internal static void Show(Window owner, string text, Action show, string caption, MessageBoxButton button, MessageBoxImage image)
        {
            try { show(); }
            catch (Exception) { MessageBox.Show(owner, text, caption, button, image); }
        }
    }
}
