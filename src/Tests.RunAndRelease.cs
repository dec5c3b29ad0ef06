/*
 * Self-test harness for the desktop organizer. Run checks layout planning at several scales, file
 * classification, snapping, reminder state and settings persistence, then returns 0 on success or
 * 1 on the first failure. GroupDragQA and ReleaseQA work on a live DesktopApp and its panels. They
 * change visibility, grouping, fold state and position in order, so each step builds on the
 * geometry the step before left behind. Results are saved as PNG captures under the given root
 * folder and checked against the settings XML reloaded from there.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Norvetra
{
    public static partial class Tests
    {
        /// <summary>
        /// Returns a process-style exit code. Every check goes through Assert, which throws, so the
        /// first failing check skips all later ones and the catch prints it.
        /// </summary>
        public static int Run()
        {
            try
            {
                StorageTests.Run();
                DuplicateQA();
                NaturalTimeQA();
                // Builds 4 scales × 3 group counts = 12 plans. Each work area is the 2048×1080
                // physical size divided by the scale, for example 1638.4×864 at 125 percent.
                foreach (double scale in new[] { 1.0, 1.25, 1.5, 2.0 })
                    foreach (int groups in new[] { 5, 9, 16 })
                    {
                        var work = new Rect(0, 0, 2048 / scale, 1080 / scale);
                        var plan = LayoutPlanner.Plan(work, Enumerable.Repeat(false, groups).ToArray(), false);
                        // Only visible file panels and visible clock, weather and tasks widgets
                        // are checked, so a hidden widget's bounds may overlap anything.
                        var all = plan.Files.Where(f => f.Visible).Select(f => f.Bounds)
                            .Concat(new[] { plan.Clock, plan.Weather, plan.Tasks }.Where(w => w.Visible).Select(w => w.Bounds));
                        Assert(LayoutPlanner.Valid(work, all), $"logical scaled work area {scale} groups {groups}");
                    }
                Console.WriteLine("PASS: nonoverlapping layout in 100/125/150/200 percent logical work areas, 5/9/16 groups");

                Assert(Model.Classify("报告.PDF") == "工作文档", "document");
                Assert(Model.Classify("照片.png") == "图片与灵感", "image");
                Assert(Model.Classify("应用.lnk") == "常用应用", "shortcut");
                Assert(Model.Classify("素材.zip") == "临时收纳", "archive");
                // Work area is 1000×800 with a snap distance of 20. At (7,8) both gaps to the
                // top-left edges are under 20, so the point is expected to land on (0,0).
                var p = Model.Snap(7, 8, 100, 80, new Rect(0, 0, 1000, 800), new Rect[0], 20);
                Assert(p.X == 0 && p.Y == 0, "screen top left");
                // A 100×80 box at (894,715) ends at 994 and 795, within 20 of 1000 and 800. It is
                // expected to align its far edges, giving (900,720).
                p = Model.Snap(894, 715, 100, 80, new Rect(0, 0, 1000, 800), new Rect[0], 20);
                Assert(p.X == 900 && p.Y == 720, "screen bottom right");
                // The panel spans X 100 to 300. A box at X 307 is 7 away from its right edge, so
                // it is expected at 300, and Y already equals the panel top.
                p = Model.Snap(307, 100, 100, 80, new Rect(0, 0, 1000, 800), new[] { new Rect(100, 100, 200, 150) }, 20);
                Assert(p.X == 300 && p.Y == 100, "panel snap");
                // The monitor starts at X −1000, so a point 8 to its right must snap to a negative
                // coordinate.
                p = Model.Snap(-992, 8, 100, 80, new Rect(-1000, 0, 1000, 800), new Rect[0], 20);
                Assert(p.X == -1000, "negative monitor");
                // At (470,430) every edge is more than 20 from the work-area edges (570<980,
                // 510<780), so the point must not move.
                p = Model.Snap(470, 430, 100, 80, new Rect(0, 0, 1000, 800), new Rect[0], 20);
                Assert(p.X == 470 && p.Y == 430, "free movement");
                var t = new Todo { Due = DateTime.Now.AddMinutes(-1) };
                Assert(Model.IsDue(t, DateTime.Now), "overdue reminder");
                // Fired marks a reminder as already shown. Once it is set, IsDue must stay false
                // even though the due time has passed.
                t.Fired = true;
                Assert(!Model.IsDue(t, DateTime.Now), "no duplicate notification");
                t.Fired = false; t.Done = true;
                Assert(!Model.IsDue(t, DateTime.Now), "completed task muted");
                string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selftest", "settings.xml");
                State state = new State();
                state.Assignments.Add(new Assignment { Path = @"C:\桌面\报告.pdf", Group = "工作文档" });
                state.Tasks.Add(new Todo { Text = "会议", Due = new DateTime(2026, 10, 8, 14, 30, 0) });
                // The first write keeps Automatic at its default and the second writes false. The
                // .bak check below expects the second write to keep the first file's content as
                // the backup.
                Model.Write(file, state); state.Automatic = false; Model.Write(file, state);
                State b = Model.Read(file);
                Assert(!b.Automatic && b.Assignments[0].Path == state.Assignments[0].Path && b.Tasks[0].Due == state.Tasks[0].Due, "state roundtrip");
                // Reading the backup must give Automatic true, which is the value from the first
                // Write.
                Assert(Model.Read(file + ".bak").Automatic, "backup");
                Console.WriteLine("PASS: classification, edge/panel snap, negative monitor, free movement, Unicode persistence and backup");
                return 0;
            }
            catch (Exception ex) { Console.WriteLine(ex); return 1; }
        }

        /// <summary>
        /// Throws a plain Exception with a "FAIL: " prefix. Callers rely on it to stop at the first
        /// failing check.
        /// </summary>
        private static void Assert(bool value, string message) { if (!value) throw new Exception("FAIL: " + message); }

        /// <summary>
        /// Needs at least three FilesPanel instances. The third one, c, is the first panel that is
        /// neither b nor f, and First throws if there is none.
        /// </summary>
        private static void GroupDragQA(DesktopApp app, FilesPanel b, FilesPanel f, string root)
        {
            var c = app.Panels.OfType<FilesPanel>().First(p => p != b && p != f);
            // Leaves only the three test sections visible and clears every column group, so
            // automatic joining sees only these panels.
            foreach (var p in app.Panels) { p.Place.ColumnGroup = ""; p.Place.Visible = p == b || p == f || p == c; if (p.Place.Visible) p.Show(); else p.Hide(); }
            app.RefreshGroupHandles();
            // Each section is folded to height 66. The tops below are set 66 apart (50, 116, 182),
            // so each one touches the next.
            foreach (var p in new[] { b, f, c }) { p.Place.AutoHeight = false; p.Place.W = 300; p.Place.FoldW = 300; p.Place.Folded = true; p.Place.FoldH = 66; p.Place.FoldX = 100; p.Place.FoldY = 50; p.ApplyShape(); p.Width = 300; }
            b.Top = 50; f.Top = 116; c.Top = 182;
            foreach (var p in new[] { b, f, c }) p.Remember();
            app.AutoJoinColumn(b);
            Assert(new[] { b, f, c }.Select(p => p.Place.ColumnGroup).Distinct().Count() == 1 && !string.IsNullOrEmpty(b.Place.ColumnGroup),
                "three touching sections automatically form one group");
            var area = SystemParameters.WorkArea;
            // Three movers × 20 iterations gives the 60 gestures named in the messages. The
            // direction alternates, so every two gestures bring the group back to where it
            // started.
            foreach (var moving in new[] { b, f, c })
            {
                for (int i = 0; i < 20; i++)
                {
                    // Positions are captured again before each gesture and used as the baseline
                    // for both moves.
                    var positions = new[] { b, f, c }.Select(p => new Point(p.Left, p.Top)).ToArray();
                    int index = moving == b ? 0 : moving == f ? 1 : 2;
                    double direction = i % 2 == 0 ? 1 : -1;
                    app.BeginPanelDrag(moving, true);
                    moving.MoveForDrag(positions[index].X + direction * 17, positions[index].Y + direction * 13, area, true);
                    moving.MoveForDrag(positions[index].X + direction * 23, positions[index].Y + direction * 16, area, true);
                    // After moves of 17/13 and then 23/16 from the same start, every member must
                    // be offset by exactly (23,16). If the moves added up, the offset would be
                    // (40,29).
                    Assert(new[] { b, f, c }.Select((p, n) => Math.Abs(p.Left - positions[n].X - direction * 23) < .75 && Math.Abs(p.Top - positions[n].Y - direction * 16) < .75).All(v => v),
                        "60 repeated group gestures retain fixed baseline");
                    var end = new[] { b, f, c }.Select(p => new Point(p.Left, p.Top)).ToArray();
                    // The mover's drag-start point is passed in. The asserted positions must equal
                    // where the live drag left them, so the release must not move the group again.
                    app.CommitDrop(moving, positions[index]);
                    Assert(new[] { b, f, c }.Select((p, n) => Math.Abs(p.Left - end[n].X) < .75 && Math.Abs(p.Top - end[n].Y) < .75).All(v => v),
                        "60 repeated releases have no extra translation");
                }
            }

            // Expands b to height 150 so the header can be compared between the expanded and
            // folded forms.
            b.Render(); b.Place.H = 150;
            var expanded = b.HeaderGeometry();
            b.ToggleFold();
            var folded = b.HeaderGeometry();
            // Compares the header geometry entry by entry with a 0.25 tolerance. The array length
            // must not change either.
            Assert(expanded.Length == folded.Length && expanded.Zip(folded, (x, y) => Math.Abs(x - y)).All(d => d < .25),
                "header font, icon size and control positions stable across fold");
            b.ToggleFold();
            CheckHeaderHit(b, "⠿");
            Capture(b, Path.Combine(root, "automatic-group-handle.png"));
            for (int i = 0; i < 20; i++)
            {
                var beforeCycle = b.HeaderGeometry();
                b.ToggleFold(); b.ToggleFold();
                var afterCycle = b.HeaderGeometry();
                // Besides the header, f must still start exactly at the bottom of b after each
                // fold pair, within 0.75.
                Assert(beforeCycle.Zip(afterCycle, (x, y) => Math.Abs(x - y)).All(d => d < .25)
                    && Math.Abs(f.Top - b.Top - b.Height) < .75,
                    "20 collapse/expand cycles retain header and adjoining bounds");
            }
            var before = new[] { b, f, c }.Select(p => new Point(p.Left, p.Top)).ToArray();
            app.BeginPanelDrag(f, true);
            // With no fourth argument, each move is checked as a plain translation of b and c by
            // the pointer offset.
            f.MoveForDrag(before[1].X + 17, before[1].Y + 13, area);
            Assert(Math.Abs(b.Left - before[0].X - 17) < .75 && Math.Abs(c.Top - before[2].Y - 13) < .75,
                "whole group follows pointer during drag without self snap");
            f.MoveForDrag(before[1].X + 37, before[1].Y + 23, area);
            Assert(Math.Abs(b.Left - before[0].X - 37) < .75 && Math.Abs(c.Top - before[2].Y - 23) < .75,
                "repeated movement uses fixed starting geometry");
            double left = b.Left, top = c.Top;
            app.CommitDrop(f, before[1]);
            Assert(Math.Abs(b.Left - left) < .75 && Math.Abs(c.Top - top) < .75,
                "release does not translate peers twice");
            before = new[] { b, f, c }.Select(p => new Point(p.Left, p.Top)).ToArray();
            app.BeginPanelDrag(f, true);
            // A move far past the left edge must leave the whole group inside the work area, with
            // b on the left edge after the drop.
            f.MoveForDrag(-100, 0, area);
            app.CommitDrop(f, before[1]);
            Assert(Math.Abs(b.Left - area.Left) < .75 && new[] { b, f, c }.All(p => area.Contains(new Rect(p.Left, p.Top, p.Width, p.Height))),
                "group uses full bounding box when snapping to work area edges");

            b.Left = f.Left = c.Left = 100;
            // Stacks the three sections with no gaps from Top 50, then joins them again for the
            // title-drag checks.
            b.Top = 50; f.Top = b.Top + b.Height; c.Top = f.Top + f.Height;
            foreach (var p in new[] { b, f, c }) p.Remember();
            app.AutoJoinColumn(b);
            app.BeginPanelDrag(f, false);
            f.MoveForDrag(450, 116, area, true);
            // A title drag (false) must detach only f. Exact equality is used here because b and c
            // must not move at all.
            Assert(b.Left == 100 && c.Left == 100 && f.Left == 450 && string.IsNullOrEmpty(f.Place.ColumnGroup), "title drag moves only chosen section and detaches it");
            app.CommitDrop(f, new Point(100, 116));
            // Once f leaves the middle, c must move up against b's bottom and keep its group with
            // b.
            Assert(c.Top == b.Top + b.Height && b.Place.ColumnGroup == c.Place.ColumnGroup && !string.IsNullOrEmpty(b.Place.ColumnGroup) && string.IsNullOrEmpty(f.Place.ColumnGroup), "remaining group fills gap and detached member stays detached");
            app.Save();
            // Reads the settings that Save wrote under root, so membership is checked as reloaded
            // from disk rather than in memory.
            State reloaded = Model.Read(Path.Combine(root, "ui-settings.xml"));
            Assert(reloaded.Layout.First(p => p.Key == f.Key).ColumnGroup == "", "detached membership persists after restart");
            string groupBefore = b.Place.ColumnGroup; double leftBefore = b.Left;
            app.BeginPanelDrag(b, false);
            // A 1-pixel move is expected to stay below the drag threshold, so the drop counts as a
            // click.
            b.MoveForDrag(leftBefore + 1, b.Top + 1, area);
            app.CommitDrop(b, new Point(leftBefore, b.Top));
            Assert(b.Left == leftBefore && b.Place.ColumnGroup == groupBefore, "click and sub-threshold movement preserve group");
            app.ToggleColumn(b);
            Assert(string.IsNullOrEmpty(c.Place.ColumnGroup), "menu ungroup clears all members");
            app.BeginPanelDrag(b, false); app.CommitDrop(b, new Point(b.Left, b.Top));
            Assert(string.IsNullOrEmpty(b.Place.ColumnGroup), "header click does not silently recreate group");
            f.Left = 450; f.Top = 116;
            app.BeginPanelDrag(f, false);
            // Drops f exactly under b. The message calls this Alt placement, and f must stay
            // ungrouped even though it touches b.
            f.MoveForDrag(b.Left, b.Top + b.Height, area, true);
            app.CommitDrop(f, new Point(450, 116));
            Assert(string.IsNullOrEmpty(f.Place.ColumnGroup), "Alt placement stays ungrouped even at touching position");
            // f is parked at (450,50) as an obstacle and c is stacked under b again, so b and c
            // join while f stays outside the group.
            f.Left = 450; f.Top = 50; c.Top = b.Top + b.Height;
            app.AutoJoinColumn(b);
            app.BeginPanelDrag(b, true);
            b.MoveForDrag(450, 50, area, true);
            Assert(app.ActiveDropBlocked(b), "collision preview detects occupied group target");
            // The drop target is taken by f. Both members must return to X 100 together and keep
            // their shared group.
            app.CommitDrop(b, new Point(100, 50));
            Assert(b.Left == 100 && c.Left == 100 && b.Place.ColumnGroup == c.Place.ColumnGroup, "blocked group drop rolls back as one transaction");
            double cancelLeft = b.Left, cancelTop = c.Top;
            app.BeginPanelDrag(b, true);
            b.MoveForDrag(cancelLeft + 40, b.Top + 10, area, true);
            app.CancelPanelDrag(b);
            Assert(b.Left == cancelLeft && c.Top == cancelTop, "cancel restores group geometry");
            double oldWidth = b.Width;
            // Widens the right edge by 12. The other member must follow so the column keeps one
            // width.
            app.ResizeColumnEdge(b, "R", 12, 0);
            Assert(Math.Abs(b.Width - oldWidth - 12) < .75 && Math.Abs(c.Width - b.Width) < .75, "group edge resize keeps equal widths");
            app.ToggleColumn(b);
            c.Place.Visible = false; c.Hide();
            // b and f now differ in width, with f at 340. The drop preview label must show the
            // width-unifying text before the join.
            b.Left = 100; b.Top = 50; f.Left = 450; f.Top = 116; f.Width = 340;
            b.Remember(); f.Remember();
            app.BeginPanelDrag(f, false);
            f.MoveForDrag(100, b.Top + b.Height, area);
            Assert(app.ActiveDropLabel(f).Contains("统一宽度"), "different-width grouping has explicit preview");
            app.CommitDrop(f, new Point(450, 116));
            Assert(Math.Abs(b.Width - f.Width) < .75 && b.Place.ColumnGroup == f.Place.ColumnGroup && !string.IsNullOrEmpty(b.Place.ColumnGroup),
                "previewed width matches on automatic join");
            double y = f.Top;
            app.BeginPanelDrag(f, true);
            // With f grouped under b, the group left edge follows f. At X 8 it must snap to the
            // work-area left edge.
            f.MoveForDrag(8, y, area);
            Assert(Math.Abs(b.Left - area.Left) < .75, "magnet enters edge at inner threshold");
            // At 16 the snap must hold, and at 26 it must release. The edge is entered and left at
            // different distances, so small jitter near the edge does not make the group flicker.
            f.MoveForDrag(16, y, area);
            Assert(Math.Abs(b.Left - area.Left) < .75, "magnet holds across threshold jitter");
            f.MoveForDrag(26, y, area);
            Assert(Math.Abs(b.Left - 26) < .75, "magnet releases outside outer threshold");
            app.CommitDrop(f, new Point(100, y));
            Console.WriteLine("PASS: group drag live geometry, no self snap, no release jump, bounding-box edge snap, middle-member detach, gap fill, persisted membership, no-op click, menu detach, Alt bypass and collision rollback");
        }

        private static void ReleaseQA(DesktopApp app, FilesPanel files, string root)
        {
            var tasks = app.Panels.OfType<TasksPanel>().First();
            // Gives the task panel a known expanded size before folding it, so Add has to undo the
            // fold.
            tasks.Place.Visible = true; tasks.Place.Folded = false; tasks.Place.W = 330; tasks.Place.H = 390; tasks.ApplyShape(); tasks.Show();
            tasks.ToggleFold();
            tasks.Add();
            Assert(!tasks.Place.Folded && tasks.IsVisible,
                "add reminder reveals collapsed task entry");
            // Undo right after QuickAdd removes the feedback task, so it does not appear in the
            // checks that follow.
            tasks.Draft = "反馈验收"; tasks.QuickAdd(); Assert(tasks.FeedbackVisible, "quick-add feedback visible immediately"); tasks.Undo();
            tasks.Draft = "正在输入的待办，不能丢失";
            var temp = tasks.CreateTask("核对本周报表", DateTime.Now.AddMinutes(10), "本周工作");
            Assert(tasks.Draft == "正在输入的待办，不能丢失", "task insertion preserves unrelated draft");
            tasks.SetDone(temp, true);
            // Completing the task must also update the clock, which may no longer name it as the
            // nearest task.
            Assert(temp.Done && app.Panels.OfType<ClockPanel>().First().Nearest != temp, "task completion updates clock");
            tasks.Undo(); Assert(!temp.Done, "completion undo restores task");
            tasks.DeleteTask(temp);
            Assert(temp.Deleted && !tasks.VisibleTasks.Contains(temp), "task soft delete hides item");
            tasks.Undo(); Assert(!temp.Deleted, "task soft delete undo preserves identity");
            tasks.DeleteTask(temp); tasks.Filter = "已移除";
            // The assertion reads the settings file without an explicit Save, so a soft delete is
            // expected to be on disk already.
            Assert(tasks.VisibleTasks.Contains(temp) && Model.Read(Path.Combine(root, "ui-settings.xml")).Tasks.Any(v => v.Id == temp.Id && v.Deleted), "removed tasks remain recoverable after restart");
            tasks.Undo(); tasks.Filter = "今天";
            // Undo restores the task first. Its due time is then moved two days ahead to test the
            // date filters.
            tasks.SetDue(temp, DateTime.Now.AddDays(2));
            Assert(!tasks.VisibleTasks.Contains(temp), "today filter excludes future task");
            tasks.Filter = "全部";
            Assert(tasks.VisibleTasks.Contains(temp), "all filter includes future task");
            tasks.Render();
            Assert(tasks.Draft == "正在输入的待办，不能丢失", "render and widget refresh keep draft");
            Capture(tasks, Path.Combine(root, "tasks-v09.png"));

            // Substring(6) drops the first six characters of the panel key, the length of the
            // "group:" prefix that panel keys are tested for below. First throws if no stored,
            // non-directory asset is shown in this section.
            var a = app.State.Assets.First(x => x.Stage == "stored" && !x.Directory && app.Entries.Any(e => e.Path == x.Current && app.InGroup(e, files.Key.Substring(6))));
            files.SelectPaths(new[] { a.Current });
            files.Render();
            Assert(files.SelectedCount == 1, "file selection survives refresh");
            var results = app.SearchAll(Path.GetFileNameWithoutExtension(a.Current), "全部");
            Assert(results.Any(h => h.Path == a.Current), "cross-section search returns real asset");
            Assert(app.SearchAll("核对本周报表", "全部").Any(h => h.Task == temp), "search includes tasks");
            string loose = Path.Combine(root, "desktop", "未收纳搜索样本.tmp");
            File.WriteAllText(loose, "search fixture");
            // Automatic is cleared before Scan, and the test expects the new file to be found as
            // an unindexed desktop entry.
            app.State.Automatic = false; app.Scan();
            Assert(app.SearchAll("未收纳搜索样本", "全部").Any(h => h.Path == loose), "search includes unindexed desktop entries");
            app.State.LocalSuggestions = false;
            // Use is recorded once with suggestions off and again with them on. Only the opted-in
            // record may make the asset appear.
            app.RecordUse(a.Current);
            Assert(app.RecommendedFiles().Count == 0, "behavior ranking disabled by default");
            app.State.LocalSuggestions = true;
            app.RecordUse(a.Current);
            Assert(app.RecommendedFiles().Contains(a), "opt-in local usage ranks actual file");
            app.State.LocalSuggestions = false;
            string cipher = AiClient.Encrypt("fixture-key-not-a-real-secret");
            // The ciphertext must not contain the plaintext prefix, and decrypting it must give
            // back the exact input.
            Assert(!cipher.Contains("fixture-key") && AiClient.Decrypt(cipher) == "fixture-key-not-a-real-secret",
                "API key Windows-user encryption roundtrip");
            string body = AiClient.Body("deepseek-flash", "文字\"引号\"\n下一行");
            Assert(body.Contains("messages") && !body.Contains("tool_calls"), "AI request is text-only without executable tools");
            // Expects the text of choices[0].message.content from an OpenAI-style chat response.
            Assert(AiClient.Parse("{\"choices\":[{\"message\":{\"content\":\"只提供建议\"}}]}") == "只提供建议", "AI response parsing");
            // Only InvalidOperationException is caught. If Request returns, the plain Exception
            // thrown next escapes and fails the run.
            try { AiClient.Request("http://evil.example", "fixture", "m", "q"); throw new Exception("expected endpoint denial"); }
            catch (InvalidOperationException) { }
            app.RenderOverview(Path.Combine(root, "overview.png"));
            Assert(new FileInfo(Path.Combine(root, "overview.png")).Length > 1000, "work overview PNG exported");

            // Rebuilds the default composition: everything except the toolbar is shown and
            // ungrouped, and every group section except files is folded.
            foreach (var p in app.Panels) { p.Place.Visible = p.Key != "toolbar"; p.Place.ColumnGroup = ""; p.Place.Folded = p.Key.StartsWith("group:") && p != files; if (p.Place.Visible) p.Show(); else p.Hide(); }
            app.State.ClockStyle = "digital"; app.Arrange();
            files.Place.Folded = false; files.ApplyShape(); files.Render();
            ClockPanel clk = app.Panels.OfType<ClockPanel>().First(); clk.Render();
            WeatherPanel weather = app.Panels.OfType<WeatherPanel>().First(); weather.Render();
            // The fold glyph to hit depends on the current fold state, so the expected header
            // control is chosen at run time.
            CheckHeaderHit(weather, weather.Place.Folded ? "⌄" : "⌃");
            CheckHeaderHit(weather, "5日");
            CheckHeaderHit(tasks, tasks.Place.Folded ? "⌄" : "⌃");
            CheckHeaderHit(clk, clk.Place.Folded ? "⌄" : "⌃");
            bool wasFolded = weather.Place.Folded; weather.ToggleFold();
            Assert(weather.Place.Folded != wasFolded, "weather collapse button changes presentation");
            weather.ToggleFold(); Assert(weather.Place.Folded == wasFolded, "weather expands back within default layout");
            tasks.Filter = "今天"; tasks.Draft = ""; tasks.Render(); app.RefreshGroupHandles();
            // Runs a nested dispatcher loop for 800 ms. Pending layout and rendering finish before
            // window bounds are measured, and the timer stops itself and ends the frame.
            var frame = new DispatcherFrame(); var tt = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
            tt.Tick += (_, __) => { tt.Stop(); frame.Continue = false; }; tt.Start(); Dispatcher.PushFrame(frame);
            Assert(LayoutPlanner.Valid(SystemParameters.WorkArea, app.Panels.Where(p => p.Key != "toolbar" && p.Place.Visible).Select(p => new Rect(p.Left, p.Top, p.Width, p.Height))),
                "final native desktop composition contains no overlaps");
            tasks.UpdateLayout(); weather.UpdateLayout(); clk.UpdateLayout();
            Capture(weather, Path.Combine(root, "weather-final.png"));
            Capture(clk, Path.Combine(root, "clock-final.png"));
            Console.WriteLine("Weather " + weather.ContentMeasurements + "; Clock " + clk.ContentMeasurements);
            Assert(weather.ContentFits() && clk.ContentFits(), "default weather and clock fully fit without scrolling");
            Console.WriteLine("Measured task list viewport: " + tasks.ListViewport.ToString("0") + " DIP");
            // At least 90 DIP must be reserved for the list, and the first two rows may go over it
            // by at most 1.
            Assert(tasks.ListViewport >= 90 && tasks.FirstTwoRowsHeight <= tasks.ListViewport + 1, "default compact work area reserves at least two task rows");
            ComposeDesktop(app, "preview.png");
            app.SetGlobalTransparency(.25, true); Pump(80);
            // ReferenceEquals requires the caption to use the very brush object from
            // EffectiveTextBrush. A brush of the same color would not pass.
            Assert(Descendants<TextBlock>(clk).Any(caption => caption.Text == "时间" && ReferenceEquals(caption.Foreground, clk.EffectiveTextBrush)),
                "transparent labels retain chosen dark text without forced white");
            ComposeDesktop(app, "preview-transparent-dark.png", true);
            // Sets transparency to 0.65 before the final file and task captures.
            app.SetGlobalTransparency(.65, true);
            Capture(files, Path.Combine(root, "files-final.png"));
            Capture(tasks, Path.Combine(root, "tasks-final.png"));
            Console.WriteLine("PASS: stable task draft, complete/delete undo, date filters, clock sync, retained file selection, file/task search, opt-in local suggestions, encrypted key, text-only AI contract, response parsing, endpoint validation and PNG export");
        }
    }
}
