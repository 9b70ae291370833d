/*
 * Drives sign-in and wires the window's buttons, keys, timer and list events to async work.
 * DoLogin checks the server address, replaces the API client, posts the credentials and then loads
 * capabilities, conversations and any task to resume, in that order. The loggingIn flag and the
 * login control's enabled state are shared across calls to keep logins from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WpfMath;
using System.Windows.Input;

namespace ObmeTia
{
    public sealed partial class MainWindow : Window
    {
        private async System.Threading.Tasks.Task DoLogin()
        {
            // Both Enter and the button call this method, so the flag makes a second call during
            // an attempt do nothing.
            if (!loggingIn) {
                loggingIn = true;
                login.IsEnabled = false;
                loginError.Text = "正在登录…";
                try
                {
                    // The address is parsed before the old client is disposed, so a bad address
                    // leaves the current client in place.
                    Uri origin = UriSafety.ParseOrigin(server.Text);
                    if (api != null) { api.Dispose(); }
                    api = new ApiClient(origin);
                    var body = new Dictionary<string, object>();
                    body.Add("username", username.Text.Trim());
                    body.Add("password", password.Password);
                    await api.PostAsync("/api/login", body);
                    // The password is cleared on success and on failure, so it does not stay in
                    // the box after either outcome.
                    password.Clear();
                    login.Visibility = Visibility.Collapsed;
                    shell.Visibility = Visibility.Visible;
                    // These run in order after the panels switch. An exception from any of them
                    // falls into the catch and returns to the login screen.
                    await LoadCapabilities();
                    await LoadConversations();
                    await ResumeAnyTask();
                    loginError.Text = "";
                }
                catch (Exception ex)
                {
                    ShowLogin();
                    loginError.Text = ApiClient.DescribeError(ex);
                    password.Clear();
                }
                finally
                {
                    // Runs on every path, so a later attempt can start even after an error.
                    loggingIn = false;
                    login.IsEnabled = true;
                }
            }

        }

        private async System.Threading.Tasks.Task LoadCapabilities()
        {
            // Errors stay inside this method and only set a status line, so login still goes on
            // without model data.
            try
            {
                Dictionary<string, object> caps = await api.GetAsync("/api/capabilities");
                model.Items.Clear();
                foreach (object m in Json.A(caps, "models"))
                {
                    Dictionary<string, object> r = Json.D(m);
                    var item = new ComboBoxItem();
                    // The label is displayName, then id, then an empty string.
                    item.Content = Json.S(r, "displayName", Json.S(r, "id", ""));
                    // The whole model record rides on the item for later reads.
                    item.Tag = r;
                    model.Items.Add(item);
                }
                if (model.Items.Count > 0) { model.SelectedIndex = 0; }
                // Removing the handler before adding it keeps repeat logins from attaching it
                // twice.
                model.SelectionChanged -= ModelChanged;
                model.SelectionChanged += ModelChanged;
                FillModelOptions();
            }
            catch (Exception ex)
            {
                Status("模型能力读取失败：" + ex.Message);
            }

        }

        private async void PollTimer_Tick(object sender, EventArgs e)
        {
            await CheckTask();
        }

        private async void InputKey(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) { await DoLogin(); }
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            await DoLogin();
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await LoadConversations();
        }

        private async void Conversations_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection gives -1, which opens nothing.
            if (conversations.SelectedIndex < 0) { return; }
            await OpenConversation(conversations.SelectedIndex);
        }

        private async void Logout_Click(object sender, RoutedEventArgs e)
        {
            // Logout errors are ignored, so the login screen always returns.
            try { await api.PostAsync("/api/logout", new Dictionary<string, object>()); } catch {}
            ShowLogin();
        }

        private async void SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            await SaveSettings();
        }

        private async void Stop_Click(object sender, RoutedEventArgs e)
        {
            await StopTask();
        }

        private async void PickTransfer_Click(object sender, RoutedEventArgs e)
        {
            await PickTransfer();
        }

        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            await SendMessage();
        }

    }
}
