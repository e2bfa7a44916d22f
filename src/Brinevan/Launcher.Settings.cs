/*
 * Builds the launcher's main window from an embedded XAML resource, loads settings and accounts
 * from storage, wires the title bar and action buttons, and shows modal dialogs for settings and
 * launch options. Several behaviours are held in replaceable delegate fields, so the class calls
 * through these fields rather than calling the defaults directly. Both dialogs edit the shared
 * settings object in place and save it through storage. If the save throws, they put the old
 * values back so memory matches what is on disk. UpdateSettingsStatus picks one status message
 * from the update flags in a fixed priority order and writes it through SetStatus.
 */
using System;

using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AlveBex;

namespace Brinevan {
 public sealed partial class Launcher {
 internal Func<CancellationToken,Task<int>> LoadServerOnline=ReadServerOnlineAsync;
 /// <summary>
 /// UseShellExecute=true lets the shell open the URL with its default handler instead of treating
 /// it as a program path.
 /// </summary>
 internal Action<string> OpenLink=url=> System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo{FileName=url,UseShellExecute=true});
  /// <summary>
  /// Set to false by the constructor when loading accounts throws; the AddAccount button is then
  /// disabled and a notice is shown on load.
  /// </summary>
  bool vaultAvailable=true;
  internal Func<Action<AlveBex.UpdateProgressInfo>,AlveBex.UpdateService> GitHubUpdater=report=>new AlveBex.UpdateService(null,report);
  internal Func<PreparedUpdater,CancellationToken,Task<string>> StartSelfUpdate=SelfUpdateInstall.StartHelperAsync;
 private readonly TelegramUnreadCursor telegramCursor=new TelegramUnreadCursor();
 internal Func<CancellationToken,Task<List<int>>> LoadTelegramFeed=ReadTelegramFeedAsync;
 internal Func<SupportChatClient> CreateSupportClient=()=>new SupportChatClient();
 internal Func<bool> ContainsSupportClipboardImage=System.Windows.Clipboard.ContainsImage;
 internal Func<System.Windows.Media.Imaging.BitmapSource> ReadSupportClipboardImage=System.Windows.Clipboard.GetImage;
 readonly CancellationTokenSource supportCancellation=new CancellationTokenSource();
 /// <summary>
 /// One slot, so at most one holder of the gate at a time.
 /// </summary>
 readonly SemaphoreSlim supportSendGate=new SemaphoreSlim(1,1);
 List<string> supportRenderedReplyIds=new List<string>();

