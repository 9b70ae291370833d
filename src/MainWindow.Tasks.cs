/*
 * Saves conversation settings, lists running tasks, and streams live progress of the active task
 * for the main window. Saved settings are posted to the server and the reply is merged into the
 * selected conversation's dictionary. The running-tasks dialog lets the user jump to a task's
 * conversation. Streaming shares activeTask, streamingId, viewEpoch, eventStream and taskTimer
 * with the rest of the window, and pauses the timer while a stream is running.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;

namespace ObmeTia
{
  public sealed partial class MainWindow : Window
  {
    async Task SaveConversationSettings(ApiClient client, Dictionary<string,object> selected, ComboBox verbosity, ComboBox summary, CheckBox net, CheckBox regional, Window w)
    {
      // Skips the save when the client passed in is no longer the current api.
      if (client != api) return;
      Dictionary<string,object> r = await client.PostAsync("/api/conversations/" + Json.S(selected,"id","") + "/settings", new { model = SelectedModel(), reasoning_effort = SelectedTag(effort), service_tier = SelectedTag(speed), text_verbosity = SelectedTag(verbosity), reasoning_summary = SelectedTag(summary), apply_to_all = (net.IsChecked == true), reset_regional = (regional.IsChecked == true) });
      // Overwrites fields in place, so the selected conversation shows the server's values without
      // a reload.
      foreach (KeyValuePair<string,object> kv in r) selected[kv.Key]=kv.Value;
      UpdateTitle(); w.Close();
    }
    async Task DownloadArtifactAsync(string url,string name){ await DownloadArtifact(new Dictionary<string,object>{{"url",url},{"name",name}}); }
    async Task ShowRunningTasks()
    {
      Dictionary<string,object> resp=await api.GetAsync("/api/tasks");
      Window w=new Window(); w.Owner=this; w.Title="运行中的任务"; w.Width=600; w.Height=420; w.WindowStartupLocation=WindowStartupLocation.CenterOwner;
      StackPanel p=new StackPanel{Margin=new Thickness(20)};
      // Each button leaves archive view, reloads the list and selects the task's conversation; if
      // it is not found (index -1), the selection stays unchanged.
      foreach(object o in Json.A(resp,"tasks")){ Dictionary<string,object> t=Json.D(o); p.Children.Add(ActionButton(Json.S(t,"label","")+" · "+Json.S(t,"conversation_id",""), async()=>{ archiveView=false; await LoadConversations(); int idx=conversationData.FindIndex(c=>Json.S(c,"id","")==Json.S(t,"conversation_id","")); if(idx>=0)conversations.SelectedIndex=idx; w.Close(); })); }
      if(p.Children.Count==0) p.Children.Add(T("当前没有运行中的任务",16)); w.Content=new ScrollViewer{Content=p}; w.ShowDialog();
    }
    async void StreamActiveTask()
    {
      // Prevents a second stream for a task that is already streaming.
      if(string.IsNullOrEmpty(activeTask) || streamingId==activeTask) return;
      CancelStream();
      CancellationTokenSource source=new CancellationTokenSource(); eventStream=source;
      CancellationToken token=source.Token;
      string taskId=activeTask;
      streamingId=taskId;
      ApiClient client=api;
      // Captured so callbacks can detect that the view or client changed and stop rendering.
      int epoch=viewEpoch;
      taskTimer.Stop();
      try
      {
        // Reconnects after each stream ends while the same task stays active, waiting 1000 ms
        // between attempts.
        while(!token.IsCancellationRequested && activeTask==taskId && epoch==viewEpoch)
        {
          await client.StreamTaskAsync(taskId, async delegate(Dictionary<string,object> s)
          {
            if(epoch != viewEpoch || client != api || token.IsCancellationRequested) return;
            RenderTask(s);
            if(Json.B(s,"done"))
            {
              // Clearing activeTask also ends the outer loop.
              activeTask=null; SetBusy(false); await ReloadMessages();
            }
          }, token);
          if(activeTask==taskId) await Task.Delay(1000, token);
        }
      }
      catch (OperationCanceledException) { }
      catch (Exception ex)
      {
        // Only the current view reports the error and falls back to taskTimer; cancellation is
        // ignored above.
        if(epoch==viewEpoch && client==api && !token.IsCancellationRequested) { Status("实时连接中断，正在通过备用方式恢复："+ApiClient.DescribeError(ex)); taskTimer.Start(); }
      }
      finally { if(streamingId==taskId) streamingId=null; }
    }
  }
}
