/*
 * Builds the search, overview-export and diagnostics dialogs, and adds shutdown preparation,
 * diagnostic event recording and recovery retry to the application class. The search window keeps
 * its controls, scope and refresh action in a SearchViewState stored on the window's Tag, so
 * SearchFilesDialog can switch the scope of an already built window and re-run its search.
 * RecordDiagnostic fills a queue capped at 240 events. DiagnosticsJson serializes that queue with
 * asset and task counts and panel layout, and both the diagnostics window and the diagnostic
 * export window use this JSON. The two export windows share ExportViewState and the same file-name
 * checks. RetryRecovery runs Store.Recover first for an asset stuck in a transitional stage, then
 * picks a repeat action from the asset's last failure kind and current stage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Forms = System.Windows.Forms;
using Color = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace Norvetra
{
    public partial class DesktopApp : Application
    {
        /// <summary>
        /// Builds the search window but does not show it; SearchDialog shows it. The closing call
        /// to refresh fills the list with results for the empty query before the caller displays
        /// the window.
        /// </summary>
        public Window CreateSearchWindow()
        {
            var win = UI.Dialog("搜索资料与事项", 620);
            var outer = new StackPanel { Margin = new Thickness(20, 12, 20, 20) };
            win.Content = outer;
            var state = new SearchViewState();
            // The state goes on Tag so SearchFilesDialog can later reach Scope and Refresh through
            // the window.
            win.Tag = state;

            var inputRow = new Grid();
            inputRow.ColumnDefinitions.Add(new ColumnDefinition());
            inputRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
            state.Input = UI.Input("");
            state.Input.ToolTip = "输入文件名、类型（如 PDF）或主题；Enter 打开所选项";
            state.Input.Padding = new Thickness(10, 9, 10, 9);
            inputRow.Children.Add(state.Input);
            // Clearing the text raises TextChanged, which re-runs the search, so this handler does
            // not call refresh itself.
            var clear = UI.Button("×", delegate { state.Input.Clear(); state.Input.Focus(); });
            clear.Name = "search_clear";
            clear.ToolTip = "清除搜索";
            clear.Padding = new Thickness(0); clear.FontSize = 18; clear.Background = Brushes.Transparent;
            Grid.SetColumn(clear, 1);
            inputRow.Children.Add(clear);
            outer.Children.Add(inputRow);
            var scopes = new WrapPanel { Margin = new Thickness(1, 8, 0, 4) };
            outer.Children.Add(scopes);
            state.Status = UI.Text("", 11); state.Status.Foreground = UI.Muted;
            outer.Children.Add(state.Status);
            state.Results = new ListBox
            {
                MaxHeight = 340,
                MinHeight = 120,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Margin = new Thickness(0, 6, 0, 12)
            };
            outer.Children.Add(state.Results);
            // The item template is built in code. It binds the Label and Description properties of
            // each SearchHit, and character-ellipsis trimming keeps each row to a title line and a
            // detail line.
            var template = new DataTemplate(typeof(SearchHit));
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            var title = new FrameworkElementFactory(typeof(TextBlock));
            title.SetBinding(TextBlock.TextProperty, new Binding("Label"));
            title.SetValue(TextBlock.FontSizeProperty, 13.0);
            title.SetValue(TextBlock.FontWeightProperty, FontWeights.Medium);
            title.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            title.SetValue(TextBlock.MarginProperty, new Thickness(0, 0, 0, 4));
            panel.AppendChild(title);
            var line = new FrameworkElementFactory(typeof(TextBlock));
            line.SetBinding(TextBlock.TextProperty, new Binding("Description"));
            line.SetValue(TextBlock.FontSizeProperty, 11.0);
            line.SetValue(TextBlock.ForegroundProperty, UI.Muted);
            line.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            panel.AppendChild(line);
            template.VisualTree = panel;
            state.Results.ItemTemplate = template;

            // A hit with a Task is routed to FocusTodo; any other hit is opened by its Path. The
            // window closes only after a hit was handled, and nothing happens when no item is
            // selected.
            Action open = delegate
            {
                var hit = state.Results.SelectedItem as SearchHit;
                if (hit == null) return;
                if (hit.Task != null) FocusTodo(hit.Task);
                else Open(hit.Path);
                win.Close();
            };
            var actions = new WrapPanel();
            state.Open = UI.Primary("打开 / 查看事项", open);
            state.Reveal = UI.Button("定位文件", delegate
            {
                var hit = state.Results.SelectedItem as SearchHit;
                if (hit != null && hit.Path != null) Reveal(hit.Path);
            });
            state.Preview = UI.Button("预览", delegate
            {
                var hit = state.Results.SelectedItem as SearchHit;
                if (hit != null && hit.Path != null) Preview(hit.Path);
            });
            actions.Children.Add(state.Open);
            actions.Children.Add(state.Reveal);
            actions.Children.Add(state.Preview);
            outer.Children.Add(actions);
            // Open needs only a selection. Reveal and Preview also need a Path, so a task hit that
            // has no path enables only Open.
            Action updateActions = delegate
            {
                var selected = state.Results.SelectedItem as SearchHit;
                state.Open.IsEnabled = selected != null;
                state.Reveal.IsEnabled = state.Preview.IsEnabled = selected != null && selected.Path != null;
            };
            // Re-runs SearchAll with the current text and scope, selects the first hit, and writes
            // the status line. Exactly 150 hits shows the narrowing hint, zero shows the no-match
            // text, and any other count shows the number. The scope buttons are then restyled and
            // the action buttons re-enabled for the new selection.
            Action refresh = delegate
            {
                var hits = SearchAll(state.Input.Text, state.Scope);
                state.Results.ItemsSource = hits;
                if (hits.Count > 0) state.Results.SelectedIndex = 0;
                state.Status.Text = hits.Count == 0
                    ? "未找到匹配结果，试试文件类型或主题关键词。"
                    : (hits.Count == 150 ? "显示前 150 项 · 增加关键词可缩小范围" : hits.Count + " 项");
                foreach (var button in scopes.Children.OfType<Button>())
                {
                    // The active button is found by comparing its label text with state.Scope, so
                    // the scope strings and the button labels must stay identical.
                    Boolean active = Convert.ToString(button.Content) == state.Scope;
                    button.Background = active ? UI.Accent : Brushes.Transparent;
                    button.Foreground = active ? Brushes.White : UI.Ink;
                }
                updateActions();
            };
            // Each button captures its own loop variable, so clicking the second button sets Scope
            // to that button's label before refreshing.
            foreach (String scope in new[] { "全部", "文件", "待办" })
            {
                var item = UI.Button(scope, delegate { state.Scope = scope; refresh(); });
                item.Padding = new Thickness(9, 4, 9, 4);
                scopes.Children.Add(item);
            }
            // Tracks input-method composition. Composition start sets the flag, and finished text
            // input or loss of focus clears it. While the flag is set, Enter belongs to the input
            // method, which confirms its candidate, so Enter does not open the selected hit.
            Boolean composing = false;
            TextCompositionManager.AddPreviewTextInputStartHandler(state.Input, delegate { composing = true; });
            TextCompositionManager.AddPreviewTextInputHandler(state.Input, delegate { composing = false; });
            state.Input.LostKeyboardFocus += delegate { composing = false; };
            state.Input.TextChanged += delegate { refresh(); };
            state.Input.PreviewKeyDown += delegate(Object o, KeyEventArgs e)
            {
                if (e.Key == Key.Return && !composing) { open(); e.Handled = true; return; }
                // Down moves keyboard focus into the list. It also focuses the container of the
                // selected row so arrow keys continue from it. If that container has not been
                // generated yet, only the list itself receives focus.
                if (e.Key == Key.Down && state.Results.Items.Count > 0)
                {
                    state.Results.Focus();
                    var item = state.Results.ItemContainerGenerator.ContainerFromIndex(state.Results.SelectedIndex) as ListBoxItem;
                    if (item != null) item.Focus();
                    e.Handled = true;
                }
            };
            state.Results.SelectionChanged += delegate { updateActions(); };
            state.Results.MouseDoubleClick += delegate { open(); };
            // Enter inside the list opens the selection with the same action as the primary button
            // and a double-click.
            state.Results.PreviewKeyDown += delegate(Object o, KeyEventArgs e) { if (e.Key == Key.Return) { open(); e.Handled = true; } };
            // Exposed so SearchFilesDialog can re-run the search after changing the scope from
            // outside the window.
            state.Refresh = refresh;
            // Focus is set on Loaded because the text box cannot take keyboard focus before the
            // window is shown.
            win.Loaded += delegate { state.Input.Focus(); };
            refresh();
            return win;
        }

        /// <summary>
        /// Opens or activates the single search window, then switches it to the files scope and
        /// refreshes. A window that was already open also has its scope switched. The Tag check
        /// returns quietly if the window holds no SearchViewState.
        /// </summary>
        public void SearchFilesDialog()
        {
            SearchDialog();
            var state = searchWindow.Tag as SearchViewState;
            if (state == null) return;
            state.Scope = "文件";
            state.Refresh();
        }

        /// <summary>
        /// Keeps at most one visible search window; a visible one is only activated. The Closed
        /// handler clears the field, so the next call builds a fresh window with default state.
        /// </summary>
        public void SearchDialog()
        {
            if (searchWindow != null && searchWindow.IsVisible) { searchWindow.Activate(); return; }
            searchWindow = CreateSearchWindow();
            searchWindow.Closed += delegate { searchWindow = null; };
            searchWindow.Show();
        }

        /// <summary>
        /// Builds the overview export window without showing it. The folder defaults to the user's
        /// Personal folder when none is given. On success the saved path is left in view.Result and
        /// the window closes.
        /// </summary>
        public Window CreateExportWindow(String directory = null)
        {
            var win = UI.Dialog("导出工作概览", 480);
            var view = new ExportViewState { Directory = directory ?? Environment.GetFolderPath(Environment.SpecialFolder.Personal) };
            win.Tag = view;
            var outer = new StackPanel { Margin = new Thickness(22, 12, 22, 22) };
            win.Content = outer;
            outer.Children.Add(UI.Text("把分区与待办概览保存为 PNG 图片。", 13));
            outer.Children.Add(UI.Text("文件名", 11));
            view.Name = UI.Input("由我工作概览.png");
            outer.Children.Add(view.Name);
            outer.Children.Add(UI.Text("保存位置", 11));
            view.Location = UI.Text(view.Directory, 12);
            outer.Children.Add(view.Location);
            outer.Children.Add(UI.Button("选择文件夹…", delegate
            {
                var folder = UI.PickFolder("选择概览保存位置", view.Directory);
                // A new folder choice clears any earlier error, because that error may have
                // referred to the old location.
                if (folder != null) { view.Directory = folder; view.Location.Text = folder; view.Status.Text = ""; }
            }));
            view.Status = UI.Text("", 11);
            view.Status.Foreground = UI.Ink;
            view.Name.TextChanged += delegate { view.Status.Text = ""; };
            outer.Children.Add(view.Status);
            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            actions.Children.Add(UI.Button("取消", delegate { win.Close(); }));
            view.Save = UI.Primary("保存图片", delegate
            {
                // The name is rejected if it is empty, "." or "..", if it contains any invalid
                // file-name character (path separators included), or if it ends with a dot or a
                // space after trimming. For example, "report." is refused, while "report" is saved
                // as "report.png".
                String typed = view.Name.Text.Trim();
                if (typed == "" || typed == "." || typed == ".." || typed.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || typed.EndsWith(".") || typed.EndsWith(" "))
                { view.Status.Text = "请填写有效文件名，不能包含路径或特殊字符。"; return; }
                // The extension check ignores case, so "Summary.PNG" is kept as typed and does not
                // become "Summary.PNG.png".
                if (!typed.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) typed += ".png";
                String path = Path.Combine(view.Directory, typed);
                // Cancelling the replace prompt returns without closing, so the user can change
                // the name.
                if (File.Exists(path) && UI.Message("目标已存在：\n" + path + "\n替换这张概览图片？", "替换概览图片", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) != MessageBoxResult.OK) return;
                // A missing folder is thrown on purpose so it shows the same status message as a
                // failure in RenderOverview. On any exception the window stays open and
                // view.Result stays unset.
                try { if (!Directory.Exists(view.Directory)) throw new DirectoryNotFoundException(); RenderOverview(path); view.Result = path; win.Close(); }
                catch { view.Status.Text = "保存失败，请检查文件夹权限或选择其他位置。"; }
            });
            actions.Children.Add(view.Save);
            outer.Children.Add(actions);
            return win;
        }

        /// <summary>
        /// Returns the messages to show on exit; an empty list means nothing needs attention. A
        /// second call after quitting has started returns an empty list at once. While startup
        /// collection is busy it only marks the exit as pending, stops the queue and returns a
        /// notice. In that case quitting stays false, so a later call can run the full shutdown.
        /// </summary>
        public List<String> PrepareSystemShutdown()
        {
            if (quitting) return new List<String>();
            if (StartupCollectionBusy)
            {
                startupExitPending = true;
                startupCollectionQueue.Stop();
                return new List<String> { "文件收纳正在收尾，当前未关闭；请稍后再退出。" };
            }
            quitting = true;
            if (debounce != null) debounce.Stop();
            // Watchers stop raising events before panel positions and exit files are processed, so
            // file events cannot change state during the save below. They are disposed later in
            // the teardown.
            foreach (var watcher in watchers) watcher.EnableRaisingEvents = false;
            // Minimized panels are skipped, so their last remembered bounds are kept.
            foreach (var panel in Panels) if (panel.WindowState != WindowState.Minimized) panel.Remember();
            var issues = PrepareExitFiles();
            RecoveryIssues.AddRange(issues);
            // Set before Save so the saved state records whether exit preparation left issues
            // behind.
            State.SessionActive = issues.Count > 0;
            Save();
            Exiting = true;
            RestoreIconSession();
            if (desktopGuard != null) desktopGuard.Dispose();
            StopLifecycleObserver();
            StopHotkeys();
            foreach (var watcher in watchers) watcher.Dispose();
            watchers.Clear();
            // The tray is hidden first, then its icon and the tray itself are disposed. The field
            // is set to null.
            if (tray != null) { tray.Visible = false; tray.Icon.Dispose(); tray.Dispose(); tray = null; }
            return issues;
        }

        /// <summary>
        /// Actions not listed in diagnosticActions are dropped without a trace. For collect,
        /// restore and archive, any result other than "ok" also counts error_storage. That check
        /// uses the raw result, before it is normalized.
        /// </summary>
        public void RecordDiagnostic(String action, String result, int count = 1)
        {
            if (!Array.Exists(diagnosticActions, value => value == action)) return;
            if (Array.Exists(new[] { "collect", "restore", "archive" }, value => value == action) && result != "ok") TrackUsage("error_storage");
            var allowedResults = new[] { "ok", "access-denied", "in-use", "not-found", "operation-failed", "cancelled-or-blocked" };
            // Results outside the allowed list are stored as "operation-failed", so "timeout" is
            // recorded under that name. The timestamp is UTC in round-trip format.
            diagnosticEvents.Enqueue(new DiagnosticEvent
            {
                UTC = DateTime.UtcNow.ToString("o"), Action = action,
                Result = Array.Exists(allowedResults, value => value == result) ? result : "operation-failed",
                Count = count
            });
            while (diagnosticEvents.Count > 240) diagnosticEvents.Dequeue();
        }

        /// <summary>
        /// Serializes the snapshot with JavaScriptSerializer. Each panel's TagFilter is replaced by
        /// a numbered group label given in order of first appearance. For example, filters A, B, A
        /// and none become "group-1", "group-2", "group-1" and "". TaskFilter and CityKey are
        /// reduced to true or false.
        /// </summary>
        public String DiagnosticsJson()
        {
            var groups = new Dictionary<String, String>();
            int groupNumber = 0;
            var panels = Panels.Select(panel =>
            {
                String category = panel.TagFilter ?? "";
                String group = "";
                if (category != "" && !groups.TryGetValue(category, out group))
                {
                    groupNumber++;
                    group = "group-" + groupNumber;
                    groups[category] = group;
                }
                return new { Type = panel.PanelType, Group = group, Visible = panel.IsVisible, TodoFilter = !String.IsNullOrEmpty(panel.TaskFilter), City = !String.IsNullOrEmpty(panel.CityKey), Left = panel.Left, Top = panel.Top, Width = panel.Width, Height = panel.Height, State = panel.FoldState ?? "", Rate = panel.EffectiveOpacity };
            }).ToArray();
            var process = Process.GetCurrentProcess();
            var payload = new { Schema = 1, Version = Assembly.GetExecutingAssembly().GetName().Version.ToString(), GeneratedUTC = DateTime.UtcNow.ToString("o"), Platform = Environment.OSVersion.VersionString, Runtime = Environment.Version.ToString(), Isolated = IsIsolated,
                MemoryMB = Math.Round(process.WorkingSet64 / 1048576.0, 1), Automatic = State.Automatic,
                Assets = new { Total = State.Assets.Count, Stored = State.Assets.Count(a => a.Stage == "stored"), Desktop = State.Assets.Count(a => a.Stage == "desktop"), Archived = State.Assets.Count(a => a.Stage == "archived"), Pending = State.Assets.Count(IsPendingAsset), Failed = State.Assets.Count(a => !String.IsNullOrEmpty(a.LastFailureKind)) },
                Tasks = new { Total = State.Tasks.Count(t => !t.Deleted), Incomplete = State.Tasks.Count(t => !t.Deleted && !t.Done) }, Panels = panels, DesktopRecoveries = DesktopRecoveryCount, Events = diagnosticEvents.ToArray() };
            return new JavaScriptSerializer().Serialize(payload);
        }

        /// <summary>
        /// The four transitional stages that Store.Recover is expected to resolve. Assets in these
        /// stages count as pending in both diagnostics views.
        /// </summary>
        private static Boolean IsPendingAsset(Asset asset)
        {
            return asset.Stage == "collecting" || asset.Stage == "restoring" || asset.Stage == "deduplicating" || asset.Stage == "archiving";
        }

        /// <summary>
        /// Summary and JSON are taken once when the window is built; the window does not update
        /// later. Its pending figure counts each asset once if it is either in a transitional stage
        /// or has a failure kind, unlike the separate counts in the JSON.
        /// </summary>
        public Window CreateDiagnosticsWindow()
        {
            var win = UI.Dialog("诊断与验收", 600);
            var outer = new StackPanel { Margin = new Thickness(22, 12, 22, 22) };
            win.Content = new ScrollViewer { Content = outer, MaxHeight = 500, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            outer.Children.Add(UI.Text("把问题变得可复现", 19));
            outer.Children.Add(UI.Text("由我 " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3) + " · 本次运行", 11));
            var summary = new Border { CornerRadius = new CornerRadius(10), Background = diagnosticSurface, Padding = new Thickness(14), Margin = new Thickness(0, 14, 0, 14) };
            summary.Child = UI.Text("已收纳  " + State.Assets.Count(a => a.Stage == "stored") + " 项     待处理  " + State.Assets.Count(a => IsPendingAsset(a) || !String.IsNullOrEmpty(a.LastFailureKind)) + " 项\n桌面恢复  " + DesktopRecoveryCount + " 次     操作记录  " + diagnosticEvents.Count + " 条", 13);
            outer.Children.Add(summary);
            outer.Children.Add(UI.Text("导出内容：版本、数量、布局坐标、操作结果和内存占用。", 12));
            outer.Children.Add(UI.Text("不包含文件名、路径、文件正文、待办内容、主题名称或 API 密钥。仅由你保存到本地，不会上传。", 11));
            // A read-only text box is used so the JSON can be selected and copied but not edited.
            var details = UI.Input(DiagnosticsJson()); details.AcceptsReturn = true; details.TextWrapping = TextWrapping.Wrap; details.IsReadOnly = true; details.MaxHeight = 180; details.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            outer.Children.Add(new Expander { Header = "查看实际导出内容", Content = details, Margin = new Thickness(0, 12, 0, 8) });
            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            // This window closes before the recovery dialog opens. Saving opens its export window
            // modally on top.
            actions.Children.Add(UI.Button("查看恢复项", delegate { win.Close(); RecoveryDialog(); }));
            actions.Children.Add(UI.Primary("保存诊断…", delegate { CreateDiagnosticExportWindow().ShowDialog(); }));
            outer.Children.Add(actions);
            return win;
        }

        /// <summary>
        /// Same layout and name checks as CreateExportWindow, but the name defaults to a local-time
        /// stamp with a .json extension.
        /// </summary>
        public Window CreateDiagnosticExportWindow(String directory = null)
        {
            var win = UI.Dialog("保存诊断记录", 480);
            var view = new ExportViewState { Directory = directory ?? Environment.GetFolderPath(Environment.SpecialFolder.Personal) };
            win.Tag = view;
            var outer = new StackPanel { Margin = new Thickness(22, 12, 22, 22) };
            win.Content = outer;
            outer.Children.Add(UI.Text("仅保存不含个人内容的 JSON 记录。", 13));
            outer.Children.Add(UI.Text("文件名", 11));
            view.Name = UI.Input("由我诊断-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json");
            outer.Children.Add(view.Name);
            outer.Children.Add(UI.Text("保存位置", 11));
            view.Location = UI.Text(view.Directory, 12);
            outer.Children.Add(view.Location);
            outer.Children.Add(UI.Button("选择文件夹…", delegate { String path = UI.PickFolder("选择诊断保存位置", view.Directory); if (path != null) { view.Directory = path; view.Location.Text = path; } }));
            view.Status = UI.Text("", 11); outer.Children.Add(view.Status);
            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            actions.Children.Add(UI.Button("取消", delegate { win.Close(); }));
            view.Save = UI.Primary("保存记录", delegate
            {
                String typed = view.Name.Text.Trim();
                if (typed == "" || typed == "." || typed == ".." || typed.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || typed.EndsWith(".") || typed.EndsWith(" "))
                { view.Status.Text = "请填写有效文件名。"; return; }
                if (!typed.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) typed += ".json";
                String path = Path.Combine(view.Directory, typed);
                if (File.Exists(path) && UI.Message("目标文件已存在，是否替换？", "替换诊断记录", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) != MessageBoxResult.OK) return;
                // The JSON is generated again at save time, so the file may include events
                // recorded after the window opened. It is written as UTF-8 without a byte-order
                // mark.
                try { File.WriteAllText(path, DiagnosticsJson(), new UTF8Encoding(false)); view.Result = path; win.Close(); }
                catch { view.Status.Text = "保存失败，请选择可写的文件夹。"; }
            });
            actions.Children.Add(view.Save);
            outer.Children.Add(actions);
            return win;
        }

        /// <summary>
        /// Returns true and a success message when the asset's failed action was completed or found
        /// already done. Returns false with guidance otherwise. The failure kind is read first, so
        /// the choice below uses the kind as it was before recovery ran. A pending asset first goes
        /// through Store.Recover; if it is still pending, the method stops there.
        /// </summary>
        public Boolean RetryRecovery(Asset a, out String feedback)
        {
            try
            {
                String kind = a.LastFailureKind;
                if (IsPendingAsset(a))
                {
                    var issues = Store.Recover();
                    if (IsPendingAsset(a)) { feedback = "记录仍需核对。原件和目标均已保留，请查看两处位置。"; return false; }
                    // Issues from Recover are reported only once the asset has left its
                    // transitional stage.
                    if (issues.Count > 0) ReportErrors(issues);
                }
                // Repeats the failed action only from a stage where it can run: restore from
                // stored, collect from desktop or archived, archive from stored with a known
                // target. If the stage already matches the action's end state, for example restore
                // with stage desktop, only the failure fields are cleared and saved with
                // SaveStrict. Any other combination refuses.
                if (kind == "restore" && a.Stage == "stored") Store.Restore(a, a.ResumeOnStart);
                else if (kind == "collect" && (a.Stage == "desktop" || a.Stage == "archived")) Store.Collect(a.Current);
                else if (kind == "archive" && a.Stage == "stored" && !String.IsNullOrEmpty(a.RetryDirectory)) Store.Archive(a, a.RetryDirectory);
                else if ((kind == "restore" && a.Stage == "desktop") || (kind == "collect" && a.Stage == "stored") || (kind == "archive" && a.Stage == "archived"))
                { a.LastFailureKind = null; a.LastFailureCode = null; a.LastFailureUtc = DateTime.MinValue; SaveStrict(); }
                else { feedback = "请先核对文件位置；此项没有可安全重复执行的动作。"; return false; }
                // On success the store is rescanned and the recovery is counted and recorded as a
                // check-recovery diagnostic. Exceptions are turned into user hints through the
                // storage error code.
                Scan(); TrackUsage("recovery_success"); RecordDiagnostic("check-recovery", "ok"); feedback = "处理完成，文件位置与记录已更新。"; return true;
            }
            catch (Exception ex) { TrackUsage("recovery_failed"); feedback = FailureHint(StorageEngine.ErrorCode(ex)); return false; }
        }

        /// <summary>
        /// Maps three storage error codes to specific hints. Any other code, null included, gets
        /// the generic hint.
        /// </summary>
        private static String FailureHint(String code)
        {
            if (code == "in-use") return "文件正在被占用。关闭使用它的程序后重试。";
            if (code == "access-denied") return "当前权限无法移动文件。请换到可写位置，或查看原文件权限。";
            if (code == "not-found") return "记录中的文件暂不可访问。请检查目录与同步状态。";
            return "操作尚未完成，文件与恢复记录已保留，请核对位置后重试。";
        }
    }
}
