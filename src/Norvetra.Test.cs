/*
 * Builds self-test harnesses that drive the real desktop app against throwaway folders under the
 * program's base directory. SoakRun seeds a fixture desktop, collects it, passes the setup to Soak
 * and then reads back the result.json that Soak writes. AiTransportFixture is a one-shot loopback
 * HTTP server that answers a single request with a canned status and JSON body. SelfTestSession
 * runs one long scripted sequence of assertions against panels and state that are assigned before
 * Run is called. The two scenario classes hold shared mutable state and delegates, so the tests
 * can inject a clock, panel filters and a save that fails on demand.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Norvetra
{
    public static partial class Tests
    {
        /// <summary>
        /// Returns a process exit code: a nonzero code from app.Run passes through unchanged,
        /// otherwise 0 only when result.json reports Passed as a boolean true, else 1. For example,
        /// Run returning 0 with Passed missing, false or not a bool gives 1.
        /// </summary>
        public static int SoakRun(int minutes)
        {
            // A fresh GUID folder under selftest keeps each soak run apart from earlier runs and
            // from the settings of any real install.
            var root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selftest", "soak-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            var desktop = Path.Combine(root, "desktop");
            Directory.CreateDirectory(desktop);
            // Genuine persistent fixtures: the app owns collection and disposal paths.
            for (int i = 0; i < 1000; i++) File.WriteAllText(Path.Combine(desktop, "资料-" + i.ToString("0000") + ".txt"), "soak-fixture " + i);
            // Deliberately invisible WPF modules exercise the real app/scan/render/refresh code paths
            // without pretending that synthetic drag/mouse harness calls prove desktop-shell behavior.
            var app = new DesktopApp(Path.Combine(root, "settings.xml"), new[] { desktop }, false);
            // Manual mode is set before any scan, so the explicit CollectPaths call below is the
            // only thing that collects the fixtures.
            app.State.Automatic = false;
            // The 100 tasks give the tasks panel a large list to render and refresh during the
            // loop.
            app.State.Tasks = Enumerable.Range(0, 100).Select(i => new Todo { Text = "持续运行事项 " + i }).ToList();
            var files = new FilesPanel(app, "工作文档", 80, 80);
            var tasks = new TasksPanel(app, 450, 80);
            var clock = new ClockPanel(app, 800, 80);
            // AutoHeight is turned off and Opacity is 0 before Show, so the panels exist as real
            // windows and run their render paths without being seen or resizing to their content.
            app.Panels.AddRange(new PanelWindow[] { files, tasks, clock }); foreach (var p in app.Panels) { p.Place.AutoHeight = false; p.Opacity = 0; p.Show(); }
            // Scan must run first so that Entries lists the fixture files; CollectPaths then
            // collects every scanned path, with the flag set to true.
            app.Scan(); app.CollectPaths(app.Entries.Select(e => e.Path).ToArray(), true);
            // Unfolding and fixing the height at 400 before ApplyShape and Render gives the files
            // panel a scrollable list to exercise.
            files.Place.Folded = false; files.Place.H = 400; files.ApplyShape(); files.Render();
            var initial = Path.Combine(desktop, "资料-0000.txt");
            // Single throws unless exactly one asset has the original name of fixture 0000, so a
            // duplicated or missing collection fails here before the loop starts.
            var firstAsset = app.State.Assets.Single(a => Path.GetFileName(a.Original) == "资料-0000.txt");
            // The hash of the collected copy is handed to Soak as a baseline for the same asset's
            // content.
            var checksum = PackageDeployment.Hash(firstAsset.Current);
            // All 1000 fixtures have to be in the stored stage, which proves the collection
            // happened before timing begins.
            Assert(app.State.Assets.Count == 1000 && app.State.Assets.All(a => a.Stage == "stored"), "soak begins with 1000 genuinely collected entities");
            Console.WriteLine("SOAK_ROOT: " + root);
            Console.WriteLine("START: " + minutes + " minutes; 1000 actual fixture files / 100 tasks, invisible isolated WPF modules; automated refresh, view, scroll, timer and draft retention, no real mouse/desktop lifecycle simulation");
            // Tests.Soak runs the timed loop over this setup and writes result.json; a run that ends
            // before it writes Passed (HandleFatalExit, for one) fails.
            Soak(root, desktop, app, firstAsset, initial, checksum);
            // Soak is called before Run, so the work it schedules only starts once Run begins
            // dispatching.
            int code = app.Run();
            var result = Path.Combine(root, "result.json");
            // Any of a missing file, a missing Passed key or a non-boolean value makes passed
            // false; the && chain stops before deserializing when the file is absent.
            bool passed = File.Exists(result) && new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(result)).TryGetValue("Passed", out object value) && value is bool ok && ok;
            Console.WriteLine("RESULT: " + (code == 0 && passed ? "PASS" : "FAIL"));
            return code != 0 ? code : passed ? 0 : 1;
        }
        /// <summary>
        /// Serves exactly one request: it accepts one client, reads the request, optionally waits
        /// and writes one response, then the worker ends and later connections are never accepted.
        /// </summary>
        sealed class AiTransportFixture : IDisposable
        {
            /// <summary>
            /// Port 0 makes the OS choose a free port; the chosen value is read back after Start so
            /// that Request can target it.
            /// </summary>
            TcpListener listener; Task worker; int port;
            public AiTransportFixture(int status, string json, int delay = 0)
            {
                // Binding to loopback keeps the fixture reachable only from this machine.
                listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); port = ((IPEndPoint)listener.LocalEndpoint).Port;
                worker = Task.Run(() =>
                {
                    try
                    {
                        using (var client = listener.AcceptTcpClient()) using (var stream = client.GetStream())
                        {
                            // The two second receive timeout ends a stalled client read with an
                            // exception, which the empty catch absorbs so the worker can finish.
                            client.ReceiveTimeout = 2000; var raw = new List<byte>(); int b;
                            // Reads one byte at a time until the last four bytes are CR LF CR LF,
                            // the end of the HTTP header block; past 16000 bytes without it, the
                            // request is rejected by throwing.
                            while ((b = stream.ReadByte()) >= 0) { raw.Add((byte)b); int n = raw.Count; if (n >= 4 && raw[n - 4] == 13 && raw[n - 3] == 10 && raw[n - 2] == 13 && raw[n - 1] == 10) break; if (n > 16000) throw new InvalidDataException(); }
                            // The Content-Length match is case-insensitive; for a header with
                            // Content-Length: 42 the loop below discards 42 body bytes, and with
                            // no such header it discards none.
                            var header = Encoding.ASCII.GetString(raw.ToArray()); var match = Regex.Match(header, "Content-Length: (\\d+)", RegexOptions.IgnoreCase);
                            // The body is drained but never examined, so the response depends only
                            // on the constructor arguments.
                            int remaining = match.Success ? int.Parse(match.Groups[1].Value) : 0; while (remaining-- > 0 && stream.ReadByte() >= 0) { }
                            // A positive delay holds the response back, which lets callers test
                            // client timeouts against the two second limits set in Request.
                            if (delay > 0) Thread.Sleep(delay);
                            var bytes = Encoding.UTF8.GetBytes(json);
                            // Content-Length is the UTF-8 byte count of the body, not its
                            // character count, so non-ASCII JSON is framed correctly; Connection:
                            // close tells the client no reuse follows.
                            var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " Test\r\nContent-Type: application/json\r\nContent-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n");
                            stream.Write(head, 0, head.Length); stream.Write(bytes, 0, bytes.Length);
                        }
                    }
                    catch { }
                });
            }
            public HttpWebRequest Request() { var r = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/fixture"); r.Proxy = null; r.Method = "POST"; r.ContentType = "application/json"; r.Timeout = 2000; r.ReadWriteTimeout = 2000; r.ServicePoint.Expect100Continue = false; return r; }
            /// <summary>
            /// Stopping the listener unblocks a worker still waiting in Accept; the wait is capped
            /// at 1500 ms so a stuck worker cannot hang disposal.
            /// </summary>
            public void Dispose() { listener.Stop(); worker.Wait(1500); }
        }
        /// <summary>
        /// Uses exact floating-point equality, so it only matches a SurfaceAlpha that was set to
        /// exactly 0.25.
        /// </summary>
        static bool HasQuarterSurface(PanelWindow p) { return p.SurfaceAlpha == 0.25; }
        /// <summary>
        /// Runs one scripted pass over the app; the fields must be assigned before Run, and
        /// exitCode stays 0 unless an exception escapes the script.
        /// </summary>
        sealed class SelfTestSession
        {
            public string root, desktop;
            public DesktopApp app; public Toolbar toolbar; public FilesPanel files, themePanel;
            public TasksPanel tasks; public ClockPanel clock; public WeatherPanel weather;
            public int exitCode;
            public void Run()
            {
                // The steps are order-dependent: later assertions rely on assets, links, fold
                // state, filters and saved settings left behind by earlier ones.
                try
                {
                    // Partition settings must be reachable from both the click target and an old hidden/mispositioned state.
                    toolbar.Place.H = 86; toolbar.Place.Folded = true; app.ShowSettings(); toolbar.UpdateLayout();
                    // The toolbar was given a stale height of 86 and a folded state, so
                    // ShowSettings has to unfold it and make its content fit.
                    Assert(toolbar.IsVisible && !toolbar.Place.Folded && toolbar.ContentFits(), "partition accessible settings repairs old dimensions");
                    toolbar.Hide();

                    // The drag preview is input-transparent.
                    files.SetDragFeedback(1); Assert(files.DragFeedbackIgnoresInput, "drag feedback does not intercept buttons");
                    CheckHeaderHit(files, "⚙"); CheckHeaderHit(files, "⌃"); files.SetDragFeedback(0);
                    // The click is raised as a routed event on the gear header button rather than
                    // through mouse input.
                    files.HeaderButton("⚙").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    var menu = files.HeaderButton("⚙").ContextMenu; Assert(menu != null && menu.IsOpen, "partition gear opens actionable menu");
                    // Setting the slider to 35 is expected to give a surface opacity of .65, so
                    // the slider works as a transparency percentage: 100 minus 35 leaves 65
                    // percent opaque.
                    var dialog = app.CreateTransparencyDialog(null); var slider = ((StackPanel)dialog.Content).Children.OfType<Slider>().Single(); slider.Value = 35; dialog.Close();
                    Assert(app.State.SurfaceOpacity == .65 && app.Panels.All(p => p.SurfaceAlpha == .65), "global transparency applies to groups and widgets");
                    ((MenuItem)menu.Items[menu.Items.Count - 1]).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                    Assert(toolbar.IsVisible, "partition menu opens global settings"); toolbar.Hide(); menu.IsOpen = false;
                    Assert(files.SurfaceFlush, "surface reaches window edges");
                    files.Top = themePanel.Top = SystemParameters.WorkArea.Top + 100;
                    // The theme panel starts 19 units to the right of the files panel's right
                    // edge, and AlignRow must close that gap to under 1.
                    files.Left = SystemParameters.WorkArea.Left + 24; themePanel.Left = files.Left + files.Width + 19;
                    app.AlignRow(files); Assert(Math.Abs(themePanel.Left - (files.Left + files.Width)) < 1, "row alignment has no inter-panel gap");
                    // A target 9 and 10 units inside the work area's top-left corner lies close
                    // enough that the magnets pull the panel flush to the corner.
                    var wa = SystemParameters.WorkArea; files.MoveForDrag(wa.Left + 9, wa.Top + 10, wa, false);
                    Assert(files.Left == wa.Left && files.Top == wa.Top, "drag snaps flush to screen");
                    files.Remember(); app.Save();
                    Assert(files.Left == wa.Left && files.Top == wa.Top, "release keeps magnetic placement");
                    // The same target with the last argument true must land unsnapped, within 1
                    // unit of the offsets 9 and 10.
                    files.MoveForDrag(wa.Left + 9, wa.Top + 10, wa, true);
                    Assert(Math.Abs(files.Left - wa.Left - 9) < 1 && Math.Abs(files.Top - wa.Top - 10) < 1, "Alt bypasses magnets");
                    // The count of 7 depends on what the desktop folder holds when Run begins.
                    Assert(app.Entries.Count == 7, "filesystem scan");
                    Assert(!toolbar.IsVisible, "settings hidden");
                    Assert(app.InGroup(app.Entries.First(f => f.Name == "资料文件夹"), "文件夹"), "folder category");
                    var zip = Path.Combine(desktop, "素材.zip");
                    // Manual mode makes Assign the only thing that moves the zip into storage.
                    app.SetMode(false); app.Assign(new[] { zip }, "项目资料");
                    var asset = app.State.Assets.Single(a => a.Original == zip);
                    Assert(File.Exists(asset.Current) && !File.Exists(zip), "physical collection");
                    Assert(app.InGroup(app.Entries.First(f => f.Path == asset.Current), "临时收纳") && app.InGroup(app.Entries.First(f => f.Path == asset.Current), "项目资料"), "type and theme coexist");
                    app.Assign(new[] { asset.Current }, "本周工作");
                    Assert(app.InGroup(app.Entries.First(f => f.Path == asset.Current), "项目资料") && app.InGroup(app.Entries.First(f => f.Path == asset.Current), "本周工作"), "two themes coexist");
                    Assert(app.State.Assets.Count == 1, "one physical asset");
                    // Undo reverses the most recent action first: the first call removes the
                    // second theme link, the second moves the zip back to the desktop.
                    app.Undo(); Assert(!app.InGroup(app.Entries.First(f => f.Path == asset.Current), "本周工作"), "undo theme link");
                    app.Undo(); Assert(File.Exists(zip) && asset.Stage == "desktop", "undo collection");
                    app.Assign(new[] { zip }, "项目资料");
                    // Deleting a group removes the grouping only; the collected file stays in
                    // storage.
                    app.DeleteGroup("项目资料"); Assert(File.Exists(asset.Current), "delete group retains file");
                    // The theme and link are added back by hand so that later steps find the asset
                    // in that group again.
                    app.State.Themes.Add(new Theme { Name = "项目资料", Keywords = "项目,产品" });
                    app.State.Assignments.Add(new Assignment { Path = asset.Current, Group = "项目资料" });
                    // Switching to automatic mode collects everything still on the desktop,
                    // bringing the stored count to 7.
                    app.Scan(); app.SetMode(true); Assert(app.State.Assets.Count(a => a.Stage == "stored") == 7, "automatic mode collects existing desktop");
                    app.SetMode(false); var manual = Path.Combine(desktop, "手动保留.txt"); File.WriteAllText(manual, "manual"); app.Scan();
                    Assert(File.Exists(manual), "manual mode leaves new desktop files");
                    app.SetMode(true); Assert(!File.Exists(manual), "automatic mode collects manual backlog");
                    app.ShowSettings(); Assert(toolbar.IsVisible, "visible settings entry opens toolbar");
                    files.Activate(); Assert(toolbar.IsVisible, "settings remains open after focus change"); toolbar.Hide();
                    // Forty long-named text files test automatic collection of newly created files
                    // and long labels.
                    for (int i = 0; i < 40; i++) File.WriteAllText(Path.Combine(desktop, "项目客户季度资料_长文件名测试_" + i.ToString("00") + ".txt"), "realistic fixture " + i);
                    app.Scan(); Assert(notDesktopFiles(desktop), "automatic mode collects newly created files");
                    // Each document filter is expected to match exactly one file, so the desktop
                    // must hold one file of each of these types.
                    files.SelectDocumentFilter("PDF"); Assert(files.VisibleFileCount == 1, "PDF document filter");
                    files.SelectDocumentFilter("Excel"); Assert(files.VisibleFileCount == 1, "Excel document filter");
                    files.SelectDocumentFilter("Word"); Assert(files.VisibleFileCount == 1, "Word document filter");
                    files.SelectDocumentFilter("PPT"); Assert(files.VisibleFileCount == 1, "PPT document filter");
                    app.Search = "不存在的文件"; files.Render(); Assert(files.VisibleFileCount == 0, "search combines with document type filter");
                    // The lower bound covers the stored assets plus the manual file and the 40 new
                    // files.
                    app.Search = ""; files.SelectDocumentFilter("全部"); Assert(files.VisibleFileCount >= 46, "all documents restored");
                    foreach (var view in new[] { "details", "large", "small" }) { files.Place.View = view; files.Render(); files.UpdateLayout(); Capture(files, Path.Combine(root, "files-" + view + ".png")); }
                    files.Left = SystemParameters.WorkArea.Left + 30; files.Top = SystemParameters.WorkArea.Top + 40;
                    var foldLeft = files.Left; var foldTop = files.Top; var expandedWidth = files.Width; var expandedHeight = files.Height;
                    // Folding to the bar size of 216 by 66 must change only the height and keep
                    // the width and position.
                    files.Place.FoldW = 216; files.Place.FoldH = 66; files.ToggleFold();
                    Assert(files.Height == 66 && files.Width == expandedWidth, "fold height changes without width change");
                    Assert(files.Left == foldLeft && files.Top == foldTop, "fold keeps current position");
                    CheckHeaderHit(files, "⚙"); CheckHeaderHit(files, "⌄"); Capture(files, Path.Combine(root, "fold-bar.png"));
                    // The icon and card fold styles are reshaped while the panel is still folded,
                    // and the header buttons must stay hittable in each one.
                    files.Place.FoldStyle = "icon"; files.Place.FoldW = 128; files.Place.FoldH = 88; files.ApplyShape(); files.Render();
                    CheckHeaderHit(files, "⚙"); CheckHeaderHit(files, "⌄"); Capture(files, Path.Combine(root, "fold-icon.png"));
                    files.Place.FoldStyle = "card"; files.Place.FoldW = 180; files.Place.FoldH = 112; files.ApplyShape(); files.Render();
                    CheckHeaderHit(files, "⚙"); CheckHeaderHit(files, "⌄"); Capture(files, Path.Combine(root, "fold-card.png"));
                    files.Remember(); files.ToggleFold();
                    // Expanding restores the original width; the height may shrink to the
                    // available space but not below MinHeight.
                    Assert(files.Width == expandedWidth && files.Height <= expandedHeight && files.Height >= files.MinHeight, "expanded width preserved and height constrained by available space");
                    Assert(files.Left == foldLeft && files.Top == foldTop, "expand keeps current position");
                    // The panel is folded again here, so the synthetic move below changes the
                    // collapsed position.
                    files.ToggleFold();
                    // Lightweight synthetic drag: this is the same Left/Top contract used by DragMove.
                    files.Left += 25; files.Top += 20; files.Remember(); var movedLeft = files.Left; var movedTop = files.Top;
                    // Two toggles, expand and fold, must return the panel to the moved collapsed
                    // spot instead of an earlier anchor.
                    files.ToggleFold(); files.ToggleFold();
                    Assert(files.Left == movedLeft && files.Top == movedTop, "moved collapsed position survives repeated toggles");
                    // After a third toggle the panel is expanded and saved; the expanded X and Y
                    // and the fold anchor must all equal the moved coordinates.
                    files.ToggleFold(); app.Save(); var savedFiles = Model.Read(Path.Combine(root, "ui-settings.xml")).Layout.First(p => p.Key == files.Key);
                    Assert(savedFiles.X == movedLeft && savedFiles.Y == movedTop && savedFiles.FoldX == movedLeft && savedFiles.FoldY == movedTop, "fold anchor persisted");
                    Assert(savedFiles.Opacity == .65 && Model.Read(Path.Combine(root, "ui-settings.xml")).SurfaceOpacity == .65, "global transparency persisted");
                    files.SelectDocumentFilter("Excel");
                    // Choosing a filter persists on its own, with no explicit Save call.
                    Assert(Model.Read(Path.Combine(root, "ui-settings.xml")).Layout.First(p => p.Key == files.Key).DocumentFilter == "Excel", "document filter persisted");
                    files.SelectDocumentFilter("全部");
                    // Repair an old too-short clock before visual/final validation, then verify the complete stack without overlap.
                    clock.Place.H = 115; clock.ApplyShape(); app.Arrange(); clock.Render(); clock.UpdateLayout();
                    Assert(clock.ContentFits(), "legacy short clock repaired");
                    var screen = SystemParameters.WorkArea;
                    // The toolbar and hidden panels are left out, so only visible cards are
                    // checked for overlap within the work area.
                    Assert(LayoutPlanner.Valid(screen, app.Panels.Where(p => p != toolbar && p.Place.Visible).Select(DesktopApp.CardBounds)), "whole window layout nonoverlap");
                    Capture(tasks, Path.Combine(root, "tasks.png"));
                    Capture(clock, Path.Combine(root, "clock-digital.png")); clock.SetStyle("analog"); clock.UpdateLayout();
                    Assert(clock.ContentFits(), "analog clock fits after explicit style change");
                    Capture(clock, Path.Combine(root, "clock-analog.png"));
                    Capture(weather, Path.Combine(root, "weather.png")); themePanel.Render(); Capture(themePanel, Path.Combine(root, "theme.png"));
                    toolbar.Show();
                    Capture(toolbar, Path.Combine(root, "settings.png"));
                    toolbar.Hide();
                    app.RemoveLink(asset.Current, "项目资料");
                    Assert(!app.InGroup(app.Entries.First(f => f.Path == asset.Current), "项目资料"), "remove theme only");
                    Assert(File.Exists(asset.Current), "removal keeps asset");
                    // Recreating a file at the zip's original path forces a name collision when
                    // the asset is restored.
                    app.Assign(new[] { asset.Current }, "本周工作"); File.WriteAllText(zip, "new desktop file");
                    app.RestoreFile(asset.Current);
                    // On collision the asset is restored under a different desktop path, and the
                    // new file at the original path keeps its content.
                    Assert(File.Exists(asset.Current) && asset.Stage == "desktop" && asset.Current != zip && File.ReadAllText(zip) == "new desktop file", "restore collision to desktop");
                    app.Undo(); Assert(asset.Stage == "stored" && app.InGroup(app.Entries.First(f => f.Path == asset.Current), "本周工作"), "undo collision keeps theme links");
                    app.RestoreFile(asset.Current); app.Save();
                    Assert(Model.Read(Path.Combine(root, "ui-settings.xml")).Assets.Count >= 46, "asset journal persisted");
                    app.Arrange(); ComposeDesktop(app, "preview.png", false);
                    // The preset keeps width and left; the later change of 30 in width and 20 in
                    // left must be undone by loading it.
                    app.SaveLayoutPreset("工作"); var beforeWidth = files.Width; var beforeLeft = files.Left;
                    files.Width += 30; files.Left += 20; files.Remember();
                    app.LoadLayoutPreset("工作");
                    Assert(Math.Abs(files.Width - beforeWidth) < 1 && Math.Abs(files.Left - beforeLeft) < 1, "named layout restores dimensions and coordinates");
                    Assert(Model.Read(Path.Combine(root, "ui-settings.xml")).LayoutPresets.Count == 1, "named layout persisted");
                    // A second preset is saved so the check can confirm that presets do not share
                    // the same placement objects.
                    app.SaveLayoutPreset("休闲"); Assert(StatePresetIndependent(app.State), "layout presets use independent snapshots");
                    foreach (var p in app.Panels.Where(p => p != files)) { p.Place.Visible = false; p.Hide(); }
                    files.Place.Folded = false; files.ApplyShape(); files.Place.AutoHeight = true;
                    files.SelectDocumentFilter("PDF"); var pdfHeight = files.Height; Capture(files, Path.Combine(root, "adaptive-short.png"));
                    files.SelectDocumentFilter("全部"); Capture(files, Path.Combine(root, "adaptive-long.png"));
                    // With auto height on, the single-file PDF view must be shorter than the full
                    // list, and the full list is capped at 480.
                    Assert(files.Height > pdfHeight && files.Height <= 480, "auto height responds to filtered content and caps long lists");
                    files.Hide(); app.RecoverDesktopModules(); Assert(!files.IsVisible, "desktop recovery respects deliberately hidden panels");
                    files.Show(); files.WindowState = WindowState.Minimized; app.RecoverDesktopModules();
                    // A minimized module must come back to Normal and be visible at the native
                    // window level.
                    Assert(files.WindowState == WindowState.Normal && Native.IsWindowVisible(new WindowInteropHelper(files).Handle), "minimized native desktop module restored without activation");
                    // Manual mode is set before exit, so the resume step below has to rebuild
                    // collections from saved identities and not from automatic collection.
                    app.State.Automatic = false;
                    var exitSources = app.State.Assets.Where(a => a.Stage == "stored").ToList();
                    var exitGroups = app.State.Assignments.Select(a => a.Group).OrderBy(v => v).ToArray();
                    // PrepareExitFiles returns a list of failures; an empty list means every
                    // stored source went back to the desktop, whether it was a file or a
                    // directory.
                    var failures = app.PrepareExitFiles();
                    Assert(failures.Count == 0 && exitSources.All(a => (a.Stage == "desktop" && File.Exists(a.Current)) || (a.Stage == "desktop" && Directory.Exists(a.Current))), "exit returns all physical files to desktop");
                    var restartState = Model.Read(Path.Combine(root, "ui-settings.xml"));
                    // Each returned asset must be flagged ResumeOnStart in the saved settings so
                    // the next session knows what to collect again.
                    Assert(exitSources.All(a => restartState.Assets.First(v => v.Id == a.Id).ResumeOnStart), "exit resume identities persisted");
                    app.Scan(); app.ResumeSessionCollections();
                    Assert(exitSources.All(a => a.Stage == "stored" && !a.ResumeOnStart && StorageEngine.Exists(a.Current)), "next session restores manual-mode collection membership");
                    Assert(exitGroups.SequenceEqual(app.State.Assignments.Select(a => a.Group).OrderBy(v => v)), "exit and resume keep theme assignments");
                    // I/O isolation: withhold one stored source from the exit path.
                    var locked = exitSources.First(a => !a.Directory);
                    // Opening with FileShare.None keeps the file from being moved while the stream
                    // is open.
                    using (var gatekeeper = new FileStream(locked.Current, FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        var blocked = app.PrepareExitFiles();
                        // A locked source must be reported as a failure and stay stored instead of
                        // being half-moved.
                        Assert(blocked.Count > 0 && locked.Stage == "stored" && StorageEngine.Exists(locked.Current), "exit restore failure preserves locked source and reports error");
                    }
                    // Once the stream is disposed, calling the same exit path again must succeed
                    // with no failures.
                    Assert(app.PrepareExitFiles().Count == 0, "exit restore retries after lock released");
                    app.Scan(); app.ResumeSessionCollections(); FeatureQA(app, files, themePanel, clock, weather, root);
                    Console.WriteLine("PASS: exit restores physical desktop files; resumed collection identities and memberships; named layout save/load; content-adaptive height; native minimize recovery; deliberately hidden modules stay hidden");
                    Console.WriteLine("PASS: real collection, original disappears, multi-theme single asset, undo, folder category, safe group deletion, compact shapes, UI rendering, restoration, partition menu click, transparency, drag edge and Alt bypass, legacy settings visibility");
                    Console.WriteLine("QA: " + root);
                }
                catch (Exception ex)
                {
                    // Any failed Assert or unexpected exception ends the script here and marks the
                    // session as failed through exitCode.
                    Console.WriteLine(ex);
                    exitCode = 1;
                }
                finally
                {
                    foreach (var p in app.Panels) p.Hide();
                    // Exiting is set before Shutdown, so the app's shutdown handling sees that the
                    // exit was deliberate.
                    app.Exiting = true;
                    app.Shutdown();
                }
            }
        }
        /// <summary>
        /// Shares mutable state between a test and the code it drives: Now returns whatever now was
        /// last set to, giving a controllable clock.
        /// </summary>
        sealed class ClockScenario
        {
            public double now; public FilesPanel files, theme;
            public double Now() { return now; }
            /// <summary>
            /// Compares by reference, so another FilesPanel with the same settings still counts as
            /// a different panel.
            /// </summary>
            public bool IsNotFiles(PanelWindow p) { return !ReferenceEquals(p, files); }
            public bool IsNeitherFilesNorTheme(PanelWindow p) { return !ReferenceEquals(p, files) && !ReferenceEquals(p, theme); }
        }
        /// <summary>
        /// Holds the profile path, the state and the save delegate for a test that makes a save
        /// fail partway through.
        /// </summary>
        sealed class SaveFailureScenario
        {
            public State state; public string profile; public Action save;
            public Asset crashItem;
            public int calls; public State recovered;
            public void WriteState() { Model.Write(profile, state); }
            /// <summary>
            /// Only the second call throws, and it does so without calling save; for example calls
            /// 1 and 3 run save, while call 2 raises the IOException.
            /// </summary>
            public void SaveFailingOnSecondCall() { if (++calls == 2) throw new IOException("fixture final write failure"); save(); }
            public void WriteRecovered() { Model.Write(profile, recovered); }
            /// <summary>
            /// Matches by Id, not by reference, so an Asset object reloaded from disk still counts
            /// as the crash item.
            /// </summary>
            public bool IsCrashItem(Asset a) { return a.Id == crashItem.Id; }
        }
    }
}
