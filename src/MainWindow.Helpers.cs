/*
 * Helpers for the window's partial class: factories for text blocks, buttons and owned modal
 * windows, formatting of sizes, dates and task states, and the syncing of the model, effort and
 * speed combo boxes with the open conversation. Combo box items carry their value in Tag: a model
 * item holds the model's dictionary with "id", while effort and speed items hold plain strings.
 * The shared progress bar, status line and activity list are updated both from upload progress and
 * from task objects. Theme registers implicit styles for text, password and combo boxes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace ObmeTia
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// The weight defaults to Normal; the foreground is set only when a color is given, so
        /// otherwise it inherits. Margins are given left, top, right, bottom.
        /// </summary>
        TextBlock T(string text, double size, FontWeight? weight = null, Brush color = null, double left = 0, double top = 0, double right = 0, double bottom = 0)
        {
            var block = new TextBlock { Text = text, FontSize = size, FontWeight = weight ?? FontWeights.Normal, Margin = new Thickness(left, top, right, bottom) };
            if (color != null) block.Foreground = color;
            return block;
        }

        TextBlock LabelText(string text) => T(text, 13, FontWeights.SemiBold, Brushes.DimGray, 0, 12, 0, 4);

        Button Btn(string text, Brush background, Brush foreground) => new Button { Content = text, Background = background, Foreground = foreground, Padding = new Thickness(14, 7, 14, 7), BorderThickness = new Thickness(0) };

        /// <summary>
        /// Starts from ActionButton's button for the action and only shrinks its font, padding and
        /// margin.
        /// </summary>
        Button Mini(string text, Func<Task> action)
        {
            var button = ActionButton(text, action);
            button.FontSize = 12;
            button.Padding = new Thickness(8, 3, 8, 3);
            button.Margin = new Thickness(0, 6, 6, 0);
            return button;
        }

        /// <summary>An owned window around a scrolling panel; callers fill the panel and show it.</summary>
        Window PanelWindow(string title, out StackPanel panel)
        {
            panel = new StackPanel { Margin = new Thickness(22) };
            // Returned unshown; Owner keeps it centred on and above the main window.
            return new Window { Owner = this, Title = title, Width = 560, Height = 600, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
        }

        void Status(string text) => status.Text = text;

        void Alert(string text) => MessageBox.Show(this, text, Title, MessageBoxButton.OK, MessageBoxImage.Warning);

        void ShowData(string title, Dictionary<string, object> data)
        {
            var window = PanelWindow(title, out var panel);
            // Strings are shown as they are and any other value as its JSON text, e.g. 5 shows 5
            // and an array shows ["a"]. ShowDialog blocks until the window closes.
            foreach (var pair in data) panel.Children.Add(new TextBlock { Text = pair.Key + "：" + (pair.Value as string ?? new JavaScriptSerializer().Serialize(pair.Value)), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
            window.ShowDialog();
        }

        /// <summary>
        /// Gives {first, password}, or null when cancelled. The first field is asked only when
        /// withFirst: the current password when changing one's own, else the new account's name.
        /// </summary>
        string[] PasswordDialog(string title, bool withFirst)
        {
            var window = new Window { Owner = this, Title = title, Width = 420, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
            var box = new StackPanel { Margin = new Thickness(22) };
            window.Content = box;
            // Whether the title contains "密码" picks the label, the box and the returned first
            // value. When withFirst is false, the first element comes from a box never shown, so
            // it is empty.
            bool own = title.Contains("密码");
            var name = new TextBox();
            var old = new PasswordBox();
            var password = new PasswordBox();
            if (withFirst)
            {
                box.Children.Add(LabelText(own ? "当前密码" : "账号名称"));
                box.Children.Add(own ? (UIElement)old : name);
            }
            box.Children.Add(LabelText("新密码"));
            box.Children.Add(password);
            var ok = Btn("确定", Blue, Brushes.White);
            ok.Margin = new Thickness(0, 16, 0, 0);
            // Setting DialogResult closes the window; closing it any other way leaves the result
            // unset, and the method returns null.
            ok.Click += (s, e) => window.DialogResult = true;
            box.Children.Add(ok);
            // The account name is trimmed; the passwords are returned exactly as typed.
            return window.ShowDialog() == true ? new[] { own ? old.Password : name.Text.Trim(), password.Password } : null;
        }

        /// <summary>The chosen path, or "" when cancelled.</summary>
        string SaveDialog(string name)
        {
            // The suggested name is cleaned first so it holds no character that is invalid in a
            // file name.
            var dialog = new SaveFileDialog { FileName = SafeName(name) };
            return dialog.ShowDialog(this) == true ? dialog.FileName : "";
        }

        static string SafeName(string name)
        {
            // E.g. "a/b:c.txt" becomes "a_b_c.txt" on Windows.
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name;
        }

        static string SizeText(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double value = bytes;
            int unit = 0;
            // Divides by 1024 until under 1024 or at TB: 1023 gives "1023 B", 1536 gives "1.5 KB",
            // 1048576 gives "1 MB", since "0.#" drops a zero decimal, and 1500000 gives "1.4 MB".
            for (; value >= 1024 && unit < units.Length - 1; unit++) value /= 1024;
            return value.ToString(unit == 0 ? "0" : "0.#") + " " + units[unit];
        }

        /// <summary>Unix seconds as local time.</summary>
        static string DateFromEpoch(long seconds) => DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime.ToString("yyyy-MM-dd HH:mm");

        static string TaskLabel(string status)
        {
            // Unknown states are shown as the gateway sent them.
            switch (status) { case "queued": return "排队中"; case "running": return "运行中"; case "completed": return "已完成"; case "cancelled": return "已取消"; case "failed": return "失败"; default: return status; }
        }

        /// <summary>
        /// Nothing selected, or a Tag without "id", gives "".
        /// </summary>
        string SelectedModel() => Json.S((model.SelectedItem as ComboBoxItem)?.Tag, "id", "");

        /// <summary>
        /// Convert.ToString of a null Tag gives "", so no selection reads as an empty value.
        /// </summary>
        static string SelectedTag(ComboBox box) => Convert.ToString((box.SelectedItem as ComboBoxItem)?.Tag);

        static void SelectTag(ComboBox box, string value)
        {
            // With no match the selection is left as it was, so a value the list lacks keeps the
            // previous choice.
            var item = box.Items.OfType<ComboBoxItem>().FirstOrDefault(x => Convert.ToString(x.Tag) == value);
            if (item != null) box.SelectedItem = item;
        }

        /// <summary>The open conversation's model, effort and speed into the three combo boxes.</summary>
        void ApplyConversationSettings()
        {
            if (current == null) return;
            // Model items are matched by the "id" inside their Tag rather than by the Tag itself.
            var item = model.Items.OfType<ComboBoxItem>().FirstOrDefault(x => Json.S(x.Tag, "id", "") == Json.S(current, "model", ""));
            if (item != null) model.SelectedItem = item;
            SelectTag(effort, Json.S(current, "effort", ""));
            SelectTag(speed, Json.S(current, "speed", ""));
        }

        void SetBusy(bool busy)
        {
            progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            // The value is reset only when hiding, so the next run starts from zero.
            if (!busy) progress.Value = 0;
            // Send and stop swap, so only one of them is visible at a time.
            send.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
            stop.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>The pending local files and transfer files under the input.</summary>
        void UpdateFiles()
        {
            // A transfer is shown by its name, or by its id when it has none.
            var names = localFiles.Select(Path.GetFileName).Concat(attachedTransfers.Select(t => Json.S(t, "name", Json.S(t, "id", "")))).ToArray();
            filesText.Text = names.Length == 0 ? "" : "📎 " + string.Join(" · ", names);
        }

        /// <summary>
        /// Overall percent across the files: each finished file counts 100, plus the current file's
        /// percent, divided by the count. E.g. 1 of 4 done with the current file at 50 gives (100 +
        /// 50) / 4 = 37. Math.Max avoids dividing by zero when total is 0.
        /// </summary>
        void UploadProgress(int done, int total, int percent) => progress.Value = (done * 100 + percent) / Math.Max(1, total);

        void RenderTask(Dictionary<string, object> task)
        {
            int percent = Json.I(task, "progress");
            Status(TaskLabel(Json.S(task, "status", "")) + " · " + percent + "%");
            progress.Visibility = Visibility.Visible;
            progress.Value = percent;
            // The list is rebuilt from the task's full activity each time rather than appended to,
            // and it is hidden when empty.
            activityItems.Children.Clear();
            foreach (var line in Json.A(task, "activity")) activityItems.Children.Add(new TextBlock { Text = Convert.ToString(line), TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray });
            activity.Visibility = activityItems.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Several local files; one already pending is not added twice.</summary>
        void PickFiles()
        {
            var dialog = new OpenFileDialog { Multiselect = true };
            if (dialog.ShowDialog(this) != true) return;
            // Paths are compared as exact strings.
            foreach (var path in dialog.FileNames) if (!localFiles.Contains(path)) localFiles.Add(path);
            UpdateFiles();
        }

        /// <summary>
        /// Qualified because this method's own name would otherwise hide the control type.
        /// </summary>
        UIElement Separator() => new System.Windows.Controls.Separator { Margin = new Thickness(0, 8, 0, 0) };

        static Brush Brush(string hex) => (Brush)new BrushConverter().ConvertFromString(hex);
    }

    /// <summary>The window's plain implicit styles.</summary>
    static class Theme
    {
        public static void Apply(ResourceDictionary resources)
        {
            // One style per type, since a Style's target type is fixed when it is made.
            foreach (var type in new[] { typeof(TextBox), typeof(PasswordBox), typeof(ComboBox) })
            {
                var style = new Style(type);
                style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 6, 8, 6)));
                style.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(214, 218, 226))));
                // Keying the style by its type makes it the implicit style for every control of
                // that type in scope that sets no style of its own.
                resources[type] = style;
            }
        }
    }
}
