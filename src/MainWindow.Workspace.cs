/*
 * Builds the main window's two-column workspace in code and wires its handlers. The left column
 * has the actions, search box and conversation list, and the right column has the title bar,
 * message area and composer. Buttons and menu items run their async work through shared wrappers
 * that turn any exception into an alert. Conversation commands send a PATCH to the server and then
 * write the accepted value into the in-memory conversation dictionary, so the UI can refresh
 * without reloading it. Calling BuildWorkspace a second time would add a second set of columns and
 * children to `shell`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ObmeTia
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Static brush shared by every control that uses this accent, such as Send and the
        /// prompt's confirm button.
        /// </summary>
        private static readonly Brush Blue=new SolidColorBrush(Color.FromRgb(42,109,245));
        private static readonly Brush Pale=new SolidColorBrush(Color.FromRgb(244,247,252));
        /// <summary>
        /// In both DockPanels, the docked top and bottom parts are added before the remaining
        /// child. The last child added then fills the leftover space: the conversation list on the
        /// left and the message scroller on the right.
        /// </summary>
        private void BuildWorkspace()
        {
            // Column 0 is a fixed 250-unit sidebar, and column 1 takes all remaining width.
            shell.ColumnDefinitions.Add(new ColumnDefinition(){Width=new GridLength(250)});
            shell.ColumnDefinitions.Add(new ColumnDefinition(){Width=new GridLength(1,GridUnitType.Star)});
            var left=new DockPanel(){Background=new SolidColorBrush(Color.FromRgb(247,247,248)),Margin=new Thickness(0)};
            shell.Children.Add(left);
            var top=new StackPanel(){Margin=new Thickness(14,20,14,8)};
            DockPanel.SetDock(top,Dock.Top);left.Children.Add(top);
            top.Children.Add(T("RalvaTor",24,FontWeights.SemiBold,Brushes.Black,6,0,0,18));
            // A new conversation asks for its title, is created on the server and opened.
            top.Children.Add(ActionButton("＋  新对话",NewConversation));
            top.Children.Add(ActionButton("▤  文件中转",OpenLibrary));
            top.Children.Add(ActionButton("◷  运行中的任务",ShowTasks));
            // Each press switches the list between archived and recent conversations.
            top.Children.Add(ActionButton("▣  归档 / 最近对话",ToggleArchive));
            search.Margin=new Thickness(0,16,0,12);search.Padding=new Thickness(9);
            search.ToolTip="搜索对话内容、标题、标签";top.Children.Add(search);
            // Each keystroke restarts the timer, so the search runs only once typing pauses for
            // the timer's interval.
            search.TextChanged+=(s,e)=>{searchDelay.Stop();searchDelay.Start();};
            // The tick stops the timer so it fires once per pause. A trimmed query shorter than
            // two characters returns early, so "a " (trimmed to "a") or a cleared box does not
            // reload the list.
            searchDelay.Tick+=async(s,e)=>{searchDelay.Stop();var q=search.Text.Trim();if(q.Length<2)return;await LoadConversations();};
            var bottom=new StackPanel(){Margin=new Thickness(14)};
            DockPanel.SetDock(bottom,Dock.Bottom);left.Children.Add(bottom);
            bottom.Children.Add(ActionButton("账户与服务",Account));
            // Logout ends the stream, posts the logout and shows the login screen in this window,
            // even when the post fails.
            bottom.Children.Add(ActionButton("退出登录",Logout));
            conversations.BorderThickness=new Thickness(0);conversations.Background=Brushes.Transparent;conversations.Margin=new Thickness(10,0,10,0);
            conversations.SelectionChanged+=Conversations_SelectionChanged;
            // Added last so that it fills the sidebar height between the top and bottom stacks.
            left.Children.Add(conversations);
            var right=new DockPanel();Grid.SetColumn(right,1);shell.Children.Add(right);
            var title=new DockPanel(){Margin=new Thickness(24,20,24,14)};DockPanel.SetDock(title,Dock.Top);right.Children.Add(title);
            // Docked right before the title text is added, so the title fills the remaining width
            // to its left.
            var meatball=ActionButton("•••",ConversationMenu);DockPanel.SetDock(meatball,Dock.Right);title.Children.Add(meatball);
            title.Children.Add(conversationTitle);
            var composer=new Border(){BorderBrush=new SolidColorBrush(Color.FromRgb(226,228,233)),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(20),Padding=new Thickness(16),Margin=new Thickness(24,8,24,20)};
            DockPanel.SetDock(composer,Dock.Bottom);right.Children.Add(composer);
            var composerStack=new StackPanel();composer.Child=composerStack;
            activity.Header="任务活动";activity.Content=new ScrollViewer(){Content=activityItems,MaxHeight=200,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
            activity.Visibility=Visibility.Collapsed;composerStack.Children.Add(activity);
            status.Foreground=Brushes.DimGray;status.TextWrapping=TextWrapping.Wrap;composerStack.Children.Add(status);
            progress.Height=3;progress.Visibility=Visibility.Collapsed;composerStack.Children.Add(progress);
            filesText.TextWrapping=TextWrapping.Wrap;filesText.Foreground=Brushes.SlateGray;composerStack.Children.Add(filesText);
            input.AcceptsReturn=true;input.TextWrapping=TextWrapping.Wrap;input.MinHeight=65;input.MaxHeight=160;
            input.BorderThickness=new Thickness(0);input.Background=Brushes.Transparent;input.FontSize=15;input.Padding=new Thickness(2,10,2,10);input.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;
            input.ToolTip="输入消息 · Enter 发送，Shift+Enter 换行";
            composerStack.Children.Add(input);
            // Enter sends unless the only modifier held is Shift, so Ctrl+Enter also sends.
            // Setting Handled stops the TextBox from inserting a newline, and Shift+Enter falls
            // through to AcceptsReturn.
            input.PreviewKeyDown+=async(s,e)=>{if(e.Key==Key.Enter&&Keyboard.Modifiers!=ModifierKeys.Shift){e.Handled=true;await SendMessage();}};
            input.AllowDrop=true;
            // Only file drops show the copy cursor. Handling the event overrides the TextBox's own
            // text-drag behaviour.
            input.PreviewDragOver+=(s,e)=>{e.Effects=e.Data.GetDataPresent(DataFormats.FileDrop)?DragDropEffects.Copy:DragDropEffects.None;e.Handled=true;};
            // Each dropped path is kept only if File.Exists is true, so dropped folders are
            // skipped. Paths already queued are not added again, so dropping the same file twice
            // leaves one entry.
            input.Drop+=(s,e)=>{if(e.Data.GetDataPresent(DataFormats.FileDrop)){foreach(var f in (string[])e.Data.GetData(DataFormats.FileDrop))if(File.Exists(f)&&!localFiles.Contains(f))localFiles.Add(f);UpdateFiles();}};
            var controls=new DockPanel();composerStack.Children.Add(controls);
            // The synchronous menu actions return Task.FromResult(0) to fit the Func<Task>
            // signature. Clearing empties both the local file list and the chosen transfers before
            // the display is refreshed.
            var plus=ActionButton("＋",()=>{var menu=new ContextMenu();AddMenu(menu,"添加本地文件",()=>{PickFiles();return Task.FromResult(0);});AddMenu(menu,"从中转文件选择",PickTransfer);AddMenu(menu,"清除待发附件",()=>{localFiles.Clear();attachedTransfers.Clear();UpdateFiles();return Task.FromResult(0);});ShowMenu(menu);return Task.FromResult(0);});DockPanel.SetDock(plus,Dock.Left);controls.Children.Add(plus);
            send=ActionButton("↑ 发送",SendMessage);
            send.Background=Blue;send.Foreground=Brushes.White;DockPanel.SetDock(send,Dock.Right);controls.Children.Add(send);
            stop=ActionButton("■ 停止",StopTask);
            // Stop starts collapsed. Send was docked right first, so it sits at the far right and
            // Stop sits to its left.
            stop.Visibility=Visibility.Collapsed;DockPanel.SetDock(stop,Dock.Right);controls.Children.Add(stop);
            modelMenu.Content="模型与设置";modelMenu.BorderThickness=new Thickness(0);modelMenu.Background=Brushes.Transparent;modelMenu.HorizontalAlignment=HorizontalAlignment.Right;modelMenu.Padding=new Thickness(12,6,12,6);
            // The click calls SettingsDialog directly, without ActionButton's try/catch that turns
            // errors into alerts.
            modelMenu.Click+=(s,e)=>SettingsDialog();controls.Children.Add(modelMenu);
            messageScroll.Content=messages;messageScroll.Padding=new Thickness(28,8,28,16);messageScroll.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;right.Children.Add(messageScroll);
            // Placeholder heading shown in the empty message area.
            messages.Children.Add(T("从哪里开始？",28,FontWeights.SemiBold,Brushes.SlateGray,15,120,0,0));
        }
        private void ShowMenu(ContextMenu menu)
        {
            // Every context menu opens anchored to the input box, whichever button opened it.
            menu.PlacementTarget=input;menu.IsOpen=true;
        }
        private Button ActionButton(string text,Func<Task> action)
        {
            var b=Btn(text,Brushes.Transparent,Brushes.DimGray);b.HorizontalContentAlignment=HorizontalAlignment.Left;b.Margin=new Thickness(0,2,0,2);
            // The async lambda is awaited inside try, so exceptions thrown before or after the
            // first await both end in Alert instead of escaping the event handler.
            b.Click+=async(s,e)=>{try{await action();}catch(Exception ex){Alert(ex.Message);}};
            return b;
        }
        private void AddMenu(ContextMenu menu,string title,Func<Task> action)
        {
            // Menu items use the same await-and-alert wrapper as ActionButton.
            var item=new MenuItem(){Header=title};item.Click+=async(s,e)=>{try{await action();}catch(Exception ex){Alert(ex.Message);}};menu.Items.Add(item);
        }
        private string Prompt(string title,string label,string value)
        {
            var w=new Window(){Owner=this,Title=title,Width=500,Height=260,WindowStartupLocation=WindowStartupLocation.CenterOwner,ResizeMode=ResizeMode.NoResize};
            var box=new StackPanel(){Margin=new Thickness(22)};box.Children.Add(T(label,14,FontWeights.Normal,null));
            var text=new TextBox(){Text=value,Margin=new Thickness(0,12,0,12),Padding=new Thickness(8),AcceptsReturn=true,Height=80,TextWrapping=TextWrapping.Wrap};box.Children.Add(text);
            var ok=Btn("确定",Blue,Brushes.White);ok.Click+=(s,e)=>{w.DialogResult=true;};box.Children.Add(ok);
            // Returns the box text only when OK set DialogResult to true. Closing the window any
            // other way returns null, which callers treat as cancel. A cleared box returns "", and
            // because AcceptsReturn is on, the text may contain newlines.
            w.Content=box;return w.ShowDialog()==true?text.Text:null;
        }
        private Task ConversationMenu()
        {
            // Nothing to act on without a conversation, so an already completed task is returned.
            if(current==null)return Task.FromResult(0);
            // The conversation and its id are captured when the menu opens, so each action applies
            // to that conversation even if the selection changes first.
            var c=current;string id=Json.S(c,"id","");
            var menu=new ContextMenu();
            // The local title changes only after the PATCH succeeds. If the PATCH throws, the
            // alert wrapper reports it and `c` keeps its old title.
            AddMenu(menu,"重命名",async()=>{var name=Prompt("重命名对话","名称",Json.S(c,"title","新对话"));if(name!=null){await api.PatchAsync("/conversations/"+id,new Dictionary<string,object>{{"title",name}});c["title"]=name;UpdateTitle();}});
            // The label and the new value are both derived from the favorite flag. The label is
            // read when the menu is built, and the value when the item is clicked.
            AddMenu(menu,Json.B(c,"favorite")?"取消收藏":"收藏",async()=>{var favorite=!Json.B(c,"favorite");await api.PatchAsync("/conversations/"+id,new Dictionary<string,object>{{"favorite",favorite}});c["favorite"]=favorite;});
            // Input is split on commas, trimmed and stripped of empty pieces, so " a, ,b " becomes
            // ["a","b"]. An empty confirmed input sends an empty array, while cancel sends
            // nothing.
            AddMenu(menu,"设置标签",async()=>{var tags=Prompt("标签","用逗号分隔",string.Join(",",Array.ConvertAll(Json.A(c,"tags"),x=>x.ToString())));if(tags!=null){var values=tags.Split(',').Select(x=>x.Trim()).Where(x=>x.Length>0).ToArray();await api.PatchAsync("/conversations/"+id,new Dictionary<string,object>{{"tags",values}});c["tags"]=values;}});
            // Only the server and the cached flag change here; the conversation list is not
            // reloaded.
            AddMenu(menu,Json.B(c,"archived")?"恢复对话":"归档对话",async()=>{var archived=!Json.B(c,"archived");await api.PatchAsync("/conversations/"+id,new Dictionary<string,object>{{"archived",archived}});c["archived"]=archived;});
            // If the response has no markdown text, nothing is saved. Encoding.UTF8 makes
            // File.WriteAllText write a byte-order mark.
            AddMenu(menu,"导出 Markdown",async()=>{var resource=await api.GetAsync("/conversations/"+id+"/export");string text=Json.S(resource,"markdown",null);if(text!=null){var sfd=new Microsoft.Win32.SaveFileDialog(){FileName=Json.S(resource,"filename","conversation.md")};if(sfd.ShowDialog()==true)File.WriteAllText(sfd.FileName,text,Encoding.UTF8);}});
            ShowMenu(menu);
            // The menu actions run later on click, so this method has nothing to await.
            return Task.FromResult(0);
        }
        private void SettingsDialog()
        {
            // The conversation and client are captured so that Save patches the conversation that
            // was open when the dialog appeared.
            if(current==null){Status("请先选择或新建对话。");return;}
            var selected=current;var client=api;
            var w=new Window(){Owner=this,Title="模型与对话设置",Width=480,Height=650,WindowStartupLocation=WindowStartupLocation.CenterOwner};
            var box=new StackPanel(){Margin=new Thickness(24)};w.Content=new ScrollViewer(){Content=box,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
            // The model, effort and speed boxes are the window's shared combo boxes, moved into
            // this dialog. A WPF element can have only one logical parent, so they must be removed
            // when the dialog closes or the next add would throw. A width of NaN lets them size
            // automatically.
            foreach(var pair in new[]{Tuple.Create<string,ComboBox>("模型",model),Tuple.Create<string,ComboBox>("思考强度",effort),Tuple.Create<string,ComboBox>("速度",speed)}){box.Children.Add(LabelText(pair.Item1));pair.Item2.Width=double.NaN;pair.Item2.Padding=new Thickness(7);box.Children.Add(pair.Item2);}
            box.Children.Add(T("较高思考强度适合复杂任务；标准速度不额外请求快速服务。",12,FontWeights.Normal,Brushes.Gray,0,8,0,0));
            // The saved verbosity preselects the matching item, and "medium" is used when none is
            // stored.
            var verbosity=Choice(box,"输出详细程度",new[]{"简洁","适中","详细"},new[]{"low","medium","high"},Json.S(current,"verbosity","medium"));
            var summary=Choice(box,"公开推理摘要",new[]{"自动","简洁","详细"},new[]{"auto","concise","detailed"},Json.S(current,"reasoning_summary","detailed"));
            var net=new CheckBox(){Content="允许联网",IsChecked=Json.B(current,"network_enabled"),Margin=new Thickness(0,18,0,8)};box.Children.Add(net);
            var regional=new CheckBox(){Content="允许借助广州节点访问资料",IsChecked=Json.B(current,"regional_search_enabled")};box.Children.Add(regional);
            box.Children.Add(T("仅修改本次对话，不改变官方客户端全局设置。联网并不保证所有网站可访问。",12,FontWeights.Normal,Brushes.Gray,0,12,0,10));
            box.Children.Add(T("执行位置：日本服务器。此版本不执行本机命令；选择的附件将上传处理。",12,FontWeights.Normal,Brushes.SlateGray,0,0,0,10));
            // Model and effort use their own helpers; the other choices send the selected item's
            // Tag, and the checkboxes send plain booleans. Every key in the server's response is
            // copied back into the conversation, so values returned by the server replace the
            // local ones. The window closes only on success; on failure it alerts and stays open.
            box.Children.Add(ActionButton("保存",async()=>{try{var resource=await client.PatchAsync("/conversations/"+Json.S(selected,"id",""),new Dictionary<string,object>{{"model",SelectedModel()},{"effort",SelectedTag(effort)},{"speed",(speed.SelectedItem as ComboBoxItem).Tag},{"verbosity",(verbosity.SelectedItem as ComboBoxItem).Tag},{"reasoning_summary",(summary.SelectedItem as ComboBoxItem).Tag},{"network_enabled",net.IsChecked==true},{"regional_search_enabled",regional.IsChecked==true}});foreach(var k in resource.Keys)selected[k]=resource[k];UpdateTitle();w.Close();}catch(Exception e){Alert(e.Message);}}));
            // After the dialog closes, the shared combo boxes leave it, models are reloaded, the
            // open conversation's settings are applied again and the title refreshed. Errors here
            // are swallowed, so closing never raises an alert.
            w.Closed+=async(s,e)=>{box.Children.Remove(model);box.Children.Remove(effort);box.Children.Remove(speed);try{await LoadCapabilities();ApplyConversationSettings();UpdateTitle();}catch{}};
            // ShowDialog blocks until the window closes, and the Closed handler then restores the
            // shared controls.
            w.ShowDialog();
        }
        private ComboBox Choice(Panel box,string label,string[] labels,string[] values,string selected)
        {
            // Index 0 is selected first, giving a default before SelectTag looks for the saved
            // value. Labels and values are paired by index, so both arrays must be the same
            // length.
            box.Children.Add(LabelText(label));var c=new ComboBox{Padding=new Thickness(6)};for(int i=0;i<labels.Length;i++)c.Items.Add(new ComboBoxItem{Content=labels[i],Tag=values[i]});c.SelectedIndex=0;SelectTag(c,selected);box.Children.Add(c);return c;
        }
        private void UpdateTitle()
        {
            conversationTitle.Text=current==null?"新对话":Json.S(current,"title","");
            // For example, model "m1" with effort "high" shows "m1 · 高". An unknown effort is
            // shown unchanged.
            modelMenu.Content=current==null?"模型与设置":Json.S(current,"model","")+" · "+EffortLabel(Json.S(current,"effort",""));
        }
        private static string EffortLabel(string value)
        {
            // Known effort levels map to short labels. Any other value, including "", is returned
            // as is.
            switch(value){case "low":return "低";case "medium":return "中";case "high":return "高";case "xhigh":return "更高";case "max":return "最高";case "ultra":return "极高";default:return value;}
        }
        private async Task DownloadNamed(string url,string name)
        {
            // The download lands in a temporary path first. It is copied only if the user confirms
            // a target, and it is deleted whether saved, cancelled or failed to copy. A failed delete
            // is ignored.
            string path=await api.DownloadAsync(url);progress.Visibility=Visibility.Collapsed;
            // The server-provided name is only the suggested file name; the user may change it.
            var sfd=new Microsoft.Win32.SaveFileDialog(){FileName=name};
            try{if(sfd.ShowDialog()==true)File.Copy(path,sfd.FileName,true);}
            finally{try{File.Delete(path);}catch{}}
        }
        private async Task ShowTasks()
        {
            if(current==null){Alert("请先选择或新建对话。");return;}
            // Asks for up to 30 of the conversation's tasks; active=false requests them without
            // limiting the list to active ones.
            var res=await api.GetAsync("/tasks?conversation_id="+Json.S(current,"id","")+"&active=false&limit=30");
            var list=Json.A(res,"tasks");
            var w=new Window(){Owner=this,Title="运行中的任务与记录",Width=700,Height=560,WindowStartupLocation=WindowStartupLocation.CenterOwner};
            var stack=new StackPanel(){Margin=new Thickness(18)};w.Content=new ScrollViewer(){Content=stack};
            foreach(var task in list){
                var id=Json.S(task,"id","");var status=Json.S(task,"status","");
                var card=new StackPanel(){Margin=new Thickness(0,0,0,10)};
                // Header line: status label, update time from the epoch field, and the consensus
                // flag.
                card.Children.Add(T(TaskLabel(status)+" · "+DateFromEpoch(Json.I(task,"updated_at"))+" · consensus="+Json.B(task,"consensus_applied"),12,FontWeights.Normal,Brushes.Gray));
                var question=T(Json.S(task,"question",""),15,FontWeights.Normal,null,0,2,0,5);question.TextWrapping=TextWrapping.Wrap;card.Children.Add(question);
                // The fallback text appears only when Json.S yields null, because `??` ignores
                // empty strings.
                var answer=RichMessage.Build(Json.S(task,"answer","") ?? "运行中…",false);card.Children.Add(answer);
                // Running or queued tasks get a stop button. It posts an empty body to the cancel
                // endpoint and closes the window, so the list is not left showing a stale status.
                if(status=="running"||status=="queued"){var cancel=ActionButton("停止",async()=>{await api.PostAsync("/tasks/"+id+"/cancel",new Dictionary<string,object>());w.Close();});card.Children.Add(cancel);}
                else{var cont=ActionButton("追加新指令并以此为新任务运行",async()=>{var instruction=Prompt("追加新指令","别名：continue 原任务的完整问题也会一起发送。","");if(instruction!=null){input.Text="continue";attachedTransfers.Add(new Dictionary<string,object>{{"id","task:"+id},{"task_instruction",instruction}});UpdateFiles();w.Close();await SendMessage();}});card.Children.Add(cont);}
                card.Children.Add(Separator());stack.Children.Add(card);
            }
            // The task list is modal; its buttons close it themselves.
            w.ShowDialog();
        }
        private void CancelStream()
        {
            // Cancel the token before disposing it, so a running `StreamActiveTask` loop sees the
            // request and exits. Nulling the field lets the next stream create a fresh source.
            if(eventStream!=null){eventStream.Cancel();eventStream.Dispose();eventStream=null;}
            // Cleared even when no stream exists, so no conversation is treated as streaming
            // afterwards.
            streamingId=null;
        }
        private async Task CheckUpdate()
        {
            // The local version is fixed at 0.2.0. A missing or unparsable remote version throws
            // instead of reporting an update.
            var metadata=await api.GetAsync("/downloads/desktop.json");Version remote;var current=new Version(0,2,0);
            if(!Version.TryParse(Json.S(metadata,"version",""),out remote))throw new InvalidDataException("版本信息无效");
            // Version compares unset parts as -1, so a remote "0.2" counts as older than 0.2.0 and
            // is reported as current, while "0.3" is newer. The download page is built from the
            // API origin and opened with shell execute; nothing is downloaded or run.
            if(remote<=current)MessageBox.Show(this,"当前已是下载页提供的最新版本："+current,"检查更新");
            else if(MessageBox.Show(this,"发现版本 "+remote+"。打开本站下载页？不会自动安装或运行。","更新可用",MessageBoxButton.YesNo)==MessageBoxResult.Yes)Process.Start(new ProcessStartInfo(UriSafety.SameOrigin(api.Origin,"/downloads").AbsoluteUri){UseShellExecute=true});
        }
    }
}
