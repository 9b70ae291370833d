/*
 * Event handlers for the conversation list window: loading, refreshing, searching, sending on
 * Enter, logout, and a context menu for the selected conversation. Guarded and Action attach async
 * click handlers that turn exceptions into status text instead of letting them escape. Each menu
 * action posts to the conversation's endpoint and then reloads the list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObmeTia {
public sealed partial class MainWindow : Window {
async void Window_Loaded(object s, RoutedEventArgs e) { await LoadConversations(); }
/// <summary>
/// The finally block shows the login screen even when the logout request fails.
/// </summary>
async Task Logout() { CancelStream(); try { await api.PostAsync("/api/logout", new Dictionary<string, object>()); } finally { ShowLogin(); } }
async void RefreshConversations_Click(object s, RoutedEventArgs e) {     searchDelay.Stop(); await LoadConversations(); }
async void OpenSelected_Click(object s, RoutedEventArgs e) { if (conversations.SelectedIndex >= 0) await OpenConversation(conversations.SelectedIndex); }
/// <summary>
/// Stop followed by Start restarts the delay, so it only runs out after typing pauses.
/// </summary>
void Search_TextChanged(object s, TextChangedEventArgs e) { searchDelay.Stop(); searchDelay.Start(); }
/// <summary>
/// Handled is set before the await so plain Enter sends without inserting a newline; Shift+Enter is
/// left alone.
/// </summary>
async void Input_KeyDown(object s, KeyEventArgs e) { if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Shift) == 0) { e.Handled = true; await SendMessage(); } }
void Guarded(Button b, Func<Task> action) { b.Click += async delegate { try { await action(); } catch (Exception ex) { Status(ApiClient.DescribeError(ex)); } }; }
/// <summary>
/// The button stays disabled while the action runs; errors go to both the status and a message box.
/// </summary>
void Action(Button b, Func<Task> action) { b.Click += async delegate { b.IsEnabled = false; try { await action(); } catch (Exception ex) { Status(ApiClient.DescribeError(ex)); MessageBox.Show(this, ApiClient.DescribeError(ex), "未能完成", MessageBoxButton.OK, MessageBoxImage.Exclamation); } finally { b.IsEnabled = true; } }; }
void Menu(Button b) {
    // With no selection, or an empty item, no menu is shown.
    var c = Json.D(conversations.SelectedItem); if (c == null || c.Count == 0) return;
    var id = Json.S(c, "id", "");
    var m = new ContextMenu();
    AddMenu(m,"打开", async delegate { await OpenConversation(conversations.SelectedIndex); });
    AddMenu(m,"重命名", async delegate {
        var title = Prompt("重命名", "对话名称", Json.S(c,"title",""));
        if (title != null) { await api.PostAsync("/api/conversations/" + id + "/rename", new { title = title }); await LoadConversations(); }
    });
    // The label and the new value both come from the snapshot taken when the menu opened.
    AddMenu(m,Json.B(c, "favorite") ? "取消收藏" : "收藏", async delegate {
        await api.PostAsync("/api/conversations/" + id + "/manage", new { favorite = !Json.B(c, "favorite") });
        await LoadConversations();
    });
    AddMenu(m,"标签", async delegate {
        var tags = Prompt("标签", "多个标签用逗号分隔", Json.S(c, "tags", ""));
        // Splits on ASCII and full-width commas and drops empties, so "a,，b" sends ["a","b"].
        if (tags != null) { await api.PostAsync("/api/conversations/" + id + "/manage", new { tags = tags.Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries) }); await LoadConversations(); }
    });
    AddMenu(m,Json.B(c, "archived") ? "恢复" : "归档", async delegate {
        await api.PostAsync("/api/conversations/" + id + "/manage", new { archived = !Json.B(c, "archived") });
        await LoadConversations();
    });
    AddMenu(m,"导出 Markdown", () => DownloadNamed("/api/conversations/" + id + "/export", Json.S(c, "title", "") + ".md"));
    m.PlacementTarget = b; m.IsOpen = true;
}
}
}
