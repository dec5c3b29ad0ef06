/*
 * Holds the small helper objects behind the desktop application: the AI dialog's send, cancel and
 * hand-off to the tasks panel, predicates that match panels, placements and task bindings by key,
 * geometry helpers for placing panels, and the managed-file search window. Most helpers take their
 * inputs through public fields that the caller fills in before calling a method, so those fields
 * must be set first. The file search runs its scan on a worker thread. A ticket counter makes sure
 * only the newest search's results reach the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Norvetra
{
    public partial class DesktopApp : Application
    {
        private sealed partial class AiDialogSession
        {
            /// <summary>
            /// Uses the selection if there is one, otherwise the whole output. Text over 2000
            /// characters is refused with a notice, and nothing happens when no TasksPanel is open.
            /// An existing draft is replaced only after the user confirms; Add runs before the text
            /// is written into Draft.
            /// </summary>
            public void SendToTasks()
            {
                string text = string.IsNullOrWhiteSpace(output.SelectedText) ? output.Text : output.SelectedText;
                if (string.IsNullOrWhiteSpace(text)) return;
                if (text.Length > 2000) { UI.Notify("请先选择一段适合作为事项的内容。"); return; }
                TasksPanel tasks = app.Panels.OfType<TasksPanel>().FirstOrDefault();
                if (tasks == null) return;
                if (!string.IsNullOrWhiteSpace(tasks.Draft) && UI.Message("已有未提交草稿，是否替换？", "保留输入", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) != MessageBoxResult.OK) return;
                tasks.Add();
                tasks.Draft = text;
            }

            /// <summary>
            /// A key typed into the box takes priority over the stored encrypted one. The full
            /// prompt (mode, a fixed instruction, then the input) is shown for confirmation before
            /// anything is sent or saved. The model and any new key are saved only after that
            /// confirmation. The key box is then cleared.
            /// </summary>
            public async void Send()
            {
                string apiKey = string.IsNullOrWhiteSpace(key.Password) ? AiClient.Decrypt(app.State.AIKey) : key.Password;
                if (string.IsNullOrWhiteSpace(apiKey)) { output.Text = "请填写自己的 API Key。"; return; }
                if (string.IsNullOrWhiteSpace(input.Text)) return;
                string prompt = Convert.ToString(mode.SelectedItem) + "。请用中文回答。只提出可供用户选择的建议。\n" + input.Text;
                if (UI.Message(prompt, "确认发送这些文本到 DeepSeek", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) != MessageBoxResult.OK) return;
                app.State.AIModel = Convert.ToString(model.SelectedItem) ?? "deepseek-flash";
                if (!string.IsNullOrWhiteSpace(key.Password)) app.State.AIKey = AiClient.Encrypt(key.Password);
                app.Save();
                key.Clear();
                send.IsEnabled = false;
                output.Text = "正在生成，可取消…";
                try
                {
                    try
                    {
                        // The request is stored in active before Ask is awaited, so Cancel or
                        // closing the dialog can abort it while it runs.
                        active = AiClient.Request("https://api.deepseek.com", apiKey, app.State.AIModel, prompt);
                        output.Text = await AiClient.Ask(active, app.State.AIModel, prompt);
                    }
                    catch (WebException ex) { output.Text = AiClient.ErrorMessage(ex); }
                    catch (Exception ex) { output.Text = AiClient.ErrorMessage(ex); }
                }
                finally
                {
                    // Runs on success, failure or abort, so the send button is always re-enabled
                    // and a finished request can no longer be aborted.
                    active = null;
                    send.IsEnabled = true;
                }
            }

            /// <summary>
            /// Does nothing when no request is in flight, because Send resets active to null once
            /// it ends.
            /// </summary>
            public void Cancel()
            {
                if (active != null) active.Abort();
            }

            /// <summary>
            /// Closing the dialog aborts any pending request and clears the key box, so a typed key
            /// does not stay in the control.
            /// </summary>
            public void OnClosed(object sender, EventArgs e)
            {
                if (active != null) active.Abort();
                key.Clear();
            }
        }

        /// <summary>
        /// Produces an anonymous description of one panel for a layout export. Panels that share a
        /// ColumnGroup get the same label, numbered in the order the groups are first met. For
        /// example, grouped panels in groups A, B, A become column-1, column-2, column-1. groups
        /// must be set before the first call, and groupNumber keeps counting across calls.
        /// </summary>
        private sealed class PanelLayoutExport
        {
            public Dictionary<string, string> groups;
            public int groupNumber;

            /// <summary>
            /// Id is one-based, so index 0 gives panel-1. FilesPanel instances are reported as
            /// files and the toolbar as settings. Position and size are rounded to two decimals;
            /// ungrouped panels get an empty Column.
            /// </summary>
            public object Describe(PanelWindow p, int i)
            {
                string column = "";
                if (!string.IsNullOrEmpty(p.Place.ColumnGroup))
                {
                    if (!groups.ContainsKey(p.Place.ColumnGroup)) groups[p.Place.ColumnGroup] = "column-" + (++groupNumber);
                    column = groups[p.Place.ColumnGroup];
                }
                return new
                {
                    Id = "panel-" + (i + 1),
                    Kind = p is FilesPanel ? "files" : p.Key == "toolbar" ? "settings" : p.Key,
                    Visible = p.Place.Visible,
                    Shown = p.IsVisible,
                    Folded = p.Place.Folded,
                    X = Math.Round(p.Left, 2),
                    Y = Math.Round(p.Top, 2),
                    Width = Math.Round(p.Width, 2),
                    Height = Math.Round(p.Height, 2),
                    Column = column,
                    Opacity = p.EffectiveOpacity
                };
            }
        }

        /// <summary>
        /// Substring(6) strips the first six characters of a file panel's key, the length of the
        /// group: prefix that GroupPanelMatch builds. A panel counts as orphaned when the rest of
        /// the key is not in validGroups.
        /// </summary>
        private sealed class GroupCleanup
        {
            public List<string> validGroups;

            public bool IsOrphaned(FilesPanel p) { return !validGroups.Contains(p.Key.Substring(6)); }
        }

        /// <summary>
        /// Finds the saved Placement whose key equals this panel's key.
        /// </summary>
        private sealed class PanelPlacementMatch
        {
            public PanelWindow panel;

            public bool Matches(Placement p) { return p.Key == panel.Key; }
        }

        /// <summary>
        /// Matches the panel whose key is group: followed by the group name.
        /// </summary>
        private sealed class GroupPanelMatch
        {
            public string group;

            public bool Matches(PanelWindow p) { return p.Key == "group:" + group; }
        }

        /// <summary>
        /// Finds the saved Placement whose key equals the key of the panel being restored.
        /// </summary>
        private sealed class RestoredPlacementMatch
        {
            public PanelWindow panel;

            public bool Matches(Placement p) { return p.Key == panel.Key; }
        }

        /// <summary>
        /// Inputs for finding a free position for a panel of size w by h inside area, away from the
        /// rectangles in others. A caller can turn candidate points into Spots with ToSpot, keep
        /// those that Fits accepts and rank them by Distance from current.
        /// </summary>
        private sealed class FreeSpotSearch
        {
            public Rect area;
            public Rect current;
            public double w;
            public double h;
            public Rect[] others;
            public List<double> ys;
            public PanelWindow panel;

            public sealed class Spot
            {
                public Point At;
                public Rect Bounds;
            }

            /// <summary>
            /// Obstacles exclude the panel being placed, the toolbar and any panel whose placement
            /// is hidden.
            /// </summary>
            public bool IsOther(PanelWindow p) { return p != panel && p.Key != "toolbar" && p.Place.Visible; }

            public bool OverlapsCurrent(Rect r) { return r.IntersectsWith(current); }

            /// <summary>
            /// Every x gets the same candidate Y values from ys.
            /// </summary>
            public IEnumerable<double> RowsFor(double x) { return ys; }

            public Spot ToSpot(Point at) { return new Spot { At = at, Bounds = new Rect(at.X, at.Y, w, h) }; }

            /// <summary>
            /// A spot fits only when it lies wholly inside area and meets none of others. WPF's
            /// IntersectsWith also counts rectangles that merely share an edge.
            /// </summary>
            public bool Fits(Spot spot) { return area.Contains(spot.Bounds) && !others.Any(o => o.IntersectsWith(spot.Bounds)); }

            /// <summary>
            /// Manhattan distance from the current top-left. A spot at (100, 50) for a panel at
            /// (40, 20) scores 60 + 30 = 90.
            /// </summary>
            public double Distance(Spot spot) { return Math.Abs(spot.At.X - current.X) + Math.Abs(spot.At.Y - current.Y); }
        }

        private sealed class TaskBindingCheck
        {
            public Todo task;

            /// <summary>
            /// An empty BoundTaskId means the panel is unbound, and it never counts as bound to
            /// another task.
            /// </summary>
            public bool BoundToOtherTask(TaskServicePanel p) { return p.BoundTaskId.Length > 0 && p.BoundTaskId != task.Id; }
        }

        private sealed class ServiceKeyMatch
        {
            public string key;

            public bool Matches(TaskServicePanel p) { return p.Key == key; }
        }

        /// <summary>
        /// Candidate coordinates just past another rectangle's edge. With gap 8, a rect ending at x
        /// = 300 gives 308, so the edge-touching rule in IntersectsWith does not reject the spot.
        /// </summary>
        private sealed class PanelGap
        {
            public double gap;

            public double RightOf(Rect r) { return r.Right + gap; }

            public double Below(Rect r) { return r.Bottom + gap; }
        }

        private sealed class ProposedOverlap
        {
            public Rect proposed;

            public bool Overlaps(Rect r) { return r.IntersectsWith(proposed); }
        }

        private sealed class CandidateOverlap
        {
            public Rect candidate;

            public bool Overlaps(Rect r) { return r.IntersectsWith(candidate); }
        }

        /// <summary>
        /// State of the managed-file search window. render and find are delegates set by the
        /// caller, and the event handlers call them rather than the methods directly. ticket goes
        /// up with each search so that results from an older scan can be recognised and dropped.
        /// </summary>
        private sealed class ManagedFileSearch
        {
            public Window win;
            public TextBlock status;
            public TextBox search;
            public Button clear;
            public TextBlock matchCount;
            public StackPanel rows;
            public List<FoundManagedFile> entries;
            public bool closed;
            public bool finding;
            public Button rescan;
            public int ticket;
            public Action render;
            public Action find;
            public DesktopApp app;

            public void ClearSearch() { search.Clear(); }

            public void OnClosed(object sender, EventArgs e) { closed = true; }

            /// <summary>
            /// Keeps entries whose full path contains the trimmed search text, ignoring case, so an
            /// empty search matches everything. At most 200 rows are built, and a note is added
            /// beyond that. With no match, the message depends on whether anything was found at
            /// all.
            /// </summary>
            public void Render()
            {
                rows.Children.Clear();
                List<FoundManagedFile> matched = entries.Where(f => f.Path.IndexOf(search.Text.Trim(), StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                matchCount.Text = "匹配 " + matched.Count + " / 共 " + entries.Count + " 项";
                clear.IsEnabled = search.Text.Length > 0;
                foreach (FoundManagedFile item in matched.Take(200))
                {
                    FoundManagedFile found = item;
                    StackPanel row = new StackPanel { Margin = new Thickness(3, 8, 3, 8) };
                    row.Children.Add(UI.Text(Path.GetFileName(found.Path), 14));
                    TextBlock detail = UI.Text(found.Kind + " · " + found.Path, 11);
                    detail.ToolTip = found.Path;
                    row.Children.Add(detail);
                    Button locate = UI.Button("打开所在位置", () => Locate(found));
                    locate.Name = "LocateFoundFile";
                    row.Children.Add(locate);
                    rows.Children.Add(row);
                }
                if (matched.Count == 0)
                {
                    rows.Children.Add(UI.Text(entries.Count == 0 ? "暂未找到可取回的文件。" : "没有匹配的文件名或路径，请修改搜索内容。", 12));
                    return;
                }
                if (matched.Count > 200) rows.Children.Add(UI.Text("显示前200项，请输入文件名筛选。", 11));
            }

            /// <summary>
            /// Checks the path again because the scan may be out of date. A folder is opened
            /// itself; for a file, its parent directory is opened.
            /// </summary>
            void Locate(FoundManagedFile item)
            {
                if (!ManagedFileFinder.Present(item.Path)) { status.Text = "文件位置已改变，请重新查找。"; return; }
                string folder = Directory.Exists(item.Path) ? item.Path : Path.GetDirectoryName(item.Path);
                if (!app.TryOpen(folder, true)) status.Text = "无法打开所在位置，请按上方路径手动查看。";
            }

            /// <summary>
            /// finding blocks a second run while one is active. Asset fields are copied on the UI
            /// thread so the worker scan reads a fixed snapshot. A result is applied only if the
            /// window is still open and no newer request has taken the ticket.
            /// </summary>
            public async void Find()
            {
                if (finding) return;
                finding = true;
                if (rescan != null) rescan.IsEnabled = false;
                int request = ++ticket;
                status.Text = "正在检查文件位置…";
                List<Asset> snapshots = app.State.Assets.Select(a => new Asset { Id = a.Id, Original = a.Original, Current = a.Current, PendingTarget = a.PendingTarget, BackupTarget = a.BackupTarget, Stage = a.Stage, Directory = a.Directory }).ToList();
                string vault = app.State.Vault;
                try
                {
                    try
                    {
                        Tuple<List<FoundManagedFile>, int> found = await Task.Run(() => Scan(request, snapshots, vault));
                        if (closed || request != ticket) return;
                        entries = found.Item1;
                        status.Text = "找到 " + entries.Count + " 个文件或文件夹，请自行取回。" + (found.Item2 > 0 ? " 部分位置暂不可访问，可稍后重新查找。" : "");
                        render();
                    }
                    catch
                    {
                        if (!closed && request == ticket) status.Text = "检查未完成，请重新查找；文件未被移动。";
                    }
                }
                finally
                {
                    finding = false;
                    if (!closed && rescan != null) rescan.IsEnabled = true;
                }
            }

            /// <summary>
            /// Also searches assets found only in the .bak state file, skipping any that already
            /// appear with the same Id and Current path. A failure reading the backup is ignored.
            /// The callback lets the finder stop once the window closes or a newer request starts.
            /// </summary>
            Tuple<List<FoundManagedFile>, int> Scan(int request, List<Asset> snapshots, string vault)
            {
                List<Asset> all = new List<Asset>(snapshots);
                try
                {
                    if (File.Exists(app.StateFilePath + ".bak"))
                        all.AddRange(Model.Read(app.StateFilePath + ".bak").Assets.Where(a => !all.Any(v => v.Id == a.Id && v.Current == a.Current)));
                }
                catch { }
                int skipped;
                List<FoundManagedFile> found = ManagedFileFinder.Find(all, vault, () => closed || request != ticket, out skipped);
                return Tuple.Create(found, skipped);
            }

            public void OnSearchChanged(object sender, TextChangedEventArgs e) { render(); }

            public void Rescan() { find(); }

            public void Close() { win.Close(); }

            public void OnRescanClick(object sender, RoutedEventArgs e) { find(); }
        }

        /// <summary>
        /// Rebase replaces the from prefix with to, so path must start with from. With from C:\A\
        /// and to D:\B, C:\A\x\y.txt becomes D:\B\x\y.txt: the trailing separator is trimmed first,
        /// so the +1 skips exactly one separator.
        /// </summary>
        private sealed class FolderMove
        {
            public string from;
            public string to;

            public string Rebase(string path) { return Path.Combine(to, path.Substring(from.TrimEnd(Path.DirectorySeparatorChar).Length + 1)); }

            public bool AssignmentInside(Assignment a) { return !string.IsNullOrEmpty(a.Path) && StorageEngine.Within(a.Path, from); }

            /// <summary>
            /// Deleted assets and assets without a current path are never counted as inside.
            /// </summary>
            public bool AssetInside(Asset a) { return a.Stage != "deleted" && !string.IsNullOrEmpty(a.Current) && StorageEngine.Within(a.Current, from); }
        }

        /// <summary>
        /// Two int coordinates, stored in declaration order.
        /// </summary>
        private struct HoverNativePoint
        {
            internal int X;
            internal int Y;
        }
    }
}
