using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using UpdaterAvailability = AlveBex.UpdateAvailability;
using UpdaterConfig = AlveBex.UpdaterConfig;

namespace Brinevan
{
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
			var launcher = new Launcher(storage, false, root, false, true);
			var window = launcher.Window;
			launcher.VersionCheck = cancellation => fixture.Service(null)
				.CheckAsync(new UpdaterConfig(), cancellation);
			Show(window);
			UiTests.WaitFor(window, () =>
				((TextBlock)window.FindName("StatusTitle")).Text == "Клиент игры устарел");
			assert(((TextBlock)window.FindName("StatusDetail")).Text == "Требуется обновление"
				&& fixture.Requests.Count == 0,
				"startup shows outdated client without downloading game files");
			launcher.Render(Path.Combine(Path.GetDirectoryName(output), "outdated-ru-preview.png"));
			((ToggleButton)window.FindName("UpdateMenuToggle")).IsChecked = true;
			UiTests.RenderUpdateMenu(launcher,
				Path.Combine(Path.GetDirectoryName(output), "update-menu-ru-preview.png"));
			((ToggleButton)window.FindName("UpdateMenuToggle")).IsChecked = false;
			// The live text combines the existing download status with AlveBex's estimate.
			// This isolates how the footer presentation changes as that supplied text changes.
			launcher.SetStatus("Готово файлов: 40 из 4498", "Файл: animations/LineageMonsters5.ukx  " +
				"•  22.2 MB/sec", 37, "Осталось примерно: " + AlveBex.DownloadEstimate.Duration(8100));
			assert(((TextBlock)window.FindName("FooterStatus")).Text ==
				"Осталось примерно: 2 ч 15 мин" &&
				((ProgressBar)window.FindName("Progress")).Value == 37 &&
				((TextBlock)window.FindName("Percent")).Text == "37%",
				"remaining time replaces the footer hint and preserves the existing progress and percentage");
			launcher.Render(Path.Combine(Path.GetDirectoryName(output), "remaining-ru-preview.png"));
			Click((Button)window.FindName("LanguageButton"));
			assert(((TextBlock)window.FindName("StatusTitle")).Text ==
				"Game client is out of date" && ((TextBlock)window.FindName("StatusDetail")).Text ==
				"An update is required", "outdated client status switches to English");
			launcher.Render(Path.Combine(Path.GetDirectoryName(output), "outdated-en-preview.png"));
			((ToggleButton)window.FindName("UpdateMenuToggle")).IsChecked = true;
			UiTests.RenderUpdateMenu(launcher, Path.Combine(Path.GetDirectoryName(output),
				"update-menu-en-preview.png"));
			((ToggleButton)window.FindName("UpdateMenuToggle")).IsChecked = false;
			launcher.SetStatus("Files ready: 40 of 4498", "File: animations/LineageMonsters5." +
				"ukx  •  22.2 MB/sec", 37, Locale.T("Осталось примерно: ") +
				AlveBex.DownloadEstimate.Duration(8100));
			assert(((TextBlock)window.FindName("FooterStatus")).Text ==
				"Time remaining: about 2 h 15 min", "download footer displays localized remaining time in English");
			launcher.Render(Path.Combine(Path.GetDirectoryName(output), "remaining-en-preview.png"));
			Click((Button)window.FindName("LanguageButton"));
			var closed = false;
			var remainingReported = false;
			window.Closed += delegate { closed = true; };
			launcher.GitHubUpdater = report => fixture.Service(progress =>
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

			launcher = new Launcher(storage, false, root, false, true);
			window = launcher.Window;
			launcher.VersionCheck = cancellation => fixture.Service(null)
				.CheckAsync(new UpdaterConfig(), cancellation);
			var updatesStarted = 0;
			launcher.GitHubUpdater = report =>
			{
				updatesStarted++;
				return fixture.Service(report);
			};
			Show(window);
			assert(((Button)window.FindName("CheckFiles")).Content.ToString() == "Докачать клиент",
				"reopening an interrupted update offers Resume update");
			launcher.Render(Path.Combine(Path.GetDirectoryName(output), "resume-ru-preview.png"));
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
			var activeCancellation = (CancellationTokenSource)cancellationField.GetValue(launcher);
			assert(!menu.IsOpen && !toggle.IsEnabled && !repairButton.IsEnabled &&
				((Button)window.FindName("CheckFiles")).IsEnabled &&
				((Button)window.FindName("CheckFiles")).Content.ToString() == "Отменить",
				"starting an update closes and disables repair actions while preserving Cancel");
			var startedBeforeRepair = updatesStarted;
			Click(repairButton);
			assert(updatesStarted == startedBeforeRepair && ReferenceEquals(cancellationField.GetValue(launcher),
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

			var check = launcher.RefreshVersionAsync();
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
			check = launcher.RefreshVersionAsync();
			UiTests.WaitFor(window, () => check.IsCompleted);
			check.GetAwaiter().GetResult();
			assert(((TextBlock)window.FindName("StatusTitle")).Text ==
				"Клиент игры устарел", "later publication is detected while the updater remains open");

			launcher.VersionCheck = cancellation => Task.FromResult(UpdaterAvailability.Current);
			check = launcher.RefreshVersionAsync();
			UiTests.WaitFor(window, () => check.IsCompleted);
			launcher.VersionCheck = cancellation => Task.Run(new Func<UpdaterAvailability>(() =>
			{
				throw new System.IO.IOException("Fixture offline");
			}));
			check = launcher.RefreshVersionAsync();
			UiTests.WaitFor(window, () => check.IsCompleted);
			assert(((TextBlock)window.FindName("StatusTitle")).Text ==
				"Не удалось проверить обновления",
				"failed background check does not claim the client is current");

			// The check stays pending until after the window closes, so the late result must not
			// change the status text.
			var pending = new TaskCompletionSource<UpdaterAvailability>();
			launcher.VersionCheck = cancellation => pending.Task;
			check = launcher.RefreshVersionAsync();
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
}
