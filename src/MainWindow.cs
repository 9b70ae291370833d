/*
 * Builds a WPF main window entirely in code, with one root grid that stacks a login form over a
 * workspace shell and switches between them by changing their visibility. The login form calls
 * DoLogin from the button or from Enter in the password box. ShowLogin tears down all session
 * state and brings the form back. A dispatcher timer polls the active task, and a choice of model
 * refills the effort and speed lists from that model's tag dictionary. A static RenderCheck lays
 * out sample content off-screen, saves it as a PNG and checks the layout.
 */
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
 /// <summary>
 /// ShowLogin increments viewEpoch and listEpoch on every reset. The polling flag is read by the
 /// timer tick so a new check is skipped while it is set.
 /// </summary>
 ApiClient api; List<Dictionary<string,object>> conversationData=new List<Dictionary<string,object>>(); Dictionary<string,object> current; readonly DispatcherTimer taskTimer=new DispatcherTimer(); string activeTask; CancellationTokenSource operation; int viewEpoch, listEpoch; bool polling, loggingIn, sending;
 readonly TextBlock conversationTitle=new TextBlock{Text="新对话", FontSize=18, FontWeight=FontWeights.SemiBold, TextTrimming=TextTrimming.CharacterEllipsis};
 readonly Button modelMenu=new Button(); bool archiveView; CancellationTokenSource eventStream; string streamingId; readonly DispatcherTimer searchDelay=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(300)};
 /// <summary>
 /// Fills the shell with a sample conversation, messages, an attachment line and draft input. It
 /// lays out root at a fixed 1180×800 without showing the window, writes the render to path, and
 /// throws if the layout came out too small. It returns 0 only when every check passes.
 /// </summary>
 public static int RenderCheck(string path){
  var app=new Application(); var w=new MainWindow(); w.login.Visibility=Visibility.Collapsed; w.shell.Visibility=Visibility.Visible; w.current=new Dictionary<string,object>{{"id","demo"},{"title","学术报告与文档整理"},{"model","gpt-5.6-sol"},{"effort","medium"}}; w.UpdateTitle();
  foreach(var t in new[]{"★ 学术报告与文档整理","稳定性研究资料","肾宝项目","文件整理","工作计划"}) w.conversations.Items.Add(new TextBlock{Text=t,Margin=new Thickness(8,12,8,12)});
  w.messages.Children.Clear(); w.AddMessage(new Dictionary<string,object>{{"role","user"},{"content","帮我整理资料，生成总结与汇报大纲。"}}); w.AddMessage(new Dictionary<string,object>{{"role","assistant"},{"content","## 已完成资料整理\n整理结果如下，原始文件未修改。\n\n| 交付项 | 状态 |\n| --- | --- |\n| 总结文档 | 已完成 |\n| 汇报大纲 | 已完成 |\n\n- 保留关键结论与来源\n- 待确认的数据已单独标注\n\n```python\nprint('报告已生成')\n```"}});
  w.filesText.Text="📎 原始资料.docx · 已添加"; w.input.Text="请继续检查引用来源。";
  // The formula check runs first, so a failed formula render throws before any layout or file is
  // produced.
  if(!(RichMessage.MathView(@"\frac{a^2+b^2}{c}\leq 0.001") is Image)) throw new InvalidOperationException("公式渲染失败");
  // The window's font is copied onto root so the off-screen bitmap measures text with the same
  // font. The white background keeps the PNG from rendering transparent.
  TextElement.SetFontFamily(w.root, w.FontFamily); TextElement.SetFontSize(w.root, w.FontSize); w.root.Background=Brushes.White;
  // Measure, Arrange and UpdateLayout are needed because the window is never shown. Without them
  // the ActualHeight values checked below would stay zero.
  w.root.Width=1180; w.root.Height=800; w.root.Measure(new Size(1180,800)); w.root.Arrange(new Rect(0,0,1180,800)); w.root.UpdateLayout();
  var bmp=new System.Windows.Media.Imaging.RenderTargetBitmap(1180,800,96,96,System.Windows.Media.PixelFormats.Pbgra32); bmp.Render(w.root);
  var enc=new System.Windows.Media.Imaging.PngBitmapEncoder(); enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp)); using(var file=File.Create(path)) enc.Save(file);
  // The limits are in device-independent pixels: the message area must reach 100 and the input box
  // 40 after arrangement at 1180×800.
  if(w.messageScroll.ActualHeight<100||w.input.ActualHeight<40) throw new InvalidOperationException("布局检查失败");
  app.Shutdown(); return 0;
 }
 /// <summary>
 /// Starts from a fixed header and appends each of two embedded resources when it exists; a missing
 /// resource is skipped silently. The result is shown modally in a read-only wrapping text box.
 /// </summary>
 void ShowLicenses(){
  var win=PanelWindow("RalvaTor 0.2.0 · 开源许可",out var panel);
  string text="RalvaTor Gateway 0.2.0\r\n"+"原生 Windows 桌面客户端\r\n\r\n";
  foreach(var name in new[]{"LICENSE-XAML-Math.txt","FONT-LICENSES.md"})using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream(name))if(s!=null)using(var r=new StreamReader(s))text+=r.ReadToEnd()+"\r\n\r\n";
  panel.Children.Add(new System.Windows.Controls.TextBox{Text=text,IsReadOnly=true,TextWrapping=TextWrapping.Wrap,BorderThickness=new Thickness(0)});
  win.ShowDialog();
 }

