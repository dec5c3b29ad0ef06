/*
 * Groups rectangles that share an edge into connected sets, and runs the plan and layout
 * end-to-end check. Touch decides adjacency, and Components walks that relation breadth-first to
 * return groups of indices. PlanFirstQA builds a fixture desktop and app in a throwaway folder. In
 * one ApplicationIdle callback it checks the plan window, cloud path guarding through
 * CloudBoundary.TestRoots, compact tile sizing, column joining, and group dragging and detaching.
 * It prints PASS lines and returns 0 or 1. Its finally block closes the plan window and every
 * panel and shuts the app down so Run returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Norvetra
{
    public static class SpatialGroups
    {
        /// <summary>
        /// Two boxes touch when one's right edge is within 1 of the other's left, or a bottom
        /// within 1 of a top, and they overlap by more than 8 along that edge. (0,0,64,64) and
        /// (64,0,64,64) meet at x=64 with vertical overlap 64, so they touch. (0,0,64,64) and
        /// (64,64,64,64) meet only at a corner with zero overlap both ways, so they do not.
        /// </summary>
        public static bool Touch(Rect a, Rect b)
        {
            var vertical = Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top);
            var horizontal = Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left);
            return vertical > 8 && (Math.Abs(a.Right - b.Left) < 1 || Math.Abs(b.Right - a.Left) < 1) ||
                   horizontal > 8 && (Math.Abs(a.Bottom - b.Top) < 1 || Math.Abs(b.Bottom - a.Top) < 1);
        }
        /// <summary>
        /// Each index lands in exactly one group, isolated boxes form one-member groups, and an
        /// empty list gives no groups. Every dequeued box is compared with all remaining ones, so
        /// the cost grows roughly with the square of the count.
        /// </summary>
        public static List<List<int>> Components(IList<Rect> boxes)
        {
            var unassigned = new HashSet<int>(Enumerable.Range(0, boxes.Count));
            var groups = new List<List<int>>();
            while (unassigned.Count>0)
            {
                var members = new List<int>();
                var queue = new Queue<int>();
                // Any remaining index seeds the next group; group and member order follow HashSet
                // enumeration and are not sorted.
                var first = unassigned.First();
                // An index is removed when it is enqueued rather than when it is dequeued, so it
                // can never be queued twice.
                unassigned.Remove(first);
                queue.Enqueue(first);
                while (queue.Count>0)
                {
                    var current = queue.Dequeue();
                    members.Add(current);
                    // ToList snapshots the matches before removing them, since changing the set
                    // while enumerating it would throw.
                    foreach(var next in unassigned.Where(j=>Touch(boxes[current], boxes[j])).ToList())
                    {
                        unassigned.Remove(next);
                        queue.Enqueue(next);
                    }
                }
                groups.Add(members);
            }
            return groups;
        }
    }

    public static class PlanFirstQA
    {
        /// <summary>
        /// Throwing with the label as the message ends the run at the first failed assertion.
        /// </summary>
        static void Check(bool value, string label) { if (!value) throw new Exception(label); Console.WriteLine("PASS "+label); }

        public static int Run()
        {
            // AutoFlush makes each PASS line appear immediately.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()){AutoFlush=true});
            var root=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"qa","plan-"+Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            var desktop=Path.Combine(root,"desktop"); Directory.CreateDirectory(desktop);
            File.WriteAllText(Path.Combine(desktop,"说明.txt"),"fixture-original");
            File.WriteAllText(Path.Combine(desktop,"报表.xlsx"),"fixture-sheet");
            File.WriteAllText(Path.Combine(desktop,"图片.png"),"fixture-image");
            var app=new DesktopApp(Path.Combine(root,"settings.xml"),new[]{desktop},false);
            int code=0;
            app.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,new Action(()=>{
                PlanCenter plan=null;
                try
                {
                    // Panels are hidden and marked not visible, so only the windows the test shows
                    // later appear.
                    app.Start(); foreach(var w in app.Panels){w.Hide();w.Place.Visible=false;}
                    app.State.Tasks.Add(new Todo{Text="核对工资并发送报表",Due=DateTime.Today.AddHours(16)});
                    app.State.Tasks.Add(new Todo{Text="接家人去吃晚饭",Due=DateTime.Today.AddHours(18.5)});
                    plan=new PlanCenter(app,Path.Combine(root,"plan-details.xml")); plan.Show(); plan.UpdateLayout();
                    Capture(plan,Path.Combine(root,"plan-center.png"));
                    Check(plan.ActualWidth==880,"plan window renders");
                    // These are pure string checks. A descendant path is under C:\Cloud, while
                    // C:\CloudOther shares the prefix but not the separator and is not.
                    Check(CloudBoundary.UnderRoot(@"C:\Cloud\Desktop\report.xlsx",@"C:\Cloud"),"cloud path boundary includes descendants");
                    Check(!CloudBoundary.UnderRoot(@"C:\CloudOther\report.xlsx",@"C:\Cloud"),"cloud path boundary rejects prefix lookalikes");
                    var cloud=Path.Combine(root,"cloud-fixture"); Directory.CreateDirectory(cloud);
                    var cloudFile=Path.Combine(cloud,"cloud.txt"); File.WriteAllText(cloudFile,"cloud-original");
                    // Overriding the roots with the fixture folder makes it count as managed
                    // without a real sync client. The roots are reset to null afterwards so later
                    // calls recompute them.
                    CloudBoundary.TestRoots(new[]{cloud});
                    var blocked=false; int before=app.State.Assets.Count;
                    try{app.Store.Collect(cloudFile);}catch(IOException){blocked=true;}
                    // An unchanged asset count shows the guard fired before any record was added.
                    Check(blocked && File.ReadAllText(cloudFile)=="cloud-original" && app.State.Assets.Count==before,"cloud source blocked before journal or move");
                    var localFile=Path.Combine(desktop,"local-guard.txt"); File.WriteAllText(localFile,"local-original");
                    var localAsset=app.Store.Collect(localFile);
                    // The reverse direction: a collected local asset is archived into the managed
                    // folder, and it must stay stored, unchanged and absent from the target.
                    blocked=false; try{app.Store.Archive(localAsset,cloud);}catch(IOException){blocked=true;}
                    Check(blocked && localAsset.Stage=="stored" && File.ReadAllText(localAsset.Current)=="local-original" && !File.Exists(Path.Combine(cloud,"local-guard.txt")),"cloud destination rejected with local entity and state preserved");
                    app.Store.Restore(localAsset,false,null);
                    CloudBoundary.TestRoots(null);
                    var files=app.Panels.OfType<FilesPanel>().First();
                    var other=app.Panels.OfType<FilesPanel>().Skip(1).First();
                    foreach(var f in new[]{files,other}){f.Place.Visible=true; f.Show(); f.SetCompactTile(true);}
                    // Tiles at x=100 and x=172 that are 72 wide meet at x=172, so they join
                    // horizontally without their coordinates moving.
                    files.Left=100;files.Top=100;other.Left=172;other.Top=100; app.AutoJoinColumn(files,null);
                    Check(files.Width==72&&files.Height==72,"72 DIP compact tile");
                    Check(files.Place.ColumnGroup!="" && files.Place.ColumnGroup==other.Place.ColumnGroup,"horizontal adjacency groups");
                    Check(files.Left==100&&other.Left==172,"joining does not jump coordinates");
                    // Moving the second tile to (100,172) places it directly below the first,
                    // which tests vertical joining.
                    other.Top=172;other.Left=100; app.AutoJoinColumn(files,null);
                    Check(files.Place.ColumnGroup==other.Place.ColumnGroup,"vertical adjacency groups");
                    // Boxes 0 and 1 share x=64, and boxes 0 and 2 share y=64. Boxes 1 and 2 touch
                    // only at a corner but connect through 0. Box 3 is far away, giving one group
                    // of three and one group of one.
                    var graph=SpatialGroups.Components(new[]{new Rect(0,0,64,64),new Rect(64,0,64,64),new Rect(0,64,64,64),new Rect(400,0,64,64)});
                    Check(graph.Count==2 && graph.Any(c=>c.Count==3),"mixed horizontal and vertical graph");
                    Check(!SpatialGroups.Touch(new Rect(0,0,64,64),new Rect(64,64,64,64)),"corner-only contact does not group");
                    files.OpenUpwardContents(false); files.UpdateLayout(); Check(files.FlyoutActive,"compact tile opens content flyout"); files.CloseFlyout();
                    app.SetGlobalTransparency(0.25,false);
                    var radial=files.ReadabilitySurface as System.Windows.Media.RadialGradientBrush;
                    // An alpha of 0 on the last gradient stop means the surface fades out rather
                    // than ending at a visible edge.
                    Check(radial!=null && radial.GradientStops.Last().Color.A==0,"readability surface fades to transparent without hard edge");
                    // Dragging the first tile with its group and dropping it must carry the second
                    // along, still 72 below at the same left.
                    app.BeginPanelDrag(files,true); files.MoveForDrag(250,250,SystemParameters.WorkArea,false); app.CommitDrop(files,new Point(100,100));
                    Check(Math.Abs(other.Top-files.Top-72)<.5 && Math.Abs(other.Left-files.Left)<.5,"whole spatial group preserves relative coordinates");
                    // Dragging the second tile alone far away and dropping it must leave both
                    // tiles without a column group, because a group of one is cleared.
                    app.BeginPanelDrag(other,false); other.MoveForDrag(600,200,SystemParameters.WorkArea,true); app.CommitDrop(other,new Point(250,322));
                    Check(other.Place.ColumnGroup=="" && files.Place.ColumnGroup=="","single-member drag detaches and cleans remaining singleton");
                    files.SetCompactTile(false); Check(files.Width>=260 && files.Place.FoldStyle=="bar","title strip restores saved expanded width");
                    files.SetCompactTile(true);
                    Check(File.ReadAllText(Path.Combine(desktop,"说明.txt"))=="fixture-original","test leaves physical files intact");
                    // Invoking an empty action at ApplicationIdle waits until pending
                    // higher-priority layout and render work has run, so the measured size is the
                    // final one.
                    files.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,new Action(()=>{}));
                    files.UpdateLayout();
                    Check(files.ActualWidth==72 && files.ActualHeight==72,"native compact window is truly square");
                    Console.WriteLine($"TILE measured window={files.ActualWidth}x{files.ActualHeight} content={((FrameworkElement)files.Content).ActualWidth}x{((FrameworkElement)files.Content).ActualHeight}");
                    Capture(files,Path.Combine(root,"compact-tile.png"));
                    Console.WriteLine("QA "+root);
                }
                catch(Exception exception){Console.WriteLine(exception);code=1;}
                finally{if(plan!=null)plan.Close();app.Exiting=true;foreach(var w in app.Panels)w.Close();app.Shutdown();}
            }));
            app.Run(); return code;
        }
        /// <summary>
        /// Fills with the window's own Background under the content, unlike the fixed colour used
        /// in LightQA.
        /// </summary>
        static void Capture(Window w,string path)
        {
            var c=(FrameworkElement)w.Content; c.UpdateLayout();
            var bitmap=new System.Windows.Media.Imaging.RenderTargetBitmap((int)Math.Ceiling(c.ActualWidth),(int)Math.Ceiling(c.ActualHeight),96,96,System.Windows.Media.PixelFormats.Pbgra32);
            var visual=new System.Windows.Media.DrawingVisual(); using(var d=visual.RenderOpen()){d.DrawRectangle(w.Background,null,new Rect(0,0,c.ActualWidth,c.ActualHeight));d.DrawRectangle(new System.Windows.Media.VisualBrush(c),null,new Rect(0,0,c.ActualWidth,c.ActualHeight));}
            bitmap.Render(visual); var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder(); encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            using(var stream=File.Create(path))encoder.Save(stream);
        }
    }
}
