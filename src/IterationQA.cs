/*
 * Runs a scripted end-to-end check of the desktop app. It builds a throwaway folder tree and
 * starts a DesktopApp against it. One ApplicationIdle callback on the app's dispatcher then
 * exercises file collection, panel layout, tasks, splitting, review, scheduling, recurrence,
 * ordering, usage sorting and background directory probing. Every assertion goes through Check,
 * which counts and prints a PASS line or throws, so the first failure skips every later step and
 * the catch turns it into exit code 1. Steps share one app instance and build on state left by
 * earlier steps, so their order matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Norvetra
{
    public static class IterationQA
    {
        /// <summary>
        /// Static and never reset, so a second Run in the same process would keep counting from the
        /// first. It counts only checks that held, because Check throws before the increment on
        /// failure. It is printed in the TOTAL line at the end.
        /// </summary>
        static int passed;

        /// <summary>
        /// The increment and PASS line come after the test, so a false value prints nothing and
        /// throws a plain Exception carrying the message. That exception reaches the catch in Run,
        /// which prints it and sets the result to 1; no later check runs.
        /// </summary>
        static void Check(bool value, string message)
        {
            if (!value) throw new Exception(message);
            passed++;
            Console.WriteLine("PASS " + message);
        }

        /// <summary>
        /// Walks the review window's layout: the window content is a ScrollViewer holding a
        /// StackPanel, and that panel's third child is the task list. In the list each TextBlock
        /// title is followed by a WrapPanel of action buttons. The method returns the action-th
        /// button of the first row whose title matches exactly. The checks below use index 0 for
        /// completing and 1 for keeping. It throws instead of returning null, so the "!= null"
        /// checks that call it act as presence checks.
        /// </summary>
        static Button ReviewButton(Window win, string title, int action)
        {
            StackPanel root = (StackPanel)((ScrollViewer)win.Content).Content;
            StackPanel tasks = (StackPanel)root.Children[2];
            // The bound stops one short of the last child, so i + 1 always indexes an existing
            // element. A title in last position, with no button row after it, is never matched.
            for (int i = 0; i < tasks.Children.Count - 1; i++)
            {
                TextBlock label = tasks.Children[i] as TextBlock;
                if (label != null && label.Text == title) return (Button)((WrapPanel)tasks.Children[i + 1]).Children[action];
            }
            throw new Exception("review row absent: " + title);
        }

        /// <summary>
        /// Polls the condition for up to 15 seconds on the calling thread's dispatcher and returns
        /// false on timeout instead of throwing; callers pass the result to Check. Each round
        /// pushes a nested frame that ends once a Background-priority item runs. Work queued at
        /// higher priority, and earlier Background items such as results posted by background work,
        /// get processed before the condition is read.
        /// </summary>
        static bool WaitProbe(Func<bool> condition)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(15);
            while (DateTime.UtcNow < deadline)
            {
                DispatcherFrame frame = new DispatcherFrame();
                // When the dispatcher reaches this Background item, setting Continue to false
                // makes PushFrame return, ending the nested loop for this round.
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate { frame.Continue = false; }));
                Dispatcher.PushFrame(frame);
                if (condition()) return true;
                // The short sleep between rounds keeps the loop from spinning the CPU while the
                // condition is still false.
                System.Threading.Thread.Sleep(10);
            }
            return false;
        }

        /// <summary>
        /// Sets up the environment, queues the whole script on the app's dispatcher and runs the
        /// app's message loop. It returns 0 when every step passed, or 1 when a check failed or a
        /// step threw. The call blocks until the script's finally block shuts the app down.
        /// </summary>
        public static int Run()
        {
            // With AutoFlush, each PASS line and the METRIC line reach standard output as soon as
            // they are written, even if the process ends abruptly.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            // A fresh GUID-named folder per run keeps leftover files or state from earlier runs
            // out of the eligibility checks and asset counts. The folder is printed in the TOTAL
            // line and is not deleted.
            string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "qa", "iteration-" + Guid.NewGuid().ToString("N"));
            string desktop = Path.Combine(root, "desktop");
            Directory.CreateDirectory(desktop);
            // The app gets a settings file inside the run folder and the temporary desktop as its
            // only folder. Later checks read the app's state file straight from disk with
            // Model.Read to confirm that changes were saved.
            DesktopApp app = new DesktopApp(Path.Combine(root, "settings.xml"), new[] { desktop }, false);
            // Captured by the queued delegate and set to 1 only in its catch; it is read after
            // app.Run returns.
            int result = 0;
            // ApplicationIdle priority makes the script start only after startup work queued at
            // higher priorities has drained. Everything below runs on the UI thread, so windows
            // can be created and button clicks raised directly.
            app.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(delegate
            {
                try
                {
                // Two file panels keyed by these group names. The candidate checks at the end show
                // "工作文档" taking document types such as PDF, while "图片与灵感" takes PNG images. The
                // numbers are initial screen coordinates.
                FilesPanel files = new FilesPanel(app, "工作文档", 100, 100);
                FilesPanel imageQA = new FilesPanel(app, "图片与灵感", 400, 100);
                app.Panels.Add(files);
                app.Panels.Add(imageQA);
                files.Place.AutoHeight = imageQA.Place.AutoHeight = false;
                files.Show();
                imageQA.Show();

                // Folder eligibility: the child is written just now, but the folder's own
                // timestamp is then backdated five minutes. Both eligibility methods must still
                // refuse, so a folder's stability is judged by its children's writes and not only
                // by the folder timestamp.
                string subdir = Path.Combine(desktop, "持续写入文件夹");
                Directory.CreateDirectory(subdir);
                string child = Path.Combine(subdir, "子文件.txt");
                File.WriteAllText(child, "directory-write-evidence");
                // Backdating has to follow the child write, because creating a file inside a
                // folder updates the folder's write time.
                Directory.SetLastWriteTimeUtc(subdir, DateTime.UtcNow.AddMinutes(-5));
                Entry subEntry = new Entry { Path = subdir, Name = Path.GetFileName(subdir), Directory = true };
                // Automatic mode is switched on before the eligibility queries, and the same
                // hand-built Entry is passed to both the runtime hint method and the startup
                // method.
                app.State.Automatic = true;
                Check(!app.PendingCollectionEligible(subEntry, false) && !app.StartupEligible(subEntry), "folder recent child write defers hint and startup collection");
                // With the child aged as well, the exclusive handle in the next block is the only
                // thing left that could block eligibility.
                File.SetLastWriteTimeUtc(child, DateTime.UtcNow.AddMinutes(-5));
                // FileShare.None makes any other open of the child fail while the handle lives.
                // The folder must stay deferred, and the child must still be in its folder.
                using (FileStream childLock = new FileStream(child, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    Check(!app.PendingCollectionEligible(subEntry, false) && !app.StartupEligible(subEntry), "locked folder child blocks hint and startup collection");
                    Check(File.Exists(child), "deferred folder child remains in original directory");
                }
                // Once the handle is disposed, nothing blocks, and both methods must report the
                // folder eligible. The folder is still at subdir afterwards, which the next step
                // relies on.
                Check(app.PendingCollectionEligible(subEntry, false) && app.StartupEligible(subEntry), "stable unlocked folder becomes eligible without moving during probe");
                // A child whose name starts with "~$" is added, and both it and the folder are
                // backdated, so age cannot be the reason for refusal. The name pattern alone must
                // defer the folder. This file stays in place and is reused later as the second
                // attachment path for tasks.
                string temporary = Path.Combine(subdir, "~$预算.xlsx");
                File.WriteAllText(temporary, "temporary-child");
                File.SetLastWriteTimeUtc(temporary, DateTime.UtcNow.AddMinutes(-5));
                Directory.SetLastWriteTimeUtc(subdir, DateTime.UtcNow.AddMinutes(-5));
                Check(!app.PendingCollectionEligible(subEntry, false), "folder containing Office temporary child is deferred");

                // Backdated ten minutes so startup collection sees the file as stable.
                string original = Path.Combine(desktop, "启动资料.pdf");
                File.WriteAllText(original, "startup-evidence");
                File.SetLastWriteTimeUtc(original, DateTime.UtcNow.AddMinutes(-10));
                app.State.Automatic = true;
                // CollectAutomaticExisting physically moves qualifying desktop files into storage.
                // The check expects the matching asset at Stage "stored", the desktop path gone,
                // and the same bytes readable at asset.Current.
                app.CollectAutomaticExisting();
                Asset asset = app.State.Assets.FirstOrDefault(delegate(Asset a) { return a.Original == original; });
                Check(asset != null && asset.Stage == "stored" && !File.Exists(original) && File.ReadAllText(asset.Current) == "startup-evidence", "startup physically collects stable local data");
                // A second startup pass over the same data must not add a second asset record.
                int count = app.State.Assets.Count;
                app.CollectAutomaticExisting();
                Check(app.State.Assets.Count == count, "startup retry retains single identity");

                // Scan only raises the group's candidate count and leaves the file in place.
                // ConfirmMatchingFiles for that group then moves it, without opening any preview
                // window.
                string fresh = Path.Combine(desktop, "运行期新增.xlsx");
                File.WriteAllText(fresh, "runtime-evidence");
                File.SetLastWriteTimeUtc(fresh, DateTime.UtcNow.AddMinutes(-10));
                app.Scan();
                Check(File.Exists(fresh) && app.CandidateCount("工作文档") == 1, "runtime scan only suggests collection");
                app.ConfirmMatchingFiles("工作文档");
                Check(!File.Exists(fresh) && app.State.Assets.Any(delegate(Asset a) { return File.ReadAllText(a.Current) == "runtime-evidence"; }), "matching confirmation collects without preview");
                // RestoreFile puts the stored asset back on the desktop at Stage "desktop". Aging
                // it ten minutes makes it eligible by age, so the startup pass, the pending badge
                // and badge confirmation must each skip it because of the recorded explicit
                // return.
                app.RestoreFile(asset.Current);
                File.SetLastWriteTimeUtc(asset.Current, DateTime.UtcNow.AddMinutes(-10));
                app.CollectAutomaticExisting();
                Check(asset.Stage == "desktop" && File.Exists(asset.Current), "explicitly returned file is not immediately recollected");
                Check(app.CandidateCount("工作文档") == 0, "explicit return suppresses runtime pending badge");
                app.ConfirmMatchingFiles("工作文档");
                Check(File.Exists(asset.Current) && asset.Stage == "desktop", "another badge confirmation does not recollect returned file");
                // Written just now, so its write time is recent and startup collection must leave
                // it in place.
                string writing = Path.Combine(desktop, "正在保存.docx");
                File.WriteAllText(writing, "writing-evidence");
                app.CollectAutomaticExisting();
                Check(File.Exists(writing), "recent write is deferred at startup");
                // app.Entries holds the app's current desktop entries. First throws if the path is
                // not listed, which would end the run through the catch.
                Check(!app.PendingCollectionEligible(app.Entries.First(delegate(Entry e) { return e.Path == writing; }), false), "recent write is deferred in runtime hint");
                // Aged first so that the exclusive read handle below is the only blocker. Startup
                // collection, the runtime hint and badge confirmation must each leave the locked
                // file where it is.
                File.SetLastWriteTimeUtc(writing, DateTime.UtcNow.AddMinutes(-10));
                using (FileStream locked = new FileStream(writing, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    app.CollectAutomaticExisting();
                    Check(File.Exists(writing), "locked file remains untouched");
                    Check(!app.PendingCollectionEligible(app.Entries.First(delegate(Entry e) { return e.Path == writing; }), false), "locked file is not offered by runtime hint");
                    app.ConfirmMatchingFiles("工作文档");
                    Check(File.Exists(writing), "runtime confirm skips locked file without moving entity");
                }
                // A "~$" file on the desktop, aged ten minutes, must be refused by name both by
                // startup collection and as a pending candidate after a fresh Scan.
                string temp = Path.Combine(desktop, "~$预算.xlsx");
                File.WriteAllText(temp, "temporary");
                File.SetLastWriteTimeUtc(temp, DateTime.UtcNow.AddMinutes(-10));
                app.CollectAutomaticExisting();
                Check(File.Exists(temp), "temporary Office file is not collected");
                app.Scan();
                Check(!app.PendingCollectionEligible(app.Entries.First(delegate(Entry e) { return e.Path == temp; }), false), "temporary Office file never becomes pending candidate");
                // Reads the state file from disk rather than memory: the returned file's current
                // path must be listed in IgnoredCandidates, so the suppression is stored by path.
                Check(Model.Read(app.StateFilePath).IgnoredCandidates.Contains(asset.Current), "explicit return suppression persists across reload");
                // A theme with only a name and no matching rules. Building a plan for it must
                // still list desktop entries, including the returned original, for manual choice.
                app.State.Themes.Add(new Theme { Name = "自由分区" });
                Check(app.BuildCollectionPlan("自由分区").Choices.Any(delegate(CollectionChoice c) { return c.Entry.Path == original; }), "unruled collection offers desktop candidates");
                // The preview window's Tag holds the CollectionPlan that its controls edit. In its
                // root StackPanel the first WrapPanel holds the bulk select buttons, and the first
                // direct Button child is confirm. Buttons are found by their Content text, so
                // relabelling them breaks these lookups.
                Window previewWindow = app.CreateCollectionPreview("自由分区", false);
                previewWindow.Show();
                CollectionPlan previewPlan = (CollectionPlan)previewWindow.Tag;
                StackPanel previewRoot = (StackPanel)previewWindow.Content;
                WrapPanel previewActions = previewRoot.Children.OfType<WrapPanel>().First();
                Button previewConfirm = previewRoot.Children.OfType<Button>().First();
                // Asset count and file bytes are snapshotted so the cancel check can prove that
                // neither changed.
                int previewAssetCount = app.State.Assets.Count;
                string previewBytes = File.ReadAllText(original);
                Check(previewPlan.Choices.Any(delegate(CollectionChoice c) { return c.Entry.Path == original; }) && previewPlan.Choices.Count > 0, "unruled actual preview includes desktop candidates");
                // RaiseEvent with Button.ClickEvent runs the button's Click handlers as a user
                // click would, without real mouse input; every later button press in the script
                // works this way.
                previewActions.Children.OfType<Button>().First(delegate(Button b) { return (string)b.Content == "全不选"; }).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                Check(previewPlan.SelectedPaths.Length == 0 && !previewConfirm.IsEnabled, "unruled preview deselection disables empty confirmation");
                previewActions.Children.OfType<Button>().First(delegate(Button b) { return (string)b.Content == "全选"; }).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                Check(previewConfirm.IsEnabled && previewPlan.SelectedPaths.Length == previewPlan.Choices.Count, "unruled preview reselect restores confirmation");
                previewRoot.Children.OfType<Button>().First(delegate(Button b) { return (string)b.Content == "取消"; }).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                Check(!previewWindow.IsVisible && app.State.Assets.Count == previewAssetCount && File.ReadAllText(original) == previewBytes, "unruled preview cancel preserves physical bytes and entity count");

                // A second preview window; the loop deselects every choice except original, so
                // confirm acts on exactly one file.
                Window retryWindow = app.CreateCollectionPreview("自由分区", false);
                retryWindow.Show();
                CollectionPlan retryPlan = (CollectionPlan)retryWindow.Tag;
                foreach (CollectionChoice c in retryPlan.Choices) c.Selected = c.Entry.Path == original;
                StackPanel retryRoot = (StackPanel)retryWindow.Content;
                Button retryConfirm = retryRoot.Children.OfType<Button>().First();
                // An exclusive handle on the state file's ".tmp" sibling is held here and in many
                // later steps. Each failed-save check relies on saving being impossible while it
                // is held. On that failure the preview must stay open, keep its one selection and
                // leave the file untouched.
                using (FileStream locked = new FileStream(app.StateFilePath + ".tmp", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    retryConfirm.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    Check(retryWindow.IsVisible
                        && retryPlan.SelectedPaths.SequenceEqual(new[] { original })
                        && File.Exists(original)
                        && File.ReadAllText(original) == previewBytes,
                        "preview failed save keeps selection window and original physical file");
                }
                // Once the handle is released, the same confirm button is pressed again without
                // reopening anything. It must succeed, and the stored asset must carry the earlier
                // asset's Id, so re-collecting reuses the existing identity.
                retryConfirm.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                Asset retryAsset = app.State.Assets.FirstOrDefault(delegate(Asset a) { return a.Id == asset.Id; });
                Check(!retryWindow.IsVisible
                    && retryAsset != null
                    && retryAsset.Stage == "stored"
                    && !File.Exists(original)
                    && File.ReadAllText(retryAsset.Current) == previewBytes,
                    "preview direct retry collects one physical file and closes after success");
                // Exactly one asset carries that Id, and the saved state holds an assignment that
                // links the current storage path to the "自由分区" group.
                Check(app.State.Assets.Count(delegate(Asset a) { return a.Id == retryAsset.Id; }) == 1
                    && Model.Read(app.StateFilePath).Assignments.Any(delegate(Assignment a) { return a.Path == retryAsset.Current && a.Group == "自由分区"; }),
                    "preview successful association persists with unique identity");
                // Returns the file to the desktop so the task steps below can attach it by its
                // original path.
                app.RestoreFile(retryAsset.Current);

                // Compact tiles at (100,100) and (300,100). Dragging files to (305,105) lands it
                // over imageQA, and the drop must keep the requested coordinates, leaving the
                // overlap in place.
                files.SetCompactTile(true);
                imageQA.SetCompactTile(true);
                files.Left = 100; files.Top = 100; imageQA.Left = 300; imageQA.Top = 100;
                app.BeginPanelDrag(files, false);
                files.MoveForDrag(305, 105, SystemParameters.WorkArea, true);
                double targetL = files.Left, targetT = files.Top;
                app.CommitDrop(files, new Point(100, 100));
                Check(files.Left == targetL && files.Top == targetT && app.HasOverlap(files), "overlap drop retains requested coordinates");

                // With imageQA at Left 172 beside files, AutoJoinColumn with null puts both tiles
                // in the same non-empty ColumnGroup.
                files.Left = 100; files.Top = 100; imageQA.Left = 172; imageQA.Top = 100;
                app.AutoJoinColumn(files, null);
                Check(files.Place.ColumnGroup != "" && files.Place.ColumnGroup == imageQA.Place.ColumnGroup, "horizontal compact tiles group");
                app.BeginPanelDrag(files, false);
                // Dragging files to (400,250) takes it out of the pair. After the drop both
                // ColumnGroups are empty, so a two-member group dissolves when one member leaves.
                files.MoveForDrag(400, 250, SystemParameters.WorkArea, true);
                app.CommitDrop(files, new Point(100, 100));
                Check(files.Place.ColumnGroup == "" && imageQA.Place.ColumnGroup == "", "compact tile can detach and move alone");
                // RenameGroup is called with the key, and GroupName looks the display name up by
                // the same key afterwards, so the key stays unchanged after a rename. A name of
                // only whitespace returns false.
                Check(app.RenameGroup("工作文档", "报表资料") && app.GroupName("工作文档") == "报表资料" && app.CandidateCount("工作文档") >= 0, "rename preserves stable classification key");
                Check(!app.RenameGroup("工作文档", " "), "blank rename rejected");
                // Full-size panels are stacked so that imageQA's top touches files' bottom.
                // Remember stores both positions, and AutoJoinColumn links them into one vertical
                // group.
                files.SetCompactTile(false); imageQA.SetCompactTile(false);
                files.Left = imageQA.Left = 100; files.Top = 100; imageQA.Top = 100 + files.Height;
                files.Remember(); imageQA.Remember();
                app.AutoJoinColumn(files, null);
                double lowerBefore = imageQA.Top, heightBefore = files.Height;
                // Place.H is the expanded height that ToggleFold applies. The follower must move
                // by exactly the height change; for example, growing from 120 to 200 pushes
                // imageQA down 80. The second toggle must put it back at its old Top.
                files.Place.H = 200;
                files.ToggleFold();
                Check(!files.Place.Folded && imageQA.Top == lowerBefore + files.Height - heightBefore, "group expansion moves downstream member");
                files.ToggleFold();
                Check(imageQA.Top == lowerBefore, "group collapse restores downstream position");

                // The pair is placed so that imageQA's bottom sits exactly on the work area's
                // bottom, so any growth of files would push the follower off screen.
                // GroupExpansionFits must refuse the 200 height, and ToggleFold then opens a
                // flyout while the panel stays Folded and the follower stays put.
                Rect workArea = SystemParameters.WorkArea;
                double nearBottom = workArea.Bottom - files.Height - imageQA.Height;
                files.Top = nearBottom; imageQA.Top = nearBottom + files.Height; files.Remember(); imageQA.Remember();
                double followerTop = imageQA.Top;
                Check(!app.GroupExpansionFits(files, new Rect(files.Left, files.Top, files.Width, files.Height), 200, workArea), "group preview detects follower leaving work area");
                files.ToggleFold();
                Check(files.FlyoutActive && files.Place.Folded, "bounded flyout replaces overflowing group expansion");
                Check(imageQA.Top == followerTop && imageQA.Top + imageQA.Height <= workArea.Bottom, "group follower remains visible above taskbar");
                files.CloseFlyout();

                // Back at Top 100 and compact, then saved and reloaded: the saved placement for
                // files.Key must have FoldX equal to the compact tile's Left.
                files.Top = 100; imageQA.Top = 100 + files.Height; files.Remember(); imageQA.Remember();
                files.SetCompactTile(true);
                app.Save();
                State reloaded = Model.Read(app.StateFilePath);
                Check(reloaded.Layout.First(delegate(Placement p) { return p.Key == files.Key; }).FoldX == files.Left, "compact location persists");
                // ToList runs the Stage filter before any restore. Afterwards every asset's
                // Current path must exist through StorageEngine.Exists.
                foreach (Asset restored in app.State.Assets.Where(delegate(Asset a) { return a.Stage == "stored"; }).ToList())
                    app.Store.Restore(restored, false, null);
                Check(app.State.Assets.All(delegate(Asset a) { return StorageEngine.Exists(a.Current); }), "all isolated data remains accessible after restore");

                // Task module. The draft holds natural-language time text. CreateFromFiles with
                // true is the blank-list drop: the task is pinned to today, while the due date
                // parsed from the draft (tomorrow) is kept and not overwritten.
                TasksPanel todayModule = new TasksPanel(app, 600, 100);
                app.Panels.Add(todayModule);
                todayModule.Show();
                todayModule.Draft = "明天下午3点处理资料";
                Todo todayDrop = todayModule.CreateFromFiles(new[] { original }, true);
                Check(todayDrop != null && todayDrop.TodayPinned && todayDrop.Due.Date == DateTime.Today.AddDays(1), "blank-list drop joins today without changing explicit future date");
                Check(todayModule.Filter == "今天" && todayModule.VisibleTasks.Contains(todayDrop), "blank-list drop remains visible in today list");
                Check(Model.Read(app.StateFilePath).Tasks.Any(delegate(Todo t) { return t.Id == todayDrop.Id && t.TodayPinned; }), "today drop persists its task identity and flag");
                // Undo reverts the last recorded action; here it removes the dropped task and the
                // original file stays on the desktop.
                todayModule.Undo();
                Check(!app.State.Tasks.Contains(todayDrop) && File.Exists(original), "blank-list drop undo removes task and preserves original file");

                // AllowDrop on the whole scroll viewer means a drop anywhere over the list, not
                // only on existing rows, is accepted.
                Check(todayModule.TestScroll.AllowDrop, "entire task scroll viewport accepts file drops");
                todayModule.Draft = "明天下午3点核对报表";
                // The original path is passed twice plus the "~$" child, and the repeated path
                // yields one attachment, so AssetIds has 2 entries. Due comes from the draft, so
                // it is not MinValue, and the text keeps the draft's words. After Undo both files
                // still exist at their paths.
                Todo dropped = todayModule.CreateFromFiles(new[] { original, original, temporary }, false);
                Check(dropped != null && dropped.AssetIds.Count == 2 && dropped.Due != DateTime.MinValue && dropped.Text.Contains("核对报表"),
                    "drop preserves natural-time draft and deduplicates attachments");
                todayModule.Undo();
                Check(!app.State.Tasks.Contains(dropped) && File.Exists(original) && File.Exists(temporary), "drop undo removes task without moving files");
                // Hour 25 is not a valid time; QuickAdd still saves a task whose text contains
                // "25点".
                todayModule.Draft = "明天25点做事";
                todayModule.QuickAdd();
                Check(app.State.Tasks.Any(delegate(Todo t) { return t.Text.Contains("25点"); }), "invalid time can save as plain text");
                // Closing the module must write the unfinished draft to the state file. Show
                // reopens the same module object, which is used for the rest of the script.
                todayModule.Draft = "待继续填写";
                todayModule.Close();
                Check(Model.Read(app.StateFilePath).TaskDraft == "待继续填写", "draft persists on module close");
                todayModule.Show();
                // DateTime.MinValue as the due value means no time is set; the timeline checks
                // below treat such tasks as loose. The task linked here is carried through the
                // split, scene and review sections.
                Todo linked = todayModule.CreateTask("附件验证", DateTime.MinValue, "", false, false);
                todayModule.LinkTaskFiles(linked, new[] { original, temporary });
                // The attachment line has two children: a Button whose content is a TextBlock with
                // the first file's real name, and a second element for the remaining files.
                StackPanel attachmentLine = todayModule.BuildAttachmentEntry(linked) as StackPanel;
                Check(attachmentLine != null && attachmentLine.Children.Count == 2
                    && ((Button)attachmentLine.Children[0]).Content is TextBlock
                    && ((TextBlock)((Button)attachmentLine.Children[0]).Content).Text == Path.GetFileName(original),
                    "attachment entry uses actual filename plus overflow");
                // sceneTask is never added to State.Tasks. PlanInfo supplies its PlanDetail, which
                // is removed from PlanDetails explicitly at the end. With PrimaryAction "file" and
                // no attachments, the first scene button must offer "关联资料" and open the "事项资料"
                // editor.
                Todo sceneTask = new Todo { Id = Guid.NewGuid().ToString("N"), Text = "补充资料场景", AssetIds = new List<string>() };
                PlanDetail scenePlan = todayModule.PlanInfo(sceneTask);
                scenePlan.PrimaryAction = "file";
                StackPanel sceneActions = new StackPanel();
                todayModule.BuildSceneActions(sceneTask, sceneActions);
                Button sceneOpen = sceneActions.Children.OfType<Button>().First();
                Check((string)sceneOpen.ToolTip == "关联资料", "missing scene exposes direct attachment repair action");
                sceneOpen.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                Window sceneRepairWindow = app.Windows.OfType<Window>().FirstOrDefault(delegate(Window w) { return w.Title == "事项资料"; });
                Check(sceneRepairWindow != null && sceneRepairWindow.IsVisible, "missing scene button opens attachment editor instead of action settings");
                if (sceneRepairWindow != null) sceneRepairWindow.Close();
                // An id that matches no asset is added. The button must still open the editor, and
                // the bad id must remain the only entry afterwards.
                sceneTask.AssetIds.Add("missing-scene-identity");
                sceneActions.Children.Clear();
                todayModule.BuildSceneActions(sceneTask, sceneActions);
                sceneOpen = sceneActions.Children.OfType<Button>().First();
                sceneOpen.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                sceneRepairWindow = app.Windows.OfType<Window>().FirstOrDefault(delegate(Window w) { return w.Title == "事项资料"; });
                Check(sceneRepairWindow != null && sceneTask.AssetIds.Single() == "missing-scene-identity", "invalid scene association remains intact while repair editor opens");
                if (sceneRepairWindow != null) sceneRepairWindow.Close();
                app.State.PlanDetails.Remove(scenePlan);

                // repairTask is added to the task list and saved before the editor opens, so the
                // later failure checks compare against saved state.
                Todo repairTask = new Todo { Text = "场景完整修正" };
                app.State.Tasks.Add(repairTask);
                PlanDetail repairPlan = todayModule.PlanInfo(repairTask);
                repairPlan.PrimaryAction = "file";
                app.Save();
                Window repairWindow = todayModule.CreateTaskFilesWindow(repairTask);
                repairWindow.Show();
                StackPanel repairRoot = (StackPanel)repairWindow.Content;
                // The picker window is found in app.Windows by its title. Its first child is a
                // ScrollViewer whose StackPanel lists stored items as check boxes; the first one
                // is ticked, and confirm is the first direct Button under the root.
                repairRoot.Children.OfType<Button>().First(delegate(Button b) { return (string)b.Content == "选择已收纳资料…"; })
                    .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                Window repairSelectWindow = app.Windows.OfType<Window>().First(delegate(Window w) { return w.Title == "选择事项资料"; });
                StackPanel repairSelectRoot = (StackPanel)repairSelectWindow.Content;
                StackPanel repairList = (StackPanel)((ScrollViewer)repairSelectRoot.Children[0]).Content;
                CheckBox repairOnly = repairList.Children.OfType<CheckBox>().First();
                repairOnly.IsChecked = true;
                Button repairConfirm = repairSelectRoot.Children.OfType<Button>().First();
                int repairAssetCount = app.State.Assets.Count;
                // While saving fails, the picker must stay open with the box still ticked, nothing
                // linked and no new asset. The retry must link exactly one existing asset with the
                // same asset count and close the picker.
                using (FileStream locked = new FileStream(app.StateFilePath + ".tmp", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    repairConfirm.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    Check(repairSelectWindow.IsVisible && repairOnly.IsChecked == true && repairTask.AssetIds.Count == 0 && app.State.Assets.Count == repairAssetCount,
                        "attachment selection failure preserves choice and original associations");
                }
                repairConfirm.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                Check(!repairSelectWindow.IsVisible && repairTask.AssetIds.Count == 1 && app.State.Assets.Count == repairAssetCount,
                    "attachment repair retries directly with one existing physical identity");
                repairWindow.Close();
                Asset repairAsset = app.State.Assets.First(delegate(Asset a) { return a.Id == repairTask.AssetIds[0]; });
                // The stored file is renamed away so it is physically missing. The scene button
                // must then offer "更新资料关联" and open the editor without changing the association.
                // The finally block moves the file back even when a check throws.
                string hiddenPath = repairAsset.Current + ".scene-test-backup";
                File.Move(repairAsset.Current, hiddenPath);
                try
                {
                    StackPanel missingFileActions = new StackPanel();
                    todayModule.BuildSceneActions(repairTask, missingFileActions);
                    Button missingFileButton = missingFileActions.Children.OfType<Button>().First();
                    Check((string)missingFileButton.ToolTip == "更新资料关联", "physically missing scene file offers repair instead of broken launch");
                    missingFileButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    Window fileRepairWindow = app.Windows.OfType<Window>().First(delegate(Window w) { return w.Title == "事项资料"; });
                    Check(fileRepairWindow.IsVisible && repairTask.AssetIds.Single() == repairAsset.Id, "physical missing repair preserves existing association identity");
                    fileRepairWindow.Close();
                }
                finally
                {
                    File.Move(hiddenPath, repairAsset.Current);
                }

                // Route action with an empty Location. FileLaunchForTest replaces real launching:
                // it records the call count and argument and returns true, so no external program
                // starts.
                repairPlan.PrimaryAction = "route";
                repairPlan.Location = "";
                app.Save();
                int launchCalls = 0;
                string launchUrl = "";
                app.FileLaunchForTest = delegate(string path)
                {
                    launchCalls++;
                    launchUrl = path;
                    return true;
                };
                StackPanel routeActions = new StackPanel();
                todayModule.BuildSceneActions(repairTask, routeActions);
                // With no location, the first button offers "添加地点", and building the buttons must
                // not launch anything by itself.
                Button addLocation = routeActions.Children.OfType<Button>().First();
                Check((string)addLocation.ToolTip == "添加地点" && launchCalls == 0, "missing location offers editing without automatic route launch");
                addLocation.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // The route editor is found by title; its second TextBox is the location field.
                Window routeEditor = app.Windows.OfType<Window>().First(delegate(Window w) { return w.Title == "从这里继续"; });
                StackPanel routeEditorRoot = (StackPanel)routeEditor.Content;
                List<TextBox> routeEditorInputs = routeEditorRoot.Children.OfType<TextBox>().ToList();
                routeEditorInputs[1].Text = "学校 东门";
                Button saveRouteEditor = routeEditorRoot.Children.OfType<Button>().First();
                // While saving fails, the editor stays open, the typed text stays, Location is
                // still empty and nothing launches. The retry stores the location and closes,
                // again without launching.
                using (FileStream locked = new FileStream(app.StateFilePath + ".tmp", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    saveRouteEditor.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    Check(routeEditor.IsVisible && routeEditorInputs[1].Text == "学校 东门" && repairPlan.Location == "" && launchCalls == 0,
                        "location save failure preserves draft and never launches route");
                }
                saveRouteEditor.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                Check(!routeEditor.IsVisible && repairPlan.Location == "学校 东门" && launchCalls == 0,
                    "location retry persists without executing suggested action");
                // Rebuilt buttons: pressing the first one launches exactly once with a map-search
                // URL whose query is Uri.EscapeDataString of the location, so the space and
                // non-ASCII characters arrive percent-encoded.
                routeActions.Children.Clear();
                todayModule.BuildSceneActions(repairTask, routeActions);
                routeActions.Children.OfType<Button>().First().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                Check(launchCalls == 1 && launchUrl == "https://www.bing.com/maps?q=" + Uri.EscapeDataString("学校 东门"),
                    "route executes only explicit button and encodes user location");
                // With PrimaryAction "none" there are no buttons, no further launch, and
                // TestFocusRunning is the same before and after building.
                repairPlan.PrimaryAction = "none";
                routeActions.Children.Clear();
                bool focusBefore = todayModule.TestFocusRunning;
                todayModule.BuildSceneActions(repairTask, routeActions);
                Check(!routeActions.Children.OfType<Button>().Any() && launchCalls == 1 && todayModule.TestFocusRunning == focusBefore,
                    "only-start scene presents no forced file route or timer primary action");
                // The launch hook is cleared, and the repair task and its plan are removed and
                // saved, so later count checks do not include them.
                app.FileLaunchForTest = null;
                app.State.Tasks.Remove(repairTask);
                app.State.PlanDetails.Remove(repairPlan);
                app.Save();

                // linked holds two attachments, original and the "~$" child. SplitByFiles takes
                // one title per attachment: the first title stays with linked (same Id, first
                // attachment), and the second becomes one new task holding the second attachment.
                // Two titles therefore give one new task, with reminders disabled and no repeat,
                // and the saved task count rises by 1.
                int tasksBefore = app.State.Tasks.Count;
                List<string> linkedAssets = linked.AssetIds.ToList();
                List<Todo> split = todayModule.SplitByFiles(linked, new List<string> { linked.Text, "独立处理第二份资料" });
                Check(split.Count == 1 && linked.AssetIds.Count == 1 && split[0].AssetIds.Single() == linkedAssets[1] && linked.Id != split[0].Id,
                    "split keeps original identity and links each file once");
                Check(split[0].ReminderDisabled && split[0].Repeat == "none" && File.Exists(original) && File.Exists(temporary), "split does not duplicate reminders or move files");
                Check(Model.Read(app.StateFilePath).Tasks.Count == tasksBefore + 1, "split persists all tasks in one transaction");
                todayModule.Undo();
                Check(app.State.Tasks.Count == tasksBefore && linked.AssetIds.SequenceEqual(linkedAssets), "split undo restores exact original associations");

                // SplitSelectedFiles moves only the listed attachment ids, with one title per id.
                // Moving the second id leaves linked with just the first, and Undo restores both
                // in their old order.
                List<string> partialOriginal = linked.AssetIds.ToList();
                List<string> partialSelected = new List<string> { partialOriginal[1] };
                List<Todo> selectedSplit = todayModule.SplitSelectedFiles(linked, partialSelected, new List<string> { "只处理第二份" });
                Check(selectedSplit.Count == 1 && linked.AssetIds.SequenceEqual(new[] { partialOriginal[0] }) && selectedSplit[0].AssetIds.Single() == partialOriginal[1],
                    "partial split leaves unselected file with original task");
                todayModule.Undo();
                Check(linked.AssetIds.SequenceEqual(partialOriginal) && !app.State.Tasks.Contains(selectedSplit[0]),
                    "partial split undo restores exact associations");
                using (FileStream locked = new FileStream(app.StateFilePath + ".tmp", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    // A failed save makes the call return an empty list with associations
                    // unchanged. An id that linked does not hold also yields an empty list.
                    Check(todayModule.SplitSelectedFiles(linked, partialSelected, new List<string> { "失败拆分" }).Count == 0 && linked.AssetIds.SequenceEqual(partialOriginal), "partial split save failure preserves original associations");
                }
                Check(todayModule.SplitSelectedFiles(linked, new List<string> { "unknown-id" }, new List<string> { "无效" }).Count == 0, "partial split rejects unrelated identity");
                // Split window: a ScrollViewer whose StackPanel holds one CheckBox and one TextBox
                // per attachment, with matching indices, and confirm as the second-to-last child.
                // With no box ticked, confirm and all titles are disabled. Ticking a box enables
                // only its title, and a whitespace title disables confirm again.
                Window splitWindow = todayModule.CreateSplitWindow(linked);
                splitWindow.Show();
                StackPanel splitRoot = (StackPanel)((ScrollViewer)splitWindow.Content).Content;
                List<CheckBox> splitChoices = splitRoot.Children.OfType<CheckBox>().ToList();
                List<TextBox> splitTitles = splitRoot.Children.OfType<TextBox>().ToList();
                Button splitConfirm = (Button)splitRoot.Children[splitRoot.Children.Count - 2];
                foreach (CheckBox choice in splitChoices) choice.IsChecked = false;
                Check(!splitConfirm.IsEnabled && splitTitles.All(delegate(TextBox input) { return !input.IsEnabled; }), "split UI zero-selection disables confirmation and titles");
                splitChoices[1].IsChecked = true;
                Check(splitConfirm.IsEnabled && splitTitles[1].IsEnabled && !splitTitles[0].IsEnabled, "split UI partial choice enables only selected title");
                string selectedTitle = splitTitles[1].Text;
                splitTitles[1].Text = " ";
                Check(!splitConfirm.IsEnabled, "split UI selected empty title cannot confirm");
                splitTitles[1].Text = selectedTitle;

                // The primary asset is pointed at the second attachment, the one being split off.
                // A failed save must leave counts, attachments and primary as they were. On
                // success the primary moves to the remaining first attachment. Undo puts it back
                // on the second, and the earlier primary is then restored and saved.
                int splitUiTasks = app.State.Tasks.Count, splitUiDetails = app.State.PlanDetails.Count;
                PlanDetail splitOriginalPlan = todayModule.PlanInfo(linked);
                string splitOriginalPrimary = splitOriginalPlan.PrimaryAssetId;
                splitOriginalPlan.PrimaryAssetId = linked.AssetIds[1];
                using (FileStream locked = new FileStream(app.StateFilePath + ".tmp", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    splitConfirm.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    Check(splitWindow.IsVisible && app.State.Tasks.Count == splitUiTasks && app.State.PlanDetails.Count == splitUiDetails && linked.AssetIds.SequenceEqual(partialOriginal) && splitOriginalPlan.PrimaryAssetId == partialOriginal[1],
                        "split UI failed save preserves tasks details and primary asset");
                }
                splitConfirm.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                Check(!splitWindow.IsVisible && app.State.Tasks.Count == splitUiTasks + 1 && linked.AssetIds.Single() == partialOriginal[0] && splitOriginalPlan.PrimaryAssetId == partialOriginal[0],
                    "split UI retry creates selected task and retains valid original primary");
                todayModule.Undo();
                Check(linked.AssetIds.SequenceEqual(partialOriginal) && splitOriginalPlan.PrimaryAssetId == partialOriginal[1] && app.State.Tasks.Count == splitUiTasks,
                    "split UI undo restores primary asset and exact original state");
                splitOriginalPlan.PrimaryAssetId = splitOriginalPrimary;
                app.Save();

                // While an unknown id is attached, SplitByFiles must refuse with an empty list and
                // keep that id. It is removed again before the next step.
                linked.AssetIds.Add("missing-identity");
                Check(todayModule.SplitByFiles(linked, new List<string> { "第一件", "第二件" }).Count == 0 && linked.AssetIds.Contains("missing-identity"), "split rejects incomplete associations without dropping missing identity");
                linked.AssetIds.Remove("missing-identity");
                // SetSceneChoice returns false for an asset id that linked does not hold; a valid
                // id becomes PrimaryAssetId. The "none" choice is confirmed from the saved file.
                Check(todayModule.SetSceneChoice(linked, "none", "") && todayModule.SceneAction(linked) == "none", "scene choice can suppress all automatic tool suggestions");
                Check(Model.Read(app.StateFilePath).PlanDetails.First(delegate(PlanDetail p) { return p.Id == linked.Id; }).PrimaryAction == "none", "manual scene choice survives reload");
                Check(!todayModule.SetSceneChoice(linked, "file", "unrelated-id"), "scene choice rejects unrelated file identity");
                Check(todayModule.SetSceneChoice(linked, "file", linked.AssetIds.Last()) && todayModule.PlanInfo(linked).PrimaryAssetId == linked.AssetIds.Last(), "scene choice selects one specific associated file");
                // StartPlan must not start the focus timer; only BeginOptionalTimer does. linked
                // is then marked done and UpdatePlanTime is called.
                todayModule.StartPlan(linked);
                Check(!todayModule.TestFocusRunning, "now-do starts context without forcing a timer");
                todayModule.BeginOptionalTimer(false);
                Check(todayModule.TestFocusRunning, "explicit optional timer starts on user action");
                todayModule.SetDone(linked, true);
                todayModule.UpdatePlanTime();

                // Three tasks: one at 14:00 today, one date-only with the last argument true
                // (all-day), and one with MinValue. TimelineTimed must hold only the first; the
                // other two belong in TimelineLoose.
                Todo timedTask = todayModule.CreateTask("时间轴精确事项", DateTime.Today.AddHours(14), "", false, false);
                Todo allDayTask = todayModule.CreateTask("全天事项", DateTime.Today, "", false, true);
                Todo looseTask = todayModule.CreateTask("未安排时刻", DateTime.MinValue, "", false, false);
                Check(todayModule.TimelineTimed(DateTime.Today).Contains(timedTask) && !todayModule.TimelineTimed(DateTime.Today).Contains(allDayTask), "timeline only places explicit times on time axis");
                Check(todayModule.TimelineLoose(DateTime.Today).Contains(looseTask) && todayModule.TimelineLoose(DateTime.Today).Contains(allDayTask), "undated and all-day tasks stay outside timed axis");
                // Every task's Due value is snapshotted in list order, so opening and closing the
                // timeline and review windows must change neither the count nor any date.
                int taskCountBeforeViews = app.State.Tasks.Count;
                List<DateTime> datesBeforeViews = app.State.Tasks.Select(delegate(Todo t) { return t.Due; }).ToList();
                Window timelineWindow = todayModule.CreateLightTimelineWindow();
                timelineWindow.Show();
                timelineWindow.Close();
                Window reviewWindow = todayModule.CreateLightReviewWindow();
                reviewWindow.Show();
                reviewWindow.Close();
                Check(app.State.Tasks.Count == taskCountBeforeViews && datesBeforeViews.SequenceEqual(app.State.Tasks.Select(delegate(Todo t) { return t.Due; })),
                    "opening and closing timeline or review never reschedules or duplicates tasks");

                // A task at 08:00 today sharing linked's first attachment, saved first. The keep
                // button (index 1) must leave it not done with the same date and attachments. A
                // fresh review window must still list it, and its complete button (index 0) must
                // mark it done with the attachments intact.
                Todo reviewActionTask = todayModule.CreateTask("回看按钮链独立事项", DateTime.Today.AddHours(8), "", false, false);
                reviewActionTask.AssetIds.Add(linked.AssetIds.First());
                app.Save();
                DateTime reviewActionDue = reviewActionTask.Due;
                List<string> reviewRelationship = reviewActionTask.AssetIds.ToList();
                Window firstReviewWindow = todayModule.CreateLightReviewWindow();
                firstReviewWindow.Show();
                ReviewButton(firstReviewWindow, reviewActionTask.Text, 1).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                Check(!reviewActionTask.Done && reviewActionTask.Due == reviewActionDue && reviewActionTask.AssetIds.SequenceEqual(reviewRelationship),
                    "review keep click preserves date and exact attachments");
                firstReviewWindow.Close();
                Window secondReviewWindow = todayModule.CreateLightReviewWindow();
                secondReviewWindow.Show();
                Check(ReviewButton(secondReviewWindow, reviewActionTask.Text, 0) != null, "kept task returns on next review without duplication");
                ReviewButton(secondReviewWindow, reviewActionTask.Text, 0).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                Check(reviewActionTask.Done && reviewActionTask.AssetIds.SequenceEqual(reviewRelationship),
                    "review complete click retains associated physical identity");
                // The Done flag is confirmed from disk under the same Id, and Undo then returns
                // the task to not done with its date and attachments.
                Check(Model.Read(app.StateFilePath).Tasks.First(delegate(Todo t) { return t.Id == reviewActionTask.Id; }).Done,
                    "review complete button persists same task identity");
                secondReviewWindow.Close();
                todayModule.Undo();
                Check(!reviewActionTask.Done && reviewActionTask.Due == reviewActionDue && reviewActionTask.AssetIds.SequenceEqual(reviewRelationship),
                    "review completion undo restores original date and attachments");
                Window failedReviewWindow = todayModule.CreateLightReviewWindow();
                failedReviewWindow.Show();
                // While saving fails, the completion click must be rolled back. The row stays in
                // the window and SaveFailureVisible is set.
                using (FileStream locked = new FileStream(app.StateFilePath + ".tmp", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    ReviewButton(failedReviewWindow, reviewActionTask.Text, 0).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    Check(!reviewActionTask.Done && reviewActionTask.Due == reviewActionDue && reviewActionTask.AssetIds.SequenceEqual(reviewRelationship),
                        "failed review completion rolls back task and attachments");
                    Check(ReviewButton(failedReviewWindow, reviewActionTask.Text, 0) != null && todayModule.SaveFailureVisible,
                        "failed review keeps actionable row and visible failure");
                }
                failedReviewWindow.Close();

                // The arguments are the anchor button, the starting time, a callback that applies
                // the chosen time through SetDue, and a predicate that reads success as no visible
                // save failure. Inside the Border a StackPanel holds a DatePicker, a Grid with
                // hour and minute ComboBoxes, and a last WrapPanel whose buttons are, by the
                // checks below, clear time (0), confirm (1) and cancel (2).
                Button timeButton = new Button();
                Popup popup = TasksPanel.TimePopup(timeButton, reviewActionTask.Due, delegate(DateTime d) { todayModule.SetDue(reviewActionTask, d); }, delegate() { return !todayModule.SaveFailureVisible; }, "提醒时间");
                StackPanel popupRoot = (StackPanel)((Border)popup.Child).Child;
                DatePicker popupDate = popupRoot.Children.OfType<DatePicker>().Single();
                popupDate.SelectedDate = DateTime.Today.AddDays(3);
                Grid popupTime = popupRoot.Children.OfType<Grid>().Single();
                List<ComboBox> popupClock = popupTime.Children.OfType<ComboBox>().ToList();
                // Index 16 and 45 select hour 16 and minute 45, which gives the expected Today + 3
                // days at 16:45 after confirm.
                popupClock[0].SelectedIndex = 16;
                popupClock[1].SelectedIndex = 45;
                WrapPanel popupActions = popupRoot.Children.OfType<WrapPanel>().Last();
                ((Button)popupActions.Children[1]).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // Confirm applied the value and closed the popup. The saved task must show the
                // same Due, and Undo must bring back the exact former 08:00 time.
                DateTime expectedPopupDue = reviewActionTask.Due;
                Check(expectedPopupDue == DateTime.Today.AddDays(3).AddHours(16).AddMinutes(45) && !popup.IsOpen,
                    "time popup confirm applies selected date hour and minute");
                Check(reviewActionTask.AssetIds.SequenceEqual(reviewRelationship) && Model.Read(app.StateFilePath).Tasks.First(delegate(Todo t) { return t.Id == reviewActionTask.Id; }).Due == reviewActionTask.Due,
                    "rescheduling preserves identity attachments and durable date");
                todayModule.Undo();
                Check(reviewActionTask.Due == reviewActionDue, "reschedule undo restores exact former time");

                // A fresh popup with the date moved to Today + 4 and the clock left untouched.
                // While saving fails, confirm must leave Due and attachments unchanged and show
                // the failure.
                popup = TasksPanel.TimePopup(timeButton, reviewActionTask.Due, delegate(DateTime d) { todayModule.SetDue(reviewActionTask, d); }, delegate() { return !todayModule.SaveFailureVisible; }, "提醒时间");
                popupRoot = (StackPanel)((Border)popup.Child).Child;
                popupDate = popupRoot.Children.OfType<DatePicker>().Single();
                popupDate.SelectedDate = DateTime.Today.AddDays(4);
                popupActions = popupRoot.Children.OfType<WrapPanel>().Last();
                using (FileStream locked = new FileStream(app.StateFilePath + ".tmp", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    ((Button)popupActions.Children[1]).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    Check(reviewActionTask.Due == reviewActionDue && reviewActionTask.AssetIds.SequenceEqual(reviewRelationship) && todayModule.SaveFailureVisible,
                        "failed popup schedule preserves original date and links");
                }
                // If the popup is still open, its date must still be Today + 4 and its clock
                // indices must equal the original hour and minute (8 and 0 for this 08:00 task). A
                // closed popup leaves retryKept false and fails the check.
                bool retryKept = false;
                if (popup.IsOpen)
                {
                    DateTime? rejectedDate = popupRoot.Children.OfType<DatePicker>().Single().SelectedDate;
                    Grid rejectedTime = popupRoot.Children.OfType<Grid>().Single();
                    int rejectedHour = rejectedTime.Children.OfType<ComboBox>().First().SelectedIndex;
                    int rejectedMinute = rejectedTime.Children.OfType<ComboBox>().Last().SelectedIndex;
                    retryKept = rejectedDate.HasValue && rejectedDate.Value == DateTime.Today.AddDays(4) && rejectedHour == reviewActionDue.Hour && rejectedMinute == reviewActionDue.Minute;
                }
                Check(retryKept, "failed schedule keeps popup and selected date for retry");
                ((Button)popupActions.Children[1]).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // Pressing the same confirm button again succeeds: the popup closes, the date is
                // Today + 4, and the successful save clears the failure indicator.
                Check(!popup.IsOpen && reviewActionTask.Due.Date == DateTime.Today.AddDays(4) && !todayModule.SaveFailureVisible,
                    "schedule retries selected value successfully after save recovery");
                todayModule.Undo();
                Check(reviewActionTask.Due == reviewActionDue, "retry undo preserves original schedule");
                // After Undo, the popup is closed by hand before the next one is built.
                popup.IsOpen = false;

                // Clear-time button (index 0): while saving fails, the popup stays open and Due is
                // unchanged. The retry sets Due to MinValue, meaning no time, and Undo restores
                // 08:00.
                popup = TasksPanel.TimePopup(timeButton, reviewActionTask.Due, delegate(DateTime d) { todayModule.SetDue(reviewActionTask, d); }, delegate() { return !todayModule.SaveFailureVisible; }, "提醒时间");
                popupRoot = (StackPanel)((Border)popup.Child).Child;
                popupActions = popupRoot.Children.OfType<WrapPanel>().Last();
                using (FileStream locked = new FileStream(app.StateFilePath + ".tmp", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    ((Button)popupActions.Children[0]).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    Check(popup.IsOpen && reviewActionTask.Due == reviewActionDue, "failed unset-time keeps original schedule and popup");
                }
                ((Button)popupActions.Children[0]).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                Check(!popup.IsOpen && reviewActionTask.Due == DateTime.MinValue, "unset-time retry succeeds without changing task identity");
                todayModule.Undo();
                Check(reviewActionTask.Due == reviewActionDue, "unset-time undo restores precise previous time");

                // The date is changed to Today + 8, but cancel (index 2) must close the popup and
                // apply nothing.
                popup = TasksPanel.TimePopup(timeButton, reviewActionTask.Due, delegate(DateTime d) { todayModule.SetDue(reviewActionTask, d); }, delegate() { return !todayModule.SaveFailureVisible; }, "提醒时间");
                popupRoot = (StackPanel)((Border)popup.Child).Child;
                DatePicker cancelDate = popupRoot.Children.OfType<DatePicker>().Single();
                cancelDate.SelectedDate = DateTime.Today.AddDays(8);
                popupActions = popupRoot.Children.OfType<WrapPanel>().Last();
                ((Button)popupActions.Children[2]).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                Check(!popup.IsOpen && reviewActionTask.Due == reviewActionDue, "explicit popup cancel leaves original schedule unchanged");

                // A daily, pinned task due an hour ago with a reminder 15 minutes before its due
                // time. Its plan gets domain, priority, action, primary asset, location and two
                // progress fields, Note and Seconds, and everything is saved so the rollback can
                // be compared with saved state.
                Todo recurringDomain = todayModule.CreateTask("生活周期事项", DateTime.Now.AddHours(-1), "", false, false);
                recurringDomain.Repeat = "daily";
                recurringDomain.Pinned = true;
                recurringDomain.AssetIds.Add(reviewRelationship[0]);
                TimeSpan domainLead = TimeSpan.FromMinutes(15);
                recurringDomain.RemindAt = recurringDomain.Due.Add(-domainLead);
                PlanDetail domainPlan = todayModule.PlanInfo(recurringDomain);
                domainPlan.Domain = "工作与生活";
                domainPlan.Priority = 2;
                domainPlan.PrimaryAction = "file";
                domainPlan.PrimaryAssetId = reviewRelationship[0];
                domainPlan.Location = "测试地点";
                domainPlan.Note = "上一期进度";
                domainPlan.Seconds = 123;
                app.Save();
                int domainTasksBefore = app.State.Tasks.Count, domainDetailsBefore = app.State.PlanDetails.Count;
                // While saving fails, completing must be undone in memory: the task is not done,
                // and no new task or plan detail exists.
                using (FileStream locked = new FileStream(app.StateFilePath + ".tmp", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    todayModule.SetDone(recurringDomain, true);
                    Check(!recurringDomain.Done && app.State.Tasks.Count == domainTasksBefore && app.State.PlanDetails.Count == domainDetailsBefore,
                        "failed recurring completion rolls back task and next-period metadata");
                }
                // Success must create exactly one next task whose SeriesId is the completed task's
                // Id; Single throws on zero or several. It keeps domain, priority, pin, action,
                // primary asset and attachments. It resets Note, Seconds and TodayPinned, is due
                // after now, and keeps Due − RemindAt at 15 minutes.
                todayModule.SetDone(recurringDomain, true);
                Todo nextDomain = app.State.Tasks.Single(delegate(Todo t) { return t.SeriesId == recurringDomain.Id && t.Id != recurringDomain.Id; });
                PlanDetail nextPlan = todayModule.PlanInfo(nextDomain);
                Check(nextPlan.Domain == "工作与生活" && nextPlan.Priority == 2 && nextDomain.Pinned,
                    "next period retains manual domain importance and pin");
                Check(nextPlan.PrimaryAction == "file" && nextPlan.PrimaryAssetId == reviewRelationship[0]
                    && nextDomain.AssetIds.SequenceEqual(recurringDomain.AssetIds),
                    "next period retains main action and associated identity");
                Check(nextPlan.Note == "" && nextPlan.Seconds == 0 && !nextDomain.TodayPinned,
                    "next period does not copy previous progress or force today");
                Check(nextDomain.Due > DateTime.Now && nextDomain.Due - nextDomain.RemindAt == domainLead,
                    "next period retains reminder lead and future recurrence");
                // The shared domain "工作与生活" must show on both the "生活" and "工作" timelines for the
                // next due date; the filter is reset to "全部" afterwards.
                app.State.TaskDomainFilter = "生活";
                Check(todayModule.TimelineTimed(nextDomain.Due.Date).Contains(nextDomain), "life timeline includes shared-domain next period");
                app.State.TaskDomainFilter = "工作";
                Check(todayModule.TimelineTimed(nextDomain.Due.Date).Contains(nextDomain), "work timeline includes same shared-domain identity");
                app.State.TaskDomainFilter = "全部";
                // Undo must remove the next task and its plan detail together, bringing both
                // counts back.
                todayModule.Undo();
                Check(!recurringDomain.Done && app.State.Tasks.Count == domainTasksBefore && app.State.PlanDetails.Count == domainDetailsBefore,
                    "recurrence undo removes new task and its metadata together");

                // A weekly task completed through the review button: the next task's Due must be
                // exactly 7 days after the completed one's, so a task due at T gets T + 7 days.
                // Its domain, priority and action must be in the saved file.
                Todo weeklyReview = todayModule.CreateTask("回看完成周循环事项", DateTime.Now.AddHours(-2), "", false, false);
                weeklyReview.Repeat = "weekly";
                PlanDetail weeklyPlan = todayModule.PlanInfo(weeklyReview);
                weeklyPlan.Domain = "生活";
                weeklyPlan.Priority = 1;
                weeklyPlan.PrimaryAction = "none";
                app.Save();
                Window weeklyReviewWindow = todayModule.CreateLightReviewWindow();
                weeklyReviewWindow.Show();
                ReviewButton(weeklyReviewWindow, weeklyReview.Text, 0).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                weeklyReviewWindow.Close();
                Todo weeklyNext = app.State.Tasks.Single(delegate(Todo t) { return t.SeriesId == weeklyReview.Id && t.Id != weeklyReview.Id; });
                Check(weeklyReview.Done && weeklyNext.Due == weeklyReview.Due.AddDays(7),
                    "review complete click creates exact weekly next date");
                State weeklySaved = Model.Read(app.StateFilePath);
                Check(weeklySaved.PlanDetails.Any(delegate(PlanDetail p) { return p.Id == weeklyNext.Id && p.Domain == "生活" && p.Priority == 1 && p.PrimaryAction == "none"; }),
                    "weekly next metadata survives disk reload");
                // The task is reopened, and the existing next task and its plan are edited and
                // saved. Completing again must add no task or detail and keep those edits, and
                // Undo must reopen the task without deleting the next one.
                todayModule.SetDone(weeklyReview, false);
                weeklyNext.Text = "人工修改的下一期";
                PlanDetail editedNextPlan = todayModule.PlanInfo(weeklyNext);
                editedNextPlan.Domain = "工作";
                editedNextPlan.Priority = 2;
                editedNextPlan.Note = "手工保留的进度";
                app.Save();
                int repeatedTasks = app.State.Tasks.Count, repeatedDetails = app.State.PlanDetails.Count;
                todayModule.SetDone(weeklyReview, true);
                Check(app.State.Tasks.Count == repeatedTasks && app.State.PlanDetails.Count == repeatedDetails
                    && weeklyNext.Text == "人工修改的下一期" && editedNextPlan.Domain == "工作" && editedNextPlan.Note == "手工保留的进度",
                    "recompletion preserves existing next-period manual edits without duplicates");
                todayModule.Undo();
                Check(!weeklyReview.Done && app.State.Tasks.Contains(weeklyNext) && editedNextPlan.Note == "手工保留的进度",
                    "recompletion undo never removes preexisting next period");

                // A fixed instant is used as the deadline. One second before it the task is urgent
                // and not expired, and at exactly that instant it is expired and no longer urgent.
                // An all-day task due at that day's midnight is not expired at 23:59, only at the
                // next day's midnight.
                DateTime now = new DateTime(2032, 5, 1, 12, 0, 0);
                Todo urgent = new Todo { Text = "边界事项", Due = now };
                Check(NaturalTime.Urgent(urgent, now.AddSeconds(-1)) && !NaturalTime.Expired(urgent, now.AddSeconds(-1)), "one second before deadline remains urgent not expired");
                Check(!NaturalTime.Urgent(urgent, now) && NaturalTime.Expired(urgent, now), "deadline switches urgency to expiry without completing task");
                Todo expiredAllDay = new Todo { Text = "全天边界", Due = now.Date, AllDay = true };
                Check(!NaturalTime.Expired(expiredAllDay, now.Date.AddHours(23).AddMinutes(59)) && NaturalTime.Expired(expiredAllDay, now.Date.AddDays(1)), "all-day expiry changes only on following calendar day");

                // TaskOrder is set to A, B, C, Future. With the "今天" and "工作" filters, the result
                // shows only A and C visible, since B has the life domain and Future is due in
                // five days. int.MinValue moves C as far up as it can, so C takes A's slot and A
                // takes C's, giving C, B, A, Future: the hidden B and Future keep their slots.
                Todo filterWorkA = todayModule.CreateTask("筛选排序工作A", DateTime.MinValue, "", false, false);
                Todo filterLifeB = todayModule.CreateTask("筛选排序生活B", DateTime.MinValue, "", false, false);
                Todo filterWorkC = todayModule.CreateTask("筛选排序工作C", DateTime.MinValue, "", false, false);
                Todo filterFuture = todayModule.CreateTask("筛选排序未来", DateTime.Now.AddDays(5), "", false, false);
                todayModule.PlanInfo(filterWorkA).Domain = todayModule.PlanInfo(filterWorkC).Domain = "工作";
                todayModule.PlanInfo(filterLifeB).Domain = "生活";
                todayModule.PlanInfo(filterFuture).Domain = "工作";
                List<string> initialOrder = app.State.TaskOrder.ToList();
                app.State.TaskOrder = new List<string> { filterWorkA.Id, filterLifeB.Id, filterWorkC.Id, filterFuture.Id };
                app.Save();
                todayModule.Filter = "今天";
                app.State.TaskDomainFilter = "工作";
                DateTime[] datesBeforeFilteredOrder = new[] { filterWorkA.Due, filterLifeB.Due, filterWorkC.Due, filterFuture.Due };
                // Under the "全部" filters the visible order must be C, B, A. The order must be
                // saved by task id and no due date may change. Undo restores A, B, C, Future, and
                // the earlier global order is then put back and saved.
                Check(todayModule.MoveTodoBy(filterWorkC, int.MinValue), "manual ordering can move within work today filter");
                Check(app.State.TaskOrder.Take(4).SequenceEqual(new[] { filterWorkC.Id, filterLifeB.Id, filterWorkA.Id, filterFuture.Id }),
                    "filtered manual reorder preserves hidden domain and future slots");
                app.State.TaskDomainFilter = "全部";
                todayModule.Filter = "全部";
                Check(todayModule.VisibleTasks.IndexOf(filterWorkC) < todayModule.VisibleTasks.IndexOf(filterLifeB)
                    && todayModule.VisibleTasks.IndexOf(filterLifeB) < todayModule.VisibleTasks.IndexOf(filterWorkA),
                    "return to all filter retains hidden task placement");
                Check(Model.Read(app.StateFilePath).TaskOrder.Take(4).SequenceEqual(app.State.TaskOrder.Take(4)),
                    "cross-filter order persists stable identities");
                Check(new[] { filterWorkA.Due, filterLifeB.Due, filterWorkC.Due, filterFuture.Due }.SequenceEqual(datesBeforeFilteredOrder),
                    "cross-filter ordering never changes task dates");
                todayModule.Undo();
                Check(app.State.TaskOrder.SequenceEqual(new[] { filterWorkA.Id, filterLifeB.Id, filterWorkC.Id, filterFuture.Id }),
                    "cross-filter ordering undo restores exact global order");
                app.State.TaskOrder = initialOrder;
                app.Save();

                // Without manual order, the task overdue by an hour is listed before the one due
                // in two days. Moving the later task up puts it first and saves its id in
                // TaskOrder, and Undo brings back the suggested order.
                todayModule.Filter = "全部";
                Todo overdue = todayModule.CreateTask("顺序测试已到期", DateTime.Now.AddHours(-1), "", false, false);
                Todo later = todayModule.CreateTask("顺序测试未来", DateTime.Now.AddDays(2), "", false, false);
                Check(todayModule.MoveTodoBy(later, int.MinValue) && todayModule.VisibleTasks.IndexOf(later) < todayModule.VisibleTasks.IndexOf(overdue),
                    "manual task order takes priority over suggested urgency order");
                Check(Model.Read(app.StateFilePath).TaskOrder.Contains(later.Id), "manual task order persists task identity");
                todayModule.Undo();
                Check(todayModule.VisibleTasks.IndexOf(overdue) < todayModule.VisibleTasks.IndexOf(later), "task order undo restores suggested order");
                // While saving fails, MoveTodoBy must return false and leave TaskOrder exactly as
                // the snapshot.
                List<string> beforeFailedTaskOrder = app.State.TaskOrder.ToList();
                using (FileStream locked = new FileStream(app.StateFilePath + ".tmp", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    Check(!todayModule.MoveTodoBy(later, int.MinValue) && beforeFailedTaskOrder.SequenceEqual(app.State.TaskOrder), "failed task order save leaves previous order intact");
                }

                // Both files are collected directly through Store, and Scan refreshes Entries.
                // LocalSuggestions enables RecordUse: a1 has 1 use and a2 has 2, so a2 sorts
                // first. Two more uses give a1 3 against 2, but the current snapshot keeps a2
                // first until ResetSortSnapshot, after which a1 leads.
                Asset a1 = app.Store.Collect(original), a2 = app.Store.Collect(temporary);
                app.Scan();
                app.State.LocalSuggestions = true;
                app.RecordUse(a1.Current); app.RecordUse(a2.Current); app.RecordUse(a2.Current);
                files.Place.SortMode = "近期次数";
                files.ResetSortSnapshot();
                List<Entry> supportedSorted = app.Entries.Where(delegate(Entry e) { return e.Path == a1.Current || e.Path == a2.Current; }).ToList();
                Check(files.SortFiles(supportedSorted).First().Path == a2.Current, "recent-window frequency sorts observed entity events");
                app.RecordUse(a1.Current); app.RecordUse(a1.Current);
                Check(files.SortFiles(supportedSorted).First().Path == a2.Current, "new usage does not reorder current file view");
                files.ResetSortSnapshot();
                Check(files.SortFiles(supportedSorted).First().Path == a1.Current, "explicit refresh applies recent usage");
                // With LocalSuggestions off, RecordUse must add no OpenEvent.
                int eventCountBeforeDisabled = app.State.OpenEvents.Count;
                app.State.LocalSuggestions = false;
                app.RecordUse(a1.Current);
                Check(app.State.OpenEvents.Count == eventCountBeforeDisabled, "disabled usage recording does not collect events");
                // Manual mode orders by asset ids looked up through Store.Find. The saved layout
                // for this panel must list the id of the last manually sorted entry, so the order
                // is kept by identity and not by path.
                files.Place.SortMode = "手动";
                files.Place.ManualFiles = supportedSorted.Select(delegate(Entry e) { return app.Store.Find(e.Path).Id; }).ToList();
                files.ResetSortSnapshot();
                List<Entry> manualSorted = files.SortFiles(supportedSorted);
                Entry lastManual = manualSorted.Last();
                Check(Model.Read(app.StateFilePath).Layout.First(delegate(Placement p) { return p.Key == files.Key; }).ManualFiles.Contains(app.Store.Find(lastManual.Path).Id), "manual order persists by entity identity");
                List<string> unsupportedManual = files.Place.ManualFiles.ToList();
                using (FileStream locked = new FileStream(app.StateFilePath + ".tmp", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {

                }
                // Restoring and re-collecting a1 must keep the same Id, so OpenEvents recorded
                // under that id still belong to it.
                string idBefore = a1.Id;
                app.Store.Restore(a1, false, null);
                app.Store.Collect(a1.Current);
                Check(a1.Id == idBefore && app.State.OpenEvents.Any(delegate(OpenEvent v) { return v.AssetId == idBefore; }), "usage follows physical identity across restore and recollection");
                // 2100 files named "0000" through "2099" by the D4 format, each backdated five
                // minutes. The folder is backdated last because the writes update its timestamp.
                string dirDelayDir = Path.Combine(desktop, "后台目录探测");
                Directory.CreateDirectory(dirDelayDir);
                for (int dirFile = 0; dirFile < 2100; dirFile++)
                {
                    string dirChild = Path.Combine(dirDelayDir, dirFile.ToString("D4") + ".txt");
                    File.WriteAllText(dirChild, "sample-" + dirFile);
                    File.SetLastWriteTimeUtc(dirChild, DateTime.UtcNow.AddMinutes(-5));
                }
                Directory.SetLastWriteTimeUtc(dirDelayDir, DateTime.UtcNow.AddMinutes(-5));
                // Entries is replaced by this one directory and put back after the directory
                // checks.
                List<Entry> savedEntries = app.Entries;
                app.Entries = new List<Entry> { new Entry { Path = dirDelayDir, Name = Path.GetFileName(dirDelayDir), Directory = true } };
                int dirAssetsBefore = app.State.Assets.Count;
                // DirectoryProbeTestDelay adds a 150 ms sleep to the probe. The first
                // CandidateCount must return 0 while DirectoryChecking reports the background
                // check as running, instead of blocking until it finishes.
                app.DirectoryProbeTestDelay = delegate { System.Threading.Thread.Sleep(150); };
                Check(app.CandidateCount("文件夹") == 0 && app.DirectoryChecking("文件夹"), "oversized directory enters visible background checking state");
                long maximumProbeOperation = 0;
                string slowestProbePriority = "";
                // The dispatcher hooks time each operation from start to completion, keyed by the
                // operation object. The longest time and its priority go only into the METRIC
                // line; the heartbeat below is what gets checked.
                Dictionary<DispatcherOperation, long> activeProbeOperations = new Dictionary<DispatcherOperation, long>();
                DispatcherHookEventHandler started = delegate(object sender, DispatcherHookEventArgs e)
                {
                    activeProbeOperations[e.Operation] = Stopwatch.GetTimestamp();
                };
                DispatcherHookEventHandler completed = delegate(object sender, DispatcherHookEventArgs e)
                {
                    long began;
                    if (activeProbeOperations.TryGetValue(e.Operation, out began))
                    {
                        // Timestamp ticks × 1000 / Frequency gives milliseconds; for example,
                        // 30,000,000 ticks at a 10,000,000 Hz frequency give 3000 ms. Multiplying
                        // before dividing keeps the integer division from dropping sub-second
                        // parts.
                        long millis = (Stopwatch.GetTimestamp() - began) * 1000 / Stopwatch.Frequency;
                        if (millis > maximumProbeOperation) { maximumProbeOperation = millis; slowestProbePriority = e.Operation.Priority.ToString(); }
                        activeProbeOperations.Remove(e.Operation);
                    }
                };
                app.Dispatcher.Hooks.OperationStarted += started;
                app.Dispatcher.Hooks.OperationCompleted += completed;
                int heartbeat = 0;
                long maximumHeartbeatGap = 0, lastHeartbeat = 0;
                Stopwatch heartbeatWatch = Stopwatch.StartNew();
                // A 20 ms timer records the largest gap between its ticks and counts ticks while
                // the check is running. At least one tick and no gap of 1000 ms or more show that
                // the UI thread kept running during the slow probe.
                DispatcherTimer heartbeatTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
                heartbeatTimer.Tick += delegate
                {
                    long elapsed = heartbeatWatch.ElapsedMilliseconds;
                    maximumHeartbeatGap = Math.Max(maximumHeartbeatGap, elapsed - lastHeartbeat);
                    lastHeartbeat = elapsed;
                    if (app.DirectoryChecking("文件夹")) heartbeat++;
                };
                heartbeatTimer.Start();
                // WaitProbe pumps the dispatcher until the background result arrives and the count
                // becomes 1, or until 15 seconds pass.
                bool dirStable = WaitProbe(delegate { return app.CandidateCount("文件夹") == 1; });
                heartbeatTimer.Stop();
                // Hooks are removed and the delay is cleared before any check, so the steps after
                // this run without the sleep or the timing handlers.
                app.Dispatcher.Hooks.OperationStarted -= started;
                app.Dispatcher.Hooks.OperationCompleted -= completed;
                app.DirectoryProbeTestDelay = null;
                Check(dirStable, "background traversal makes stable oversized directory available");
                Console.WriteLine("METRIC background UI heartbeat count=" + heartbeat + " maxGapMs=" + maximumHeartbeatGap + " elapsedMs=" + heartbeatWatch.ElapsedMilliseconds + " maxOperationMs=" + maximumProbeOperation + " slowPriority=" + slowestProbePriority);
                Check(heartbeat > 0 && maximumHeartbeatGap < 1000, "dispatcher heartbeat remains active during injected slow background eligibility probe");
                // Every file's content is compared with what was written, stopping at the first
                // mismatch.
                bool dirContentExact = true;
                for (int dirFile = 0; dirFile < 2100; dirFile++)
                {
                    string dirChild = Path.Combine(dirDelayDir, dirFile.ToString("D4") + ".txt");
                    if (File.ReadAllText(dirChild) != "sample-" + dirFile) { dirContentExact = false; break; }
                }
                Check(dirContentExact, "all 2100 real directory sample contents remain exact after background probe");
                Check(app.State.Assets.Count == dirAssetsBefore && Directory.GetFiles(dirDelayDir).Length == 2100 && File.ReadAllText(Path.Combine(dirDelayDir, "2099.txt")) == "sample-2099", "background probe leaves all real samples and entity state untouched");
                // Appending makes the last child a fresh write. Confirmation must recheck the
                // folder instead of trusting the cached approval, so the folder, the new write and
                // the asset count stay unchanged.
                File.AppendAllText(Path.Combine(dirDelayDir, "2099.txt"), "-new-write");
                app.ConfirmMatchingFiles("文件夹");
                Check(Directory.Exists(dirDelayDir) && File.ReadAllText(Path.Combine(dirDelayDir, "2099.txt")).EndsWith("-new-write") && app.State.Assets.Count == dirAssetsBefore, "fresh confirmation rejects child write after cached background approval");
                // Invalidating with null drops the cached directory result, so the candidate count
                // falls back to 0.
                app.InvalidateDirectoryChecks(null);
                Check(app.CandidateCount("文件夹") == 0, "directory invalidation discards cached stable result");
                app.Entries = savedEntries;
                List<Entry> savedVisibleEntries = app.Entries;
                // Only the two stored assets' current paths are listed. CandidateProbeAttempts
                // counts file probes: 100 calls must each return 0, with no probe made.
                app.Entries = new List<Entry>
                {
                    new Entry { Path = a1.Current, Name = Path.GetFileName(a1.Current), Type = "PDF" },
                    new Entry { Path = a2.Current, Name = Path.GetFileName(a2.Current), Type = "XLSX" }
                };
                app.CandidateProbeAttempts = 0;
                bool storedRemainExcluded = true;
                for (int render = 0; render < 100; render++)
                    storedRemainExcluded &= app.CandidateCount("工作文档") == 0;
                Check(storedRemainExcluded, "stored entities never become new collection candidates");
                Check(app.CandidateProbeAttempts == 0, "repeated hint rendering never probes stored entity files");
                // A PNG candidate backdated five minutes: the document group must reject it
                // without probing, and the image group must accept it with exactly one probe.
                string imageCandidate = Path.Combine(desktop, "探测边界图片.png");
                File.WriteAllText(imageCandidate, "candidate-image");
                File.SetLastWriteTimeUtc(imageCandidate, DateTime.UtcNow.AddMinutes(-5));
                app.Entries = new List<Entry> { new Entry { Path = imageCandidate, Name = Path.GetFileName(imageCandidate), Type = "PNG" } };
                app.CandidateProbeAttempts = 0;
                Check(app.CandidateCount("工作文档") == 0 && app.CandidateProbeAttempts == 0, "unmatched category is rejected before filesystem probe");
                Check(app.CandidateCount("图片与灵感") == 1 && app.CandidateProbeAttempts == 1, "matching stable local candidate still receives one eligibility probe");
                app.Entries = savedVisibleEntries;
                // Every stored asset is restored so no data is left in storage; ToList runs the
                // filter before any restore.
                foreach (Asset toClose in app.State.Assets.Where(delegate(Asset x) { return x.Stage == "stored"; }).ToList())
                    app.Store.Restore(toClose, false, null);
                // Prints how many checks passed and the run folder.
                Console.WriteLine("TOTAL " + passed + "; QA " + root);
                }
                catch (Exception ex) { Console.WriteLine(ex); result = 1; }
                finally
                {
                    // Exiting is set first. The windows are closed from a copied list because
                    // closing removes a window from app.Windows. Shutdown ends app.Run, after
                    // which Run returns result.
                    app.Exiting = true;
                    foreach (Window w in app.Windows.Cast<Window>().ToList()) w.Close();
                    app.Shutdown();
                }
            }));
            // Blocks this thread in the app's message loop, where the queued script runs; it
            // returns only after the script calls Shutdown.
            app.Run();
            return result;
        }
    }
}
