using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace ObmeTia {
public sealed partial class MainWindow : Window {
 readonly Grid root=new Grid(), login=new Grid(), shell=new Grid(); readonly ComboBox server=new ComboBox(); readonly TextBox username=new TextBox(); readonly PasswordBox password=new PasswordBox(); readonly TextBlock loginError=new TextBlock();
 readonly ListBox conversations=new ListBox(); readonly TextBox search=new TextBox(); readonly StackPanel messages=new StackPanel(); readonly ScrollViewer messageScroll=new ScrollViewer(); readonly TextBox input=new TextBox(); readonly TextBlock status=new TextBlock(), filesText=new TextBlock();
 readonly ProgressBar progress=new ProgressBar(); readonly Expander activity=new Expander(); readonly StackPanel activityItems=new StackPanel(); readonly ComboBox model=new ComboBox(), effort=new ComboBox(), speed=new ComboBox();
 Button send=new Button(), stop=new Button(); readonly List<string> localFiles=new List<string>(); readonly List<Dictionary<string,object>> attachedTransfers=new List<Dictionary<string,object>>();
 ApiClient api; List<Dictionary<string,object>> conversationData=new List<Dictionary<string,object>>(); Dictionary<string,object> current; readonly DispatcherTimer taskTimer=new DispatcherTimer(); string activeTask; CancellationTokenSource operation; int viewEpoch, listEpoch; bool polling, loggingIn, sending;
 readonly TextBlock conversationTitle=new TextBlock{Text="新对话", FontSize=18, FontWeight=FontWeights.SemiBold, TextTrimming=TextTrimming.CharacterEllipsis};
 readonly Button modelMenu=new Button(); bool archiveView; CancellationTokenSource eventStream; string streamingId; readonly DispatcherTimer searchDelay=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(300)};
 public static int RenderCheck(string path){
  var app=new Application(); var w=new MainWindow(); w.login.Visibility=Visibility.Collapsed; w.shell.Visibility=Visibility.Visible; w.current=new Dictionary<string,object>{{"id","demo"},{"title","学术报告与文档整理"},{"model","gpt-5.6-sol"},{"effort","medium"}}; w.UpdateTitle();
  foreach(var t in new[]{"★ 学术报告与文档整理","稳定性研究资料","肾宝项目","文件整理","工作计划"}) w.conversations.Items.Add(new TextBlock{Text=t,Margin=new Thickness(8,12,8,12)});
  w.messages.Children.Clear(); w.AddBubble("帮我整理资料，生成总结与汇报大纲。",true,null); w.AddBubble("## 已完成资料整理\n整理结果如下，原始文件未修改。\n\n| 交付项 | 状态 |\n| --- | --- |\n| 总结文档 | 已完成 |\n| 汇报大纲 | 已完成 |\n\n- 保留关键结论与来源\n- 待确认的数据已单独标注\n\n```python\nprint('报告已生成')\n```",false,null);
  w.filesText.Text="📎 原始资料.docx · 已添加"; w.input.Text="请继续检查引用来源。";
  if(!(RichMessage.MathView(@"\frac{a^2+b^2}{c}\leq 0.001") is Image)) throw new InvalidOperationException("公式渲染失败");
  TextElement.SetFontFamily(w.root, w.FontFamily); TextElement.SetFontSize(w.root, w.FontSize); w.root.Background=Brushes.White;
  w.root.Width=1180; w.root.Height=800; w.root.Measure(new Size(1180,800)); w.root.Arrange(new Rect(0,0,1180,800)); w.root.UpdateLayout();
  var bmp=new System.Windows.Media.Imaging.RenderTargetBitmap(1180,800,96,96,System.Windows.Media.PixelFormats.Pbgra32); bmp.Render(w.root);
  var enc=new System.Windows.Media.Imaging.PngBitmapEncoder(); enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp)); using(var file=File.Create(path)) enc.Save(file);
  if(w.messageScroll.ActualHeight<100||w.input.ActualHeight<40) throw new InvalidOperationException("布局检查失败");
  app.Shutdown(); return 0;
 }
 async Task CheckUpdate(){
  try{using(var http=new HttpClient()){http.DefaultRequestHeaders.UserAgent.ParseAdd("RalvaTorGateway-Desktop");var json=await http.GetStringAsync("https://api.github.com/repos/belleza/ralvator-gateway/releases/latest").ConfigureAwait(false);var release=Json.D(Json.Parse(json));var latest=Json.S(release,"tag_name","").TrimStart('v');var assets=Json.A(release,"assets");string exeUrl="",exeName="RalvaTor-0.2.0.exe";foreach(var a in assets){var asset=Json.D(a);var name=Json.S(asset,"name","");if(name.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)){exeUrl=Json.S(asset,"browser_download_url","");exeName=name;break;}}
   await Dispatcher.InvokeAsync(async()=>{if(latest!="0.2.0"&&MessageBox.Show("检测到 RalvaTor "+latest+"。是否下载并安装？","软件更新",MessageBoxButton.OKCancel,MessageBoxImage.Information)==MessageBoxResult.OK&&!String.IsNullOrWhiteSpace(exeUrl)){var temp=Path.Combine(Path.GetTempPath(),exeName);using(var web=new HttpClient())File.WriteAllBytes(temp,await web.GetByteArrayAsync(exeUrl));Process.Start(new ProcessStartInfo{FileName=temp,UseShellExecute=true});Close();}else if(latest!="0.2.0"){MessageBox.Show("未找到安装文件，请访问 GitHub Releases 页面。");}}).Task;}}catch{}
 }
 void ShowLicenses(){
  var win=PanelWindow("RalvaTor 0.2.0 · 开源许可",out var panel);
  string text="RalvaTor Gateway 0.2.0\r\n"+"原生 Windows 桌面客户端\r\n\r\n";
  foreach(var name in new[]{"LICENSE-XAML-Math.txt","FONT-LICENSES.md"})using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream(name))if(s!=null)using(var r=new StreamReader(s))text+=r.ReadToEnd()+"\r\n\r\n";
  panel.Children.Add(new System.Windows.Controls.TextBox{Text=text,IsReadOnly=true,TextWrapping=TextWrapping.Wrap,BorderThickness=new Thickness(0)});
  win.ShowDialog();
 }

