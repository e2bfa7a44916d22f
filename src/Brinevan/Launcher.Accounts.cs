using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;

namespace Brinevan {
    public sealed partial class Launcher {
        void RefreshAccounts(){StackPanel list=Find<StackPanel>("Accounts");list.Children.Clear();
            Find<StackPanel>("EmptyAccounts").Visibility=accounts.Count==0?Visibility.Visible:Visibility.Collapsed;
            // The count is always shown with at least two digits, for example 7 becomes "07".
            Find<TextBlock>("AccountCount").Text=accounts.Count.ToString("00");
            foreach(Account item in accounts){bool selected=item.Id==settings.SelectedAccount;Grid row=new Grid{Height=68};
                row.ColumnDefinitions.Add(new ColumnDefinition());row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(34)});
                Grid content=new Grid();content.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(38)});
                content.ColumnDefinitions.Add(new ColumnDefinition());Border avatar=new Border{Width=30,Height=30,CornerRadius=new CornerRadius(15),Background=Brush(selected?"#4A16523A":"#30233230"),BorderBrush=Brush(selected?"#6654B786":"#3A5C6B65"),BorderThickness=new Thickness(1),VerticalAlignment=VerticalAlignment.Center,HorizontalAlignment=HorizontalAlignment.Left};
                avatar.Child=new System.Windows.Shapes.Path{Data=Geometry.Parse("M 8,0 A 4,4 0 1 1 8,8 A 4,4 0 1 1 8,0 M 0,18 C 0,8 16,8 16,18 Z"),Width=14,Height=16,Stretch=Stretch.Uniform,Fill=Brush(selected?"#C5EBD7":"#A0ACA6")};content.Children.Add(avatar);
                StackPanel copy=new StackPanel();copy.Children.Add(new TextBlock{Text=item.Label,FontSize=13,FontWeight=FontWeights.SemiBold,Foreground=Brush("#E8EEEB"),TextTrimming=TextTrimming.CharacterEllipsis});
                copy.Children.Add(new TextBlock{Text=item.Login,FontSize=11,Foreground=Brush("#91A49B"),Margin=new Thickness(0,4,0,0),TextTrimming=TextTrimming.CharacterEllipsis});
                Grid.SetColumn(copy,1);content.Children.Add(copy);
                // Selecting saves the settings and rebuilds the whole list, so every row is
                // created again with its new highlight.
                Button select=new Button{Content=content,Style=(Style)Application.Current.FindResource("FooterAction"),Padding=new Thickness(12,10,4,10),Background=Brushes.Transparent,BorderThickness=new Thickness(0),HorizontalContentAlignment=HorizontalAlignment.Stretch};select.Click+=(s,e)=>{settings.SelectedAccount=item.Id;storage.SaveSettings(settings);RefreshAccounts();};row.Children.Add(select);
                Button edit=new Button{Content="⋯",Style=(Style)Application.Current.FindResource("FooterAction"),Background=Brushes.Transparent,BorderThickness=new Thickness(0),Foreground=Brush("#99B5A8"),Padding=new Thickness(4),FontSize=22,VerticalAlignment=VerticalAlignment.Center,ToolTip=Locale.T("Изменить аккаунт")};edit.Click+=(s,e)=>EditAccount(item);Grid.SetColumn(edit,1);row.Children.Add(edit);row.Margin=new Thickness(0,0,0,10);list.Children.Add(row);
                // The row background is added last but given ZIndex -1 and no hit testing, so it
                // draws under both buttons and never takes their clicks.
                Border rowBorder=new Border{CornerRadius=new CornerRadius(10),Background=Brush(selected?"#541C4B35":"#481F2926"),BorderBrush=Brush(selected?"#6B3CAF7C":"#4556635B"),BorderThickness=new Thickness(1),IsHitTestVisible=false};
                if(selected)rowBorder.Child=new Border{Width=3,Background=Brush("#3AE69A"),CornerRadius=new CornerRadius(2),Margin=new Thickness(0,9,0,9),HorizontalAlignment=HorizontalAlignment.Left};
                Grid.SetColumnSpan(rowBorder,2);Panel.SetZIndex(rowBorder,-1);row.Children.Add(rowBorder);
            }
            Account selectedAccount=accounts.FirstOrDefault(a=>a.Id==settings.SelectedAccount);
            Find<TextBlock>("PlayDetail").Text=selectedAccount==null?Locale.T("Запустить Lineage II"):selectedAccount.Login;
            Find<TextBlock>("PlayDetail").ToolTip=selectedAccount==null?null:selectedAccount.Login;}
        static System.Windows.Media.Brush Brush(string color){return (System.Windows.Media.Brush)new BrushConverter().ConvertFromString(color);}
        Window Dialog(string title,double width,out StackPanel body){var w=new Window{Title=title+" — BRINEVAN",Owner=Window,WindowStartupLocation=WindowStartupLocation.CenterOwner,Width=width,SizeToContent=SizeToContent.Height,ResizeMode=ResizeMode.NoResize,WindowStyle=WindowStyle.None,Style=(Style)Application.Current.FindResource("DialogShell"),ShowInTaskbar=false};
            WindowChrome.SetWindowChrome(w,new WindowChrome{CaptionHeight=48,ResizeBorderThickness=new Thickness(0),GlassFrameThickness=new Thickness(0),CornerRadius=new CornerRadius(14),UseAeroCaptionButtons=false});
            w.CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand,(s,e)=>w.Close()));
            body=new StackPanel{Margin=new Thickness(28,8,28,28)};w.Content=body;
            body.Children.Add(new TextBlock{Text=title,FontSize=24,FontWeight=FontWeights.Bold,Margin=new Thickness(0,0,0,10)});
            w.PreviewKeyDown+=(s,e)=>{if(e.Key==Key.Escape)w.Close();};return w;}
        static void Description(Panel parent,string text){parent.Children.Add(new TextBlock{Text=text,TextWrapping=TextWrapping.Wrap,FontSize=13,Foreground=Brush("#9BAFA7"),Margin=new Thickness(0,2,0,18),LineHeight=21});}
        static TextBox Field(Panel parent,string label,string value){parent.Children.Add(new TextBlock{Text=label,FontSize=12,Foreground=Brush("#B8BFCB"),Margin=new Thickness(0,14,0,7)});TextBox box=new TextBox{Text=value??""};parent.Children.Add(box);return box;}
        /// <summary>
        /// Passing null opens the dialog for a new account; with the vault unavailable nothing
        /// opens at all.
        /// </summary>
        void EditAccount(Account original){if(!vaultAvailable)return;StackPanel body;var dialog=Dialog(original==null?Locale.T("Новый аккаунт"):Locale.T("Изменить аккаунт"),450,out body);
            Description(body,Locale.T("Дайте аккаунту понятное имя. Данные сохраняются только на этом компьютере в зашифрованном виде."));
            TextBox label=Field(body,Locale.T("Название"),original==null?"":original.Label);label.MaxLength=48;TextBox login=Field(body,Locale.T("Логин"),original==null?"":original.Login);login.MaxLength=128;
            body.Children.Add(new TextBlock{Text=Locale.T("Пароль"),FontSize=12,Foreground=Brush("#B8BFCB"),Margin=new Thickness(0,14,0,7)});PasswordBox password=new PasswordBox{Password=original==null?"":original.Password,MaxLength=256};body.Children.Add(password);
            TextBlock error=new TextBlock{Foreground=Brush("#F6B59F"),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,14,0,0),FontSize=12};body.Children.Add(error);
            Button save=new Button{Content=Locale.T("Сохранить аккаунт"),Style=(Style)Application.Current.FindResource("Primary"),Margin=new Thickness(0,15,0,0),IsDefault=true};body.Children.Add(save);
            // Label and login must hold more than whitespace, but any password with at least one
            // character is accepted and stored without trimming.
            save.Click+=(s,e)=>{if(string.IsNullOrWhiteSpace(label.Text)||string.IsNullOrWhiteSpace(login.Text)||password.Password.Length==0){error.Text=Locale.T("Заполните название, логин и пароль.");return;}
                // New accounts get a 32-digit hex GUID with no dashes; edits keep the original Id
                // so the saved selection still points at them.
                Account replacement=new Account{Id=original==null?Guid.NewGuid().ToString("N"):original.Id,Label=label.Text.Trim(),Login=login.Text.Trim(),Password=password.Password};
                // Dropping any entry with the same Id before appending turns an edit into a
                // replace, and the edited account moves to the end of the list.
                List<Account> next=accounts.Where(a=>a.Id!=replacement.Id).ToList();next.Add(replacement);
                // The in-memory list, the selection and the view change only after SaveAccounts
                // succeeds, so a failed write leaves the old accounts shown and the dialog open
                // with the error.
                try{storage.SaveAccounts(next);accounts=next;settings.SelectedAccount=replacement.Id;storage.SaveSettings(settings);RefreshAccounts();password.Clear();dialog.Close();}
                catch(Exception ex){error.Text=Locale.T("Не удалось сохранить: ")+ex.Message;}};
            if(original!=null){Button delete=new Button{Content=Locale.T("Удалить аккаунт"),Style=(Style)Application.Current.FindResource("Danger"),Margin=new Thickness(0,8,0,0)};body.Children.Add(delete);
                delete.Click+=(s,e)=>{if(MessageBox.Show(dialog,Locale.T("Удалить сохранённый аккаунт «")+original.Label+"»?","BRINEVAN",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;
                    // Deleting the selected account leaves settings.SelectedAccount unchanged;
                    // RefreshAccounts then finds no match and the play button falls back to its
                    // default text.
                    try{List<Account> next=accounts.Where(a=>a.Id!=original.Id).ToList();storage.SaveAccounts(next);accounts=next;RefreshAccounts();dialog.Close();}catch(Exception ex){error.Text=ex.Message;}};}
            // The password box is cleared again after the dialog closes, however it was closed.
            dialog.Loaded+=(s,e)=>label.Focus();dialog.ShowDialog();password.Clear();}
        internal static bool IsAdminShortcut(Key key,ModifierKeys modifiers) {
            return key==Key.Q && modifiers==(ModifierKeys.Alt|ModifierKeys.Shift);
        }
        internal void OpenAdmin() {
            if(busy || loginCancellation!=null) return;
            ShowGitHubAdmin();
        }
        void SetBusy(bool value){busy=value;string[] items=new[]{"Play","SettingsTop","LanguageButton"};foreach(string item in items)Find<Button>(item).IsEnabled=!value;
            // The button reads "Cancel" while busy; otherwise its text depends on the source, and
            // a pending plan shows its count, for example "Update (3)".
            Find<Button>("CheckFiles").Content=value?Locale.T("Отменить"):IsGitHubSource?(settings.UpdateIncomplete?Locale.T("Докачать клиент"):Locale.T("Обновить клиент")):plan!=null&&plan.Pending.Count>0?Locale.T("Обновить (")+plan.Pending.Count+")":Locale.T("Проверить файлы");
            // Update actions stay off during a login or a self-install even when the launcher is
            // not busy.
            SetUpdateActionsEnabled(!value && loginCancellation==null && !selfInstalling);SetDownloadProgressActive(value);}
        /// <summary>
        /// Before the window is loaded its content has no layout, so it is measured and arranged at
        /// the window size by hand; otherwise ActualWidth and ActualHeight would be zero.
        /// </summary>
        public void Render(string output){var root=(FrameworkElement)Window.Content;if(!Window.IsLoaded){root.Measure(new Size(Window.Width,Window.Height));root.Arrange(new Rect(0,0,Window.Width,Window.Height));}
            // The bitmap size is rounded up, so a width of 450.2 gives 451 pixels and no edge is
            // cut off.
            root.UpdateLayout();var bitmap=new RenderTargetBitmap((int)Math.Ceiling(root.ActualWidth),(int)Math.Ceiling(root.ActualHeight),96,96,PixelFormats.Pbgra32);bitmap.Render(root);PngBitmapEncoder encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output)));using(FileStream stream=File.Create(output)){encoder.Save(stream);}
        }

        internal bool CanInstallSelfUpdate { get {
            // Installing waits until nothing else is running and no owned dialog is visible.
            return !closed && !closeRequested && !busy && !supportSending && !reportingError && loginCancellation==null
                && !Window.OwnedWindows.Cast<Window>().Any(w=>w.IsVisible);
        }}
        void StartSelfUpdateMonitoring() {
            CheckSelfUpdate = token => new SelfUpdateService(null).PrepareAsync(GitHubConfig(), clientFolder, token);
            Window.Loaded += (s, e) => CleanupSelfUpdateAsync();
            Window.Closing += (s, e) => StopSelfUpdate();
            // Closing already stops the self-update; Closed does it again and also stops the
            // timer, covering a close where Closing did not run to completion.
            Window.Closed += (s, e) => { if (selfUpdateTimer != null) selfUpdateTimer.Stop(); StopSelfUpdate(); };
        }
        void StopSelfUpdate() {
            if(selfUpdateCancellation!=null)selfUpdateCancellation.Cancel();DiscardSelfUpdate();
        }
        void DiscardSelfUpdate() {
            // The field is cleared before any file work, so a second call, for example from
            // Closing and then Closed, finds null and returns at once.
            PreparedUpdater prepared=pendingSelfUpdate;pendingSelfUpdate=null;
            if(prepared==null||String.IsNullOrEmpty(prepared.Directory))return;
            try {
                Guid id;string name=Path.GetFileName(prepared.Directory);
                // Only a folder whose name is a 32-digit hex GUID and which sits at the expected
                // work path for this client folder is touched, so a bad path in pendingSelfUpdate
                // can never delete an unrelated directory.
                if(!Guid.TryParseExact(name,"N",out id)||!SelfUpdateInstall.SamePath(prepared.Directory,SelfUpdateService.WorkPath(clientFolder,name)))return;
                // Once install.json exists the update has been handed to the installer, so its
                // files are left in place even when the launcher closes.
                if(File.Exists(Path.Combine(prepared.Directory,"install.json")))return;
                File.Delete(Updater.SafePath(prepared.Directory,"new.exe"));
                // The folder is removed only when nothing else is left in it; any other file keeps
                // it, and IO or access errors are ignored so closing never fails here.
                if(Directory.GetFileSystemEntries(prepared.Directory).Length==0)Directory.Delete(prepared.Directory);
            } catch(IOException) {
            } catch(UnauthorizedAccessException) {}
        }
        void ConfigureSocialLinks(bool monitor){
            Find<Button>("TelegramButton").Click+=(s,e)=>OpenTelegram();
            Find<Button>("DiscordButton").Click+=(s,e)=>OpenWebsite(DiscordUrl);
            Find<Button>("TelegramButton").ToolTip=TelegramUrl;Find<Button>("DiscordButton").ToolTip=DiscordUrl;
            UpdateTelegramBadge();
            Window.Closed+=(s,e)=>{socialClosed=true;if(telegramFeedTimer!=null)telegramFeedTimer.Stop();if(telegramFeedCancellation!=null)telegramFeedCancellation.Cancel();};
            if(!monitor)return;
            telegramFeedTimer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(5)};
            telegramFeedTimer.Tick+=async (s,e)=>await RefreshTelegramFeedAsync();
            // The timer starts only if the window was not already closed, but one refresh runs on
            // load either way.
            Window.Loaded+=async (s,e)=>{if(!closed)telegramFeedTimer.Start();await RefreshTelegramFeedAsync();};
        }
        void OpenTelegram(){
            // The posts are marked read only after the link opened; if opening throws, the badge
            // keeps its count.
            try{OpenLink(TelegramUrl);telegramCursor.MarkRead();UpdateTelegramBadge();}
            catch(Exception ex){Notice(Locale.T("Не удалось открыть сайт: ")+ex.Message);}
        }
        void UpdateTelegramBadge(){
            Find<Border>("TelegramUnreadBadge").Visibility=
                telegramCursor.Unread==0?Visibility.Collapsed:Visibility.Visible;
            Find<TextBlock>("TelegramUnreadCount").Text="+"+telegramCursor.Unread;
        }
        internal Task RefreshTelegramFeedAsync(){
            // After the window closes no refresh is queued; a finished task is returned instead.
            if(socialClosed)return Task.FromResult(0);
            // The refresh always runs on the UI thread; Unwrap hands back the inner task so
            // callers await the refresh itself and not just its dispatch.
            return Window.Dispatcher.InvokeAsync<Task>(RefreshTelegramFeedOnUiAsync).Task.Unwrap();
        }
        internal static List<int> ParseTelegramFeedIds(string json){
            var result=Storage.Json().Deserialize<TelegramFeedData>(json);
            // A single missing, null or non-positive id rejects the whole response instead of
            // skipping that entry.
            if(result==null||result.messages==null||result.messages.Any(message=>
                message==null||!message.id.HasValue||message.id.Value<=0))
                throw new InvalidDataException("Invalid website Telegram feed response.");
            // Repeated ids are kept once, in first-seen order.
            return result.messages.Select(message=>message.id.Value).Distinct().ToList();
        }
        void ConfigureSupportChat(bool monitor){
            SupportNotification=NotifySupportReply;
            BrinevanSupportBackend.SendReport=SendSupportTextAsync;
            supportTimer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(5)};
            supportTimer.Tick+=async(s,e)=>await PollSupportAsync();
            supportDraftTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(750)};
            // The timer stops itself on each tick, so the draft is saved once, 750 ms after it was
            // last started, not every 750 ms.
            supportDraftTimer.Tick+=(s,e)=>{supportDraftTimer.Stop();SaveSupportComposer();};
            // Without monitoring the chat is still initialised but never polled; with monitoring
            // nothing starts if the window already closed.
            Window.Loaded+=async(s,e)=>{if(!monitor){InitializeSupportChat();return;}if(!closed){InitializeSupportChat();supportTimer.Start();await PollSupportAsync();}};
            Window.Closed+=(s,e)=>{
                supportClosed=true;supportTimer.Stop();supportDraftTimer.Stop();supportCancellation.Cancel();CancelSupportImages();
                // The tray icon is read before disposing the tray so the icon itself can be
                // disposed too.
                if(supportTray!=null){System.Drawing.Icon icon=supportTray.Icon;supportTray.Dispose();if(icon!=null)icon.Dispose();}
                if(supportClient!=null)supportClient.Dispose();
            };
        }
        void InitializeSupportChat(){
            // The state is loaded only once; later calls leave the existing storage, cursor and
            // client in place.
            if(supportState!=null)return;
            supportStorage=new SupportChatStorage(storage.Folder);supportState=supportStorage.Load();
            supportCursor=new SupportChatNotificationCursor(supportState);
            supportClient=CreateSupportClient();
            UpdateSupportBadge();
        }
        void UpdateSupportBadge(){
            int unread=supportState==null||supportState.UnreadMessageIds==null?0:supportState.UnreadMessageIds.Count;
            Find<Button>("SupportButton").Content=Locale.T("Тех. поддержка")+(unread==0?"":"  · "+unread);
        }
        void SaveSupportComposer(){
            if(supportState==null||supportInput==null)return;
            supportState.Draft=supportInput.Text;supportState.Name=supportName.Text.Trim();supportState.Telegram=supportTelegram.Text.Trim();
            // A failed save only shows a status line; the draft stays in memory and is written on
            // the next save.
            try{supportStorage.Save(supportState);}catch{SupportStatus(Locale.T("Не удалось сохранить черновик."),true);}
        }
        /// <summary>
        /// Sending needs text that is not just whitespace, or an attachment, and every input stays
        /// locked while a message is being sent.
        /// </summary>
        void UpdateSupportSendEnabled(){if(supportSend==null||supportInput==null)return;supportSend.IsEnabled=!supportSending&&(!String.IsNullOrWhiteSpace(supportInput.Text)||supportAttachment!=null);supportInput.IsEnabled=!supportSending;supportName.IsEnabled=!supportSending;supportTelegram.IsEnabled=!supportSending;supportAttach.IsEnabled=!supportSending;supportRemoveAttachment.IsEnabled=!supportSending;}
        void SupportStatus(string text,bool error=false){if(supportStatus==null)return;supportStatus.Text=text;supportStatus.Foreground=Brush(error?"#FFB5BC":"#C8D0DE");}
        /// <summary>
        /// The name is registered with the support window so that window can find the element by
        /// that name later.
        /// </summary>
        void RegisterSupport(string name,FrameworkElement element){element.Name=name;supportWindow.RegisterName(name,element);}
    }
}
