/*
 * Builds a floating panel window with a search box that filters files in every partition, buttons
 * to sort the desktop and to undo, a check box for sorting automatically on start, a drop-down
 * menu of settings, and a one-line status summary. User edits go straight into the app: typing
 * sets App.Search and re-renders the files, and the check box calls SetMode. App state comes back
 * through Refresh, which sets every control from App. The constructor must create the controls
 * before it calls Refresh, because Refresh reads all three fields.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Norvetra
{
    // 旧版设置栏：全局文件搜索、整理与撤销，以及按五类归入的应用设置菜单。启动时隐藏。
    public class Toolbar : PanelWindow
    {
        readonly TextBox search;
        readonly CheckBox automatic;
        readonly TextBlock summary;
        /// <summary>
        /// Only Refresh sets this, inside its try block. Its finally clears the flag even when
        /// Refresh throws; if the flag stayed set, every later keystroke would be ignored.
        /// </summary>
        bool refreshing;

        /// <summary>
        /// The position comes from SystemParameters.WorkArea, so the bar starts inside the usable
        /// screen area rather than under the taskbar.
        /// </summary>
        public Toolbar(DesktopApp app) : base(app, "toolbar", "设置", SystemParameters.WorkArea.Left + 24, SystemParameters.WorkArea.Top + 12, 740, 160)
        {
            // Window.Hide only hides the bar. The window object stays alive and can be shown again
            // with its controls and state intact.
            var hide = UI.Button("×", () => Hide()); hide.ToolTip = "隐藏设置栏"; hide.Background = Brushes.Transparent; hide.Padding = new Thickness(7, 4, 7, 4); DockPanel.SetDock(hide, Dock.Right); Header.Children.Insert(0, hide);
            // With LastChildFill off, the last child (the 更多 button docked right) keeps its own
            // width instead of stretching over the free space.
            var row = new DockPanel { LastChildFill = false };
            // The box holds the global file search that every partition applies, so it starts
            // empty.
            App.Search = App.Search ?? "";
            search = UI.Input(App.Search); search.Name = "GlobalSearch"; search.Width = 220; search.ToolTip = "在所有分区中筛选文件名";
            // Trimming means surrounding spaces never change the filter; for example, " 报告 "
            // filters by "报告".
            search.TextChanged += (o, e) => { if (refreshing) return; App.Search = search.Text.Trim(); App.RenderFiles(); };
            row.Children.Add(search);
            var sort = UI.Button("整理桌面", () => App.SortPreview()); sort.ToolTip = "按规则整理，需要选择时打开预览"; row.Children.Add(sort);
            automatic = new CheckBox { Content = "启动时按规则自动整理", IsChecked = App.State.Automatic, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 3, 8, 3), Foreground = UI.Ink };
            // Click fires only when the user clicks. Refresh setting IsChecked does not raise it,
            // so Refresh never calls SetMode.
            automatic.Click += (o, e) => App.SetMode(automatic.IsChecked == true);
            row.Children.Add(automatic);
            var undo = UI.Button("撤销", () => App.Undo()); undo.ToolTip = "撤销上一步整理"; row.Children.Add(undo);
            // The variable is declared before the lambda so that the lambda can use the button as
            // the menu's PlacementTarget. A new menu is built on every click.
            Button more = null;
            more = UI.Button("更多 ▾", () => { var menu = BuildMoreMenu(); menu.PlacementTarget = more; menu.Placement = PlacementMode.Bottom; menu.IsOpen = true; });
            // Dock.Right sends this button to the far end of the row; the other children dock left
            // by default.
            DockPanel.SetDock(more, Dock.Right); row.Children.Add(more);
            Body.Children.Add(row);
            // NoWrap together with the ellipsis keeps the summary on one line however long the
            // filter text is.
            summary = UI.Text("", 12); summary.Name = "ToolbarSummary"; summary.Foreground = UI.Muted; summary.TextTrimming = TextTrimming.CharacterEllipsis; summary.TextWrapping = TextWrapping.NoWrap;
            Body.Children.Add(summary);
            Refresh();
        }

        /// <summary>
        /// The bar takes its content's height after folding or unfolding; folded, that is the
        /// header alone.
        /// </summary>
        public override void ToggleFold()
        {
            Place.AutoHeight = true;
            base.ToggleFold();
            // This runs after the base call, once the body has been shown or hidden, so the
            // measured height matches the new state.
            FitContentHeight();
        }

        /// <summary>
        /// Called after every scan. It only reads the state, so the search text is written back
        /// without running another search.
        /// </summary>
        public void Refresh()
        {
            refreshing = true;
            try
            {
                // Both sides are compared after trimming, so the box is written only when it
                // really differs. With "abc " in the box and "abc" in App.Search, the box and its
                // caret stay untouched while the user types.
                if (search.Text.Trim() != (App.Search ?? "")) search.Text = App.Search ?? "";
                automatic.IsChecked = App.State.Automatic;
                // Before the first scan Entries is null, and the count shows as 0.
                int desktop = App.Entries == null ? 0 : App.Entries.Count;
                int stored = App.State.Assets.Count(a => a.Stage == "stored");
                // A sample result is "桌面 12 项 · 已收纳 3 项 · 手动整理". The filter part is added only
                // when App.Search is not empty.
                summary.Text = "桌面 " + desktop + " 项 · 已收纳 " + stored + " 项 · " + (App.State.Automatic ? "启动时自动整理" : "手动整理") + ((App.Search ?? "") == "" ? "" : " · 正在筛选“" + App.Search + "”");
            }
            finally { refreshing = false; }
        }

        /// <summary>
        /// The application settings in five categories. Every entry opens an existing window or
        /// runs an existing action.
        /// </summary>
        public ContextMenu BuildMoreMenu()
        {
            var menu = new ContextMenu();
            // group adds a top-level category to the menu and returns it; add puts a clickable
            // entry under a category.
            Func<string, MenuItem> group = header => { var item = new MenuItem { Header = header }; menu.Items.Add(item); return item; };
            Action<MenuItem, string, Action> add = (parent, header, action) => { var item = new MenuItem { Header = header }; item.Click += (o, e) => action(); parent.Items.Add(item); };
            var look = group("外观与组件");
            add(look, "外观与透明度…", () => App.TransparencyDialog());
            add(look, "整体外观…", () => App.CreateDisplayPreferencesWindow().Show());
            add(look, "显示 / 关闭小组件…", () => App.WidgetMenu());
            add(look, "显示 / 收起模块", () => App.Toggle());
            var layout = group("分区与布局");
            add(layout, "分区管理…", () => App.GroupManager());
            add(layout, "保存 / 切换布局…", () => App.LayoutManager());
            add(layout, "重新排列组件", () => App.Reset());
            var files = group("文件与搜索");
            // This entry is built by hand because the add helper cannot set InputGestureText. That
            // text only shows the shortcut in the menu; it does not bind the key.
            var find = new MenuItem { Header = "搜索文件 / 待办…", InputGestureText = "Ctrl+F" }; find.Click += (o, e) => App.SearchDialog(); files.Items.Add(find);
            add(files, "整理桌面…", () => App.SortPreview());
            add(files, "文件收纳设置…", () => App.StorageOptions());
            add(files, "文件记录偏好…", () => App.CreateFileRecordPreferences().Show());
            var recovery = group("撤销与恢复");
            add(recovery, "撤销上一步整理", () => App.Undo());
            add(recovery, "恢复与异常记录…", () => App.RecoveryDialog());
            add(recovery, "一键恢复丢失文件…", () => App.CreateManagedFilesWindow().Show());
            add(recovery, "备份与恢复设置…", () => App.CreateSettingsBackupWindow().Show());
            var system = group("系统与维护");
            add(system, "全局设置…", () => App.ShowSettings());
            add(system, "快捷键…", () => App.CreateSystemPreferencesWindow().Show());
            add(system, "诊断与验收…", () => App.CreateDiagnosticsWindow().Show());
            add(system, "安装与版本维护…", () => App.CreateMaintenanceWindow().Show());
            add(system, "帮助改进由我…", () => App.CreateUsagePreferences().Show());
            return menu;
        }
    }
}
