/*
 * Shows the shell system entries and the paths supplied by the app as a wrapping grid of
 * selectable icon tiles. It turns mouse and keyboard gestures on those tiles into shell menus,
 * drag and drop, clipboard transfers and file commands. Refresh rebuilds every tile from
 * WindowsShellObject.Read, keeps the selection by path, and attaches per-tile handlers that
 * capture their entry. After an operation that may change files, the view calls app.Scan and then
 * Refresh. System entries can be opened and get a menu, but SelectedFiles filters them out of
 * drag, copy, cut, rename and delete.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Norvetra
{
    internal sealed class DesktopProjectionView : ListBox
    {
        private readonly DesktopApp app;
        private readonly Window owner;
        /// <summary>
        /// Receives user-facing status and error text; every catch block in this view reports
        /// through it instead of rethrowing.
        /// </summary>
        private readonly Action<string> feedback;

        internal DesktopProjectionView(DesktopApp application, Window host, Action<string> status)
        {
            app = application;
            owner = host;
            feedback = status;
            Name = "ManagedDesktopIcons";
            // Extended selection allows the multi-tile selections that SelectedFiles, the
            // clipboard and delete operate on.
            SelectionMode = SelectionMode.Extended;
            Background = Brushes.Transparent;
            BorderThickness = new Thickness(0);
            Padding = new Thickness(8);
            // With horizontal scrolling disabled, the WrapPanel is limited to the viewport width,
            // so tiles wrap into rows instead of running along one line.
            SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
            var factory = new FrameworkElementFactory(typeof(WrapPanel));
            factory.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal);
            ItemsPanel = new ItemsPanelTemplate(factory);
            // The preview event lets these shortcuts be handled before the ListBox's own keyboard
            // handling sees them.
            PreviewKeyDown += OnKey;
        }

        internal void Refresh()
        {
            // The selection is saved as paths before Items.Clear discards the tiles. It is
            // restored below by a case-insensitive path match, so an entry that no longer exists
            // simply drops out.
            string[] selected = SelectedItems.Cast<ListBoxItem>()
                .Select(i => ((WindowsShellObject)i.Tag).Path).ToArray();
            Items.Clear();
            // System entries come first, in SystemPaths order, followed by the app's paths.
            var entries = WindowsShellObject.SystemPaths.Concat(app.DesktopProjectionPaths());
            foreach (string entryPath in entries)
            {
                WindowsShellObject entry;
                try
                {
                    entry = WindowsShellObject.Read(entryPath, 48);
                }
                catch (Exception error)
                {
                    // An unreadable path is reported and skipped, so one failure does not abort
                    // the rebuild; each failing path produces its own feedback call.
                    feedback("Windows图标读取失败：" + error.Message);
                    continue;
                }
                // The fixed width makes labels wrap inside the tile, and the label's MaxHeight of
                // 36 at font size 12 leaves room for about two lines before the ellipsis.
                var content = new StackPanel { Width = 78 };
                content.Children.Add(new Image
                {
                    Source = entry.Icon,
                    Width = 36,
                    Height = 36,
                    Margin = new Thickness(0, 4, 0, 4),
                });
                content.Children.Add(new TextBlock
                {
                    Text = entry.Name,
                    Foreground = Brushes.White,
                    FontSize = 12,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    MaxHeight = 36,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
                var tile = new ListBoxItem
                {
                    Tag = entry,
                    Content = content,
                    Padding = new Thickness(3),
                    Margin = new Thickness(0, 0, 5, 10),
                    VerticalContentAlignment = VerticalAlignment.Top,
                    ToolTip = entry.Path,
                    IsSelected = selected.Contains(entry.Path, StringComparer.OrdinalIgnoreCase),
                };
                AutomationProperties.SetName(tile, entry.Name);
                // Each handler closes over this iteration's entry and tile, so a tile always acts
                // on its own object.
                tile.MouseDoubleClick += (o, e) => { Open(entry); e.Handled = true; };
                tile.PreviewMouseRightButtonDown += (o, e) =>
                {
                    // Right-clicking an unselected tile makes it the only selection, while
                    // right-clicking a selected tile keeps a multi-selection intact; Handled stops
                    // the ListBox from changing the selection itself.
                    if (!tile.IsSelected) { UnselectAll(); tile.IsSelected = true; }
                    Focus();
                    e.Handled = true;
                    try
                    {
                        // Scan and Refresh follow the menu because a command chosen there may have
                        // changed files.
                        NativeFileMenu.Show(entry.Path, owner, false);
                        app.Scan();
                        Refresh();
                    }
                    catch (Exception error)
                    {
                        feedback("Windows菜单不可用：" + error.Message);
                    }
                };
                // Per-tile state shared by the three handlers below, recording where a left press
                // began on this tile.
                Point origin = new Point();
                bool pressed = false;
                tile.PreviewMouseLeftButtonDown += (o, e) =>
                {
                    origin = e.GetPosition(tile);
                    pressed = true;
                };
                tile.PreviewMouseLeftButtonUp += (o, e) => { pressed = false; };
                tile.MouseMove += (o, e) =>
                {
                    // The pressed flag means a drag only starts from a press on this tile, not
                    // from the pointer entering it with the button already down; system entries
                    // are never dragged.
                    if (!pressed || e.LeftButton != MouseButtonState.Pressed || entry.SystemEntry)
                        return;
                    Point current = e.GetPosition(tile);
                    // A drag starts once the movement reaches the system threshold on either axis;
                    // with thresholds of 4, a move of (3,3) stays a click and (5,0) starts a drag.
                    if (Math.Abs(current.X - origin.X) < SystemParameters.MinimumHorizontalDragDistance
                        && Math.Abs(current.Y - origin.Y) < SystemParameters.MinimumVerticalDragDistance)
                        return;
                    // Cleared first so the same press cannot start a second drag.
                    pressed = false;
                    if (!tile.IsSelected) { UnselectAll(); tile.IsSelected = true; }
                    string[] files = SelectedFiles();
                    // A selection made up only of system entries has nothing to drag.
                    if (files.Length == 0)
                        return;
                    // DoDragDrop returns only when the drop finishes, so the rescan sees the
                    // result.
                    DragDrop.DoDragDrop(tile, new DataObject(DataFormats.FileDrop, files),
                        DragDropEffects.Copy | DragDropEffects.Link);
                    app.Scan();
                    Refresh();
                };
                Items.Add(tile);
            }
        }

        /// <summary>
        /// Returns the paths of the selected tiles, skipping system entries; the result is empty
        /// when nothing, or only system entries, is selected.
        /// </summary>
        internal string[] SelectedFiles()
        {
            return SelectedItems.Cast<ListBoxItem>()
                .Select(i => (WindowsShellObject)i.Tag)
                .Where(i => !i.SystemEntry)
                .Select(i => i.Path)
                .ToArray();
        }

        private void Open(WindowsShellObject item)
        {
            try
            {
                if (item.SystemEntry)
                {
                    // System entries are shell namespace strings handed to explorer.exe as its
                    // argument; other paths go to app.TryOpen.
                    Process.Start(new ProcessStartInfo("explorer.exe", item.Path) { UseShellExecute = true });
                }
                else
                {
                    app.TryOpen(item.Path, false);
                }
            }
            catch (Exception error) { feedback(error.Message); }
        }

        private void OnKey(object sender, KeyEventArgs e)
        {
            // Keys that come from a TextBox are left to that TextBox.
            if (e.OriginalSource is TextBox)
                return;
            bool control = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            // Unlike SelectedFiles, this snapshot keeps system entries, so Enter and the menu key
            // work on them too.
            var selected = SelectedItems.Cast<ListBoxItem>().Select(i => (WindowsShellObject)i.Tag).ToList();
            if (e.Key == Key.A && control)
            {
                SelectAll();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape)
            {
                UnselectAll();
                e.Handled = true;
                return;
            }
            // With zero or several tiles selected, Enter matches no branch and is left unhandled.
            if (e.Key == Key.Enter && selected.Count == 1)
            {
                Open(selected[0]);
                e.Handled = true;
                return;
            }
            // The Apps key or Shift+F10 shows the menu only for a single selection, but the key is
            // marked handled in every case.
            if (e.Key == Key.Apps || (e.Key == Key.F10 && (Keyboard.Modifiers & ModifierKeys.Shift) != 0))
            {
                if (selected.Count == 1)
                {
                    try
                    {
                        NativeFileMenu.Show(selected[0].Path, owner, false);
                        app.Scan();
                        Refresh();
                    }
                    catch (Exception error) { feedback(error.Message); }
                }
                e.Handled = true;
                return;
            }
            if ((e.Key == Key.C || e.Key == Key.X) && control)
            {
                string[] files = SelectedFiles();
                if (files.Length > 0)
                {
                    try
                    {
                        bool move = e.Key == Key.X;
                        DataObject data = new DataObject(DataFormats.FileDrop, files);
                        // "Preferred DropEffect" is the shell clipboard format that marks the
                        // transfer as move (2, cut) or copy (1), stored as the four bytes from
                        // BitConverter.
                        data.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes(move ? 2 : 1)));
                        // Passing true keeps the data on the clipboard after the application
                        // exits.
                        Clipboard.SetDataObject(data, true);
                        feedback(move ? "已剪切所选测试文件，粘贴后移动" : "已复制所选测试文件");
                    }
                    catch (Exception error) { feedback("剪贴板操作失败：" + error.Message); }
                }
                e.Handled = true;
                return;
            }
            if (e.Key == Key.V && control)
            {
                try
                {
                    IDataObject data = Clipboard.GetDataObject();
                    string[] files = data?.GetData(DataFormats.FileDrop) as string[];
                    if (files != null)
                    {
                        MemoryStream effect = data.GetData("Preferred DropEffect") as MemoryStream;
                        // The paste counts as a move only when the stored effect reads back as 2;
                        // a missing or short stream means copy. Execute receives its own codes
                        // here, 1 for move and 2 for copy, which are not the drop-effect values.
                        bool move = effect != null && effect.ToArray().Length >= 4 && BitConverter.ToInt32(effect.ToArray(), 0) == 2;
                        if (ComparisonFileCommands.Execute(
                            app, owner, (uint)(move ? 1 : 2), files, app.ComparisonDesktopRoot))
                        {
                            // After a successful move the clipboard is cleared, so the moved
                            // sources cannot be pasted a second time.
                            if (move)
                                Clipboard.Clear();
                            app.Scan();
                            Refresh();
                            feedback("Windows文件操作已完成");
                        }
                    }
                }
                catch (Exception error) { feedback("粘贴未完成：" + error.Message); }
                e.Handled = true;
                return;
            }
            if (e.Key == Key.F2)
            {
                string[] selectedPaths = SelectedFiles();
                // Rename runs only for exactly one non-system file, and the rescan happens in the
                // callback Rename receives.
                if (selectedPaths.Length == 1)
                    ComparisonFileCommands.Rename(app, owner, selectedPaths[0], () => { app.Scan(); Refresh(); });
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Delete)
            {
                string[] files = SelectedFiles();
                if (files.Length > 0)
                {
                    try
                    {
                        // Delete passes no target folder, and the rescan follows whatever Execute
                        // returns.
                        ComparisonFileCommands.Execute(app, owner, 3u, files, null);
                        app.Scan();
                        Refresh();
                    }
                    catch (Exception error) { feedback("删除未完成：" + error.Message); }
                }
                e.Handled = true;
            }
        }
    }
}
