/*
 * Runs an end-to-end WPF audit against a throwaway desktop folder of 250 generated files. It
 * starts a DesktopApp and queues the whole scenario on its dispatcher so it runs once the message
 * loop is live. The scenario collects the files, then checks light and dark appearances, three
 * transparency levels and a list of dialogs, saving PNG snapshots under the run folder. It ends by
 * restoring stored assets and checking every file's bytes. Any failed check throws, which is
 * logged and turns the return value into 1; the app is shut down either way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Norvetra;

public static class AuditQA
{
    /// <summary>
    /// Count of checks that succeeded, printed in the final TOTAL line.
    /// </summary>
    static int passed;
    /// <summary>
    /// Fails fast: a false condition throws, so the first failure aborts the rest of the scenario
    /// and lands in Run's catch block.
    /// </summary>
    static void Check(bool ok, string message)
    {
        if (!ok) throw new Exception(message);
        passed++;
        Console.WriteLine("PASS " + message);
    }
    /// <summary>
    /// Synchronous Invoke at ApplicationIdle priority returns only after the dispatcher has worked
    /// through pending higher-priority work such as layout and rendering, so callers see settled
    /// visuals.
    /// </summary>
    static void Pump() => System.Windows.Application.Current.Dispatcher.Invoke(
        System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() => { }));
    static void Capture(System.Windows.Window w, string path)
    {
        Pump();
        w.UpdateLayout();
        // A DesignedWindow is rendered as a whole; any other window renders only its Content,
        // which must be a FrameworkElement or the cast throws.
        var visual = w is DesignedWindow ? (System.Windows.FrameworkElement)w : (System.Windows.FrameworkElement)w.Content;
        // Sizes are rounded up and kept at least 1 because RenderTargetBitmap rejects zero
        // dimensions; at 96 DPI one pixel equals one device-independent unit.
        var target = new System.Windows.Media.Imaging.RenderTargetBitmap(
            Math.Max(1, (int)Math.Ceiling(visual.ActualWidth)), Math.Max(1, (int)Math.Ceiling(visual.ActualHeight)),
            96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        target.Render(visual);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(target));
        using var stream = System.IO.File.Create(path);
        encoder.Save(stream);
    }
    public static int Run()
    {
        // AutoFlush makes each PASS line reach standard output immediately, even if the run later
        // fails.
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        // The GUID in "N" format (32 hex digits) gives every run its own folder, so snapshots and
        // fixtures never mix between runs.
        string root = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "qa", "audit-" + Guid.NewGuid().ToString("N"));
        string desktop = System.IO.Path.Combine(root, "desktop");
        System.IO.Directory.CreateDirectory(desktop);
        var bytes = new Dictionary<string, string>();
        for (int i = 0; i < 250; i++)
        {
            // The extension cycles with i % 3: for example i = 4 gives "...-004.xlsx" and i = 6
            // gives "...-006.pdf". The three-digit index keeps names unique.
            string name = "用于检验较长中文文件名与稳定排序的资料-" + i.ToString("000") + (i % 3 == 0 ? ".pdf" : i % 3 == 1 ? ".xlsx" : ".txt");
            System.IO.File.WriteAllText(System.IO.Path.Combine(desktop, name), "byte-evidence-" + i);
            // Records each name's expected contents so the later checks can compare bytes after
            // collection and restoration.
            bytes[name] = "byte-evidence-" + i;
        }
        var app = new DesktopApp(System.IO.Path.Combine(root, "settings.xml"), new[] { desktop }, false);
        int result = 0;
        // Queued at idle priority, this body runs only after app.Run below starts the message
        // loop; result is written by the closure and read after Run returns.
        app.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
        {
            try
            {
                var docs = new FilesPanel(app, "工作文档", 50, 50);
                var files = new FilesPanel(app, "图片与灵感", 430, 50);
                var tasks = new TasksPanel(app, 820, 50);
                var clock = new ClockPanel(app, 820, 500);
                var weather = new WeatherPanel(app, 430, 500);
                app.Panels.AddRange(new PanelWindow[] { docs, files, tasks, clock, weather });
                app.Scan();
                app.CollectPaths(app.Entries.Select(e => e.Path).ToArray(), false);
                Check(app.State.Assets.Count == 250 && app.State.Assets.All(a => System.IO.File.ReadAllText(a.Current) == bytes[System.IO.Path.GetFileName(a.Current)]),
                      "250 real fixture entities retain exact bytes after collection");

                for (int i = 0; i < 40; i++)
                    tasks.CreateTask("较长待办描述：核对报表并和同事确认结果 " + i, DateTime.Now.AddMinutes(i * 11 - 20), "", false, false);
                tasks.Filter = "全部";
                var task = app.State.Tasks.First();
                tasks.LinkTaskFiles(task, app.State.Assets.Take(4).Select(a => a.Current));
                foreach (var appearance in new[] { "light", "dark" })
                {
                    app.SetBaseAppearance(appearance);
                    foreach (var panel in app.Panels)
                    {
                        panel.Place.Folded = false;
                        panel.Place.AutoHeight = false;
                        panel.Show();
                        panel.RenderForAudit();
                    }
                    foreach (double t in new[] { 1.0, 0.50, 0.25 })
                    {
                        app.SetGlobalTransparency(t, false);
                        Capture(tasks, System.IO.Path.Combine(root, $"{appearance}-tasks-{t}.png"));
                        Capture(docs, System.IO.Path.Combine(root, $"{appearance}-documents-{t}.png"));
                    }
                    Func<System.Windows.Window>[] builders =
                    {
                        () => app.CreateTransparencyDialog(docs),
                        () => app.CreateDisplayPreferencesWindow(),
                        () => app.CreateSearchWindow(),
                        () => app.CreateRecoveryWindow(),
                        () => app.CreateDiagnosticsWindow(),
                        () => app.CreateSettingsBackupWindow(),
                        () => app.CreateMaintenanceWindow(),
                        () => app.CreateSystemPreferencesWindow(),
                        () => tasks.CreateTaskDetailsWindow(task),
                        () => tasks.CreateTaskFilesWindow(task),
                        () => app.CreateCollectionPreview("工作文档", false),
                        () => app.CreateArchiveSelectionWindow("工作文档"),
                        () => app.CreateLocalSuggestionsWindow("工作文档", task),
                        () => tasks.CreateSceneChoiceWindow(task),
                        () => tasks.CreateSplitWindow(task),
                        () => tasks.CreateLightTimelineWindow(), () => tasks.CreateLightReviewWindow()
                    };
                    // Reset for each appearance; the appearance prefix keeps snapshot names
                    // distinct between passes.
                    int ordinal = 0;
                    foreach (var build in builders)
                    {
                        var dialog = build();
                        dialog.Show();
                        Pump();
                        dialog.UpdateLayout();
                        // Each dialog must be a DesignedWindow that fits inside the screen's work
                        // area in both dimensions.
                        Check(dialog is DesignedWindow && dialog.ActualWidth <= System.Windows.SystemParameters.WorkArea.Width &&
                              dialog.ActualHeight <= System.Windows.SystemParameters.WorkArea.Height,
                              "designed and bounded " + appearance + " " + dialog.Title);
                        Check(Children<System.Windows.Controls.Button>(dialog).Any(), "dialog exposes visible actions " + dialog.Title);
                        Capture(dialog, System.IO.Path.Combine(root, $"{appearance}-dialog-{ordinal++}.png"));
                        dialog.Close();
                    }
                    clock.SetStyle("analog");
                    Capture(clock, System.IO.Path.Combine(root, appearance + "-analog.png"));
                    Check(clock.ContentFits(), "analog clock content fits " + appearance);
                    clock.SelectPage("stopwatch");
                    clock.Tick();
                    // 123.456 seconds is 2 minutes, 3 seconds and 45 hundredths, so the expected
                    // text is "02:03.45".
                    Check(ClockPanel.WatchFormat(123.456) == "02:03.45", "stopwatch retains hundredths " + appearance);
                    docs.SetCompactTile(false); files.SetCompactTile(false); docs.Render(); files.Render(); docs.UpdateLayout(); files.UpdateLayout();
                    var firstGear = docs.HeaderButton("⚙");
                    var secondGear = files.HeaderButton("⚙");
                    // Offsets are taken relative to each panel, so they are comparable even though
                    // the panels sit at different screen positions; the tolerance is half a unit.
                    var firstX = firstGear.TransformToAncestor(docs).Transform(new System.Windows.Point()).X;
                    double secondX = secondGear.TransformToAncestor(files).Transform(new System.Windows.Point()).X;
                    Check(Math.Abs(firstX - secondX) < 0.5, "equal-width partition settings align " + appearance);
                }
                // ToList snapshots the stored assets before restoring them.
                foreach (var item in app.State.Assets.Where(a => a.Stage == "stored").ToList()) app.Store.Restore(item, false, null);
                Check(bytes.All(v => System.IO.File.ReadAllText(System.IO.Path.Combine(desktop, v.Key)) == v.Value), "all 250 bytes survive UI stress and restoration");
                // Exactly 250 files must remain, so restoration may not leave duplicates beside
                // the originals.
                Check(System.IO.Directory.GetFiles(desktop).Length == 250, "UI stress creates no second desktop set");
                Console.WriteLine("TOTAL " + passed + "; QA " + root);
            }
            catch (Exception error)
            {
                Console.WriteLine(error);
                result = 1;
            }
            finally
            {
                // Exiting is set before any window closes; the window list is copied because
                // closing windows changes app.Windows during iteration.
                app.Exiting = true;
                foreach (System.Windows.Window window in app.Windows.Cast<System.Windows.Window>().ToList()) window.Close();
                // Shutdown ends the app.Run call in Run, which then returns result.
                app.Shutdown();
            }
        }));
        app.Run();
        return result;
    }

    /// <summary>
    /// Yields the node itself first, then searches its visual children depth-first, so a Button
    /// nested at any depth is found.
    /// </summary>
    static IEnumerable<T> Children<T>(System.Windows.DependencyObject node) where T : System.Windows.DependencyObject
    {
        if (node is T found) yield return found;
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(node); i++)
            foreach (var child in Children<T>(System.Windows.Media.VisualTreeHelper.GetChild(node, i))) yield return child;
    }
}