public MainWindow(){
 Title="RalvaTor · 桌面版 0.2.0"; Width=1180; Height=800; MinWidth=800; MinHeight=580; Background=Brushes.White; FontFamily=new FontFamily("Microsoft YaHei UI"); FontSize=14; Theme.Apply(Resources); Content=root;
 root.Children.Add(shell); root.Children.Add(login); BuildWorkspace(); BuildLogin(); ShowLogin();
 taskTimer.Interval=TimeSpan.FromMilliseconds(1800); taskTimer.Tick+=async(s,e)=>{ if(activeTask!=null && !polling) await CheckTask(); };
 Closed+=delegate{CancelStream(); if(operation!=null) operation.Cancel(); if(api!=null)api.Dispose();};
}
void BuildLogin(){
 login.Background=Brushes.White; var panel=new Border{Width=430,Padding=new Thickness(34),CornerRadius=new CornerRadius(12),Background=Pale,HorizontalAlignment=System.Windows.HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center}; var stack=new StackPanel(); panel.Child=stack;
 stack.Children.Add(T("RalvaTor Gateway",27,FontWeights.SemiBold));stack.Children.Add(T("使用网站账号登录；客户端不会保存密码。",13,color:Brushes.DimGray,top:6,bottom:22));
 stack.Children.Add(LabelText("服务器（仅 HTTPS）"));server.Items.Add("https://gateway.example");server.Items.Add("https://203.0.113.68");server.SelectedIndex=0;server.IsEditable=true;stack.Children.Add(server);
 stack.Children.Add(LabelText("账号"));stack.Children.Add(username);stack.Children.Add(LabelText("密码"));stack.Children.Add(password);
 password.KeyDown += async(s,e)=>{if(e.Key==Key.Enter)await DoLogin();};
 var button=Btn("登录",Blue,Brushes.White);button.Margin=new Thickness(0,20,0,8);button.Click+=async(a,b)=>await DoLogin();stack.Children.Add(button);
 loginError.Foreground=Brushes.Firebrick;loginError.TextWrapping=TextWrapping.Wrap;stack.Children.Add(loginError);stack.Children.Add(T("这是原生 Windows 客户端，不需要 OpenAI API Key。",12,color:Brushes.Gray,top:16));
 login.Children.Add(panel);
}
void BuildShell(){
 shell.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(280)});shell.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
 var left=new DockPanel{Background=new SolidColorBrush(Color.FromRgb(247,249,253)),Margin=new Thickness(0)};Grid.SetColumn(left,0);shell.Children.Add(left);
 var title=T("RalvaTor Gateway",19,FontWeights.SemiBold,Brushes.Black,18,18,12,12);DockPanel.SetDock(title,Dock.Top);left.Children.Add(title);
 var leftActions=new StackPanel{Margin=new Thickness(12,0,12,12)};DockPanel.SetDock(leftActions,Dock.Top);left.Children.Add(leftActions);
 var newTitle=new TextBox{Text="新项目",Margin=new Thickness(0,0,0,6)};leftActions.Children.Add(newTitle);var create=Btn("＋ 新建项目",Blue,Brushes.White);create.Click+=async(a,b)=>await CreateConversation(newTitle.Text);leftActions.Children.Add(create);
 search.Margin=new Thickness(0,14,0,6);search.ToolTip="搜索标题、标签和消息";search.TextChanged+=async(s,e)=>{if(this.api==null||loggingIn)return;searchDelay.Stop();var epoch=viewEpoch;searchDelay.Tag=epoch;searchDelay.Tick-=DoSearch;searchDelay.Tick+=DoSearch;searchDelay.Start();await Task.FromResult(0);};leftActions.Children.Add(search);conversations.BorderThickness=new Thickness(0);conversations.Background=Brushes.Transparent;conversations.SelectionChanged+=async(a,b)=>await SelectConversation();
 left.Children.Add(conversations);var logout=Btn("退出登录",Brushes.Transparent,Brushes.DimGray);logout.Margin=new Thickness(12);logout.Click+=async(a,b)=>await ClientLogout();DockPanel.SetDock(logout,Dock.Bottom);left.Children.Add(logout);

 var rightPanel=new DockPanel();
 Grid.SetColumn(rightPanel,1);shell.Children.Add(rightPanel);

 var top=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,Margin=new Thickness(18,12,18,8)};DockPanel.SetDock(top,Dock.Top);rightPanel.Children.Add(top);
 top.Children.Add(T("模型",12,color:Brushes.DimGray,top:8,right:5));model.Width=170;top.Children.Add(model);
 top.Children.Add(T("推理",12,color:Brushes.DimGray,left:12,top:8,right:5));effort.Width=90;top.Children.Add(effort);
 top.Children.Add(T("速度",12,color:Brushes.DimGray,left:12,top:8,right:5));speed.Width=100;top.Children.Add(speed);
 var save=Btn("保存设置",Pale,Brushes.Black);save.Margin=new Thickness(12,0,0,0);save.Click+=async(a,b)=>await RunButton(save,async()=>{if(current!=null){await api.PostEmpty("api/conversations/"+Text(current,"id")+"/settings",JsonText(model.SelectedItem,effort.SelectedItem,speed.SelectedItem),operation.Token);Status("设置已保存。");}});top.Children.Add(save);
 messageScroll.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;messageScroll.Content=messages;messageScroll.Padding=new Thickness(28,12,28,15);rightPanel.Children.Add(messageScroll);
 var bottom=new StackPanel{Margin=new Thickness(18,8,18,15)};DockPanel.SetDock(bottom,Dock.Bottom);rightPanel.Children.Add(bottom);
 activity.Header="任务活动（轮询同步）";activity.Content=activityItems;activity.Visibility=Visibility.Collapsed;activity.Margin=new Thickness(0,0,0,6);bottom.Children.Add(activity);
 var statusRow=new DockPanel();
 status.Foreground=Brushes.DimGray;statusRow.Children.Add(status);
 stop.Content="停止任务";stop.Padding=new Thickness(10,3,10,3);stop.Visibility=Visibility.Collapsed;stop.Click+=async(a,b)=>await StopTask();
 DockPanel.SetDock(stop,Dock.Right);statusRow.Children.Add(stop);
 bottom.Children.Add(statusRow);
 progress.Height=4;progress.Minimum=0;progress.Maximum=100;progress.Visibility=Visibility.Collapsed;bottom.Children.Add(progress);
 input.AcceptsReturn=true;input.TextWrapping=TextWrapping.Wrap;input.MinHeight=72;input.MaxHeight=150;input.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;input.Margin=new Thickness(0,8,0,5);bottom.Children.Add(input);
 filesText.Foreground=Brushes.DimGray;filesText.TextWrapping=TextWrapping.Wrap;bottom.Children.Add(filesText);
 var row=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right};
 var chooseLocal=Btn("选择本地文件",Pale,Brushes.Black);chooseLocal.Click+=delegate{PickFiles();};row.Children.Add(chooseLocal);
 var chooseRemote=Btn("从中转文件选择",Pale,Brushes.Black);chooseRemote.Margin=new Thickness(8,0,0,0);chooseRemote.Click+=async(a,b)=>await PickRemoteFiles();row.Children.Add(chooseRemote);
 send=Btn("发送",Blue,Brushes.White);send.Margin=new Thickness(8,0,0,0);send.Click+=async(a,b)=>{if(!sending)await SendMessage();};
 row.Children.Add(send);bottom.Children.Add(row);
 left.Children.Remove(conversations); left.Children.Add(conversations); rightPanel.Children.Remove(messageScroll); rightPanel.Children.Add(messageScroll);
}
async Task DoLogin(){ loginError.Text="";status.Text="";SetBusy(false); if(loggingIn)return;SetBusy(true);loggingIn=true; try{var uri=new Uri(server.Text.EndsWith("/")?server.Text:server.Text+"/");if(uri.Scheme!="https"||(password.SecurePassword.Length==0))throw ApiException.Default("账号、密码或服务器设置无效。");
 if(api!=null)api.Dispose();api=new ApiClient(uri);var r=Json.D(await api.PostJson("api/client/login",JsonText(username.Text,password.SecurePassword.ToInsecureString())));if(r==null||r.Count==0)throw ApiException.Default("登录失败。");
 login.Visibility=Visibility.Collapsed;shell.Visibility=Visibility.Visible;password.Clear();await LoadCapabilities();await LoadConversations();Status("已登录。");_=Task.Run(()=>CheckUpdate());}
 catch(Exception ex){loginError.Text=ex.Message;api=null;}finally{loggingIn=false;SetBusy(false);} }