public MainWindow(){
 Title="RalvaTor · 桌面版 0.2.0"; Width=1180; Height=800; MinWidth=800; MinHeight=580; Background=Brushes.White; FontFamily=new FontFamily("Microsoft YaHei UI"); FontSize=14; Theme.Apply(Resources); Content=root;
 // Shell is added before login, so in the shared grid cell the login form draws on top. ShowLogin
 // then sets the starting visibility.
 root.Children.Add(shell); root.Children.Add(login); BuildWorkspace(); BuildLogin(); ShowLogin();
 // Ticks every 1.8 seconds but only calls CheckTask when a task id is set and polling is false.
 taskTimer.Interval=TimeSpan.FromMilliseconds(1800); taskTimer.Tick+=async(s,e)=>{ if(activeTask!=null && !polling) await CheckTask(); };
 // On close, the event stream and any running operation are cancelled before the API client is
 // disposed.
 Closed+=delegate{CancelStream(); if(operation!=null) operation.Cancel(); if(api!=null)api.Dispose();};
}
void BuildLogin(){
 login.Background=Brushes.White; var panel=new Border{Width=430,Padding=new Thickness(34),CornerRadius=new CornerRadius(12),Background=Pale,HorizontalAlignment=System.Windows.HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center}; var stack=new StackPanel(); panel.Child=stack;
 stack.Children.Add(T("RalvaTor Gateway",27,FontWeights.SemiBold));stack.Children.Add(T("使用网站账号登录；客户端不会保存密码。",13,color:Brushes.DimGray,top:6,bottom:22));
 // The server box is editable, so a typed address can replace the two listed ones. The first entry
 // is preselected.
 stack.Children.Add(LabelText("服务器（仅 HTTPS）"));server.Items.Add("https://gateway.example");server.Items.Add("https://203.0.113.68");server.SelectedIndex=0;server.IsEditable=true;stack.Children.Add(server);
 stack.Children.Add(LabelText("账号"));stack.Children.Add(username);stack.Children.Add(LabelText("密码"));stack.Children.Add(password);
 password.KeyDown += async(s,e)=>{if(e.Key==Key.Enter)await DoLogin();};
 var button=Btn("登录",Blue,Brushes.White);button.Margin=new Thickness(0,20,0,8);button.Click+=async(a,b)=>await DoLogin();stack.Children.Add(button);
 loginError.Foreground=Brushes.Firebrick;loginError.TextWrapping=TextWrapping.Wrap;stack.Children.Add(loginError);stack.Children.Add(T("这是原生 Windows 客户端，不需要 OpenAI API Key。",12,color:Brushes.Gray,top:16));
 login.Children.Add(panel);
}
/// <summary>
/// Cancellation comes before the client is disposed and nulled, and the null check lets this run
/// again after a prior logout. Every list, attachment, activity entry and the password are cleared,
/// so the next login starts empty.
/// </summary>
void ShowLogin(){ CancelStream();searchDelay.Stop();viewEpoch++;listEpoch++;taskTimer.Stop();if(operation!=null)operation.Cancel();if(api!=null){api.Dispose();api=null;} activeTask=null;current=null;messages.Children.Clear();conversations.Items.Clear();conversationData.Clear();localFiles.Clear();attachedTransfers.Clear();input.Clear();UpdateFiles();activityItems.Children.Clear();activity.Visibility=Visibility.Collapsed;SetBusy(false);shell.Visibility=Visibility.Collapsed;login.Visibility=Visibility.Visible;password.Clear();}
void ModelChanged(object sender,SelectionChangedEventArgs e){FillModelOptions();}
/// <summary>
/// Effort defaults to the second level when there is one: three levels select index 1, one level
/// selects index 0, and none leaves nothing selected. Speed always starts with the "default" entry,
/// then adds each tier, labelled by name, else id, else empty.
/// </summary>
void FillModelOptions(){effort.Items.Clear();speed.Items.Clear();var item=model.SelectedItem as ComboBoxItem;var m=item==null?null:item.Tag as Dictionary<string,object>;if(m!=null){foreach(var level in Json.A(m,"supportedReasoningEfforts"))effort.Items.Add(new ComboBoxItem{Content=EffortLabel(Convert.ToString(level)),Tag=Convert.ToString(level)});}if(effort.Items.Count>0)effort.SelectedIndex=Math.Min(1,effort.Items.Count-1);speed.Items.Add(new ComboBoxItem{Content="标准",Tag="default"});if(m!=null)foreach(var tier in Json.A(m,"serviceTiers"))speed.Items.Add(new ComboBoxItem{Content=Json.S(tier,"name",Json.S(tier,"id","")),Tag=Json.S(tier,"id","")});speed.SelectedIndex=0;}
}
}
