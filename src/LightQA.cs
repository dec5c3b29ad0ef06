/*
 * Runs an end-to-end check of the task panel in a throwaway folder under the application
 * directory, printing PASS for each assertion and returning 0 or 1 as an exit code. A DesktopApp
 * is built over a fixture desktop and its own settings file. All checks run in one callback queued
 * at ApplicationIdle, so they start only after the dispatcher loop in app.Run is live and windows
 * can lay out. The first failing Check throws, and the catch records the failure. The finally
 * always closes the panels and shuts the app down so Run can return. Capture leaves a PNG of the
 * task panel in the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Norvetra
{
    public static class LightQA
    {
        /// <summary>
        /// Throwing with the label as the message stops the run at the first failure and names the
        /// assertion that failed.
        /// </summary>
        static void Check(bool value, string text) { if(!value)throw new Exception(text); Console.WriteLine("PASS "+text); }
        public static int Run()
        {
            // AutoFlush keeps each PASS line on the console at once, even if the process ends
            // abruptly.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()){AutoFlush=true});
            // A fresh GUID-named folder per run keeps runs from sharing settings or fixture files.
            var root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "qa", "light-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            var desktop = Path.Combine(root, "desktop"); Directory.CreateDirectory(desktop);
            var file = Path.Combine(desktop, "客户资料.txt"); File.WriteAllText(file, "original-evidence");
            var app = new DesktopApp(Path.Combine(root, "settings.xml"), new[] { desktop }, false);
            int result = 0;
            // The callback is queued rather than called directly because the dispatcher only
            // processes it once app.Run starts its loop.
            app.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                try
                {
                    app.Start(); foreach (var w in app.Panels) w.Hide();
                    var tasks = app.Panels.OfType<TasksPanel>().First();
                    tasks.Place.Folded = false; tasks.Width = 380; tasks.Height = 420; tasks.Show();
                    Todo t = tasks.CreateTask("核对报表，发给同事", DateTime.Now.AddMinutes(40), "", false, false);
                    Check(tasks.SetPriority(t, 2), "priority changes persist");
                    // A fixed reference time keeps UrgencyLevel independent of the clock. Due 20
                    // minutes ahead or 1 minute past gives 2, three hours ahead gives 1, a day
                    // ahead gives 0, and a done task or a MinValue due date gives -1.
                    var urgencyNow=new DateTime(2026,10,9,12,0,0);
                    var urgency=new Todo{Due=urgencyNow.AddMinutes(20)};
                    Check(TasksPanel.UrgencyLevel(urgency,urgencyNow)==2,"imminent tasks receive red side bar");
                    urgency.Due=urgencyNow.AddMinutes(-1);
                    Check(TasksPanel.UrgencyLevel(urgency,urgencyNow)==2,"overdue tasks retain red side bar");
                    urgency.Due=urgencyNow.AddHours(3);
                    Check(TasksPanel.UrgencyLevel(urgency,urgencyNow)==1,"later today receives amber side bar");
                    urgency.Due=urgencyNow.AddDays(1);
                    Check(TasksPanel.UrgencyLevel(urgency,urgencyNow)==0,"future tasks receive green side bar");
                    urgency.Done=true;
                    Check(TasksPanel.UrgencyLevel(urgency,urgencyNow)==-1,"completed tasks clear urgency bar");
                    urgency.Done=false;
                    urgency.Due=DateTime.MinValue;
                    Check(TasksPanel.UrgencyLevel(urgency,urgencyNow)==-1,"undated tasks are not assigned false urgency");
                    tasks.PlanInfo(t).Domain = "工作"; tasks.InvalidateTaskList();
                    tasks.Draft = "明天下午3点核对报表"; tasks.QuickAdd();
                    // The draft carries a next-day afternoon time phrase, so success is judged by
                    // a matching task due tomorrow.
                    Check(app.State.Tasks.Any(v => v.Text.Contains("核对报表") && v.Due.Date == DateTime.Today.AddDays(1)), "natural time input creates task");
                    // The same path is passed twice, so a single asset link proves deduplication.
                    var fileTask = tasks.CreateFromFiles(new[] { file, file }, false);
                    Check(fileTask != null && fileTask.AssetIds.Count == 1, "drop creates one task with deduplicated file link");
                    Check(File.ReadAllText(file) == "original-evidence", "file task does not move or modify entity");
                    tasks.Filter = "全部"; tasks.UpdateLayout();
                    var presenter = tasks.TestScroll.Template.FindName("PART_ScrollContentPresenter", tasks.TestScroll) as FrameworkElement;
                    Check(presenter != null, "native scroll presenter exists");
                    Check(tasks.TestScroll.ScrollableHeight == 0, "short list starts without scrollbar");
                    // This is the presenter width with no scrollbar. After 30 long tasks are
                    // added, the width must stay within 0.1 of it, showing the scrollbar does not
                    // take width from the text.
                    double compactWidth = presenter.ActualWidth;
                    for (int i = 0; i < 30; i++) app.State.Tasks.Add(new Todo { Text = "较长的工作事项名称用于检验正文在滚动条出现前后保持稳定 " + i });
                    tasks.InvalidateTaskList(); tasks.UpdateLayout();
                    Check(tasks.TestScroll.ScrollableHeight > 0, "long list requires scrollbar");
                    Check(Math.Abs(compactWidth - presenter.ActualWidth) < .1, "scrollbar appearance preserves content width");
                    tasks.TestScroll.ScrollToVerticalOffset(50); tasks.UpdateLayout();
                    Check(tasks.TestScroll.VerticalOffset > 0, "scrollbar and wheel content remain scrollable");
                    // 65.239 seconds is one minute, five seconds and 23 hundredths; the third
                    // decimal is dropped rather than rounded up.
                    Check(ClockPanel.WatchFormat(65.239) == "01:05.23", "stopwatch uses hundredths");
                    // Due at noon with now at 11:20 gives 40 minutes.
                    Check(TasksPanel.SoftDue(DateTime.Today.AddHours(12), DateTime.Today.AddHours(11).AddMinutes(20)) == "约 40 分钟后到期", "upcoming reminder uses quiet minutes");
                    app.ShowPlanning();
                    Check(!app.Windows.OfType<PlanCenter>().Any(),"plan entry opens native desktop task module");
                    // Rereading the settings file from disk shows the priority was written, not
                    // just held in memory.
                    var reloadedPlanState = Model.Read(Path.Combine(root,"settings.xml"));
                    Check(reloadedPlanState.PlanDetails.Any(d => d.Id == t.Id && d.Priority == 2), "priority survives settings reload");
                    var previousPriority = tasks.PlanInfo(t).Priority;
                    // Holding the temporary save file open with no sharing makes the next saves
                    // fail. Under that failure the priority change must roll back and the timed
                    // quick add must keep its draft.
                    using(var handle=new FileStream(app.StateFilePath+".tmp",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
                    {
                        Check(!tasks.SetPriority(t,0)&&tasks.PlanInfo(t).Priority==previousPriority,"failed priority save rolls back");
                        int beforeFailure=app.State.Tasks.Count; tasks.Draft="15分钟后失败重试"; tasks.QuickAdd();
                        Check(app.State.Tasks.Count==beforeFailure&&tasks.Draft!="","failed timed add preserves draft");
                    }
                    // Once the stream is disposed, the same draft is added again; this time saving
                    // succeeds and the draft is cleared.
                    tasks.QuickAdd();
                    Check(tasks.Draft == "" && !tasks.SaveFailureVisible, "timed add retries successfully after save recovery");
                    // At 320 wide the list must still keep more than 200 of viewport width.
                    tasks.Width=320; tasks.UpdateLayout();
                    Check(tasks.TestScroll.ViewportWidth>200,"narrow task module retains usable content width");
                    tasks.Width=380; tasks.TestScroll.ScrollToTop(); tasks.UpdateLayout();
                    Capture(tasks, Path.Combine(root, "tasks.png"));
                    Console.WriteLine("QA " + root);
                }
                catch (Exception exception) { Console.WriteLine(exception); result = 1; }
                finally { app.Exiting = true; foreach (var w in app.Panels) w.Close(); app.Shutdown(); }
            }));
            // app.Run blocks until the shutdown in the finally block, so result is already set
            // when it is returned.
            app.Run(); return result;
        }
        /// <summary>
        /// Draws a flat background rectangle under a VisualBrush of the content, so transparent
        /// areas come out in a fixed colour. The bitmap is the content size rounded up, at 96 DPI.
        /// </summary>
        static void Capture(Window window, string path)
        {
            var content=(FrameworkElement)window.Content; content.UpdateLayout(); var bitmap=new RenderTargetBitmap((int)Math.Ceiling(content.ActualWidth),(int)Math.Ceiling(content.ActualHeight),96,96,PixelFormats.Pbgra32);
            var visual=new DrawingVisual(); using(var draw=visual.RenderOpen()){draw.DrawRectangle(new SolidColorBrush(Color.FromRgb(221,231,220)),null,new Rect(0,0,content.ActualWidth,content.ActualHeight));draw.DrawRectangle(new VisualBrush(content),null,new Rect(0,0,content.ActualWidth,content.ActualHeight));}
            bitmap.Render(visual); var encoder=new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap)); using(var stream=File.Create(path)) encoder.Save(stream);
        }
    }
}
