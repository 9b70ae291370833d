/*
 * Loads, creates, opens and saves conversations through the HTTP `api` object, and lets the user
 * attach finished transfer files. Before each await, a method saves the current `api` and an epoch
 * counter. After the await, it drops the result if either has changed, so a late reply cannot
 * overwrite newer state. `listEpoch` guards the conversation list and `viewEpoch` guards the open
 * conversation. `conversationData` and `conversations.Items` share indexes, which opening and
 * selecting rely on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using WpfMath;

namespace ObmeTia {
public sealed partial class MainWindow : Window {
 async System.Threading.Tasks.Task LoadConversations(){
  var api=this.api;if(api==null)return;
  // Each load takes a new epoch, so when two loads overlap only the latest one fills the list.
  var epoch=++listEpoch;
  try{var data=await api.GetAsync("/api/conversations?archived="+(archiveView?"1":"0")+"&search="+Uri.EscapeDataString(search.Text.Trim()));
   if(api!=this.api||epoch!=listEpoch)return;
   // Entries that `Json.D` turns into null are dropped here, so `conversationData` lines up index
   // for index with the items added below.
   conversationData=Json.A(data,"conversations").Select(Json.D).Where(x=>x!=null).ToList();
   conversations.Items.Clear();
   foreach(var c in conversationData){
    conversations.Items.Add(new TextBlock{Text=(Json.B(c,"favorite")?"★ ":"")+Json.S(c,"title","")+"\n"+DateFromEpoch(Json.L(c,"updated_at")),TextTrimming=TextTrimming.CharacterEllipsis,MaxWidth=205,Margin=new Thickness(8,7,8,7),FontSize=13,ToolTip=Json.S(c,"title","")});
   }
  }catch(Exception e){Status(e.Message);}
 }
 async System.Threading.Tasks.Task CreateConversation(string title){
  if(string.IsNullOrWhiteSpace(title))return;
  try{
   var data=await api.PostAsync("/api/conversations",new Dictionary<string,object>{{"title",title.Trim()},{"executionLocation","japan-local"}});
   // The list is switched to non-archived and reloaded before the new id is looked up in it.
   archiveView=false;await LoadConversations();var created=Json.D(data["conversation"]);
   // If the new conversation is not in the reloaded list, for example because the search box
   // filters it out, the index is -1 and the selection stays as it was.
   var index=conversationData.FindIndex(x=>Json.S(x,"id","")==Json.S(created,"id",""));if(index>=0)conversations.SelectedIndex=index;
  }catch(Exception e){Status(e.Message);}
 }
 async System.Threading.Tasks.Task OpenConversation(int index){
  // `CancelStream` runs before the view epoch is raised, and every later check compares against
  // this new epoch.
  if(sending||index<0||index>=conversationData.Count)return;CancelStream();var epoch=++viewEpoch;var localApi=api;
  taskTimer.Stop();activeTask=null;SetBusy(false);activityItems.Children.Clear();activity.Visibility=Visibility.Collapsed;
  current=conversationData[index];messages.Children.Clear();localFiles.Clear();attachedTransfers.Clear();UpdateFiles();ApplyConversationSettings();UpdateTitle();
  try{
   var data=await localApi.GetAsync("/api/conversations/"+Json.S(current,"id","")+"/messages");
   // If the user opens A and then B before A's messages arrive, A's epoch is stale and its
   // messages are dropped.
   if(epoch!=viewEpoch||localApi!=api)return;
   foreach(var m in Json.A(data,"messages"))AddMessage(Json.D(m));
   await ResumeConversationTask();
  }catch(Exception e){if(epoch==viewEpoch&&localApi==api)Status(e.Message);}
 }
 async System.Threading.Tasks.Task SaveSettings(){
  if(current==null)return;
  // The dictionary is saved up front, so the server's values go to the conversation that was saved
  // even if another one is now open; only the status message checks the epoch.
  var conversation=current;var epoch=viewEpoch;
  try{
   var updated=await api.PostAsync("/api/conversations/"+Json.S(conversation,"id","")+"/settings",new Dictionary<string,object>{
    {"model",SelectedModel()},{"effort",SelectedTag(effort)},{"serviceTier",SelectedTag(speed)},
    {"verbosity",Json.S(conversation,"verbosity","medium")},{"reasoningSummary",Json.S(conversation,"reasoning_summary","detailed")}});
   // The reply uses snake_case keys, and only those present in it are copied back.
   foreach(var key in new[]{"model","effort","service_tier","verbosity","reasoning_summary"})if(updated.ContainsKey(key))conversation[key]=updated[key];
   if(epoch==viewEpoch)Status("设置已保存；联网等其他选项保持不变。");
  }catch(Exception e){if(epoch==viewEpoch)Status(e.Message);}
 }
 async System.Threading.Tasks.Task PickTransfer(){
  if(sending||api==null)return;var localApi=api;var epoch=viewEpoch;
  try{
   var data=await localApi.GetAsync("/api/transfers");
   if(localApi!=api||epoch!=viewEpoch)return;
   // Only files with status "completed" on node "guangzhou" are offered.
   var all=Json.A(data,"files").Select(Json.D).Where(x=>x!=null&&Json.S(x,"status","")=="completed"&&Json.S(x,"node","")=="guangzhou").ToList();
   var w=new Window{Title="选择广州节点已完成的中转文件",Owner=this,Width=560,Height=420,WindowStartupLocation=WindowStartupLocation.CenterOwner};
   var panel=new DockPanel{Margin=new Thickness(12)};var list=new ListBox{SelectionMode=SelectionMode.Extended};
   foreach(var f in all)list.Items.Add(new ListBoxItem{Content=Json.S(f,"name","")+" · "+SizeText(Json.L(f,"size"))});panel.Children.Add(list);
   var add=Btn("添加选中文件",Blue,Brushes.White);add.Margin=new Thickness(0,10,0,0);add.Click+=(_,__)=>{
    // Items are looked up by index into all, so the list must keep the same order as all. Each
    // file has its own ListBoxItem, so two files with the same name and size stay apart.
    // Files already attached, matched by id, are not added again.
    foreach(var i in list.SelectedItems.Cast<object>().Select(x=>list.Items.IndexOf(x)))if(!attachedTransfers.Any(t=>Json.S(t,"id","")==Json.S(all[i],"id","")))attachedTransfers.Add(all[i]);w.DialogResult=true;};DockPanel.SetDock(add,Dock.Bottom);panel.Children.Add(add);
   // The file list is refreshed only when the add button closed the dialog with `DialogResult`
   // true.
   w.Content=panel;if(w.ShowDialog()==true)UpdateFiles();
  }catch(Exception e){Status(e.Message);}
 }
}
}
