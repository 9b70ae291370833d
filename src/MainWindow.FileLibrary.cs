/*
 * Builds the file transfer library window and its helpers for the main window. LoadFileLibrary
 * fetches one scope's listing from the API and renders a header and a row of actions for each
 * file. The rename, trash/restore and share actions post to the server and then call
 * LoadFileLibrary again to show fresh data. Uploads go through UploadPaths, which sends files one
 * at a time in a progress window that shares a single cancellation source, and PreviewFile picks
 * an image, text or a notice based on the returned bytes. The remaining methods branch, create and
 * archive-toggle conversations.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ObmeTia {
public sealed partial class MainWindow : Window {
 /// <summary>
 /// Reloading means calling this method again, which builds and shows a new modal window with the
 /// listing for the given scope.
 /// </summary>
 async System.Threading.Tasks.Task LoadFileLibrary(string scope) {
  var r=await api.GetAsync("/api/transfer-library?scope="+scope); var w=PanelWindow("文件中转 · 广州存储",out var p);
  var actions=new WrapPanel(); p.Children.Add(actions);
  // Each button captures its own tuple, so it opens the scope it is labelled with.
  foreach(var b in new[]{Tuple.Create("个人文件","private"),Tuple.Create("全站共享","shared"),Tuple.Create("回收站","trash")}) actions.Children.Add(ActionButton(b.Item1,async()=>{await LoadFileLibrary(b.Item2);}));
  // A null folder makes UploadPaths use each bare file name as the remote relative path.
  actions.Children.Add(ActionButton("上传文件",async()=>{var dialog=new OpenFileDialog{Multiselect=true}; if(dialog.ShowDialog()==true)await UploadPaths(dialog.FileNames,null);}));
  // All files under the chosen folder, including subfolders, are queued, and the folder path is
  // passed so their relative layout is kept.
  actions.Children.Add(ActionButton("上传文件夹",async()=>{var f=new System.Windows.Forms.FolderBrowserDialog(); if(f.ShowDialog()==System.Windows.Forms.DialogResult.OK) await UploadPaths(Directory.GetFiles(f.SelectedPath,"*",SearchOption.AllDirectories),f.SelectedPath);}));
  // Filled by the checkboxes below and emptied after a bulk download; it belongs to this window
  // only.
  var selectedFiles=new List<Dictionary<string,object>>();
  actions.Children.Add(ActionButton("下载选中",async()=>{
   // Each selected file gets its own save dialog, and an empty returned path skips that file
   // without stopping the rest.
   foreach(var f in selectedFiles){var path=SaveDialog(Json.S(f,"name","download.bin"));if(path.Length>0)await api.DownloadFileAsync(Json.S(f,"id",""),path);} selectedFiles.Clear();
  }));
  p.Children.Add(ActionButton("通过链接保存文件",async()=>{var url=Prompt("保存文件","输入家人发送的分享链接","");if(url!=null) await DownloadNamed(url,"download.bin");}));
  foreach(var d in Json.A(r,"files")) {
   var file=Json.D(d);string id=Json.S(file,"id",""),name=Json.S(file,"name","");
   p.Children.Add(T(Json.S(file,"relativePath",name),16,FontWeights.SemiBold,Brushes.Black,0,18,0,3));
   p.Children.Add(T(SizeText(Json.L(file,"size",0))+" · "+Json.S(file,"status","")+" · 最后修改："+Json.S(file,"lastModifiedBy",""),12,FontWeights.Normal,Brushes.Gray,0,0,0,0));
   var buttons=new WrapPanel(); p.Children.Add(buttons);
   if(!string.IsNullOrEmpty(Json.S(file,"downloadUrl",""))) {
    // Only files that have a downloadUrl get a checkbox; Remove matches the same dictionary
    // instance that Checked added.
    var check=new CheckBox{Content="选择",VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(4)}; check.Checked+=(_,__)=>selectedFiles.Add(file); check.Unchecked+=(_,__)=>selectedFiles.Remove(file); buttons.Children.Add(check);
   }
   if(!string.IsNullOrEmpty(Json.S(file,"downloadUrl",""))) {
    buttons.Children.Add(ActionButton("下载",async()=>{var path=SaveDialog(name);if(path.Length>0)await api.DownloadFileAsync(id,path);}));
    if(Json.B(file,"previewable"))buttons.Children.Add(ActionButton("预览",async()=>await PreviewFile(id,name)));
   }
   // Sends the revision value from when the list was loaded together with the new name, then
   // reloads the same scope.
   buttons.Children.Add(ActionButton("重命名",async()=>{var n=Prompt("重命名","留空仅更新去重文本索引",name); if(n!=null){await api.PostAsync("/api/transfer-library/"+id+"/manage",new{action="rename",name=n,revision=Json.L(file,"revision",0)});await LoadFileLibrary(scope);}}));
   // The same button restores in the trash scope and moves to trash everywhere else.
   buttons.Children.Add(ActionButton(scope=="trash"?"恢复":"移入回收站",async()=>{await api.PostAsync("/api/transfer-library/"+id+"/manage",new{action=scope=="trash"?"restore":"delete",revision=Json.L(file,"revision",0)});await LoadFileLibrary(scope);}));
   buttons.Children.Add(ActionButton("修改记录",async()=>{var items=Json.A(await api.GetAsync("/api/transfer-library/"+id),"revisions");MessageBox.Show(string.Join("\n",Array.ConvertAll(items,x=>Json.S(x,"createdAt","")+" · "+Json.S(x,"action",""))));}));
   // Both the label and the route choose share or unshare from the is_shared flag as it was when
   // the list loaded; the external link is requested only after the user confirms with OK.
   if(Json.B(file,"canPublish")) { buttons.Children.Add(ActionButton(Json.B(file,"is_shared")?"取消全站共享":"全站共享",async()=>{await api.PostAsync("/api/files/"+id+(Json.B(file,"is_shared")?"/unshare":"/share"),new{});await LoadFileLibrary(scope);})); buttons.Children.Add(ActionButton("外部分享链接",async()=>{if(MessageBox.Show(w,"生成7天有效、无需登录的下载链接？","外部分享",MessageBoxButton.OKCancel)!=MessageBoxResult.OK)return; await ShareFile(id);})); }
  }
  if(Json.A(r,"files").Length==0)p.Children.Add(T("暂无文件",16,FontWeights.Normal,null,0,0,0,0)); w.ShowDialog();
 }
 /// <summary>
 /// Posts the same manage request body that the inline buttons build: action, name and the file's
 /// loaded revision.
 /// </summary>
 async System.Threading.Tasks.Task ManageFile(Dictionary<string,object> f,string action,string name) {
  await api.PostAsync("/api/transfer-library/"+Json.S(f,"id","")+"/manage",new{action,name,revision=Json.L(f,"revision",0)});
 }
 async System.Threading.Tasks.Task UploadPaths(string[] paths,string folder) {
  // The cancellation source is shared by the pause button, the window's Closed handler and every
  // upload call, so either way of stopping ends the whole queue.
  var client=api; var cancel=new CancellationTokenSource(); TextBlock label; ProgressBar bar; var w=PanelWindow("上传队列",out var p); w.Height=300;
  p.Children.Add(label=T("准备上传",14,FontWeights.Normal,null,0,0,0,0)); p.Children.Add(bar=new ProgressBar{Minimum=0,Maximum=100,Height=8}); p.Children.Add(ActionButton("暂停",()=>{cancel.Cancel();return Task.FromResult(0);})); w.Closed+=(_,__)=>cancel.Cancel(); w.Show();
  // Relative path example: folder C:\Docs\Trip and file C:\Docs\Trip\a\b.jpg give Trip/a/b.jpg.
  // TrimEnd makes the +1 skip exactly one separator. The speed estimate divides the bytes implied
  // by the percentage by elapsed seconds with a floor of 1, so 50% of 10 MB after 0.5 s shows 5
  // MB/s.
  try { for(int i=0;i<paths.Length;i++) { var path=paths[i]; var relative=folder==null?Path.GetFileName(path):new DirectoryInfo(folder).Name+"/"+path.Substring(folder.TrimEnd(Path.DirectorySeparatorChar).Length+1).Replace('\\','/'); var size=new FileInfo(path).Length; int index=i; var timer=System.Diagnostics.Stopwatch.StartNew(); await client.UploadFileAsync(path,new Progress<int>(p2=>{bar.Value=p2;label.Text=(index+1)+"/"+paths.Length+" · "+relative+" · "+p2+"% · "+SizeText((long)(size*(p2/100.0)/Math.Max(1,timer.Elapsed.TotalSeconds)))+"/s";}),cancel.Token,true,relative); }
   // This is reached only when every file in the loop has finished without throwing.
   label.Text="全部上传完成";
  } catch(OperationCanceledException){ label.Text="已暂停；再次选择相同文件可续传。"; }
  catch(Exception ex){ label.Text=ApiClient.DescribeError(ex)+"；重新选择相同文件可续传。"; }
 }
 async System.Threading.Tasks.Task PreviewFile(string url,string name) {
  var bytes=await api.ReadPreviewAsync(url,CancellationToken.None);var w=PanelWindow("预览 · "+name,out var p);
  // Requires more than four bytes and checks the first two against three fixed signatures before
  // treating the data as an image.
  if(bytes.Length>4 && (bytes[0]==0x89&&bytes[1]==0x50||bytes[0]==0xff&&bytes[1]==0xd8||bytes[0]==0x47&&bytes[1]==0x49)){
   // OnLoad reads the whole stream inside EndInit, so the MemoryStream can be disposed when the
   // using block ends, and Freeze makes the bitmap immutable.
   var image=new BitmapImage();using(var s=new MemoryStream(bytes)){image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.StreamSource=s;image.EndInit();image.Freeze();}
   p.Children.Add(new System.Windows.Controls.Image{Source=image,Stretch=System.Windows.Media.Stretch.Uniform});
  } else if(new[]{".txt",".md",".csv",".json",".html",".xml"}.Contains(System.IO.Path.GetExtension(name).ToLowerInvariant())) {
   p.Children.Add(new TextBox{Text=Encoding.UTF8.GetString(bytes),IsReadOnly=true,TextWrapping=TextWrapping.Wrap});
  } else p.Children.Add(T("此格式请下载后使用本机阅读器查看；不会自动执行生成内容。",16,FontWeights.Normal,null,0,0,0,0));
  // The download button reuses the same url argument and file name that the preview was opened
  // with.
  p.Children.Add(ActionButton("下载原文件",()=>DownloadNamed(url,name))); w.ShowDialog();
 }
 /// <summary>
 /// Edit mode sends the user's rewritten text, which is cancelled by a null prompt result; any
 /// other mode sends an empty input.
 /// </summary>
 async System.Threading.Tasks.Task BranchMessage(Dictionary<string,object> message,string cid,string mode){
  string text="";
  if(mode=="edit"){text=Prompt("编辑后重新提问","会创建新分支，保留原对话",Json.S(message,"content",""));if(text==null)return;}
  if(mode=="regenerate"&&MessageBox.Show(this,"重新生成会调用模型并消耗额度，继续？","重新生成",MessageBoxButton.OKCancel)!=MessageBoxResult.OK)return;
  // Leaves the archive view and reloads the conversation list, then selects the returned
  // conversation by id; if it is not in the list, the selection is left unchanged.
  var result=await api.PostAsync("/api/conversations/"+cid+"/branch",new{messageId=Json.L(message,"id",0),mode,input=text});archiveView=false;await LoadConversations();var c=Json.D(result["conversation"]);int i=conversationData.FindIndex(x=>Json.S(x,"id","")==Json.S(c,"id",""));if(i>=0)conversations.SelectedIndex=i;}
 async System.Threading.Tasks.Task NewConversation() {
  var title=Prompt("新对话","对话名称","新对话");if(title==null)return;await CreateConversation(title);}
 /// <summary>
 /// Flips the view flag before reloading, so LoadConversations reads the new value.
 /// </summary>
 async System.Threading.Tasks.Task ToggleArchive() {archiveView=!archiveView;await LoadConversations();}
}
}
