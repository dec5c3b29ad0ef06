/*
 * Shows one comparison mode's test desktop beside its file partition, so the two versions can be
 * compared. Run prepares a per-mode session folder, seeds fixture files on first use, and allows
 * one instance per mode through a mutex. It then starts a DesktopApp with live collection off,
 * hides its panels and makes this window the main one. The window polls every two seconds through
 * RefreshNow, which rescans and rebuilds the list only when the state signature changes. Dropping
 * files on the desktop zone restores them, and dropping on the file zone collects them; closing
 * the window quits the app.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace Norvetra {
internal sealed class DesktopComparison : Window {
  private readonly DesktopApp app;
  private readonly string root;
  private readonly bool inPlace;
  private readonly DesktopProjectionView desktop;
  private readonly ListBox files;
  private readonly TextBlock status;
  private readonly DispatcherTimer refresh;
  /// <summary>
  /// Holds the last state string built by RefreshNow; unforced refreshes compare against it to skip
  /// unchanged rebuilds.
  /// </summary>
  private string signature = "";

  internal DesktopComparison(DesktopApp application, string directory, bool virtualMode) {
    app = application;
    root = directory;
    inPlace = virtualMode;
    Title = virtualMode ? "由我 0.77 · 新模式对比（独立测试文件）" : "由我 0.76 · 原模式对比（独立测试文件）";
    Width = 620; Height = 650; MinWidth = 460; MinHeight = 440;
    ShowInTaskbar = true;
    WindowStartupLocation = WindowStartupLocation.Manual;
    Rect area = SystemParameters.WorkArea;
    // Each window takes at most half the work area less a gap. A 1920-wide area gives (1920 - 30)
    // / 2 = 945, which is capped at 620.
    Width = Math.Min(620, (area.Width - 30) / 2);
    Height = Math.Min(650, area.Height - 32);
    // The in-place mode opens on the right half and the other mode on the left, so both versions
    // can sit side by side.
    Left = area.Left + (virtualMode ? area.Width / 2 + 4 : 8);
    Top = area.Top + 16;

    Grid frame = new Grid { Background = new SolidColorBrush(Color.FromRgb(235, 241, 236)) };
    Content = frame;
    frame.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    frame.RowDefinitions.Add(new RowDefinition());
    frame.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    StackPanel header = new StackPanel { Margin = new Thickness(16, 12, 16, 8) };
    header.Children.Add(new TextBlock { Text = virtualMode ? "新模式 · 文件留原位" : "原模式 · 文件移入收纳区", FontSize = 19, FontWeight = FontWeights.SemiBold, Foreground = UI.Ink });
    header.Children.Add(new TextBlock { Text = "Windows图标、名称、系统菜单 · 测试区内操作", FontSize = 12, Foreground = UI.Muted, Margin = new Thickness(0, 5, 0, 8) });
    WrapPanel actions = new WrapPanel();
    actions.Children.Add(ActionButton("整理测试文件", delegate { Collect(app.DesktopProjectionPaths()); }));
    actions.Children.Add(ActionButton("打开计划", delegate { app.ShowPlanning(); }));
    actions.Children.Add(ActionButton("查看测试目录", delegate { Process.Start(new ProcessStartInfo("explorer.exe", root) { UseShellExecute = true }); }));
    header.Children.Add(actions);
    frame.Children.Add(header);

    Grid split = new Grid { Margin = new Thickness(12, 0, 12, 0) };
    Grid.SetRow(split, 1);
    frame.Children.Add(split);
    split.ColumnDefinitions.Add(new ColumnDefinition());
    split.ColumnDefinitions.Add(new ColumnDefinition());
    Grid desktopZone = new Grid { Margin = new Thickness(0, 0, 6, 0), Background = new LinearGradientBrush(Color.FromRgb(62, 93, 108), Color.FromRgb(160, 126, 112), 75) };
    desktopZone.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    desktopZone.RowDefinitions.Add(new RowDefinition());
    desktopZone.Children.Add(new TextBlock { Text = "桌面图标", Foreground = Brushes.White, Margin = new Thickness(12), FontWeight = FontWeights.SemiBold });
    desktop = new DesktopProjectionView(app, this, SetStatus);
    Grid.SetRow(desktop, 1);
    desktopZone.Children.Add(desktop);
    desktopZone.AllowDrop = true;
    // Drops are accepted only when every dragged path is owned by the comparison; otherwise the
    // cursor shows no effect.
    desktopZone.DragOver += delegate(object o, DragEventArgs e) { string[] p = e.Data.GetData(DataFormats.FileDrop) as string[]; e.Effects = p != null && p.All(app.ComparisonOwns) ? FilesPanel.FileDropEffect(e) : DragDropEffects.None; e.Handled = true; };
    // Each dropped path is restored one by one, then a forced refresh redraws both zones even if
    // the signature would match.
    desktopZone.Drop += delegate(object o, DragEventArgs e) { string[] p = e.Data.GetData(DataFormats.FileDrop) as string[]; if (p != null && p.All(app.ComparisonOwns) && FilesPanel.FileDropEffect(e) != DragDropEffects.None) { foreach (string path in p) app.RestoreFile(path); RefreshNow(true); e.Effects = FilesPanel.FileDropEffect(e); } e.Handled = true; };
    split.Children.Add(desktopZone);
    Grid filesZone = new Grid { Margin = new Thickness(6, 0, 0, 0) };
    filesZone.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    filesZone.RowDefinitions.Add(new RowDefinition());
    filesZone.Children.Add(new TextBlock { Text = "文件分区 · 拖入整理／拖回桌面", TextWrapping = TextWrapping.Wrap, Foreground = UI.Ink, Margin = new Thickness(8, 12, 8, 12), FontWeight = FontWeights.SemiBold });
    files = new ListBox { Name = "ComparisonPartition", SelectionMode = SelectionMode.Extended, Background = Brushes.Transparent, BorderThickness = new Thickness(0), AllowDrop = true };
    Grid.SetRow(files, 1);
    filesZone.Children.Add(files);
    filesZone.AllowDrop = true;
    filesZone.DragOver += delegate(object o, DragEventArgs e) { string[] p = e.Data.GetData(DataFormats.FileDrop) as string[]; e.Effects = p != null && p.All(app.ComparisonOwns) ? FilesPanel.FileDropEffect(e) : DragDropEffects.None; e.Handled = true; };
    // Collect rescans before collecting and reports any new recovery issues.
    filesZone.Drop += delegate(object o, DragEventArgs e) { string[] p = e.Data.GetData(DataFormats.FileDrop) as string[]; if (p != null && p.All(app.ComparisonOwns) && FilesPanel.FileDropEffect(e) != DragDropEffects.None) { Collect(p); e.Effects = FilesPanel.FileDropEffect(e); } e.Handled = true; };
    Grid.SetColumn(filesZone, 1);
    split.Children.Add(filesZone);

    StackPanel footer = new StackPanel { Margin = new Thickness(16, 10, 16, 12) };
    status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = UI.Ink, MinHeight = 32 };
    footer.Children.Add(status);
    footer.Children.Add(new TextBlock { Text = "图标由由我绘制和接收操作，素材与菜单来自Windows。\n当前只验证独立测试区，尚未替换真实桌面。", FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = UI.Muted });
    Grid.SetRow(footer, 2);
    frame.Children.Add(footer);

    // Polling catches changes made outside this window, such as in Explorer.
    refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
    refresh.Tick += delegate { RefreshNow(false); };
    Loaded += delegate { RefreshNow(true); refresh.Start(); };
    // Closing either comparison window ends the whole app instance.
    Closed += delegate { refresh.Stop(); app.Quit(); };
  }

  private static Button ActionButton(string title, Action action) { return UI.Button(title, action); }

  private void SetStatus(string text) { status.Text = text; }

  /// <summary>
  /// The issue count is taken before collecting, so only issues added by this call are shown and
  /// logged.
  /// </summary>
  private void Collect(string[] paths) {
    int before = app.RecoveryIssues.Count;
    app.Scan();
    app.CollectPaths(paths, false);
    RefreshNow(true);
    if (app.RecoveryIssues.Count > before) {
      string issue = string.Join("\n", app.RecoveryIssues.Skip(before));
      SetStatus("部分文件尚未整理：" + issue);
      // Appends a UTC ISO 8601 timestamp and the issues to a log in the session folder.
      File.AppendAllText(Path.Combine(root, "comparison-operations.log"), DateTime.UtcNow.ToString("o") + " " + issue + Environment.NewLine);
    }
  }

  internal void RefreshNow(bool force) {
    app.Scan();
    // Each asset contributes "id:stage:current". Asset 7 stored at C:\x adds "7:stored:C:\x",
    // joined with "|" and followed by the desktop paths, so any move or stage change alters the
    // string.
    string value = string.Join("|", app.State.Assets.Select(delegate(Asset item) { return item.Id + ":" + item.Stage + ":" + item.Current; }).Concat(app.DesktopProjectionPaths()));
    if (!force && signature == value) return;
    signature = value;
    desktop.Refresh();
    files.Items.Clear();
    // Only stored assets whose current path still exists get a tile.
    foreach (Asset asset in app.State.Assets.Where(delegate(Asset item) { return item.Stage == "stored" && StorageEngine.Exists(item.Current); })) {
      WindowsShellObject shell;
      // An item whose shell data cannot be read shows its error in the status line and is skipped,
      // so the rest still appear.
      try { shell = WindowsShellObject.Read(asset.Current, 48); } catch (Exception exception) { SetStatus(exception.Message); continue; }
      StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal };
      panel.Children.Add(new Image { Source = shell.Icon, Width = 22, Height = 22, Margin = new Thickness(0, 0, 7, 0) });
      panel.Children.Add(new TextBlock { Text = shell.Name, TextWrapping = TextWrapping.Wrap, MaxWidth = 140, VerticalAlignment = VerticalAlignment.Center });
      ListBoxItem tile = new ListBoxItem { Content = panel, Tag = asset.Current, ToolTip = asset.Current, Padding = new Thickness(6), Margin = new Thickness(0, 3, 0, 3) };
      tile.MouseDoubleClick += delegate { app.TryOpen((string)tile.Tag, false); };
      // Marks the right press as handled and shows the Windows menu for the file. It then forces a
      // refresh, since a menu command may have moved or deleted it.
      tile.PreviewMouseRightButtonDown += delegate(object o, MouseButtonEventArgs e) { e.Handled = true; try { NativeFileMenu.Show((string)tile.Tag, this, false); RefreshNow(true); } catch (Exception exception) { SetStatus(exception.Message); } };
      ContextMenu menu = new ContextMenu();
      MenuItem restore = new MenuItem { Header = "放回测试桌面" };
      restore.Click += delegate { app.RestoreFile((string)tile.Tag); RefreshNow(true); };
      menu.Items.Add(restore);
      Button restoreButton = UI.Button("放回", delegate { app.RestoreFile((string)tile.Tag); RefreshNow(true); });
      restoreButton.Padding = new Thickness(4, 1, 4, 1);
      restoreButton.Margin = new Thickness(5, 0, 0, 0);
      panel.Children.Add(restoreButton);
      Point start = new Point();
      bool dragging = false;
      // A press that starts on a Button, such as the restore button, does not arm dragging.
      tile.PreviewMouseLeftButtonDown += delegate(object o, MouseButtonEventArgs e) { start = e.GetPosition(tile); dragging = !(e.OriginalSource is Button); };
      tile.PreviewMouseLeftButtonUp += delegate { dragging = false; };
      // A drag starts only once the pointer passes the system drag distance on either axis, then
      // offers the file path for copy or link. DoDragDrop returns when the drop ends, and the list
      // is refreshed afterwards.
      tile.MouseMove += delegate(object o, MouseEventArgs e) { if (!dragging || e.LeftButton != MouseButtonState.Pressed) return; Point p = e.GetPosition(tile); if (Math.Abs(p.X - start.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(p.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance) return; dragging = false; DragDrop.DoDragDrop(tile, new DataObject(DataFormats.FileDrop, new[] { (string)tile.Tag }), DragDropEffects.Copy | DragDropEffects.Link); RefreshNow(true); };
      files.Items.Add(tile);
    }
    // The final count covers only tiles that were built, so skipped items are left out.
    SetStatus("桌面文件 " + app.DesktopProjectionPaths().Length + " · 分区文件 " + files.Items.Count + "。" + (inPlace ? "整理后文件路径不变。" : "整理后文件进入测试收纳区。"));
  }

  [STAThread]
  internal static int Run(bool inPlace) {
    try {
      string appRoot = AppDomain.CurrentDomain.BaseDirectory;
      string session = Path.Combine(appRoot, "comparison-session");
      string desktop = Path.Combine(session, "desktop");
      Directory.CreateDirectory(desktop);
      // The mutex name differs per mode, so each mode can run once while both run together.
      using (Mutex single = new Mutex(true, "Local\\NorvetraComparison-" + (inPlace ? "77" : "76"), out bool owned)) {
        if (!owned) { MessageBox.Show("该对比版本已在运行。"); return 0; }
        string settingsPath = Path.Combine(session, "settings.xml");
        // Fixture files are written only while no settings file exists, which normally means the
        // first session.
        if (!File.Exists(settingsPath)) foreach (string name in new[] { "项目说明.txt", "会议记录.txt", "本周计划.txt" }) File.WriteAllText(Path.Combine(desktop, name), "Norvetra comparison fixture\r\n" + name);
        DesktopApp instance = new DesktopApp(settingsPath, new[] { desktop }, inPlace);
        // Turning off live collection leaves files on the test desktop until the user collects
        // them.
        instance.State.LiveCollect = false;
        instance.Start();
        foreach (PanelWindow panel in instance.Panels) panel.Hide();
        DesktopComparison comparison = new DesktopComparison(instance, session, inPlace);
        instance.MainWindow = comparison;
        comparison.Show();
        return instance.Run();
      }
    } catch (Exception exception) {
      // Startup failures overwrite one error log beside the executable before the message box
      // appears.
      File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "comparison-error.log"), exception.ToString());
      MessageBox.Show(exception.Message, "由我对比启动失败");
      return 1;
    }
  }
}
}