void ShowLogin(){ CancelStream();searchDelay.Stop();viewEpoch++;listEpoch++;taskTimer.Stop();if(operation!=null)operation.Cancel();if(api!=null){api.Dispose();api=null;} activeTask=null;current=null;messages.Children.Clear();conversations.Items.Clear();conversationData.Clear();localFiles.Clear();attachedTransfers.Clear();input.Clear();UpdateFiles();activityItems.Children.Clear();activity.Visibility=Visibility.Collapsed;SetBusy(false);shell.Visibility=Visibility.Collapsed;login.Visibility=Visibility.Visible;password.Clear();}
async Task LoadCapabilities(){var r=Json.D(await api.GetJson("api/config",operation.Token));var models=Json.A(r,"codexModels");model.Items.Clear();foreach(var m0 in models){var m=Json.D(m0);var item=new ComboBoxItem{Content=Json.S(m,"displayName","?"),Tag=m};model.Items.Add(item);}model.SelectedIndex=0;model.SelectionChanged+=ModelChanged;FillModelOptions();}
void ModelChanged(object sender,SelectionChangedEventArgs e){FillModelOptions();}
void FillModelOptions(){effort.Items.Clear();speed.Items.Clear();var item=model.SelectedItem as ComboBoxItem;var m=item==null?null:item.Tag as Dictionary<string,object>;if(m!=null){foreach(var e0 in Json.A(m,"supportedReasoningEfforts"))effort.Items.Add(new ComboBoxItem{Content=EffortLabel(Convert.ToString(e0)),Tag=Convert.ToString(e0)});}if(effort.Items.Count>0)effort.SelectedIndex=Math.Min(1,effort.Items.Count-1);speed.Items.Add(new ComboBoxItem{Content="标准",Tag="default"});if(m!=null)foreach(var s0 in Json.A(m,"serviceTiers")){var s=Json.D(s0);speed.Items.Add(new ComboBoxItem{Content=Json.S(s,"name",Json.S(s,"id","")),Tag=Json.S(s,"id","")});}speed.SelectedIndex=0;}
async Task LoadConversations(){var r=Json.D(await api.GetJson("api/conversations?limit=200",operation.Token));conversationData=Json.A(r,"conversations").Cast<Dictionary<string,object>>().ToList();conversations.Items.Clear();foreach(var c0 in conversationData){var c=Json.D(c0);var t="";foreach(var tag in Json.A(c,"tags"))t+="["+Json.D(tag)["label"]+"]";conversations.Items.Add(new TextBlock{Text=(String.Equals(Json.S(c,"id",""),"4a84f7b9db4f76bac7e42d96",StringComparison.OrdinalIgnoreCase)?"★ ":"")+t+" "+Json.S(c,"title","新对话"),Tag=c,Margin=new Thickness(8,12,8,12)});}if(current==null&&conversations.Items.Count>0)conversations.SelectedIndex=0;}
async Task CreateConversation(string title){var c=Json.D(await api.PostJson("api/conversations",JsonText(title,model.SelectedItem,effort.SelectedItem,speed.SelectedItem),operation.Token));await LoadConversations();foreach(var item in conversations.Items){if(c!=null&&item is TextBlock b&&b.Tag is Dictionary<string,object> d&&Json.S(d,"id","")==Json.S(c,"id","")){conversations.SelectedItem=item;break;}}}
}
}
