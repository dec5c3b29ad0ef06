/*
 * Keeps the app's records of in-place files and the Windows desktop icon state in line with the
 * file system. When a tracked file or folder moves, its stored paths are rewritten. When a
 * reference-only asset's path disappears, it is found again by file identity. Watchers on the
 * folders holding tracked files restart a shared debounce timer on the dispatcher thread, and
 * renames are remapped at once. Hiding the native icons takes a DesktopIconLease, which may be
 * backed by a ManagedDesktopSession and a guard process, and a two-second timer restores the
 * desktop if the session fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Threading;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Norvetra {
public partial class DesktopApp: Application {
    /// <summary>
    /// Moves every stored path under from to the same relative path under to, without saving. For
    /// example, with from "C:\A\" and to "D:\B", TrimEnd leaves "C:\A", the extra +1 skips the
    /// separator, and "C:\A\x\y.txt" becomes "D:\B\x\y.txt". Empty arguments change nothing.
    /// </summary>
    internal void RemapInPlaceChildren(string from, string to) {
        if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to)) return; Func<string,string> map = p => StorageEngine.Within(p, from) ? Path.Combine(to, p.Substring(from.TrimEnd(Path.DirectorySeparatorChar).Length + 1)) : p;
        // Assignments and exclusions both carry a Path, so one pass rewrites both lists.
        foreach (var a in State.Assignments.Concat(State.Exclusions).Where(x => StorageEngine.Within(x.Path, from)))
            a.Path = map(a.Path);
        // Moved assets take their new path as their original and re-read their identity there;
        // a file dropped from tracking has no path and stays as it is.
        foreach (var a in State.Assets.Where(x => !string.IsNullOrEmpty(x.Current) && StorageEngine.Within(x.Current, from))) { a.Current = map(a.Current); a.Original = a.Current; a.FileIdentity = FileIdentity.Read(a.Current); }
        // Ignored candidates are plain strings, so they are replaced by index rather than mutated.
        for (int i = 0; i < State.IgnoredCandidates.Count; i++) if (StorageEngine.Within(State.IgnoredCandidates[i], from)) State.IgnoredCandidates[i] = map(State.IgnoredCandidates[i]);
    }
    /// <summary>
    /// Handles a watcher rename for live assets that are reference-only or on the desktop stage. An
    /// asset matches when its path equals the old name or lies under it. Each old/new pair is
    /// passed to Remap, and state is saved once, only if some asset moved.
    /// </summary>
    internal void RemapInPlaceRename(string from, string to) {
        bool saved = false;
        foreach (Asset a in State.Assets.Where(a => a.Stage != "deleted" && (a.ReferenceOnly || a.Stage == "desktop"))) {
            string old = a.Current;
            if (!string.Equals(old, from, StringComparison.OrdinalIgnoreCase) && !StorageEngine.Within(old, from)) continue;
            // An exact match takes the new name whole; a child keeps its relative tail, so
            // "C:\Docs\a.txt" renamed from "C:\Docs" to "C:\Papers" becomes "C:\Papers\a.txt".
            string next = string.Equals(old, from, StringComparison.OrdinalIgnoreCase) ? to : Path.Combine(to, old.Substring(from.TrimEnd(Path.DirectorySeparatorChar).Length + 1));
            Remap(old, next);
            for (int i = 0; i < State.IgnoredCandidates.Count; i++) if (string.Equals(State.IgnoredCandidates[i], old, StringComparison.OrdinalIgnoreCase)) State.IgnoredCandidates[i] = next;
            a.Current = next; a.Original = next; saved = true;
        }
        if (saved) SaveStrict();
    }
    /// <summary>
    /// A change counts if the path is a tracked file, lies inside one, or contains one, so edits
    /// inside a tracked folder and changes to a folder holding a tracked file both trigger a
    /// rescan.
    /// </summary>
    bool InPlaceChangeRelevant(string path) {
        return State.Assets.Any(a => a.Stage != "deleted" && !string.IsNullOrEmpty(a.Current) && (string.Equals(a.Current, path, StringComparison.OrdinalIgnoreCase) || StorageEngine.Within(a.Current, path) || StorageEngine.Within(path, a.Current)));
    }
    /// <summary>
    /// Watches the parent folder of each live reference-only asset. When that parent is outside
    /// every root, the grandparent is watched too, so renaming the parent folder itself is also
    /// seen. Folders that are missing or inside a root are then dropped.
    /// </summary>
    internal void EnsureInPlaceWatches() {
        if (!InPlaceMode || debounce == null || Exiting) return;
        var paths = State.Assets.Where(a => a.Stage != "deleted" && a.ReferenceOnly).SelectMany(a => {
                string parent = Path.GetDirectoryName(a.Current);
                if (string.IsNullOrEmpty(parent)) return new string[0];
                if (!roots.Any(r => string.Equals(parent, r, StringComparison.OrdinalIgnoreCase) || StorageEngine.Within(parent, r))) return new[] { parent, Path.GetDirectoryName(parent) };
                return new[] { parent };
            })
            .Where(p => !string.IsNullOrEmpty(p) && Directory.Exists(p) && !roots.Any(r => string.Equals(p, r, StringComparison.OrdinalIgnoreCase) || StorageEngine.Within(p, r))).Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (string parent in paths) {
            // inPlaceParents keeps repeated calls from adding a second watcher for the same
            // folder.
            if (inPlaceParents.Contains(parent)) continue;
            try {
                FileSystemWatcher w = new FileSystemWatcher(parent) { NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite };
                FileSystemEventHandler scan = (s, e) => {
                    // Watcher events arrive off the UI thread, so the relevance check is
                    // marshalled to the dispatcher. Stopping and then starting the debounce timer
                    // resets its interval, so a burst of events yields a single tick.
                    Dispatcher.BeginInvoke(new Action(() => { if (!Exiting && InPlaceChangeRelevant(e.FullPath)) { debounce.Stop(); debounce.Start(); } }));
                };
                w.Created += scan; w.Deleted += scan; w.Changed += scan;
                // A rename is judged by its old path and remapped right away, before the debounced
                // rescan sees the new name.
                w.Renamed += (s, e) => Dispatcher.BeginInvoke(new Action(() => { if (!Exiting && InPlaceChangeRelevant(e.OldFullPath)) { RemapInPlaceRename(e.OldFullPath, e.FullPath); debounce.Stop(); debounce.Start(); } }));
                // On a watcher error, a full Scan runs instead of trusting the missed events.
                w.Error += (s, e) => Dispatcher.BeginInvoke(new Action(Scan));
                // The folder is recorded only after the watcher is running. A folder whose watcher
                // fails is skipped silently and tried again on the next call.
                w.EnableRaisingEvents = true; watchers.Add(w); inPlaceParents.Add(parent);
            } catch {}
        }
    }
    /// <summary>
    /// Checks each live reference-only asset against the disk. An existing file gets its identity
    /// recorded the first time. If a later non-empty identity differs, a different file now sits at
    /// that path, so the asset is marked deleted and its path cleared. A missing file is relinked
    /// only when exactly one candidate has the same identity; zero or several matches leave it as
    /// it is.
    /// </summary>
    internal void ReconcileInPlace(List<Entry> entries) {
        bool saved = false;
        foreach (Asset a in State.Assets.Where(a => a.Stage != "deleted" && a.ReferenceOnly).ToList()) {
            if (StorageEngine.Exists(a.Current)) {
                string identity = FileIdentity.Read(a.Current);
                // An empty identity read is neither stored as a change nor treated as a mismatch.
                if (string.IsNullOrEmpty(a.FileIdentity)) { a.FileIdentity = identity; saved |= identity.Length > 0; }
                else if (identity.Length > 0 && a.FileIdentity != identity) { a.Stage = "deleted"; a.Current = ""; saved = true; }
                continue;
            }
            // Without a stored identity there is nothing to match against.
            if (string.IsNullOrEmpty(a.FileIdentity)) continue;
            List<string> candidates = entries.Select(e => e.Path).ToList();
            // Candidates are the caller's entries plus at most 2048 items from the old parent
            // folder. Listing errors are ignored, so the entries alone are still searched.
            try { string parent = Path.GetDirectoryName(a.Current); if (Directory.Exists(parent)) candidates.AddRange(Directory.EnumerateFileSystemEntries(parent).Take(2048)); } catch {}
            List<string> matches = candidates.Distinct(StringComparer.OrdinalIgnoreCase).Where(p => FileIdentity.Read(p) == a.FileIdentity).ToList();
            if (matches.Count == 1) {
                string old = a.Current;
                a.Current = a.Original = matches[0]; Remap(old, a.Current);
                for (int i = 0; i < State.IgnoredCandidates.Count; i++) if (string.Equals(State.IgnoredCandidates[i], old, StringComparison.OrdinalIgnoreCase)) State.IgnoredCandidates[i] = a.Current;
                saved = true;
                // The relinked path is added to the caller's list if absent; a failure to read it
                // is ignored.
                if (!entries.Any(e => e.Path == a.Current)) try { entries.Add(ReadEntry(a.Current)); } catch {}
            }
        }
        if (saved) SaveStrict();
        // Relinked assets may live in folders that are not yet watched.
        EnsureInPlaceWatches();
    }

    /// <summary>
    /// The icon journal sits beside the state file, named by a fixed suffix.
    /// </summary>
    event Action IconPreferenceChanged { add { iconPreferenceChanged += value; } remove { iconPreferenceChanged -= value; } } string IconJournalPath { get { return StateFilePath + ".desktop-icons.xml"; } }
    /// <summary>
    /// Tears down the icon session, turns the hide preference off and saves, then notifies
    /// listeners.
    /// </summary>
    internal void FailManagedDesktop(Exception error) { RestoreIconSession(); State.HideDesktopIcons = false; Save(); if (iconPreferenceChanged != null) iconPreferenceChanged(); ReportOperationStatus("已恢复Windows桌面：" + error.Message); }
    internal void InitializeIconSession() {
        // The && binds first, so this returns outside in-place mode, or in isolation without test
        // icons.
        if (!InPlaceMode || IsIsolated && DesktopIconsForTest == null) return;
        try {
            // A one-time migration: state below layer version 1 is moved to version 1 with icon
            // hiding on by default.
            if (!IsIsolated && State.DesktopLayerVersion < 1) { State.DesktopLayerVersion = 1; State.HideDesktopIcons = true; SaveStrict(); }
            // A journal left by an earlier session is restored before any new hide is applied.
            DesktopIconLease.RestoreAbandoned(IconJournalPath, DesktopIconsForTest ?? new ShellDesktopIcons());
            string error;
            if (State.HideDesktopIcons && !SetNativeDesktopIconsHidden(true, out error)) ReportOperationStatus(error);
        } catch (Exception ex) { RestoreIconSession(); State.HideDesktopIcons = false; try { SaveStrict(); } catch {} ReportOperationStatus("桌面图标状态尚未恢复：" + ex.Message); }
    }
    /// <summary>
    /// The preference is stored before any desktop work. Outside in-place mode it returns false
    /// with an empty error. On any failure it disposes the session, releases the lease, turns the
    /// preference off, saves as far as possible and returns the message.
    /// </summary>
    internal bool SetNativeDesktopIconsHidden(bool value, out string error) {
        error = "";
        if (!InPlaceMode) return false;
        if (IsIsolated && DesktopIconsForTest == null) { error = "隔离测试不修改Windows桌面"; return false; }
        State.HideDesktopIcons = value;
        try {
            SaveStrict();
            if (value) {
                // A managed session is built unless running isolated without a test host handle.
                if (!IsIsolated || ManagedHostForTest != IntPtr.Zero) {
                    if (managedDesktop == null) {
                        managedDesktop = new ManagedDesktopSession(this);
                        managedDesktop.Prepare(ManagedHostForTest);
                    }
                }
                // The guard callback starts this same executable with --icon-guard, the journal
                // path and the lease token, with no window, and throws if no process starts. The
                // lease is told whether a managed session exists and is given its window handles.
                if (iconLease == null) iconLease = new DesktopIconLease(DesktopIconsForTest ?? new ShellDesktopIcons(), IconJournalPath, token => { if (IconGuardianForTest != null) { IconGuardianForTest(token); return; } ProcessStartInfo psi = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, "--icon-guard \"" + IconJournalPath + "\" " + token) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden }; using (Process p = Process.Start(psi)) { if (p == null) throw new IOException("桌面图标恢复保护未启动"); } }, managedDesktop != null, managedDesktop == null ? null : managedDesktop.Handles);
                iconLease.Acquire();
            } else if (iconLease != null) {
                // The managed session is disposed before the lease is released.
                if (managedDesktop != null) { managedDesktop.Dispose(); managedDesktop = null; }
                iconLease.Release(); iconLease = null;
            } else if (File.Exists(IconJournalPath)) {
                // With no lease but a leftover journal, it restores the journal. If the journal is
                // still there afterwards, another session holds it, so the call fails.
                DesktopIconLease.RestoreAbandoned(IconJournalPath, DesktopIconsForTest ?? new ShellDesktopIcons());
                if (File.Exists(IconJournalPath)) throw new IOException("桌面状态仍由另一会话保护。");
            }
            MonitorIconSession(); return true;
        } catch (Exception ex) { if (managedDesktop != null) { managedDesktop.Dispose(); managedDesktop = null; } try { if (iconLease != null) { iconLease.Release(); iconLease = null; } } catch {} State.HideDesktopIcons = false; try { SaveStrict(); } catch {} error = "桌面显示设置未完成：" + ex.Message; return false; }
    }
    /// <summary>
    /// The timer is created once and runs only while hiding is on and a lease is held; listeners
    /// are notified on every call.
    /// </summary>
    internal void MonitorIconSession() {
        if (iconMonitor == null) { iconMonitor = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) }; iconMonitor.Tick += (o, e) => CheckDesktopIconSession(); }
        if (State.HideDesktopIcons && iconLease != null) iconMonitor.Start(); else iconMonitor.Stop();
        if (iconPreferenceChanged != null) iconPreferenceChanged();
    }
    /// <summary>
    /// Runs on each timer tick. A ".disabled" file beside the journal switches the session off.
    /// Otherwise a heartbeat file is written with the current UTC ticks, and a session that is not
    /// Ready is rebuilt. Any exception restores the desktop and clears the preference.
    /// </summary>
    internal void CheckDesktopIconSession() {
        if (!State.HideDesktopIcons || iconLease == null || Exiting) return;
        try {
            if (managedDesktop != null) {
                if (File.Exists(IconJournalPath + ".disabled")) { State.HideDesktopIcons = false; SaveStrict(); RestoreIconSession(); ReportOperationStatus("图标层响应超时，已恢复Windows桌面图标。"); return; }
                File.WriteAllText(IconJournalPath + ".heartbeat", DateTime.UtcNow.Ticks.ToString());
                if (!managedDesktop.Ready) {
                    managedRebuildAttempts++;
                    // With attempts counted first, the tenth failed Prepare rethrows, and an
                    // eleventh entry would throw here. A successful rebuild hides the icons again
                    // and resets the count.
                    if (managedRebuildAttempts > 10) throw new IOException("Windows桌面重新连接失败");
                    managedDesktop.Dispose();
                    managedDesktop = new ManagedDesktopSession(this);
                    try { managedDesktop.Prepare(ManagedHostForTest); iconLease.UpdateWindows(managedDesktop.Handles); (DesktopIconsForTest ?? new ShellDesktopIcons()).Hidden = true; managedRebuildAttempts = 0; } catch { if (managedRebuildAttempts < 10) return; throw; }
                }
                managedDesktop.Refresh(false, true);
            }
            // If Windows has shown the icons itself, the preference is turned off and the session
            // restored. A failed save still restores, but warns that the setting was not stored.
            if ((DesktopIconsForTest ?? new ShellDesktopIcons()).Hidden) return;
            State.HideDesktopIcons = false;
            try { SaveStrict(); } catch { RestoreIconSession(); if (iconPreferenceChanged != null) iconPreferenceChanged(); ReportOperationStatus("Windows已显示图标；偏好尚未保存，下次启动前请检查设置。"); return; }
            RestoreIconSession(); if (iconPreferenceChanged != null) iconPreferenceChanged(); ReportOperationStatus("Windows已显示桌面图标，由我保留这次选择。");
        } catch (Exception ex) {
            RestoreIconSession(); State.HideDesktopIcons = false; try { SaveStrict(); } catch {}
            if (iconPreferenceChanged != null) iconPreferenceChanged(); ReportOperationStatus("已恢复Windows桌面：" + ex.Message);
        }
    }
    /// <summary>
    /// Stops the timer, disposes the session and releases the lease without changing the
    /// preference; a release error is only recorded as a diagnostic.
    /// </summary>
    internal void RestoreIconSession() {
        if (iconMonitor != null) iconMonitor.Stop();
        if (managedDesktop != null) { managedDesktop.Dispose(); managedDesktop = null; }
        try { if (iconLease != null) { iconLease.Release(); iconLease = null; } } catch (Exception ex) { RecordDiagnostic("desktop-icons", ex.Message, 1); }
    }
    /// <summary>
    /// Clears the preference first; only if that succeeds are the shell icons explicitly made
    /// visible.
    /// </summary>
    internal void ShowNativeDesktopIcons() { if (!InPlaceMode || (IsIsolated && DesktopIconsForTest == null)) return; string e; if (!SetNativeDesktopIconsHidden(false, out e)) { ReportOperationStatus(e); return; } try { (DesktopIconsForTest ?? new ShellDesktopIcons()).Hidden = false; } catch (Exception ex) { ReportOperationStatus("显示桌面图标未完成：" + ex.Message); } }
    /// <summary>
    /// The checkbox listens for preference changes only while loaded, and re-syncs on each load. If
    /// a click fails, it reverts to the stored preference and shows the error in the status text.
    /// </summary>
    internal CheckBox CreateDesktopIconToggle(TextBlock status) {
        CheckBox check = new CheckBox { Name = "HideNativeDesktopIcons", Content = "由我管理桌面图标", IsChecked = State.HideDesktopIcons, Margin = new Thickness(3, 4, 3, 8), ToolTip = "Windows提供图标、名称和系统菜单；由我负责绘制和操作，退出恢复原显示状态。" };
        Action sync = () => { check.IsChecked = State.HideDesktopIcons;};
        check.Loaded += (o, e) => { sync(); IconPreferenceChanged += sync; }; check.Unloaded += (o, e) => IconPreferenceChanged -= sync;
        check.Click += (o, e) => { string error; if (!SetNativeDesktopIconsHidden(check.IsChecked == true, out error)) { check.IsChecked = State.HideDesktopIcons; status.Text = error; } else status.Text = State.HideDesktopIcons ? "由我图标层已启用，文件仍在原位置。" : "已恢复原来的桌面显示状态。"; };
        return check;
    }
    static readonly Brush diagnosticSurface = new SolidColorBrush(Color.FromRgb(238,243,239));static readonly string[] diagnosticActions = { "collect", "restore", "archive", "panel-drag-start", "group-drag-start", "panel-drag-end", "group-drag-end", "desktop-recovery", "display-change", "resume", "save", "check-recovery" };
    class DirectoryProbe { public bool Ready; public bool Stable; public bool Invalidated; public DateTime At; public int Epoch; }
}
}
