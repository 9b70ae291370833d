using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace ObmeTia;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Prompts for a new name prefilled with the current one; a null result means the prompt was
    /// cancelled, so nothing is posted. After posting to the entry's URL plus "/rename", the
    /// messages are reloaded so the new name shows.
    /// </summary>
    async Task RenameFile(Dictionary<string,object> f, string url)
    {
        var name = Prompt("文件重命名", "新文件名", Json.S(f, "name", ""));
        if (name == null) return;
        await api.PostAsync(url + "/rename", new { name });
        await ReloadMessages();
    }

    async Task DownloadArtifact(Dictionary<string,object> f)
    {
        // The suggested file name comes from the entry's "name" field, or "download" if it has
        // none; SafeName is applied before it reaches the dialog.
        var dialog = new SaveFileDialog { FileName = SafeName(Json.S(f, "name", "download")), Title = "保存文件", OverwritePrompt = true };
        if (dialog.ShowDialog(this) != true) return;
        // The client is copied to a local so that the download keeps using the same client even if
        // the api field changes while it runs.
        var client = api;
        var cancel = new CancellationTokenSource();
        var window = PanelWindow("下载文件", out StackPanel panel);
        window.Height = 280;
        var label = T("正在下载：" + Json.S(f, "name", ""), 14, FontWeights.Normal);
        panel.Children.Add(label);
        var bar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 8, Margin = new Thickness(0, 12, 0, 12) };
        panel.Children.Add(bar);
        panel.Children.Add(ActionButton("取消下载", () => { cancel.Cancel(); return Task.FromResult(0); }));
        // Closing the progress window cancels the download as well. The handler is kept in a
        // variable so it can be detached later.
        EventHandler closed = (sender, e) => cancel.Cancel();
        window.Closed += closed;
        window.Show();
        try
        {
            try
            {
                // The URL is read from "url", falling back to "downloadUrl". The "sha256" field is
                // passed as an empty string when absent. Progress is created on the UI thread, so
                // its callback can update the bar and label directly.
                await client.DownloadAsync(Json.S(f, "url", Json.S(f, "downloadUrl", "")), dialog.FileName, new Progress<int>(p => { bar.Value = p; label.Text = "下载 " + p + "% · " + Json.S(f, "name", ""); }), cancel.Token, Json.S(f, "sha256", ""));
                label.Text = "已保存：" + dialog.FileName;
            }
            catch (OperationCanceledException) { label.Text = "下载已取消，原文件未改动。"; }
            catch (Exception error) { label.Text = ApiClient.DescribeError(error); }
        }
        finally
        {
            // Detaching first matters: closing the window later would otherwise call Cancel on a
            // disposed token source, which throws.
            window.Closed -= closed;
            cancel.Dispose();
            // Index 2 is the cancel button, after the label at 0 and the bar at 1. The window
            // stays open showing the final status text.
            panel.Children.RemoveAt(2);
        }
    }

    /// <summary>
    /// The account is fetched before the window is built, because its isAdmin flag decides whether
    /// the compatibility check, account management and audit log buttons are added.
    /// </summary>
    async Task Account()
    {
        var me = await api.GetAsync("/api/me");
        var window = PanelWindow("账户与服务", out StackPanel panel);
        panel.Children.Add(T(Json.S(me, "username", "") + (Json.B(me, "isAdmin") ? " · 管理员" : " · 普通账号"), 22, FontWeights.SemiBold));
        panel.Children.Add(ActionButton("修改自己的密码", async () =>
        {
            // The returned array holds the current password at index 0 and the new one at index 1.
            var passwords = PasswordDialog("修改密码", true);
            if (passwords == null) return;
            await api.PostAsync("/api/me/password", new { currentPassword = passwords[0], newPassword = passwords[1] });
            // After the change, the stream is stopped and this window closed before the login
            // screen is shown.
            CancelStream();
            window.Close();
            ShowLogin();
        }));
        panel.Children.Add(ActionButton("服务连接与剩余额度", ProviderStatusPanel));
        if (Json.B(me, "isAdmin")) panel.Children.Add(ActionButton("检查接口兼容性", CompatibilityCheck));
        panel.Children.Add(ActionButton("唤醒日本客户端", async () =>
        {
            if (MessageBox.Show(window, "检查客户端并在需要时唤醒？", "唤醒", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
            ShowData("唤醒状态", await api.PostAsync("/api/desktop/wake", new { }));
        }));
        if (Json.B(me, "isAdmin"))
        {
            panel.Children.Add(ActionButton("账号管理", AdminUsers));
            panel.Children.Add(ActionButton("操作日志", AuditLog));
        }
        panel.Children.Add(ActionButton("检查客户端更新", CheckUpdate));
        panel.Children.Add(ActionButton("关于与开源许可", () => { ShowLicenses(); return Task.FromResult(0); }));
        window.ShowDialog();
    }

    async Task ProviderStatusPanel()
    {
        var status = await api.GetAsync("/api/provider-status");
        var window = PanelWindow("服务与剩余额度", out StackPanel panel);
        panel.Children.Add(T("套餐：" + Json.S(status, "planType", ""), 18, FontWeights.SemiBold));
        foreach (object item in Json.A(status, "limits"))
        {
            var limit = Json.D(item);
            // Minutes are divided by 60d to give hours as a decimal, so 90 shows as 1.5 and 300 as
            // 5. Missing fields read as 0.
            panel.Children.Add(T(Json.L(limit, "windowDurationMins", 0L) / 60d + " 小时窗口 · 剩余 " + Json.L(limit, "remainingPercent", 0L) + "%", 16, FontWeights.Normal));
        }
        // When the limits array is empty, the loop adds nothing, so this placeholder line is shown
        // instead.
        if (Json.A(status, "limits").Length == 0) panel.Children.Add(T("暂未返回额度信息", 16, FontWeights.Normal));
        window.ShowDialog();
    }

    async Task CompatibilityCheck()
    {
        ShowData("兼容性检查", await api.PostAsync("/api/compatibility/check", new { }));
    }

    async Task AuditLog()
    {
        ShowData("操作日志", await api.GetAsync("/api/admin/audit"));
    }

    async Task CreateAccount(Window window)
    {
        var name = Prompt("创建账号", "账号名称", "");
        // An empty or whitespace-only name stops account creation before the password dialog
        // opens.
        if (string.IsNullOrWhiteSpace(name)) return;
        var passwords = PasswordDialog("设置初始密码", false);
        if (passwords == null) return;
        // Only index 1 of the dialog result is used as the initial password, and new accounts are
        // always created without admin rights.
        await api.PostAsync("/api/admin/users", new { username = name, password = passwords[1], isAdmin = false });
        // The passed window is closed and AdminUsers is run again, so the list is rebuilt with the
        // new account.
        window.Close();
        await AdminUsers();
    }
}
