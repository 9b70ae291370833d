/*
 * Sends chat messages with uploaded or attached files, follows the server-side task a send starts,
 * and redraws the message list as chat bubbles. SendMessage uploads local files, attaches existing
 * transfers and posts the message. It then stores the returned task's request id in activeTask and
 * hands off to StreamActiveTask and ReloadMessages. CheckTask polls that task until it reports
 * done, and the two resume methods pick up an unfinished task for the open conversation or select
 * a conversation that has one. Each async method captures viewEpoch and api before awaiting and
 * drops its result if either has changed, so a late reply never lands in a different view.
 */
using System; using System.Collections; using System.Collections.Generic; using System.IO; using System.Net.Http; using System.Threading; using System.Threading.Tasks; using System.Text; using System.Windows; using System.Windows.Controls; using System.Windows.Media; using System.Windows.Input; using System.Runtime.InteropServices; using System.Diagnostics; using System.Reflection;

namespace ObmeTia { public sealed partial class MainWindow : Window {
  async Task SendMessage(){if(current==null){Status("请先在左侧新建或选择对话。");return;}
   // Returns silently while a send is running, while a task is active, or when there is neither
   // text nor any file to send.
   if(sending||!string.IsNullOrEmpty(activeTask)||(string.IsNullOrWhiteSpace(input.Text)&&localFiles.Count==0&&attachedTransfers.Count==0))return;
   string text=input.Text.Trim();var client=api;string cid=Json.S(current,"id","");int epoch=viewEpoch;
   // The file lists are copied to arrays so the loops below are not affected if the lists change
   // during the awaits.
   var paths=localFiles.ToArray();var attached=attachedTransfers.ToArray();sending=true;conversations.IsEnabled=false;
   // Input is cleared up front and restored by the catch blocks on failure. The source is kept in
   // operation so StopTask can cancel it, and in mine so this send keeps its own token even if
   // operation is replaced.
   input.Clear();SetBusy(true);operation=new CancellationTokenSource();CancellationTokenSource mine=operation;
   try{List<object> attachments=new List<object>();int done=0,total=localFiles.Count+attachedTransfers.Count;
    foreach(string path in paths){Status("上传 "+Path.GetFileName(path));
     // UploadProgress gets the finished count, the total and the current file's percent. For
     // example, with three files and the second at 50, it receives done=1, total=3, value=50.
     var u=await client.UploadFileAsync(path,new Progress<int>(value=>UploadProgress(done,total,value)),mine.Token);attachments.Add(u);done++;}
    // Attach requests take no token, so cancellation is checked between them instead.
    foreach(var existing in attached){mine.Token.ThrowIfCancellationRequested();
     var file=await client.PostAsync("/api/transfers/"+Json.S(existing,"id","")+"/attach",existing);attachments.Add(file);done++;}
    // Stops before posting if the user switched view or client during the uploads.
    mine.Token.ThrowIfCancellationRequested();if(epoch!=viewEpoch||client!=api)return;
    // Each call generates a fresh random requestId.
    var r=await client.PostAsync("/api/conversations/"+cid+"/messages",new Dictionary<string,object>{{"content",text},{"attachments",attachments.ToArray()},{"requestId","desktop_"+Guid.NewGuid().ToString("N")}});
    if(epoch!=viewEpoch||client!=api)return;
    // The lists are cleared only after the server accepted the message, so a failed send keeps the
    // files for another try.
    localFiles.Clear();attachedTransfers.Clear();UpdateFiles();
    // A non-empty activeTask makes the guard at the top reject further sends until the task
    // finishes.
    var task=Json.D(r["task"]);activeTask=Json.S(task,"request_id","");RenderTask(task);StreamActiveTask();await ReloadMessages();
   }catch(OperationCanceledException){if(epoch==viewEpoch){input.Text=text;Status("操作已取消。");SetBusy(false);}}catch(Exception ex){if(epoch==viewEpoch){input.Text=text;Status(ex.Message);SetBusy(false);}}finally{sending=false;conversations.IsEnabled=true;}}
  /// <summary>
  /// With no active task, this cancels an in-flight SendMessage through its token source. Otherwise
  /// it asks the server to stop the task.
  /// </summary>
  async Task StopTask(){if(string.IsNullOrEmpty(activeTask)){if(sending&&operation!=null)operation.Cancel();return;}int epoch=viewEpoch;
   // The button stays disabled during the request and is re-enabled in finally, even on error.
   try{stop.IsEnabled=false;await api.PostAsync("/api/tasks/"+activeTask+"/stop",new Dictionary<string,object>());if(epoch==viewEpoch)Status("已发送停止请求。");}catch(Exception ex){if(epoch==viewEpoch)Status(ex.Message);}finally{stop.IsEnabled=true;}}
  /// <summary>
  /// The polling flag keeps timer ticks from overlapping a slow request. With no active task, the
  /// timer is stopped.
  /// </summary>
  async Task CheckTask(){if(polling)return;if(string.IsNullOrEmpty(activeTask)){taskTimer.Stop();return;}
   int epoch=viewEpoch;string id=activeTask;var client=api;polling=true;
   // The result is also dropped if activeTask now names a different task.
   try{var r=await client.GetAsync("/api/tasks/"+id);if(epoch!=viewEpoch||client!=api||activeTask!=id)return;
    // On done, activeTask is cleared and the messages are reloaded to show the final reply. A
    // failure leaves the timer running, so the next tick retries.
    var t=Json.D(r["task"]);RenderTask(t);if(Json.B(t,"done")){taskTimer.Stop();activeTask=null;SetBusy(false);await ReloadMessages();}}catch(Exception ex){if(epoch==viewEpoch)Status("进度同步失败，将重试："+ex.Message);}finally{polling=false;}}
  async Task ResumeConversationTask(){if(current==null)return;int epoch=viewEpoch;var client=api;try{var r=await client.GetAsync("/api/tasks?conversation="+Uri.EscapeDataString(Json.S(current,"id","")));
    // Only the first unfinished task in the list is resumed.
    if(client!=api||epoch!=viewEpoch)return;foreach(var item in Json.A(r,"tasks")){var t=Json.D(item);if(!Json.B(t,"done")){activeTask=Json.S(t,"request_id","");RenderTask(t);SetBusy(true);StreamActiveTask();break;}}}catch(Exception ex){if(epoch==viewEpoch)Status("恢复任务失败："+ApiClient.DescribeError(ex));}}
  async Task ResumeAnyTask(){try{var client=api;int epoch=viewEpoch;var r=await client.GetAsync("/api/tasks");if(client!=api||epoch!=viewEpoch)return;
    // Selects the conversation of the first unfinished task, or nothing if it is not in
    // conversationData. Errors are swallowed.
    foreach(var item in Json.A(r,"tasks")){var t=Json.D(item);if(!Json.B(t,"done")){string cid=Json.S(t,"conversation_id","");int index=conversationData.FindIndex(c=>Json.S(c,"id","")==cid);if(index>=0)conversations.SelectedIndex=index;break;}}}catch{}}
  /// <summary>
  /// follow is true near the bottom. For example, ScrollableHeight 1000 and offset 950 give 50,
  /// which is under 60.
  /// </summary>
  async Task ReloadMessages(){if(current==null)return;int epoch=viewEpoch;var client=api;bool follow=messageScroll.ScrollableHeight-messageScroll.VerticalOffset<60;double offset=messageScroll.VerticalOffset;var data=await client.GetAsync("/api/conversations/"+Json.S(current,"id","")+"/messages");
    if(epoch!=viewEpoch||client!=api)return;messages.Children.Clear();foreach(var item in Json.A(data,"messages"))AddMessage(Json.D(item));
    // Scrolling waits until ContextIdle so the new children have been laid out and
    // ScrollableHeight includes them.
    await Dispatcher.InvokeAsync(()=>{if(epoch!=viewEpoch||client!=api)return;if(follow)messageScroll.ScrollToEnd();else messageScroll.ScrollToVerticalOffset(offset);},System.Windows.Threading.DispatcherPriority.ContextIdle);}
  /// <summary>
  /// A missing role defaults to system, and any role other than user or assistant is drawn as
  /// system.
  /// </summary>
  void AddMessage(Dictionary<string,object> m){string role=Json.S(m,"role","system");var author=new TextBlock{Text=role=="user"?"你":role=="assistant"?"RalvaTorGateway":"系统",FontWeight=FontWeights.Bold,Foreground=role=="user"?Brush("#7C3AED"):Brush("#1E293B")};
   var bubble=new Border{Background=role=="user"?Brush("#F5F3FF"):role=="assistant"?Brush("#FFFFFF"):Brush("#F8FAFC"),BorderBrush=role=="user"?Brush("#C4B5FD"):Brush("#E2E8F0"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(16),Padding=new Thickness(18),Margin=new Thickness(55,8,55,8),Child=new StackPanel()};var panel=(StackPanel)bubble.Child;panel.Children.Add(author);
   panel.Children.Add(new ContentPresenter{Content=RichMessage.Build(Json.S(m,"content",""),role=="user")});
   var artifacts=Json.A(m,"artifacts");if(artifacts.Length>0){var strip=new WrapPanel();foreach(var a in artifacts){var f=Json.D(a);int size=Json.I(f,"size",0);var card=new Border{Background=Brush("#F8FAFC"),BorderBrush=Brush("#C4B5FD"),CornerRadius=new CornerRadius(14),Padding=new Thickness(16),Margin=new Thickness(0,0,12,0),Child=new StackPanel()};var box=(StackPanel)card.Child;
    const string icon="M14 2H6a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V8zM14 2v6h6";
    box.Children.Add(new System.Windows.Shapes.Path{Data=Geometry.Parse(icon),Stroke=Brush("#7C3AED"),StrokeThickness=2,Stretch=Stretch.Uniform,Width=28,Height=28,HorizontalAlignment=System.Windows.HorizontalAlignment.Center,Margin=new Thickness(0,0,0,6)});
    // Integer division means 1500 bytes shows as 1 KB and anything under 1024 bytes as 0 KB.
    box.Children.Add(new TextBlock{Text=Json.S(f,"name",Json.S(f,"remoteName","文件")),FontWeight=FontWeights.Bold});box.Children.Add(new TextBlock{Text=(size/1024)+" KB",Foreground=Brush("#94A3B8"),FontSize=12});
    box.Children.Add(Mini("打开下载页",()=>DownloadArtifact(f)));
    // Preview is offered only for an HTML mime type with a previewUrl. It opens thumbnailUrl as a
    // PNG if present, otherwise the previewUrl.
    string url=Json.S(f,"previewUrl","");if(url.Length>0&&Json.S(f,"mime","").EndsWith("/html"))box.Children.Add(Mini("预览",()=>PreviewFile(Json.S(f,"thumbnailUrl",Json.S(f,"previewUrl",url)),Json.S(f,"thumbnailUrl","").Length>0?"预览.png":Json.S(f,"name",""))));
    if(url.Length>0){box.Children.Add(Mini("副本",()=>ArtifactVersions(url)));box.Children.Add(Mini("重命名",()=>RenameFile(f,url)));}strip.Children.Add(card);}panel.Children.Add(strip);}
   // The id is captured at render time, so the buttons act on the conversation the bubble was
   // drawn for.
   string cid=Json.S(current,"id","");
   var bar=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right,Margin=new Thickness(0,10,0,0)};
   if(role=="assistant"||role=="user")bar.Children.Add(Mini(role=="user"?"修改发送":"再次生成",()=>BranchMessage(m,cid,role=="user"?"edit":"regenerate")));
   // Returns a completed task to match the task-returning callbacks the other buttons use.
   bar.Children.Add(Mini("复制",()=>{System.Windows.Clipboard.SetText(Json.S(m,"content",""));return System.Threading.Tasks.Task.FromResult(0);}));
   bar.Children.Add(Mini("分支",()=>BranchMessage(m,cid,"branch")));panel.Children.Add(bar);
   // Image previews are added after the bubble, one call per artifact.
   messages.Children.Add(bubble);foreach(var a in artifacts)ShowImagePreview(Json.D(a));}

 }}
