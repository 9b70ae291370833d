/*
 * Builds modal panels for account administration, file version history and external sharing, and
 * loads image previews into the message list. Each panel fetches JSON from the api, adds a label
 * and action buttons per entry through PanelWindow, T and ActionButton, then blocks in ShowDialog.
 * Account changes that alter the list close the window and call AdminUsers again, so the panel is
 * rebuilt from fresh data. Previews remember the client and view epoch before downloading, so a
 * result that arrives after either changes is dropped.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace ObmeTia
{
    public sealed partial class MainWindow : Window
    {
        async Task AdminUsers()
        {
            Dictionary<string, object> u = await api.GetAsync("/api/admin/users");
            Window w = PanelWindow("账号管理", out StackPanel content);
            content.Children.Add(ActionButton("创建账号", async () =>
            {
                // A null result means the dialog was cancelled and nothing is sent; otherwise d[0]
                // is the username and d[1] the password.
                string[] d = PasswordDialog("创建账号", true);
                if (d != null)
                {
                    await api.PostAsync("/api/admin/users", new { username = d[0], password = d[1], disabled = false, isAdmin = false });
                    // Closing first ends the current ShowDialog, and the recursive call then
                    // reopens the panel with the new account listed.
                    w.Close();
                    await AdminUsers();
                }
            }));
            foreach (object item in Json.A(u, "users"))
            {
                Dictionary<string, object> m = Json.D(item);
                content.Children.Add(T(Json.S(m, "username", "") + (Json.B(m, "is_admin") ? " · 管理员" : " · 普通账号") + (Json.B(m, "disabled") ? " · 已停用" : ""), 16, FontWeights.SemiBold));
                content.Children.Add(ActionButton("重置密码", async () =>
                {
                    string[] d = PasswordDialog("重置 " + Json.S(m, "username", "") + " 的密码", false);
                    // Only d[1] is sent, and the window stays open because a password reset
                    // changes nothing shown in the list.
                    if (d != null) await api.PostAsync("/api/admin/users/" + Json.L(m, "id", 0) + "/password", new { password = d[1] });
                }));
                // Accounts flagged is_current get no toggle, so the signed-in account cannot be
                // disabled from this panel.
                if (!Json.B(m, "is_current")) content.Children.Add(ActionButton(Json.B(m, "disabled") ? "启用" : "停用", async () =>
                {
                    if (MessageBox.Show(w, "确认修改该账号的启用状态？", "账号管理", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                    {
                        // Sends the inverse of the state captured when the panel was built, e.g.
                        // disabled false is posted as disabled true.
                        await api.PostAsync("/api/admin/users/" + Json.L(m, "id", 0) + "/disabled", new { disabled = !Json.B(m, "disabled") });
                        w.Close();
                        await AdminUsers();
                    }
                }));
            }
            w.ShowDialog();
        }

        async Task OpenLibrary()
        {
            await LoadFileLibrary("private");
        }

        async Task ArtifactVersions(string url)
        {
            Dictionary<string, object> v = await api.GetAsync(url + "/versions");
            Window w = PanelWindow("文件版本历史", out StackPanel content);
            foreach (object item in Json.A(v, "versions"))
            {
                Dictionary<string, object> f = Json.D(item);
                content.Children.Add(T(Json.S(f, "name", "") + " · 版本 " + Json.L(f, "version", 0), 16, FontWeights.SemiBold));
                content.Children.Add(ActionButton("下载此版本", () => DownloadNamed(Json.S(f, "url", ""), Json.S(f, "name", ""))));
            }
            // Each version adds two children, so the count is zero only when the versions array
            // was empty.
            if (content.Children.Count == 0) content.Children.Add(T("暂无历史版本", 15, FontWeights.Normal));
            w.ShowDialog();
        }

        async Task ShareFile(string id)
        {
            Dictionary<string, object> r = await api.PostAsync("/api/transfers/" + id + "/share", new { days = 7 });
            Dictionary<string, object> f = Json.D(r["file"]);
            // The share link is checked against api.Origin through UriSafety.SameOrigin before it
            // is shown or copied.
            string url = UriSafety.SameOrigin(api.Origin, Json.S(f, "shareUrl", "")).AbsoluteUri;
            Window w = PanelWindow("外部分享 · 7天有效", out StackPanel content);
            w.Height = 260;
            content.Children.Add(new TextBox { Text = url, IsReadOnly = true, TextWrapping = TextWrapping.Wrap });
            // Copying is synchronous, so a completed task satisfies ActionButton's Task-returning
            // delegate.
            content.Children.Add(ActionButton("复制链接", () => { Clipboard.SetText(url); return Task.FromResult(0); }));
            content.Children.Add(ActionButton("撤销链接", async () =>
            {
                await api.PostAsync("/api/transfers/" + id + "/share", new { revoked = true });
                w.Close();
            }));
            w.ShowDialog();
        }

        async void ShowImagePreview(Dictionary<string, object> file)
        {
            string url = Json.S(file, "thumbnailUrl", "");
            // Without a thumbnail, only names ending in .png, .jpg, .jpeg or .gif fall back to
            // previewUrl and then url; "a.JPG" lowercases to ".jpg" and qualifies, while "a.pdf"
            // leaves url empty.
            if (string.IsNullOrEmpty(url) && new[] { ".png", ".jpg", ".jpeg", ".gif" }.Contains(Path.GetExtension(Json.S(file, "name", "")).ToLowerInvariant()))
                url = Json.S(file, "previewUrl", Json.S(file, "url", ""));
            if (string.IsNullOrEmpty(url)) return;
            Image image = new Image { MaxHeight = 280, MaxWidth = 600, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(8) };
            // The image is added before downloading so it keeps its place in the message list.
            messages.Children.Add(image);
            ApiClient client = api;
            int epoch = viewEpoch;
            // Any failure while downloading or decoding collapses the placeholder instead of
            // showing a broken image.
            try
            {
                byte[] content = await client.ReadPreviewAsync(url, CancellationToken.None);
                if (client != api || epoch != viewEpoch) return;
                using (var stream = new MemoryStream(content))
                {
                    BitmapImage source = new BitmapImage();
                    source.BeginInit();
                    // OnLoad decodes everything during EndInit, so the MemoryStream can be
                    // disposed when the using block ends.
                    source.CacheOption = BitmapCacheOption.OnLoad;
                    source.DecodePixelWidth = 800;
                    source.StreamSource = stream;
                    source.EndInit();
                    source.Freeze();
                    image.Source = source;
                }
            }
            catch { image.Visibility = Visibility.Collapsed; }
        }
    }
}
