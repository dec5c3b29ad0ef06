/*
 * Builds the app's themed WPF controls and modal windows, and watches for the shell desktop taking
 * the foreground. The factory methods share static brushes, so buttons, inputs and text draw in
 * one palette. Dialog creates the windows and picks their owner; the message window and the folder
 * picker are built on it and hand back their outcome through the window's Tag once ShowDialog
 * returns. The folder picker keeps its mutable state in a FolderPickerState, lists directories off
 * the UI thread and drops stale results by a generation counter. DesktopVisibilityGuard polls the
 * foreground window on a timer and asks the DesktopApp to recover its modules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Norvetra
{
    public static class UI
    {
        /// <summary>
        /// Controls hold these brush instances directly, so assigning a new brush to a field only
        /// affects controls created after that.
        /// </summary>
        public static SolidColorBrush ControlSurface = new SolidColorBrush(Color.FromRgb(238, 243, 239));
        public static Brush Ink = new SolidColorBrush(Color.FromRgb(40, 55, 46)), Muted = new SolidColorBrush(Color.FromRgb(48, 63, 53)), Accent = new SolidColorBrush(Color.FromRgb(61, 105, 79));
        public static void UpdateContrast(double opacity) => TextBacking.Color = Colors.Transparent;
        /// <summary>
        /// Font size is clamped to at least 11, so Text("x", 9) renders at 11 while 16 stays 16.
        /// </summary>
        public static TextBlock Text(string t, double size = 13) => new TextBlock { Text = t, FontSize = Math.Max(11, size), Foreground = Ink, Margin = new Thickness(3), TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// The replacement window is built first; when show is false it is closed at once and
        /// current stays open.
        /// </summary>
        internal static void ReplaceDialog(Window current, Func<Window> create, bool show)
        {
            Window next = create();
            if(!show) { next.Close(); return; }
            // If the new window is owned by current, ownership moves up to current's owner before
            // current closes, because closing an owner also closes its owned windows; with no
            // owner left, it centers on screen.
            if(next.Owner == current) { next.Owner = current.Owner; next.WindowStartupLocation = next.Owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner; }
            current.Close(); next.Show();
        }
        public static Button Button(string text, Action action)
        {
            var b = new Button { Content = text, Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(2), Background = ControlSurface, Foreground = Ink, BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand };
            // Single-glyph labels are swapped for drawn icons, with both arrow glyphs mapping to
            // "up". An automation name is set because the content is no longer readable text.
            if (text == "×" || text == "⌄" || text == "⌃" || text == "⚙" || text == "⋯" || text == "↑") { b.Content = WidgetIcons.Make(text == "×" ? "close" : text == "⌄" ? "down" : text == "⌃" || text == "↑" ? "up" : text == "⚙" ? "settings" : "more", 16); System.Windows.Automation.AutomationProperties.SetName(b, text == "×" ? "关闭或移除" : text == "⚙" ? "设置" : "更多操作"); }
            // The default focus rectangle is removed, and a 1-pixel border shows keyboard focus
            // instead.
            b.FocusVisualStyle = null; b.GotKeyboardFocus += (o,e) => b.BorderThickness = new Thickness(1); b.LostKeyboardFocus += (o,e) => b.BorderThickness = new Thickness(0);
            b.Click += (s, e) => action();
            return b;
        }
        public static TextBox Input(string value = "") => new TextBox { Text = value, Background = ControlSurface, Foreground = Ink,
            CaretBrush = Accent, Margin = new Thickness(3), Padding = new Thickness(7), BorderBrush = new SolidColorBrush(Color.FromRgb(198, 214, 202)) };
        public static SolidColorBrush TextBacking = new SolidColorBrush(Colors.Transparent);
        /// <summary>
        /// Goes through Message with its defaults, so it blocks until the user closes the window.
        /// </summary>
        public static void Notify(string text) { Message(text); }

        public static Window Dialog(string title, double width = 430)
        {
            // Width is clamped between 280 and the work-area width minus 24; requesting 650 on a
            // 600-wide work area gives 576, and Max is applied last, so 280 wins on a very narrow
            // screen.
            var w = new DesignedWindow { Title = title, Width = Math.Max(280, Math.Min(width, SystemParameters.WorkArea.Width - 24)), WindowStartupLocation = WindowStartupLocation.CenterScreen };
            if (System.Windows.Application.Current != null)
            {
                // Ownership goes to the last window in the application's list that is both active
                // and visible, so the dialog centers over it.
                var owner = System.Windows.Application.Current.Windows.Cast<Window>().LastOrDefault(x => x.IsActive && x.IsVisible);
                if (owner != null) { w.Owner = owner; w.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
            }
            // Windows with the listed titles are anchored to the first TasksPanel and placed
            // manually. They are owned by that panel only when the app is not isolated and the
            // panel has loaded.
            if (System.Windows.Application.Current is DesktopApp dashboard && (title == "计算器" || title == "路线与天气" || title == "天气" || title == "AI辅助" || title == "添加工作文件"))
            {
                w.AnchorPanel = dashboard.Panels.OfType<TasksPanel>().FirstOrDefault();
                w.WindowStartupLocation = WindowStartupLocation.Manual;
                if(!dashboard.IsIsolated && w.AnchorPanel != null && w.AnchorPanel.IsLoaded) w.Owner = w.AnchorPanel;
            }
            return w;
        }
        /// <summary>
        /// The "primary" Tag marks the accent button apart from ones made by Button.
        /// </summary>
        public static Button Primary(string title, Action action) { var b = Button(title, action); b.Background = Accent; b.Foreground = Brushes.White; b.Tag = "primary"; return b; }
        public static Window CreateMessageWindow(string text, string title, MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.Information)
        {
            var win = Dialog(title, 480);
            // Tag is preset to the dismiss result (No for YesNo, Cancel otherwise), so closing
            // from the title bar still yields a value. Each button overwrites Tag before closing.
            win.Tag = (buttons == MessageBoxButton.YesNo ? MessageBoxResult.No : MessageBoxResult.Cancel);
            var root = new StackPanel { Margin = new Thickness(22, 12, 22, 22) };
            win.Content = root;
            // The caption depends only on whether the icon is Exclamation or Error; every other
            // icon gets the second caption.
            root.Children.Add(Text(icon == MessageBoxImage.Exclamation || icon == MessageBoxImage.Error ? "需要你处理" : "确认操作", 12)); ((TextBlock)root.Children[0]).Foreground = Muted;
            var body = Text(text, 13); body.Margin = new Thickness(3, 8, 3, 20); root.Children.Add(new ScrollViewer{ Content = body, MaxHeight = 350, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            Action<MessageBoxResult> finish = value => { win.Tag = value; win.Close(); };
            // For OK only the confirm button is shown. YesNoCancel gets two buttons, mapped to
            // Cancel and Yes.
            if (buttons == MessageBoxButton.OKCancel || buttons == MessageBoxButton.YesNo || buttons == MessageBoxButton.YesNoCancel) actions.Children.Add(Button(buttons == MessageBoxButton.YesNo ? "取消" : "取消", () => finish(buttons == MessageBoxButton.YesNo ? MessageBoxResult.No : MessageBoxResult.Cancel)));
            string confirm = buttons == MessageBoxButton.YesNo || buttons == MessageBoxButton.YesNoCancel ? "确认" : "知道了";
            actions.Children.Add(Primary(confirm, () => finish(buttons==MessageBoxButton.YesNo || buttons == MessageBoxButton.YesNoCancel ? MessageBoxResult.Yes : MessageBoxResult.OK)));
            root.Children.Add(actions);
            return win;
        }
        /// <summary>
        /// Without a running Application, it falls back to the system MessageBox. Otherwise it
        /// blocks on ShowDialog and returns the result the window left in Tag.
        /// </summary>
        public static MessageBoxResult Message(string text, string title = "由我", MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.Information)
        {
            if (System.Windows.Application.Current == null) return System.Windows.MessageBox.Show(text, title, buttons, icon);
            var win = CreateMessageWindow(text, title, buttons, icon);
            win.ShowDialog(); return (MessageBoxResult)win.Tag;
        }
        /// <summary>
        /// Walks up from initial to the nearest existing folder, so "C:\a\b\missing.txt" yields
        /// "C:\a\b" when that exists. Invalid paths throw inside the try and are ignored, leading
        /// to the Documents folder, or the user profile if Documents does not exist.
        /// </summary>
        static string FolderStart(string initial)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(initial))
                {
                    var path = System.IO.Path.GetFullPath(initial);
                    while (!System.IO.Directory.Exists(path)) { var parent = System.IO.Directory.GetParent(path); if (parent == null) break; path = parent.FullName; }
                    if (System.IO.Directory.Exists(path)) return path;
                }
            }
            catch { }
            var documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            return System.IO.Directory.Exists(documents) ? documents : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }
        public static Window CreateFolderPicker(string title, string initial = null)
        {
            var win = Dialog(title, 650);
            // The state lives in Tag so PickFolder can read Result after the window closes.
            var state = new FolderPickerState(); win.Tag = state;
            var root = new StackPanel { Margin = new Thickness(20, 12, 20, 20) };
            win.Content = root;
            root.Children.Add(Text("选择保存位置", 16));
            root.Children.Add(Text("双击进入文件夹；也可粘贴完整路径。", 11));
            var locationBar = new Grid { Margin = new Thickness(0, 8, 0, 8) };
            locationBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
            locationBar.ColumnDefinitions.Add(new ColumnDefinition());
            locationBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(54) });
            var up = Button("↑", () => { if (!string.IsNullOrEmpty(state.Current)) { var parent = System.IO.Directory.GetParent(state.Current); if (parent != null) state.Navigate(parent.FullName); } }); up.ToolTip = "上一级"; up.Padding = new Thickness(0);
            locationBar.Children.Add(up);
            state.Address = Input(""); Grid.SetColumn(state.Address, 1); locationBar.Children.Add(state.Address);
            var go = Button("前往", () => state.Navigate(state.Address.Text)); go.Padding = new Thickness(0); Grid.SetColumn(go, 2); locationBar.Children.Add(go);
            root.Children.Add(locationBar);
            var shortcuts = new WrapPanel();
            foreach (var item in new[] { new[]{ "文档", Environment.GetFolderPath(Environment.SpecialFolder.Personal)}, new[]{ "桌面", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)}})
            { string path = item[1]; shortcuts.Children.Add(Button(item[0], () => state.Navigate(path))); }
            foreach (var drive in System.IO.Directory.GetLogicalDrives())
            { string drivePath = drive; shortcuts.Children.Add(Button(drive, () => state.Navigate(drivePath))); }
            root.Children.Add(shortcuts);
            state.Status = Text("", 11); root.Children.Add(state.Status);
            state.Folders = new ListBox { MinHeight = 160, MaxHeight = 280, Margin = new Thickness(0,6,0,10) }; root.Children.Add(state.Folders);
            var actions = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right }; root.Children.Add(actions);
            actions.Children.Add(Button("取消", () => win.Close()));
            // Ignored while a listing is loading or before the first one succeeds. A selected
            // subfolder wins over the folder being shown.
            state.Choose = Primary("使用当前文件夹", () => { if (state.Busy || state.Current == null) return; if (state.Folders.SelectedItem is FolderChoice selected) state.Result = selected.Path; else state.Result = state.Current; win.Close(); });
            actions.Children.Add(state.Choose);
            // Each call takes a new generation number. After the await, a result is applied only
            // if no later Navigate call or close has bumped the counter, so clicking two folders
            // quickly shows only the second.
            state.Navigate = async value =>
            {
                int request = ++state.Generation; state.Busy = true; state.Choose.IsEnabled = false; state.Status.Text = "正在读取文件夹…";
                try
                {
                    // Runs on a pool thread: it resolves the full path, skips hidden and system
                    // folders, and sorts case-insensitively in the current culture. A missing path
                    // or denied access throws into the catch below.
                    var result = await System.Threading.Tasks.Task.Run(() => {
                        string full = System.IO.Path.GetFullPath((value ?? "").Trim());
                        if(!System.IO.Directory.Exists(full)) throw new System.IO.DirectoryNotFoundException();
                        var names = new List<FolderChoice>();
                        foreach (string dir in System.IO.Directory.EnumerateDirectories(full))
                            if((System.IO.File.GetAttributes(dir) & (System.IO.FileAttributes.Hidden | System.IO.FileAttributes.System)) == 0) names.Add(new FolderChoice{ Name = System.IO.Path.GetFileName(dir), Path = dir });
                        names.Sort((a,b) => StringComparer.CurrentCultureIgnoreCase.Compare(a.Name,b.Name));
                        return Tuple.Create(full, names);
                    });
                    if(state.Closed || request != state.Generation) return;
                    state.Current = result.Item1; state.Address.Text = state.Current; state.Folders.ItemsSource = result.Item2;
                    state.Status.Text = result.Item2.Count == 0 ? "这里没有子文件夹，可使用当前文件夹。" : result.Item2.Count + " 个文件夹";
                    // Up is disabled at a drive root, where GetParent returns null.
                    up.IsEnabled = System.IO.Directory.GetParent(state.Current) != null;
                }
                catch { if(!state.Closed && request == state.Generation) { state.Status.Text = "无法访问这个路径，请换一个目录。"; state.Address.Text = state.Current ?? value; } }
                finally { if(!state.Closed && request == state.Generation) { state.Busy = false; state.Choose.IsEnabled = state.Current != null; } }
            };
            // The button label and tooltip show which folder a click would return: the selection
            // or the current folder.
            state.Folders.SelectionChanged += (o,e) => { var c = state.Folders.SelectedItem as FolderChoice; state.Choose.Content = c == null ? "使用当前文件夹" : "使用所选文件夹"; state.Choose.ToolTip = c == null ? state.Current : c.Path; };
            state.Folders.MouseDoubleClick += (o,e) => { var c = state.Folders.SelectedItem as FolderChoice; if (c != null) state.Navigate(c.Path); };
            state.Address.PreviewKeyDown += (o,e) => { if (e.Key == Key.Return) { state.Navigate(state.Address.Text); e.Handled = true; } };
            // The first listing starts on Loaded, once the controls exist.
            win.Loaded += (o,e) => state.Navigate(FolderStart(initial));
            // Closing bumps the generation so in-flight loads discard their results; unchecked
            // lets the counter wrap without throwing.
            win.Closed += (o,e) => { state.Closed = true; unchecked { state.Generation++; } };
            return win;
        }
        /// <summary>
        /// Result is set only by the choose button, so cancelling or closing the window leaves it
        /// unassigned.
        /// </summary>
        public static string PickFolder(string title, string initial = null)
        {
            var win = CreateFolderPicker(title, initial);
            win.ShowDialog(); return ((FolderPickerState)win.Tag).Result;
        }
    }
    public class LabelStyle { public Brush Foreground, Caret, Background; public Effect Effect; }
    /// <summary>
    /// Disposing stops the polling timer.
    /// </summary>
    public sealed class DesktopVisibilityGuard : IDisposable
    {
        DesktopApp app; System.Windows.Threading.DispatcherTimer timer;
        public DesktopVisibilityGuard(DesktopApp owner)
        {
            app = owner;
            timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            // Polls every 350 ms and skips recovery while the app is exiting.
            timer.Tick += (o,e)=> { if (!app.Exiting && DesktopForeground()) app.RecoverDesktopModules(); };
            timer.Start();
        }
        public static bool DesktopForeground()
        {
            var window = Native.GetForegroundWindow();
            // Checks the foreground window and at most four of its ancestors, five windows in all,
            // stopping early at a null handle.
            for (int depth = 0; window != IntPtr.Zero && depth < 5; window = Native.GetParent(window), depth++)
            {
                var name = new System.Text.StringBuilder(128);
                Native.GetClassName(window, name, name.Capacity);
                string value = name.ToString();
                // A match on any of these class names counts as the desktop having focus.
                if (value == "Progman" || value == "WorkerW" || value == "SHELLDLL_DefView") return true;
            }
            return false;
        }
        public void Dispose() => timer.Stop();
    }
}
