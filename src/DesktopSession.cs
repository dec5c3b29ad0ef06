using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Serialization;

namespace Norvetra
{
    /// <summary>
    /// The Windows desktop's own icon display. Hidden is the view flag that ShellDesktopIcons
    /// reads and writes.
    /// </summary>
    internal interface IDesktopIcons { bool Hidden { get; set; } }
    /// <summary>
    /// Marks windows that belong to the desktop itself, so they never count as an open dialog.
    /// </summary>
    internal interface IDesktopInteractionSurface { }
    /// <summary>
    /// Holds the Windows icons hidden for one session. The journal is written before anything
    /// changes, and a guardian process restores the icons from it if this process dies.
    /// </summary>
    internal sealed class DesktopIconLease
    {
        readonly IDesktopIcons icons;
        readonly string journalPath;
        readonly Action<string> startGuardian;
        readonly bool managed;
        long[] layerWindows;
        IconJournal journal;
        internal DesktopIconLease(IDesktopIcons icons, string journalPath, Action<string> startGuardian, bool managed, long[] layerWindows)
        {
            this.icons = icons; this.journalPath = journalPath; this.startGuardian = startGuardian; this.managed = managed; this.layerWindows = layerWindows ?? new long[0];
        }
        internal void Acquire()
        {
            // A lease already held only hides the icons again.
            if (journal != null) { icons.Hidden = true; return; }
            RestoreAbandoned(journalPath, icons);
            if (File.Exists(journalPath)) throw new IOException("桌面状态仍由另一会话保护。");
            Clear(journalPath);
            var entry = new IconJournal { ProcessId = Process.GetCurrentProcess().Id, StartTicks = Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks, Token = Guid.NewGuid().ToString("N"), OriginalHidden = icons.Hidden, Managed = managed, LayerWindows = layerWindows };
            Write(journalPath, entry);
            // If the guardian cannot start or the icons cannot be hidden, the original state is put
            // back and the journal removed, which also ends a guardian that did start.
            try { startGuardian(entry.Token); icons.Hidden = true; }
            catch { try { icons.Hidden = entry.OriginalHidden; } catch { } Delete(journalPath); throw; }
            journal = entry;
        }
        /// <summary>
        /// If restoring throws, the journal stays so the guardian or the next start restores it.
        /// </summary>
        internal void Release()
        {
            if (journal == null) return;
            icons.Hidden = journal.OriginalHidden;
            Clear(journalPath);
            journal = null;
        }
        internal void UpdateWindows(long[] handles)
        {
            layerWindows = handles ?? new long[0];
            if (journal == null) return;
            journal.LayerWindows = layerWindows;
            Write(journalPath, journal);
        }
        /// <summary>
        /// Restores the icon state from a journal whose owner is gone. A journal held by another
        /// live process is left alone; an unreadable one shows the icons.
        /// </summary>
        internal static void RestoreAbandoned(string path, IDesktopIcons icons)
        {
            if (!File.Exists(path)) return;
            IconJournal entry;
            try { entry = Read(path); } catch (InvalidOperationException) { entry = null; }
            if (entry != null && OwnerAlive(entry)) return;
            icons.Hidden = entry != null && entry.OriginalHidden;
            Clear(path);
        }
        /// <summary>
        /// The work of "--icon-guard journal token". Returns 0 once the owner released the lease,
        /// a newer session took it, or the icons were restored after the owner ended; 1 when the
        /// icons could not be restored.
        /// </summary>
        internal static int Guard(string path, string token)
        {
            IDesktopIcons icons = new ShellDesktopIcons();
            bool shown = false; int failures = 0;
            while (true)
            {
                if (!File.Exists(path)) return 0;
                IconJournal entry = null;
                // A journal being replaced can be briefly unreadable; it is read again next round.
                try { entry = Read(path); } catch (IOException) { } catch (InvalidOperationException) { }
                if (entry != null)
                {
                    if (entry.Token != token) return 0;
                    try
                    {
                        if (!OwnerAlive(entry)) { RestoreAbandoned(path, icons); return 0; }
                        // A layer that stopped answering would leave the desktop without icons, so
                        // the Windows icons come back, the marker tells the owner to stop the layer
                        // and, as a hung owner never reads it, the owner's layer windows are hidden
                        // (0 is SW_HIDE).
                        if (entry.Managed && !shown && LayerHung(path, entry))
                        {
                            File.WriteAllText(path + ".disabled", DateTime.UtcNow.Ticks.ToString()); icons.Hidden = entry.OriginalHidden;
                            foreach (long layer in entry.LayerWindows) { uint process; ManagedDesktopNative.GetWindowThreadProcessId(new IntPtr(layer), out process); if (process == entry.ProcessId) ManagedDesktopNative.ShowWindowAsync(new IntPtr(layer), 0); }
                            shown = true;
                        }
                        failures = 0;
                    }
                    catch { if (++failures >= 30) return 1; }
                }
                Thread.Sleep(1000);
            }
        }
        /// <summary>
        /// The owner rewrites the heartbeat every 2 seconds; five missed beats while a layer window
        /// does not answer count as hung.
        /// </summary>
        static bool LayerHung(string path, IconJournal entry)
        {
            DateTime beat = File.GetLastWriteTimeUtc(path);
            if (File.Exists(path + ".heartbeat")) beat = new[] { beat, File.GetLastWriteTimeUtc(path + ".heartbeat") }.Max();
            return DateTime.UtcNow - beat > TimeSpan.FromSeconds(10) && entry.LayerWindows.Any(w => !ManagedDesktopNative.Responsive(new IntPtr(w)));
        }
        /// <summary>
        /// The owner counts as alive only when it is another process with the recorded start time,
        /// so a reused process id or this process's own leftover journal counts as abandoned.
        /// </summary>
        static bool OwnerAlive(IconJournal entry)
        {
            if (entry.ProcessId == Process.GetCurrentProcess().Id) return false;
            try { using (var process = Process.GetProcessById(entry.ProcessId)) return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == entry.StartTicks; }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
            catch (Win32Exception) { return true; }
        }
        static IconJournal Read(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                return (IconJournal)new XmlSerializer(typeof(IconJournal)).Deserialize(stream);
        }
        /// <summary>
        /// Written to a temporary file first and then swapped in, so a reader never sees half a
        /// journal.
        /// </summary>
        static void Write(string path, IconJournal entry)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string temp = path + ".tmp";
            using (var stream = File.Create(temp)) new XmlSerializer(typeof(IconJournal)).Serialize(stream, entry);
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
        static void Delete(string path) { if (File.Exists(path)) File.Delete(path); }
        /// <summary>
        /// Removes the journal with its heartbeat and disabled marker.
        /// </summary>
        static void Clear(string path) { Delete(path); Delete(path + ".heartbeat"); Delete(path + ".disabled"); }
    }
    /// <summary>
    /// Keeps a desktop layer's input to its icon rectangles, so blank desktop belongs to Windows.
    /// A blank press on the Windows desktop still drives the layer's rubber-band selection, and a
    /// right click there remembers where a new item was asked for.
    /// </summary>
    internal sealed class DesktopInputRegion : IDisposable
    {
        delegate IntPtr MouseHookProc(int code, IntPtr message, IntPtr data);
        [StructLayout(LayoutKind.Sequential)] struct MouseHookData { public ManagedDesktopNative.PointNative Point; public uint MouseData, Flags, Time; public IntPtr Extra; }
        [DllImport("gdi32.dll")] static extern IntPtr CreateRectRgn(int left, int top, int right, int bottom);
        [DllImport("gdi32.dll")] static extern int CombineRgn(IntPtr destination, IntPtr first, IntPtr second, int mode);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr region);
        [DllImport("user32.dll", SetLastError = true)] static extern int SetWindowRgn(IntPtr window, IntPtr region, bool redraw);
        [DllImport("user32.dll", SetLastError = true)] static extern IntPtr SetWindowsHookEx(int kind, MouseHookProc callback, IntPtr module, uint thread);
        [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")] static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern IntPtr GetModuleHandle(string name);
        [DllImport("user32.dll")] static extern IntPtr WindowFromPoint(ManagedDesktopNative.PointNative point);
        [DllImport("user32.dll")] static extern short GetAsyncKeyState(int key);
        readonly ManagedDesktopWindow window;
        readonly MouseHookProc callback;
        IntPtr hook;
        string applied;
        bool dragging, selecting, disposed;
        Point selectionStart;
        internal DesktopInputRegion(ManagedDesktopWindow owner)
        {
            window = owner;
            // The delegate is kept in a field so the collector cannot free it while Windows calls it.
            callback = OnMouse;
        }
        internal void Update()
        {
            if (disposed) return;
            try
            {
                IntPtr handle = new WindowInteropHelper(window).Handle;
                PresentationSource source = PresentationSource.FromVisual(window);
                if (handle == IntPtr.Zero || source == null) return;
                // 14 is WH_MOUSE_LL; the hook only observes and always passes the input on.
                if (hook == IntPtr.Zero) { hook = SetWindowsHookEx(14, callback, GetModuleHandle(null), 0); if (hook == IntPtr.Zero) throw new Win32Exception(); }
                // While files are dragged the whole layer takes input, so drops on blank desktop
                // reach it.
                dragging = window.FileDragInProgress;
                Rect[] rects = dragging ? new[] { new Rect(0, 0, window.ActualWidth, window.ActualHeight) } : window.InputRects();
                Matrix device = source.CompositionTarget.TransformToDevice;
                var pixels = rects.Select(r => Rect.Transform(r, device)).Select(r => new[] { (int)Math.Floor(r.Left), (int)Math.Floor(r.Top), (int)Math.Ceiling(r.Right), (int)Math.Ceiling(r.Bottom) }).ToList();
                string signature = string.Join(";", pixels.Select(p => string.Join(",", p)));
                if (signature == applied) return;
                IntPtr region = CreateRectRgn(0, 0, 0, 0);
                try
                {
                    // 2 is RGN_OR.
                    foreach (var p in pixels) { IntPtr part = CreateRectRgn(p[0], p[1], p[2], p[3]); try { CombineRgn(region, region, part, 2); } finally { DeleteObject(part); } }
                    if (SetWindowRgn(handle, region, true) == 0) throw new Win32Exception();
                    // After a successful SetWindowRgn the system owns the region.
                    region = IntPtr.Zero;
                }
                finally { if (region != IntPtr.Zero) DeleteObject(region); }
                applied = signature;
            }
            catch (Exception error) { window.InputRegionFailed(error); }
        }
        IntPtr OnMouse(int code, IntPtr message, IntPtr data)
        {
            if (code >= 0 && !disposed)
            {
                try
                {
                    var info = (MouseHookData)Marshal.PtrToStructure(data, typeof(MouseHookData));
                    var screen = new Point(info.Point.X, info.Point.Y);
                    if (window.FileDragInProgress != dragging) Update();
                    // 0x201 left down, 0x200 move, 0x202 left up, 0x205 right up.
                    switch (message.ToInt32())
                    {
                        case 0x201:
                            // 0x11 is Ctrl, read as it is when the selection starts.
                            if (BlankAt(info.Point)) { selecting = true; selectionStart = window.PointFromScreen(screen); window.StartBlankSelection((GetAsyncKeyState(0x11) & 0x8000) != 0); }
                            break;
                        case 0x200:
                            // The region follows the rubber band, which it would otherwise clip.
                            if (selecting) { window.UpdateBlankSelection(new Rect(selectionStart, window.PointFromScreen(screen))); Update(); }
                            break;
                        case 0x202:
                            if (selecting) { selecting = false; window.FinishBlankSelection(); Update(); }
                            break;
                        case 0x205:
                            if (BlankAt(info.Point)) window.RememberCreationPoint(screen);
                            break;
                    }
                }
                catch (Exception error)
                {
                    // The failure is handled after the hook returns, never inside it.
                    selecting = false;
                    window.Dispatcher.BeginInvoke(new Action(() => window.InputRegionFailed(error)));
                }
            }
            return CallNextHookEx(hook, code, message, data);
        }
        /// <summary>
        /// Blank means inside this layer's screen area over the Explorer desktop itself, not over a
        /// tile, another window or another layer.
        /// </summary>
        bool BlankAt(ManagedDesktopNative.PointNative point)
        {
            if (!window.IsVisible || PresentationSource.FromVisual(window) == null) return false;
            if (!PartitionHoverController.Bounds(window).Contains(new Point(point.X, point.Y))) return false;
            IntPtr hit = WindowFromPoint(point);
            return !ManagedDesktopNative.IsLayer(hit) && ManagedDesktopNative.IsExplorerDesktop(hit);
        }
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            if (hook != IntPtr.Zero) { UnhookWindowsHookEx(hook); hook = IntPtr.Zero; }
        }
    }
    /// <summary>
    /// Opens a partition's contents while the pointer rests on its entry, keeps them open while
    /// the pointer is on the entry, the contents or the gap between them, and closes them after.
    /// </summary>
    internal sealed class PartitionHoverController
    {
        readonly DesktopApp app;
        readonly DispatcherTimer poll;
        FilesPanel panel;
        FrameworkElement anchor;
        TasksPanel owner;
        internal PartitionHoverController(DesktopApp app)
        {
            this.app = app;
            poll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
            poll.Tick += (o, e) => Check();
        }
        /// <summary>
        /// The element's area in screen pixels, the same units as the desktop pointer. An element
        /// that is not shown gives Rect.Empty, which contains no point.
        /// </summary>
        internal static Rect Bounds(FrameworkElement element)
        {
            if (element == null || !element.IsVisible || PresentationSource.FromVisual(element) == null) return Rect.Empty;
            return new Rect(element.PointToScreen(new Point(0, 0)), element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight)));
        }
        internal bool Owns(FilesPanel target) { return panel != null && ReferenceEquals(panel, target); }
        internal bool Holds(TasksPanel plan) { return panel != null && owner != null && ReferenceEquals(owner, plan); }
        internal void Open(FilesPanel target, FrameworkElement entry, TasksPanel plan)
        {
            if (target == null || entry == null) return;
            if (Owns(target)) return;
            // Contents opened by a click stay the user's; hover takes over only closed partitions.
            if (plan != null ? target.PlanContentsOpen : target.FlyoutActive) return;
            if (panel != null) Close();
            // Ownership is set first so the opening already sees the hover: no animation, no
            // focus, no close on outside click.
            panel = target; anchor = entry; owner = plan;
            bool opened;
            if (plan != null) opened = plan.OpenOverviewPartition(target.Key.Substring(6), false) && target.PlanContentsOpen;
            else { target.OpenUpwardContents(true); opened = target.FlyoutActive; }
            if (!opened) { Clear(); return; }
            target.PrepareHoverContent();
            poll.Start();
        }
        /// <summary>
        /// Hands an open hover partition back to normal click behaviour and stops watching.
        /// </summary>
        internal void Disable()
        {
            var target = panel;
            Clear();
            if (target != null) target.ReleaseHoverCapture();
        }
        void Check()
        {
            if (panel == null) { poll.Stop(); return; }
            // Closed some other way, such as Escape or a click.
            if (owner != null ? !panel.PlanContentsOpen : !panel.FlyoutActive) { Disable(); return; }
            if (owner != null ? panel.PlanContentsHeld : panel.HoverInteractionHeld) return;
            Point pointer;
            if (!app.TryReadDesktopPointer(out pointer)) return;
            Rect entry = Bounds(anchor), content = ContentBounds();
            if (entry.Contains(pointer) || content.Contains(pointer) || (Gap(entry, content).Contains(pointer) && app.PointerAllowsDesktopBridge(pointer))) return;
            Close();
        }
        Rect ContentBounds()
        {
            if (owner == null) return Bounds(panel.FlyoutVisual);
            if (PresentationSource.FromVisual(owner) == null) return Rect.Empty;
            // Plan contents bounds are relative to the owner's top-left.
            Rect local = panel.PlanContentsBounds;
            return new Rect(owner.PointToScreen(local.TopLeft), owner.PointToScreen(local.BottomRight));
        }
        /// <summary>
        /// The strip between the entry and the contents, as wide or high as both together, so the
        /// pointer can cross from one to the other.
        /// </summary>
        static Rect Gap(Rect entry, Rect content)
        {
            if (entry.IsEmpty || content.IsEmpty) return Rect.Empty;
            double top = Math.Min(entry.Top, content.Top), bottom = Math.Max(entry.Bottom, content.Bottom);
            double left = Math.Min(entry.Left, content.Left), right = Math.Max(entry.Right, content.Right);
            if (content.Right <= entry.Left) return new Rect(content.Right, top, entry.Left - content.Right, bottom - top);
            if (content.Left >= entry.Right) return new Rect(entry.Right, top, content.Left - entry.Right, bottom - top);
            if (content.Bottom <= entry.Top) return new Rect(left, content.Bottom, right - left, entry.Top - content.Bottom);
            if (content.Top >= entry.Bottom) return new Rect(left, entry.Bottom, right - left, content.Top - entry.Bottom);
            return Rect.Empty;
        }
        void Close()
        {
            var target = panel;
            Clear();
            target.ReleaseHoverCapture();
            target.CloseFlyout();
        }
        void Clear()
        {
            poll.Stop();
            panel = null; anchor = null; owner = null;
        }
    }
}
