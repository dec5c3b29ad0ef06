/*
 * Puts one WPF layer window per monitor inside the Windows desktop window that holds the shell's
 * icon view, and keeps those layers in step with the desktop items the app projects.
 * ManagedDesktopNative wraps user32 calls that find that host window, re-parent each layer as a
 * child covering its monitor's working area, and map a native window back to its layer.
 * ManagedDesktopSession.Prepare must run first: it caches shell objects and identity keys, creates
 * and attaches the layers, then calls Refresh. Refresh and Changed then re-read the shell layout,
 * item list and metadata, and push changes to every layer. Dispose closes the layers and empties
 * the static registries shared by all sessions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.IO;
namespace Norvetra {
    public sealed class DesktopIconPosition { public double X; public double Y; public string Key=""; public string Screen=""; }
    internal static class ManagedDesktopNative {
        private const long WindowPopup=0x80000000L;
        private const long WindowChild=0x40000000L;
        /// <summary>
        /// Win32 SetWindowPos flags: no activation, frame recalculated, window shown.
        /// </summary>
        private const uint NoActivateFrameChangedShow=0x0070;
        internal delegate bool EnumWindow(IntPtr window, IntPtr data);
        [StructLayout(LayoutKind.Sequential)] internal struct PointNative { internal int X, Y; }
        [StructLayout(LayoutKind.Sequential)] internal struct RectNative { internal int Left, Top, Right, Bottom; }
        [DllImport("user32.dll")] internal static extern bool EnumWindows(EnumWindow callback, IntPtr data);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string name, string title);
        [DllImport("user32.dll")] internal static extern bool IsWindow(IntPtr window);
        [DllImport("user32.dll")] internal static extern IntPtr GetParent(IntPtr window);
        [DllImport("user32.dll", EntryPoint="GetWindowLongPtr")] private static extern IntPtr GetWindowLongPtr(IntPtr window, int index);
        [DllImport("user32.dll", EntryPoint="GetWindowLongW")] private static extern int GetWindowLong32(IntPtr window, int index);
        [DllImport("user32.dll", EntryPoint="SetWindowLongPtr", SetLastError=true)] private static extern IntPtr SetWindowLongPtr(IntPtr window, int index, IntPtr value);
        [DllImport("user32.dll", EntryPoint="SetWindowLongW", SetLastError=true)] private static extern int SetWindowLong32(IntPtr window, int index, int value);
        [DllImport("user32.dll", SetLastError=true)] private static extern IntPtr SetParent(IntPtr window, IntPtr parent);
        [DllImport("kernel32.dll")] private static extern void SetLastError(uint value);
        [DllImport("user32.dll")] internal static extern bool ScreenToClient(IntPtr window, ref PointNative point);
        [DllImport("user32.dll")] internal static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
        [DllImport("user32.dll")] internal static extern IntPtr SetFocus(IntPtr window);
        [DllImport("user32.dll")] private static extern IntPtr GetWindowDpiAwarenessContext(IntPtr window);
        [DllImport("user32.dll")] internal static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);
        [DllImport("user32.dll")] private static extern IntPtr SendMessageTimeout(IntPtr window,uint message,IntPtr wp,IntPtr lp,uint flags,uint timeout,out IntPtr result);
        [DllImport("user32.dll")] internal static extern uint GetWindowThreadProcessId(IntPtr window,out uint process);
        [DllImport("user32.dll")] internal static extern bool ShowWindowAsync(IntPtr window,int command);
        /// <summary>
        /// Static and shared across sessions: Layers holds the handle of each attached layer; Views
        /// maps that handle to its window for hit-testing. Session Dispose clears both.
        /// </summary>
        internal static readonly HashSet<IntPtr> Layers=new HashSet<IntPtr>();
        internal static readonly Dictionary<IntPtr,ManagedDesktopWindow> Views=new Dictionary<IntPtr,ManagedDesktopWindow>();
        /// <summary>
        /// Returns the first top-level window that directly contains a SHELLDLL_DefView child. If
        /// none is found, it falls back to the parent of the shell view window, and any error there
        /// leaves the result as zero.
        /// </summary>
        internal static IntPtr Host() { IntPtr found=IntPtr.Zero; EnumWindows((window,data)=>{ if(FindWindowEx(window,IntPtr.Zero,"SHELLDLL_DefView",null)==IntPtr.Zero) return true; found=window; return false; },IntPtr.Zero); if(found==IntPtr.Zero) try { IntPtr view=ShellDesktopIcons.DesktopViewWindow(); found=GetParent(view); } catch { } return found; }
        /// <summary>
        /// Switches the calling thread to the host's DPI awareness and returns the previous context
        /// so the caller can restore it. It returns zero on systems without these APIs.
        /// </summary>
        internal static IntPtr MatchDpi(IntPtr host) { try { return SetThreadDpiAwarenessContext(GetWindowDpiAwarenessContext(host)); } catch (EntryPointNotFoundException) { return IntPtr.Zero; } }
        /// <summary>
        /// Sends message 0 with flag 2 and a 1000 ms timeout; a zero return from SendMessageTimeout
        /// means the window is gone, hung or too slow.
        /// </summary>
        internal static bool Responsive(IntPtr window) { IntPtr evidence; return IsWindow(window) && SendMessageTimeout(window,0,IntPtr.Zero,IntPtr.Zero,2,1000,out evidence)!=IntPtr.Zero; }
        /// <summary>
        /// Walks at most 8 levels of ancestors, so a deeply nested window is not recognized.
        /// </summary>
        internal static bool IsExplorerDesktop(IntPtr window) { for (int i=0;i<8&&window!=IntPtr.Zero;++i,window=GetParent(window)) { StringBuilder name=new StringBuilder(128); Native.GetClassName(window,name,name.Capacity); if(name.ToString()=="WorkerW"||name.ToString()=="Progman") return true; } return false; }
        internal static bool IsLayer(IntPtr window) { for (int i=0;i<5&&window!=IntPtr.Zero;++i,window=GetParent(window)) if(Layers.Contains(window)) return true; return false; }
        /// <summary>
        /// Finds the nearest registered layer within 5 ancestors and hit-tests the screen point in
        /// its coordinates. The result is true only when the point is on empty layer background,
        /// and false when no layer is found.
        /// </summary>
        internal static bool DesktopReturnTarget(IntPtr window,Point screenPoint) { for (int i=0;i<5&&window!=IntPtr.Zero;++i,window=GetParent(window)) { ManagedDesktopWindow layer; if(Views.TryGetValue(window,out layer)) { Point local=layer.PointFromScreen(screenPoint); string item=layer.HitItem(layer.InputHitTest(local) as DependencyObject); return item==null; } } return false; }
        internal static void Attach(IntPtr window,IntPtr host,System.Drawing.Rectangle area) {
            // Reads GWL_STYLE (-16), using the pointer-sized call in 64-bit processes and the
            // 32-bit call otherwise.
            long style=IntPtr.Size==8?GetWindowLongPtr(window,-16).ToInt64():GetWindowLong32(window,-16);
            // Clears the popup style and sets the child style so SetParent embeds the window
            // instead of leaving it top-level.
            style=(style&~WindowPopup)|WindowChild;
            if(IntPtr.Size==8) SetWindowLongPtr(window,-16,new IntPtr(style)); else SetWindowLong32(window,-16,(int)style);
            // Resets the last error so a failed SetParent reports its own error code. Success is
            // checked by reading the parent back rather than by SetParent's return value.
            SetLastError(0); SetParent(window,host);
            if(GetParent(window)!=host) throw new Win32Exception(Marshal.GetLastWin32Error(),"无法连接Windows桌面");
            // Monitor working areas are in screen coordinates, but child positions are relative to
            // the host's client area. For example, if the host's client origin is at screen
            // (-1920, 0), a working area at (0, 0) becomes (1920, 0).
            PointNative point=new PointNative{X=area.Left,Y=area.Top}; ScreenToClient(host,ref point);
            if(!SetWindowPos(window,IntPtr.Zero,point.X,point.Y,area.Width,area.Height,NoActivateFrameChangedShow)) throw new Win32Exception();
            // The handle is registered only after all steps succeed, so IsLayer ignores a layer
            // that failed to attach.
            Layers.Add(window);
        }
        internal static void BackgroundMenu(IntPtr host,Point point) {
            IntPtr view=FindWindowEx(host,IntPtr.Zero,"SHELLDLL_DefView",null); if(view==IntPtr.Zero) throw new IOException("Windows桌面菜单暂不可用");
            // Sends 0x007b to the icon view, with X in the low 16 bits of lParam and Y in the high
            // 16 bits. For example, (100, 200) packs to 0x00C80064, and -10 becomes 0xFFF6 in its
            // half.
            IntPtr result; SendMessageTimeout(view,0x007b,view,new IntPtr(((int)point.X)&0xffff|(((int)point.Y)&0xffff)<<16),2,1000,out result);
        }
    }
    internal sealed class ManagedDesktopSession : IDisposable {
        internal readonly DesktopApp App;
        internal readonly List<ManagedDesktopWindow> Windows=new List<ManagedDesktopWindow>();
        /// <summary>
        /// Shell objects and identity keys are keyed by path without regard to case; Refresh prunes
        /// entries for paths that leave the desktop.
        /// </summary>
        private readonly Dictionary<string,WindowsShellObject> cache=new Dictionary<string,WindowsShellObject>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string,string> identityCache=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        internal readonly HashSet<string> PendingPlacementPaths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string,Point> CreationPoints=new Dictionary<string,Point>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Null until the first Refresh, so items present at startup are never treated as new
        /// placements.
        /// </summary>
        private HashSet<string> knownPaths;
        private HashSet<string> creationBaseline;
        private DateTime creationUntil;
        private Point creationPoint;
        internal ShellDesktopSnapshot ShellLayout;
        private DateTime shellReadAfter;
        internal int PositionRevision;
        internal Point DragGrip;
        internal string DragAnchor;
        internal bool PreferShellPositions;
        /// <summary>
        /// Starts 30 seconds ahead because Prepare has just read the system items.
        /// </summary>
        private DateTime systemMetadataAfter=DateTime.UtcNow.AddSeconds(30);
        private string signature="";
        internal IntPtr Host;
        private bool disposed;
        internal ManagedDesktopSession(DesktopApp app) { App=app; }
        /// <summary>
        /// Snapshots the current item paths. For 30 seconds, any path that appears and is not in
        /// this snapshot gets this point as its creation point.
        /// </summary>
        internal void RememberCreationPoint(Point point) { creationPoint=point; creationUntil=DateTime.UtcNow.AddSeconds(30); creationBaseline=new HashSet<string>(App.DesktopProjectionPaths(),StringComparer.OrdinalIgnoreCase); }
        internal long[] Handles { get { return Windows.Select(w=>new WindowInteropHelper(w).Handle.ToInt64()).ToArray(); } }
        /// <summary>
        /// Icon size comes from the shell snapshot, or 48 before one is read. Clearing the cache is
        /// the only way to pick up a new size.
        /// </summary>
        internal WindowsShellObject Shell(string path) { WindowsShellObject item; if(!cache.TryGetValue(path,out item)) { item=WindowsShellObject.Read(path,ShellLayout==null?48:ShellLayout.IconSize); cache[path]=item; } return item; }
        /// <summary>
        /// System paths are their own key. Otherwise the key is the stored asset's identity, then
        /// the file's read identity, then "path:" plus the path, and the result is cached.
        /// </summary>
        internal string KeyFor(string path) { if(WindowsShellObject.IsSystemPath(path)) return path; string value; if(identityCache.TryGetValue(path,out value)) return value; Asset asset=App.Store.Find(path); value=asset==null?null:asset.FileIdentity; if(string.IsNullOrEmpty(value)) value=FileIdentity.Read(path); return identityCache[path]=string.IsNullOrEmpty(value)?"path:"+path:value; }
        /// <summary>
        /// Fails when no host is found. Isolated runs never read the shell layout.
        /// </summary>
        internal void Prepare(IntPtr testHost=default(IntPtr)) { Host=testHost==IntPtr.Zero?ManagedDesktopNative.Host():testHost; if(Host==IntPtr.Zero) throw new IOException("Windows桌面尚未准备好"); if(!App.IsIsolated) ShellLayout=ShellDesktopSnapshot.Read(Host);
            string[] paths=App.DesktopProjectionPaths(); if(paths.Length>2000) throw new IOException("桌面待整理项超过2000，先保留Windows显示；整理后可重新启用图标层。");
            // Warms both caches for system items and all projected items before any window is
            // created.
            foreach(string item in WindowsShellObject.SystemPaths.Concat(paths)) { Shell(item); KeyFor(item); } IntPtr dpi=ManagedDesktopNative.MatchDpi(Host);
            // Screens are sorted primary first, so index 0 (the primary monitor) is the one
            // flagged as primary. Each window must be shown before its handle exists to attach.
            try { var screens=System.Windows.Forms.Screen.AllScreens.OrderByDescending(s=>s.Primary).ToArray(); for(int index=0;index<screens.Length;++index) { ManagedDesktopWindow window=new ManagedDesktopWindow(this,screens[index].DeviceName,index==0); Windows.Add(window); window.Show(); IntPtr handle=new WindowInteropHelper(window).Handle; ManagedDesktopNative.Attach(handle,Host,screens[index].WorkingArea); ManagedDesktopNative.Views[handle]=window; }
                // Any failure disposes the partial session before rethrowing. The finally block
                // restores the thread's DPI context even on error.
                Refresh(true); } catch { Dispose(); throw; } finally { if(dpi!=IntPtr.Zero) ManagedDesktopNative.SetThreadDpiAwarenessContext(dpi); } }
        /// <summary>
        /// True only while the host and every layer window are still valid and visible. Before
        /// Prepare, it is false because the list is empty.
        /// </summary>
        internal bool Ready { get { return !disposed && ManagedDesktopNative.IsWindow(Host) && Windows.Count>0 && Windows.All(w=>ManagedDesktopNative.IsWindow(new WindowInteropHelper(w).Handle)&&Native.IsWindowVisible(new WindowInteropHelper(w).Handle)); } }
        internal void Refresh(bool force=false,bool readShell=true) {
            if(disposed||App.FileDragActive) return;
            // Re-reads the shell snapshot at most once every 2 seconds. A changed snapshot forces
            // a redraw and empties the shell cache. Shell positions become preferred on the first
            // read, when settings change, or when flag bit 1 is set.
            if(readShell&&!App.IsIsolated&&DateTime.UtcNow>=shellReadAfter) { shellReadAfter=DateTime.UtcNow.AddSeconds(2); ShellDesktopSnapshot read=ShellDesktopSnapshot.Read(Host); if(ShellLayout==null||read.Signature!=ShellLayout.Signature) { if(ShellLayout==null||ShellLayout.SettingsSignature!=read.SettingsSignature||(read.Flags&1U)!=0) PreferShellPositions=true; force=true; cache.Clear(); } ShellLayout=read; }
            // Paths not seen by the previous Refresh are queued for placement. Only those created
            // within the creation window get the remembered point. Finding any new path ends that
            // window.
            string[] paths=App.DesktopProjectionPaths(); PendingPlacementPaths.Clear(); if(knownPaths!=null) foreach(string path in paths.Where(p=>!knownPaths.Contains(p))) { PendingPlacementPaths.Add(path); if(creationBaseline!=null&&!creationBaseline.Contains(path)&&DateTime.UtcNow<creationUntil) CreationPoints[path]=creationPoint; } if(PendingPlacementPaths.Count>0) creationBaseline=null; knownPaths=new HashSet<string>(paths,StringComparer.OrdinalIgnoreCase);
            // The signature joins projected paths with each stored asset's id and current value,
            // so a change to either triggers a redraw.
            string current=string.Join("|",paths.Concat(App.State.Assets.Where(a=>a.Stage=="stored").Select(a=>a.Id+":"+a.Current))); if(paths.Length>2000) throw new IOException("桌面待整理项超过2000，已恢复Windows显示。");
            HashSet<string> live=new HashSet<string>(WindowsShellObject.SystemPaths.Concat(paths),StringComparer.OrdinalIgnoreCase);
            // Drops creation points and cached data for paths that are no longer system or
            // projected items.
            foreach(string removed in CreationPoints.Keys.Where(p=>!live.Contains(p)).ToArray()) CreationPoints.Remove(removed);
            foreach(string removed in cache.Keys.Where(k=>!live.Contains(k)).ToArray()) { cache.Remove(removed); identityCache.Remove(removed); }
            // Every 30 seconds it re-reads system items and pushes updates to the layers only for
            // items whose fingerprint changed. Read failures are ignored, and the old data is
            // kept.
            if(readShell&&DateTime.UtcNow>=systemMetadataAfter&&!App.FileDragActive) { systemMetadataAfter=DateTime.UtcNow.AddSeconds(30); foreach(string path in WindowsShellObject.SystemPaths) { try { WindowsShellObject fresh=WindowsShellObject.Read(path,ShellLayout==null?48:ShellLayout.IconSize); WindowsShellObject old; if(!cache.TryGetValue(path,out old)||fresh.Fingerprint()!=old.Fingerprint()) { cache[path]=fresh; foreach(ManagedDesktopWindow window in Windows) window.UpdateMetadata(path,fresh); } } catch { } } }
            // Unless forced, nothing is redrawn when the signature matches the last one.
            if(!force&&current==signature) return; signature=current; foreach(ManagedDesktopWindow window in Windows) window.Refresh(paths);
            // Saves state only after new items were placed or shell positions were applied. A
            // failed save is reported but keeps what is displayed.
            if(PendingPlacementPaths.Count>0||PreferShellPositions) { string error; if(!App.TrySaveState(out error)) Status("新文件位置未保存，当前显示位置保留："+error); PendingPlacementPaths.Clear(); } PreferShellPositions=false; }
        /// <summary>
        /// A full reset: clears both caches, rescans, and forces a redraw. Any error is passed to
        /// the app as a managed-desktop failure instead of being thrown.
        /// </summary>
        internal void Changed() { try { cache.Clear(); identityCache.Clear(); App.Scan(); Refresh(true); } catch (Exception error) { App.FailManagedDesktop(error); } }
        internal void Status(string message) { App.ReportOperationStatus(message); }
        /// <summary>
        /// Safe to call more than once. Exceptions from closing a window are swallowed so the
        /// remaining windows still close.
        /// </summary>
        public void Dispose() { if(disposed) return; disposed=true; foreach(ManagedDesktopWindow window in Windows) { ManagedDesktopNative.Layers.Remove(new WindowInteropHelper(window).Handle); try { window.Close(); } catch { } } Windows.Clear(); ManagedDesktopNative.Layers.Clear(); ManagedDesktopNative.Views.Clear(); cache.Clear(); }
    }
}