  void ShowSettings() {
   // Does nothing while an update is busy or a login is running (loginCancellation is non-null),
   // so settings can't change under either.
   if(busy||loginCancellation!=null)return;
   StackPanel panel;
   var dialog=Dialog(Locale.T("Настройки"),470,out panel);
   Description(panel,Locale.T("Настройте язык апдейтера и запуск игры."));
   panel.Children.Add(new TextBlock{Text=Locale.T("Язык апдейтера"),Margin=new Thickness(0,8,0,8)});
   var languageRow=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal};panel.Children.Add(languageRow);
   // Any UiLanguage other than "en", including null, selects Russian.
   var russian=new RadioButton{Content=Locale.T("Русский"),IsChecked=settings.UiLanguage!="en",GroupName="uiLanguage",Margin=new Thickness(0,0,24,0)};
   var english=new RadioButton{Content="English",IsChecked=settings.UiLanguage=="en",GroupName="uiLanguage"};
   languageRow.Children.Add(russian);languageRow.Children.Add(english);
   // The checkbox shows the inverse of RememberLaunchChoice: checked means the game language and
   // renderer are asked before every launch.
   var ask=new CheckBox{Content=Locale.T("Спрашивать язык игры и рендер перед запуском"),IsChecked=!settings.RememberLaunchChoice,Margin=new Thickness(0,24,0,16)};panel.Children.Add(ask);
   var options=new Button{Content=Locale.T("Язык игры и рендер…"),Margin=new Thickness(0,0,0,12)};panel.Children.Add(options);
   var save=new Button{Content=Locale.T("Сохранить настройки"),Style=(Style)Application.Current.FindResource("Primary"),Margin=new Thickness(0,0,0,20)};panel.Children.Add(save);
   var repair=new Button{Content=Locale.T("Починить клиент"),Name="RepairClient"};panel.Children.Add(repair);
   Description(panel,Locale.T("Полная проверка и восстановление файлов игры."));
   // The values are assigned before saving and restored if SaveSettings throws. ApplyLanguage and
   // Close run only after a successful save, so a failure leaves the dialog open with a notice.
   save.Click+=(_,__)=>{var oldLanguage=settings.UiLanguage;var oldAsk=settings.RememberLaunchChoice;try{settings.UiLanguage=english.IsChecked==true?"en":"ru";settings.RememberLaunchChoice=ask.IsChecked!=true;storage.SaveSettings(settings);ApplyLanguage(settings.UiLanguage);dialog.Close();}catch(Exception ex){settings.UiLanguage=oldLanguage;settings.RememberLaunchChoice=oldAsk;Notice(ex.Message);}};
   // The settings dialog closes before the launch-options dialog is awaited, so only one of them
   // is open at a time.
   options.Click+=async(_,__)=>{dialog.Close();await ChooseLaunchOptions();};
   repair.Click+=(_,__)=>{dialog.Close();CheckFiles(_,__);};
   dialog.ShowDialog();
  }
  /// <summary>
  /// Returns true only when Continue saves successfully; closing the dialog any other way leaves
  /// accepted false. The game language is stored as "e" for English and "ru" otherwise.
  /// </summary>
  internal bool ShowLaunchOptions(RendererSupport support){bool accepted=false;StackPanel panel;var dialog=Dialog(Locale.T("Выберите язык игры"),500,out panel);Description(panel,Locale.T("Выберите язык и способ отображения игры."));
   var language=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal};panel.Children.Add(language);
   var ru=new RadioButton{Content=Locale.T("Русский"),IsChecked=settings.GameLanguage!="e",GroupName="gameLanguage",Margin=new Thickness(0,6,28,6)};
   var en=new RadioButton{Content="English",IsChecked=settings.GameLanguage=="e",GroupName="gameLanguage",Margin=new Thickness(0,6,0,6)};
   language.Children.Add(ru);language.Children.Add(en);
   panel.Children.Add(new TextBlock{Text=Locale.T("Рендер игры"),FontSize=16,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,24,0,12)});
   // "dxvk" is kept only if it was saved and Vulkan is supported now. For example, a saved "dxvk"
   // on a machine without Vulkan starts as "native".
   string renderer=settings.Renderer=="dxvk"&&support.Vulkan?"dxvk":"native";
   var grid=new Grid();grid.ColumnDefinitions.Add(new ColumnDefinition());grid.ColumnDefinitions.Add(new ColumnDefinition());panel.Children.Add(grid);
   var dx9=new Button{Name="Dx9Choice",Content="DX9",Margin=new Thickness(0,0,6,0)};
   // SetShowOnDisabled lets the "not supported" tooltip appear even though the button is disabled.
   var vulkan=new Button{Name="VulkanChoice",Content="Vulkan",IsEnabled=support.Vulkan,ToolTip=support.Vulkan?support.Adapter:Locale.T("Ваша система не поддерживает Vulkan"),Margin=new Thickness(6,0,0,0)};ToolTipService.SetShowOnDisabled(vulkan,true);Grid.SetColumn(vulkan,1);grid.Children.Add(dx9);grid.Children.Add(vulkan);
   // The selected renderer's button gets the "Primary" style, and the other gets the default
   // Button style, which is looked up by type.
   Action refresh=()=>{dx9.Style=(Style)Application.Current.FindResource(renderer=="native"?(object)"Primary":typeof(Button));vulkan.Style=(Style)Application.Current.FindResource(renderer=="dxvk"?(object)"Primary":typeof(Button));};
   // Vulkan is checked again in the handler, so "dxvk" can't be chosen without support even if the
   // button is enabled.
   dx9.Click+=(_,__)=>{renderer="native";refresh();};vulkan.Click+=(_,__)=>{if(support.Vulkan){renderer="dxvk";refresh();}};
   refresh();if(!string.IsNullOrEmpty(support.Adapter))Description(panel,support.Adapter);
   var remember=new CheckBox{Content=Locale.T("Запомнить выбор?"),IsChecked=settings.RememberLaunchChoice,Margin=new Thickness(0,24,0,16)};panel.Children.Add(remember);
   var continueButton=new Button{Content=Locale.T("Продолжить"),IsDefault=true,Style=(Style)Application.Current.FindResource("Primary")};panel.Children.Add(continueButton);
   continueButton.Click+=(_,__)=>{var old=settings.GameLanguage;var oldRenderer=settings.Renderer;var oldRemember=settings.RememberLaunchChoice;settings.GameLanguage=en.IsChecked==true?"e":"ru";settings.Renderer=renderer;settings.RememberLaunchChoice=remember.IsChecked==true;try{storage.SaveSettings(settings);accepted=true;dialog.Close();}catch(Exception ex){settings.GameLanguage=old;settings.Renderer=oldRenderer;settings.RememberLaunchChoice=oldRemember;Notice(ex.Message);}};
   dialog.ShowDialog();return accepted;}
  /// <summary>
  /// True disables the four launch-related buttons. Update actions come back only when launching,
  /// updating and self-installing have all finished.
  /// </summary>
  void SetLaunchBusy(bool value){string [] names={"Play","CheckFiles","SettingsTop","LanguageButton"};foreach(var n in names)Find<Button>(n).IsEnabled=!value;SetUpdateActionsEnabled(!value&&!busy&&!selfInstalling);}
  /// <summary>
  /// Returns null when no element has that name or it is not a T; callers above then throw on the
  /// member access.
  /// </summary>
  T Find<T>(string name) where T:class=>Window.FindName(name) as T;

  /// <summary>
  /// Self-update is turned on only outside preview, and monitoring is always on here.
  /// </summary>
  public Launcher(Storage store, bool preview) : this(store,preview,AppDomain.CurrentDomain.BaseDirectory,!preview,true) {}
  internal Launcher(Storage store, bool preview, string applicationFolder, bool selfUpdate=false, bool monitoring=true) {
   // The folder is normalised to a full path before it is stored and later given to
   // AppPaths.ClientRoot.
   storage=store;clientFolder=System.IO.Path.GetFullPath(applicationFolder);using(var stream=Program.Resource("Main.xaml"))Window=(Window)System.Windows.Markup.XamlReader.Load(stream);
   System.Windows.Shell.WindowChrome.SetWindowChrome(Window,new System.Windows.Shell.WindowChrome{CaptionHeight=0,ResizeBorderThickness=new Thickness(6),GlassFrameThickness=new Thickness(0),CornerRadius=new CornerRadius(0),UseAeroCaptionButtons=false});
   Find<TextBlock>("LauncherVersion").Text="BRINEVAN / LAUNCHER "+SelfUpdateService.CurrentVersion.ToString(3);
   LoadBannerImage("LauncherLogo","brinevan-logo.png",96);Window.Icon=Find<Image>("LauncherLogo").Source;LoadBannerImage("HeroImage","launcher-gothic.jpg",1600);LoadBannerImage("NewsHeroImage","news-portal.jpg",1100);LoadBannerImage("NewsUpdateImage","launcher-gothic.jpg",900);LoadBannerImage("NewsCommunityImage","news-portal.jpg",700);
   // Re-clips the home page to its current size on every resize, so its content is not drawn
   // outside its bounds.
   var homePage=Find<Grid>("HomePage");homePage.SizeChanged+=(_,__)=>homePage.Clip=new System.Windows.Media.RectangleGeometry(new Rect(0,0,homePage.ActualWidth,homePage.ActualHeight));
   ConfigureDownloadProgress();
   ConfigureBannerVideo();
   // Preview uses default Settings instead of stored ones. Executable is overwritten on every
   // start, whatever was saved.
   settings=preview?new Settings():storage.LoadSettings();settings.Executable="system/l2.exe";AlveBex.AppPaths.ClientRoot=clientFolder;
   // With self-update, ManifestSource is always reset to the GitHub source and saved outside
   // preview; otherwise it is filled only when blank.
   if(selfUpdate){settings.ManifestSource=GitHubSource();if(!preview)storage.SaveSettings(settings);}else if(string.IsNullOrWhiteSpace(settings.ManifestSource))settings.ManifestSource=GitHubSource();AlveBex.AppPaths.GameDirectory="system";
   // The language is set before Locale.Capture records the window's localizable controls.
   Locale.Language=settings.UiLanguage=="en"?"en":"ru";localizedControls=Locale.Capture(Window);
   // A failed account load falls back to an empty list, and the stored file is not rewritten here.
   try{accounts=preview?new List<Account>():storage.LoadAccounts();}catch{accounts=new List<Account>();vaultAvailable=false;}
   Find<Button>("Minimize").Click+=(_,__)=>Window.WindowState=WindowState.Minimized;
   Find<Button>("Close").Click+=(_,__)=>Window.Close();
   // A double click toggles maximized and normal; a single press starts a window drag.
   Find<Border>("TitleBar").MouseLeftButtonDown+=(_,e)=>{if(e.ClickCount==2)Window.WindowState=Window.WindowState==WindowState.Maximized?WindowState.Normal:WindowState.Maximized;else Window.DragMove();};
   Find<Button>("SettingsTop").Click+=(_,__)=>ShowSettings();
   Find<Button>("WebsiteButton").Click+=(_,__)=>OpenWebsite(WebsiteUrl);
   Find<Button>("CabinetButton").Click+=(_,__)=>OpenWebsite(CabinetUrl);
   Find<Button>("LanguageButton").Click+=(_,__)=>SwitchLanguage();
   Find<Button>("SupportButton").Click+=(_,__)=>ShowSupport(null,false);
   Find<Button>("AddAccount").Click+=(_,__)=>EditAccount(null);
   Find<Button>("Play").Click+=async(_,__)=>await PlayAsync();
   Find<Button>("CheckFiles").Click+=async(_,__)=>await CheckAsync();
   ConfigureUpdateActions();
   Find<Button>("WelcomeNewsCard").Click+=(_,__)=>OpenWebsite(WebsiteUrl);
   Find<Button>("ProjectNewsCard").Click+=(_,__)=>OpenWebsite(WebsiteUrl);
   Find<Button>("CommunityNewsCard").Click+=(_,__)=>OpenTelegram();
   Find<Button>("ViewAllNews").Click+=(_,__)=>OpenWebsite(WebsiteUrl);
   // !(preview||!selfUpdate) is the same as selfUpdate && !preview, so feeds, links and support
   // run only in a self-updating, monitored, non-preview window.
   ConfigureLauncherContent(!(preview||!selfUpdate)&&monitoring);
   ConfigureSocialLinks(!(preview||!selfUpdate)&&monitoring);
   ConfigureSupportChat(!(preview||!selfUpdate)&&monitoring);
   // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so the shortcut
   // check uses that key.
   Window.PreviewKeyDown+=(_,e)=>{var key=e.Key==System.Windows.Input.Key.System?e.SystemKey:e.Key;if(IsAdminShortcut(key,System.Windows.Input.Keyboard.Modifiers)){e.Handled=true;OpenAdmin();}};
   // Closing is cancelled while a login or an update is running: closeRequested is set, the
   // running work is cancelled, and the progress bar keeps its current value while the launcher
   // shows it is stopping.
   Window.Closing+=(_,e)=>{StopVersionCheck();if(loginCancellation!=null){e.Cancel=true;closeRequested=true;loginCancellation.Cancel();}if(busy){e.Cancel=true;closeRequested=true;cancellation.Cancel();SetStatus(Locale.T("Сохраняем прогресс"),Locale.T("Апдейтер закроется после остановки загрузки"),Find<ProgressBar>("Progress").Value);}};
   ApplyLanguage(settings.UiLanguage);if(!preview&&monitoring)StartVersionMonitoring();if(selfUpdate&&monitoring)StartSelfUpdateMonitoring();
   if(!vaultAvailable){Find<Button>("AddAccount").IsEnabled=false;if(monitoring)Window.Loaded+=(_,__)=>Notice(Locale.T("Хранилище аккаунтов не удалось расшифровать. Исходный accounts.dat сохранён без изменений. Откройте лаунчер под той учётной записью Windows, где аккаунты были сохранены."));}
  }
  void Notice(string text) { MessageBox.Show(Window, text, "BRINEVAN", MessageBoxButton.OK, MessageBoxImage.Information); }
  /// <summary>
  /// A percent of zero or less shows a dash; otherwise it is rounded, so 42.6 shows "43%". A null
  /// remaining shows the default account hint in the dimmer colour.
  /// </summary>
  internal void SetStatus(string title,string detail,double percent,string remaining=null) {
   Find<TextBlock>("StatusTitle").Text=title;Find<TextBlock>("StatusDetail").Text=detail;AnimateDownloadProgress(percent);
   Find<TextBlock>("Percent").Text=percent<=0?"—":percent.ToString("0")+"%";Find<TextBlock>("FooterStatus").Text=remaining ?? Locale.T("Для автоматического входа выберите сохранённый аккаунт");
   Find<TextBlock>("FooterStatus").Foreground=Brush(remaining==null?"#707E90":"#A5B1C2");
  }
  /// <summary>
  /// The checks run in priority order and the first match wins. An unfinished update beats a
  /// running check, which beats the GitHub version state. Sources that are not GitHub only show
  /// whether a source is set.
  /// </summary>
  void UpdateSettingsStatus() {
   if(selfInstalling)return;
   // For the GitHub source the unfinished update can resume where it stopped; other sources need a
   // full recheck, handled by the next line.
   if(settings.UpdateIncomplete&&IsGitHubSource){SetStatus(Locale.T("Обновление не завершено"),Locale.T("Можно продолжить с сохранённого места"),0);return;}
   if(settings.UpdateIncomplete){SetStatus(Locale.T("Завершите обновление"),Locale.T("Нужна повторная проверка перед запуском игры"),0);return;}
   if(checkingVersion){SetStatus(Locale.T("Проверка обновлений..."),Locale.T("Получаем список файлов"),0);return;}
   if(IsGitHubSource&&availability==AlveBex.UpdateAvailability.Outdated){SetStatus(Locale.T("Клиент игры устарел"),Locale.T("Требуется обновление"),0);return;}
   // This line is reached only when the availability is not Outdated, so a known outdated client
   // is reported even if a later check failed.
   if(IsGitHubSource&&versionCheckFailed){SetStatus(Locale.T("Не удалось проверить обновления"),Locale.T("Проверьте подключение и нажмите «Обновить клиент»"),0);return;}
   if(IsGitHubSource&&availability==AlveBex.UpdateAvailability.Current){SetStatus(Locale.T("Клиент актуален"),Locale.T("Можно запускать игру"),0);return;}
   if(IsGitHubSource){SetStatus(Locale.T("Версия клиента не проверена"),Locale.T("Нажмите «Обновить клиент» для первой проверки"),0);return;}
   if(string.IsNullOrEmpty(settings.ManifestSource)){SetStatus(Locale.T("Обновление клиента"),Locale.T("Источник обновлений пока не подключён"),0);return;}
   SetStatus(Locale.T("Обновление клиента"),Locale.T("Нажмите «Проверить файлы»"),0);
  }
 }
}
