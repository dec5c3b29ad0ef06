/*
 * Shows the desktop icons for one monitor in a transparent, borderless window. Refresh decides
 * which shell paths belong to this screen and lays them out as Border tiles on a canvas that
 * scrolls horizontally. It also wires each tile for selection, opening, menus and dragging.
 * Selection, focus, anchor and rubber-band state belong to this instance, while icon positions
 * live in the shared session's app state; that lets PlacePaths move icons between monitor windows
 * and then refresh them all. Handlers change the selection set and call Paint to redraw
 * highlights, and the input region is updated after layout, scroll and move changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using UserControl = System.Windows.Controls.UserControl;
using Control = System.Windows.Controls.Control;
using SoundPlayer = System.Media.SoundPlayer;

namespace Norvetra {
    /// <summary>
    /// One instance per monitor, identified by the screen device name it is given. The primary
    /// instance also takes icons whose saved monitor is no longer connected.
    /// </summary>
    internal sealed class ManagedDesktopWindow : Window, IDesktopInteractionSurface {
        internal bool FileDragInProgress { get { return session.App.FileDragActive; } }
        internal void InputRegionFailed(Exception e) { session.App.FailManagedDesktop(e); }
        [DllImport("user32.dll", EntryPoint = "GetCursorPos")] private static extern bool CursorPosition(out ManagedDesktopNative.PointNative point);
        [DllImport("user32.dll", EntryPoint = "WindowFromPoint")] private static extern IntPtr WindowFromPoint(ManagedDesktopNative.PointNative point);
        /// <summary>
        /// Collects the areas, in window coordinates, that take input. These are each tile
        /// (translated from the canvas, so scrolling is applied) and the rubber band while it is
        /// visible, kept at least 1×1 so a zero-size band still counts. While the horizontal
        /// scrollbar shows, a 20-pixel strip along the bottom is added as well.
        /// </summary>
        internal System.Windows.Rect[] InputRects() {
            List<System.Windows.Rect> r=tiles.Values.Select(t=>new System.Windows.Rect(canvas.TranslatePoint(new Point(Canvas.GetLeft(t),Canvas.GetTop(t)),this),new Size(t.Width,t.Height))).ToList();
            if(rubber.Visibility==Visibility.Visible)r.Add(new System.Windows.Rect(rubber.TranslatePoint(new Point(),this),new Size(Math.Max(1,rubber.Width),Math.Max(1,rubber.Height))));
            if(viewport.ComputedHorizontalScrollBarVisibility==Visibility.Visible)r.Add(new System.Windows.Rect(0,Math.Max(0,ActualHeight-20),ActualWidth,20));return r.ToArray();
        }
        /// <summary>
        /// Starts a rubber band driven from outside, parallel to the canvas mouse handlers. It
        /// snapshots the selection so a Ctrl band can add to it; without Ctrl the selection is
        /// cleared. Follow it with UpdateBlankSelection calls and end with FinishBlankSelection.
        /// </summary>
        internal void StartBlankSelection(bool control) { beforeSelection=new HashSet<string>(selection,StringComparer.OrdinalIgnoreCase);if(!control)selection.Clear();blankControl=control;Paint(); }
        internal void UpdateBlankSelection(System.Windows.Rect rect) {
            // Converts the window rect to canvas coordinates and rebuilds the selection on every
            // update. That way, tiles left behind by a shrinking band drop out again; in Ctrl mode
            // the starting snapshot is always kept.
            Point start=TranslatePoint(rect.TopLeft,canvas),end=TranslatePoint(rect.BottomRight,canvas);System.Windows.Rect r=new System.Windows.Rect(start,end);selection.Clear();if(blankControl)selection.UnionWith(beforeSelection);
            foreach(var tile in tiles)if(r.IntersectsWith(new System.Windows.Rect(Canvas.GetLeft(tile.Value),Canvas.GetTop(tile.Value),tile.Value.Width,tile.Value.Height)))selection.Add(tile.Key);
            Canvas.SetLeft(rubber,r.Left);Canvas.SetTop(rubber,r.Top);rubber.Width=r.Width;rubber.Height=r.Height;rubber.Visibility=Visibility.Visible;Paint();
        }
        /// <summary>
        /// Gives the window native focus first and WPF focus second, so arrow keys and type-ahead
        /// reach KeyPressed after the band ends.
        /// </summary>
        internal void FinishBlankSelection() { rubber.Visibility=Visibility.Collapsed;ManagedDesktopNative.SetFocus(new WindowInteropHelper(this).Handle);canvas.Focus();Paint(); }
        internal Canvas DesktopCanvas { get { return canvas; } }

        /// <summary>
        /// Frozen once and shared by every icon label, since a frozen effect can be reused across
        /// elements.
        /// </summary>
        private static readonly DropShadowEffect IconLabelShadow = CreateLabelShadow();
        private static DropShadowEffect CreateLabelShadow() {
            DropShadowEffect effect = new DropShadowEffect();
            effect.BlurRadius = 2;
            effect.ShadowDepth = 1;
            effect.Opacity = 0.85;
            effect.Freeze();
            return effect;
        }
        internal void RememberCreationPoint(Point point) { session.RememberCreationPoint(point); }
        internal int IconCount { get { return tiles.Count; } }
        readonly ManagedDesktopSession session;
        readonly string screen;
        readonly bool primary;
        /// <summary>
        /// Created on Loaded and disposed on Closed. It is null before load, so every update call
        /// checks for null.
        /// </summary>
        DesktopInputRegion inputRegion;
        readonly Canvas canvas;
        readonly ScrollViewer viewport;
        readonly Border rubber;
        /// <summary>
        /// Holds one tile per shown path, matched case-insensitively like the selection. Each
        /// Border's Tag holds the same path, which HitItem relies on.
        /// </summary>
        readonly Dictionary<string,Border> tiles=new Dictionary<string,Border>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> selection=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Internal-move state: movingPaths and moveBefore hold the dragged tiles and their canvas
        /// positions at the start, and moveStart holds the canvas point where the drag began.
        /// blankControl records whether an external band started with Ctrl.
        /// </summary>
        bool internalMoving,blankControl;string[] movingPaths;Point moveStart;Dictionary<string,Point> moveBefore;
        /// <summary>
        /// anchor is the fixed end of Shift ranges and focused is the keyboard-focus tile.
        /// typePrefix and typedAt buffer type-ahead keystrokes. blankStart, selecting and
        /// beforeSelection belong to the canvas rubber band.
        /// </summary>
        string anchor,focused,typePrefix="";DateTime typedAt;Point blankStart;bool selecting;HashSet<string> beforeSelection;

        /// <summary>
        /// Sets up a chromeless transparent host with no taskbar button that does not take
        /// activation when shown. Its content is a canvas inside a ScrollViewer that scrolls only
        /// horizontally.
        /// </summary>
        internal ManagedDesktopWindow(ManagedDesktopSession owner,string monitor,bool first){ session=owner;screen=monitor;primary=first;Title="由我桌面图标";WindowStyle=WindowStyle.None;ResizeMode=ResizeMode.NoResize;AllowsTransparency=true;Background=Brushes.Transparent;ShowInTaskbar=false;ShowActivated=false;Width=800;Height=600;Focusable=true;
            // The background alpha is 1 rather than 0, so blank canvas pixels are not fully
            // transparent and blank-area clicks reach the canvas handlers.
            canvas=new Canvas{Background=new SolidColorBrush(Color.FromArgb(1,0,0,0)),Focusable=true,ClipToBounds=true};
            viewport=new ScrollViewer{Content=canvas,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,VerticalScrollBarVisibility=ScrollBarVisibility.Disabled};
            // The input region needs a loaded window, so it is created on Loaded. It is refreshed
            // whenever a size or scroll change shifts tile positions in the window.
            Content=viewport;SourceInitialized+=(o,e)=>{HwndSource s=PresentationSource.FromVisual(this) as HwndSource;if(s!=null)s.CompositionTarget.RenderMode=RenderMode.SoftwareOnly;};Loaded+=(o,e)=>{inputRegion=new DesktopInputRegion(this);inputRegion.Update();};Closed+=(o,e)=>{if(inputRegion!=null)inputRegion.Dispose();};SizeChanged+=(o,e)=>{if(inputRegion!=null)inputRegion.Update();};viewport.ScrollChanged+=(o,e)=>{if(inputRegion!=null)inputRegion.Update();};
            // Not hit-testable, so the band never becomes the OriginalSource of a blank click or a
            // drop. It is added to the canvas at the end of Refresh.
            rubber=new Border{Background=new SolidColorBrush(Color.FromArgb(((byte)40),((byte)70),((byte)130),((byte)190))),BorderBrush=new SolidColorBrush(Color.FromArgb(((byte)180),((byte)100),((byte)170),((byte)230))),BorderThickness=new Thickness(1),IsHitTestVisible=false,Visibility=Visibility.Collapsed};
            // During an internal move, each tile keeps its start position plus the mouse delta. X
            // stops at 0 and Y stays inside the canvas height; for example, start (100,50) with
            // delta (−130,20) gives (0,70).
            PreviewMouseMove+=(o,e)=>{if(internalMoving&&e.LeftButton==MouseButtonState.Pressed){Point p=e.GetPosition(canvas);Vector d=p-moveStart;foreach(string path in movingPaths){Border t;if(tiles.TryGetValue(path,out t)){Canvas.SetLeft(t,Math.Max(0,moveBefore[path].X+d.X));Canvas.SetTop(t,Math.Max(0,Math.Min(canvas.Height-t.Height,moveBefore[path].Y+d.Y)));}}if(inputRegion!=null)inputRegion.Update();e.Handled=true;}};
            // The paths are read before FinishInternalMove puts the tiles back at their start.
            // PlacePaths then saves and applies the drop position, so a failed save leaves the
            // icons where they began.
            PreviewMouseLeftButtonUp+=(o,e)=>{if(!internalMoving)return;Point p=e.GetPosition(canvas);string[] paths=movingPaths;FinishInternalMove(true);try{PlacePaths(paths,p);}catch(Exception ex){session.Status("图标位置未保存："+ex.Message);}e.Handled=true;};
            // Capture is already lost at this point, so the move is undone without releasing
            // capture again.
            LostMouseCapture+=(o,e)=>{if(internalMoving)FinishInternalMove(false);};
            PreviewKeyDown+=KeyPressed;
            // Type-ahead: keystrokes within one second extend the prefix, and the search starts
            // after the focused tile in visual order and wraps around. With no focus, start is −1,
            // so the search begins at index 0. If the longer prefix finds nothing and the new key
            // repeats the previous one-key prefix (for example "a" then "a"), it searches for the
            // single key again. This cycles through items that start with that letter.
            PreviewTextInput+=(o,e)=>{if(string.IsNullOrWhiteSpace(e.Text)||((Keyboard.Modifiers&(ModifierKeys.Alt|ModifierKeys.Control))!=0))return;string prefix=typePrefix;if(DateTime.UtcNow-typedAt>TimeSpan.FromSeconds(1))prefix="";typePrefix=prefix+e.Text;typedAt=DateTime.UtcNow;var order=VisualOrder();int start=focused==null?-1:order.IndexOf(focused);string match=null;for(int i=1;i<=order.Count;i++){string candidate=order[(start+i+order.Count)%order.Count];if(session.Shell(candidate).Name.StartsWith(typePrefix,StringComparison.CurrentCultureIgnoreCase)){match=candidate;break;}}if(match==null&&prefix==e.Text){typePrefix=e.Text;for(int i=1;i<=order.Count;i++){string candidate=order[(start+i+order.Count)%order.Count];if(session.Shell(candidate).Name.StartsWith(typePrefix,StringComparison.CurrentCultureIgnoreCase)){match=candidate;break;}}}if(match!=null)Navigate(match,ModifierKeys.None);e.Handled=true;};
            // Only presses on the canvas itself count as blank; tile presses have the tile as
            // their source. The selection is snapshotted before it is cleared, so a Ctrl band can
            // restore it.
            canvas.MouseLeftButtonDown+=(o,e)=>{if(e.OriginalSource!=canvas)return;ManagedDesktopNative.SetFocus(new WindowInteropHelper(this).Handle);canvas.Focus();blankStart=e.GetPosition(canvas);beforeSelection=new HashSet<string>(selection,StringComparer.OrdinalIgnoreCase);if((Keyboard.Modifiers&ModifierKeys.Control)==0)selection.Clear();selecting=true;canvas.CaptureMouse();Paint();e.Handled=true;};
            // The Rect built from two points normalises drags up or left. Ctrl is read on every
            // move, so pressing or releasing it mid-drag switches between adding to the snapshot
            // and replacing it.
            canvas.MouseMove+=(o,e)=>{if(!selecting)return;var r=new Rect(blankStart,e.GetPosition(canvas));Canvas.SetLeft(rubber,r.Left);Canvas.SetTop(rubber,r.Top);rubber.Width=r.Width;rubber.Height=r.Height;rubber.Visibility=Visibility.Visible;selection.Clear();if((Keyboard.Modifiers&ModifierKeys.Control)!=0)selection.UnionWith(beforeSelection);foreach(var tile in tiles)if(r.IntersectsWith(new Rect(Canvas.GetLeft(tile.Value),Canvas.GetTop(tile.Value),tile.Value.Width,tile.Value.Height)))selection.Add(tile.Key);Paint();};
            canvas.MouseLeftButtonUp+=(o,e)=>{if(!selecting)return;selecting=false;canvas.ReleaseMouseCapture();rubber.Visibility=Visibility.Collapsed;e.Handled=true;};
            // The click point is stored as the creation point before the shell background menu
            // opens, so items created from that menu can be placed where the user clicked.
            canvas.MouseRightButtonUp+=(o,e)=>{if(e.OriginalSource==canvas){try{session.RememberCreationPoint(PointToScreen(e.GetPosition(this)));ManagedDesktopNative.BackgroundMenu(session.Host,PointToScreen(e.GetPosition(this)));}catch(Exception ex){session.Status("Windows菜单暂不可用："+ex.Message);}e.Handled=true;}};
            AllowDrop=true;
            // Dropping onto a tile that is neither a folder nor a system item is refused. Outside
            // data over a system item other than SystemPaths[2] is also refused. Otherwise Move is
            // offered when allowed and Ctrl is up; in the other cases FilesPanel chooses the
            // effect.
            DragOver+=(o,e)=>{string[] paths=e.Data.GetData(DataFormats.FileDrop) as string[];bool internalIcons=e.Data.GetDataPresent("Norvetra.ManagedDesktopIcons");string item=HitItem(e.OriginalSource as DependencyObject);if(item!=null&&paths!=null&&!Directory.Exists(item)&&!WindowsShellObject.IsSystemPath(item)){e.Effects=DragDropEffects.None;e.Handled=true;return;}bool recycle=!internalIcons&&WindowsShellObject.IsSystemPath(item)&&item!=WindowsShellObject.SystemPaths[2];e.Effects=(paths!=null||internalIcons)&&!recycle?((e.AllowedEffects&DragDropEffects.Move)!=0&&(e.KeyStates&DragDropKeyStates.ControlKey)==0?DragDropEffects.Move:FilesPanel.FileDropEffect(e)):DragDropEffects.None;e.Handled=true;};
            // The internal icon format wins over FileDrop. System items are left out of every file
            // command. Command 1u moves and 2u copies, as in paste. On blank desktop, internal
            // icons without Ctrl are only repositioned. Otherwise, stored assets are restored, and
            // other files are moved into ComparisonDesktopRoot unless already there; Ctrl copies
            // them even then. Internal icons dropped on one of their own tiles count as blank
            // desktop.
            Drop+=(o,e)=>{try{string[] paths=e.Data.GetData("Norvetra.ManagedDesktopIcons") as string[]??e.Data.GetData(DataFormats.FileDrop) as string[];if(paths==null)return;var item=HitItem(e.OriginalSource as DependencyObject);bool internalIcons=e.Data.GetDataPresent("Norvetra.ManagedDesktopIcons");if(internalIcons&&paths.Contains(item,StringComparer.OrdinalIgnoreCase))item=null;bool copy=(e.KeyStates&DragDropKeyStates.ControlKey)!=0;string[] dropped=paths.Where(p=>!WindowsShellObject.IsSystemPath(p)).ToArray();if(item!=null&&!Directory.Exists(item)&&!WindowsShellObject.IsSystemPath(item)){e.Effects=DragDropEffects.None;session.Status("此项目暂不接收拖入文件，请打开应用后添加文件，或拖到文件夹。");e.Handled=true;return;}if(item==WindowsShellObject.SystemPaths[2]){if(dropped.Length>0)WindowsFileCommands.Execute(session.App,this,3,dropped,null,false);session.Changed();e.Effects=FilesPanel.FileDropEffect(e);e.Handled=true;return;}if(item!=null&&!WindowsShellObject.IsSystemPath(item)&&Directory.Exists(item)){if(dropped.Length>0)WindowsFileCommands.Execute(session.App,this,copy||(e.AllowedEffects&DragDropEffects.Move)==0?2u:1u,dropped,item,false);session.Changed();e.Effects=(e.AllowedEffects&DragDropEffects.Move)!=0&&!copy?DragDropEffects.Move:FilesPanel.FileDropEffect(e);e.Handled=true;return;}var point=e.GetPosition(canvas);if(!internalIcons&&WindowsShellObject.IsSystemPath(item)){e.Effects=DragDropEffects.None;e.Handled=true;return;}if(internalIcons&&!copy){PlacePaths(paths,point);e.Effects=(e.AllowedEffects&DragDropEffects.Move)!=0?DragDropEffects.Move:FilesPanel.FileDropEffect(e);}else{foreach(string path in dropped){Asset asset=session.App.Store.Find(path);if(asset!=null&&asset.Stage=="stored"&&!copy)session.App.RestoreFile(path);else if(!string.Equals(Path.GetDirectoryName(path),session.App.ComparisonDesktopRoot,StringComparison.OrdinalIgnoreCase)||copy)WindowsFileCommands.Execute(session.App,this,copy?2u:1u,new[]{path},session.App.ComparisonDesktopRoot,false);}session.Changed();e.Effects=FilesPanel.FileDropEffect(e);}e.Handled=true;}catch(Exception ex){session.Status("桌面拖放未完成："+ex.Message);e.Effects=DragDropEffects.None;e.Handled=true;}};
        }

        /// <summary>
        /// Decides whether a screen point is over blank desktop. A layer window is resolved by
        /// ManagedDesktopNative.DesktopReturnTarget. Windows with one of the listed desktop class
        /// names are checked by IsExplorerDesktop, and anything else returns false.
        /// </summary>
        static bool IsDesktopBlankAt(ManagedDesktopNative.PointNative point) {
            IntPtr hit=WindowFromPoint(point);
            if(ManagedDesktopNative.IsLayer(hit))return ManagedDesktopNative.DesktopReturnTarget(hit,new Point(point.X,point.Y));
            var cls=new StringBuilder(128);Native.GetClassName(hit,cls,cls.Capacity);
            if(new[]{"SysListView32","SHELLDLL_DefView","WorkerW","Progman"}.Contains(cls.ToString()))return ManagedDesktopNative.IsExplorerDesktop(hit);
            return false;
        }
        /// <summary>
        /// Walks up from the hit element to the canvas and returns the first Border whose Tag is a
        /// string. It returns null for blank canvas, because the rubber band carries no Tag.
        /// </summary>
        internal string HitItem(DependencyObject node) { for(;node!=null&&node!=canvas;node=VisualTreeHelper.GetParent(node)){var border=node as Border;if(border!=null&&border.Tag is string)return (string)border.Tag;}return null; }

        /// <summary>
        /// Assumes the tile layout that Refresh builds: a StackPanel with one Image and one
        /// TextBlock. Unknown paths are ignored.
        /// </summary>
        internal void UpdateMetadata(string path,WindowsShellObject item) {
            Border tile;if(!tiles.TryGetValue(path,out tile))return;StackPanel panel=(StackPanel)tile.Child;
            panel.Children.OfType<Image>().First().Source=item.Icon;panel.Children.OfType<TextBlock>().First().Text=item.Name;
            tile.ToolTip=item.Name;AutomationProperties.SetName(tile,item.Name);
        }
        internal void Refresh(string[] paths){
            // Chooses the paths this monitor shows. A shell layout point wins when no position is
            // saved or shell positions are preferred; otherwise an unsaved item's creation point
            // is used. A saved item matches its saved screen, or goes to the primary window if
            // that screen is gone. Items with no position at all go to the primary window.
            DesktopApp app=session.App;string[] visible=WindowsShellObject.SystemPaths.Concat(paths).Where(path=>{string key=session.KeyFor(path);var place=app.State.DesktopIconPositions.FirstOrDefault(p=>p.Key==key);if((place==null||session.PreferShellPositions)&&session.ShellLayout!=null&&session.ShellLayout.Positions.ContainsKey(path)){var p=session.ShellLayout.Positions[path];return System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)p.X,(int)p.Y)).DeviceName==screen;}Point point;if(place==null&&session.CreationPoints.TryGetValue(path,out point))return System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)point.X,(int)point.Y)).DeviceName==screen;return place!=null?place.Screen==screen||(primary&&!System.Windows.Forms.Screen.AllScreens.Any(m=>m.DeviceName==place.Screen)):primary;}).ToArray();
            // Deselects paths that no longer show here, and drops the tiles of paths that moved
            // away or disappeared.
            selection.IntersectWith(visible);
            foreach(string path in tiles.Keys.Where(p=>!visible.Contains(p,StringComparer.OrdinalIgnoreCase)).ToArray()){canvas.Children.Remove(tiles[path]);tiles.Remove(path);}
            // For size 48: tileW is max(68,86)=86, tileH is 98, and the spacing is 92×104. A
            // 1080-pixel window gives rows = (1080−24)/104 = 10.
            int size=session.ShellLayout==null?40:Math.Max(16,Math.Min(256,session.ShellLayout.IconSize));double labelH=Math.Ceiling(SystemFonts.IconFontSize*2.8);double tileW=Math.Max(size+20,86),tileH=size+50,spacingX=tileW+6,spacingY=tileH+6;int x=0,rows=Math.Max(1,(int)(Math.Max(spacingY,ActualHeight)-24)/(int)spacingY),col=0;List<Rect> occupied=new List<Rect>();canvas.Height=Math.Max(tileH,ActualHeight-20);canvas.Width=Math.Max(tileW,ActualWidth-4);
            // Flag bit 1 means automatic layout. Saved, previous and creation positions are then
            // ignored, and PlacePaths refuses to move icons.
            bool automatic=session.ShellLayout!=null&&(session.ShellLayout.Flags&1u)!=0;
            // Tile positions from before this refresh, used as a fallback position for tiles that
            // already exist.
            Dictionary<string,Point> oldPositions=new Dictionary<string,Point>(StringComparer.OrdinalIgnoreCase);foreach(var oldTile in tiles)oldPositions[oldTile.Key]=new Point(Canvas.GetLeft(oldTile.Value),Canvas.GetTop(oldTile.Value));
            // Outside automatic layout, existing tiles are placed first, then saved ones, then new
            // ones. This way the earlier groups claim their spots in occupied, and newcomers are
            // the ones pushed aside. The default spot fills columns top to bottom; with 10 rows,
            // item 23 lands at column 2, row 3, which is (192,320). A shell layout point replaces
            // the default.
            foreach(string path in visible.OrderBy(p=>!automatic?tiles.ContainsKey(p)?0:app.State.DesktopIconPositions.Any(v=>v.Key==session.KeyFor(p))?1:2:0)){WindowsShellObject item;try{item=session.Shell(path);}catch(Exception ex){throw new IOException("Windows图标无法显示，已保留原生桌面："+ex.Message,ex);}string key=session.KeyFor(path);DesktopIconPosition saved=app.State.DesktopIconPositions.FirstOrDefault(p=>p.Key==key);Point at=new Point(8+col/rows*spacingX,8+col%rows*spacingY);col++;bool shellSpecified=session.ShellLayout!=null&&session.ShellLayout.Positions.TryGetValue(path,out var shellPoint);if(shellSpecified)at=canvas.PointFromScreen(session.ShellLayout.Positions[path]);
                // Priority: the saved position, then the tile's previous position (both skipped
                // when shell positions are preferred), then the creation point for unsaved items.
                if(!automatic){if(saved!=null&&!session.PreferShellPositions)at=new Point(saved.X,saved.Y);
                else if(!session.PreferShellPositions&&oldPositions.TryGetValue(path,out var oldPoint))at=oldPoint;
                else if(saved==null&&session.CreationPoints.TryGetValue(path,out var point))at=canvas.PointFromScreen(point);}
                // Keeps the tile's top-left at or right of 0 and vertically inside the canvas.
                double stopX=Math.Max(0,at.X),stopY=Math.Max(0,Math.Min(at.Y,Math.Max(0,canvas.Height-tileH)));
                // A newly created item snaps to the free grid cell nearest its clamped creation
                // point. Ties go to the first cell scanned, column by column, and if every cell is
                // taken the point is kept.
                if(!automatic&&session.PendingPlacementPaths.Contains(path)&&session.CreationPoints.ContainsKey(path)){
                    double best=double.PositiveInfinity,bx=stopX,by=stopY;
                    int columns=Math.Max(1,(int)(canvas.Width/spacingX));
                    for(int c=0;c<columns;c++)for(int r=0;r<rows;r++){
                        double candidateX=8+c*spacingX,candidateY=8+r*spacingY;
                        if(occupied.Any(rect=>rect.IntersectsWith(new Rect(candidateX,candidateY,tileW,tileH))))continue;
                        double d=(candidateX-stopX)*(candidateX-stopX)+(candidateY-stopY)*(candidateY-stopY);
                        if(d<best){best=d;bx=candidateX;by=candidateY;}
                    }
                    stopX=bx;stopY=by;
                }
                while(occupied.Any(r=>r.IntersectsWith(new Rect(stopX,stopY,tileW,tileH)))){stopX=8+x/rows*spacingX;stopY=8+x%rows*spacingY;x++;}occupied.Add(new Rect(stopX,stopY,tileW,tileH));
                // New or shell-preferred placements are written to the app state, so they become
                // the saved positions next time.
                if(!automatic&&(session.PendingPlacementPaths.Contains(path)||session.PreferShellPositions)){
                    if(saved==null){saved=new DesktopIconPosition{Key=key};app.State.DesktopIconPositions.Add(saved);}
                    saved.Screen=screen;saved.X=stopX;saved.Y=stopY;
                }
                // The canvas widens to fit each tile plus an 8-pixel margin, which brings up the
                // horizontal scrollbar when icons overflow the screen.
                canvas.Width=Math.Max(canvas.Width,stopX+tileW+8);
                Border existing;if(tiles.TryGetValue(path,out existing)){existing.Width=tileW;existing.Height=tileH;Canvas.SetLeft(existing,stopX);Canvas.SetTop(existing,stopY);UpdateMetadata(path,item);var image=((StackPanel)existing.Child).Children.OfType<Image>().First();image.Width=image.Height=size;}else{
                    StackPanel panel=new StackPanel{Margin=new Thickness(3)};
                    panel.Children.Add(new Image{Source=item.Icon,Width=size,Height=size,Margin=new Thickness(0,2,0,4)});
                    panel.Children.Add(new TextBlock{Text=item.Name,FontFamily=SystemFonts.IconFontFamily,FontSize=SystemFonts.IconFontSize,Foreground=Brushes.White,TextAlignment=TextAlignment.Center,TextWrapping=TextWrapping.Wrap,TextTrimming=TextTrimming.CharacterEllipsis,MaxHeight=labelH,Effect=IconLabelShadow});
                    // Tag=path is what HitItem and the drag code read back. The focus visual is
                    // off because Paint draws focus with the border brush.
                    Border tile=new Border{Tag=path,Child=panel,Width=tileW,Height=tileH,Background=Brushes.Transparent,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(2),ToolTip=item.Name,Focusable=true,FocusVisualStyle=null};
                    AutomationProperties.SetName(tile,item.Name);Canvas.SetLeft(tile,stopX);Canvas.SetTop(tile,stopY);tiles[path]=tile;canvas.Children.Add(tile);
                    // The hover tint applies only to unselected tiles. Any Paint call, including
                    // the one on leave, overwrites it.
                    tile.MouseEnter+=(o,e)=>{if(!selection.Contains(path))tile.Background=new SolidColorBrush(Color.FromArgb(((byte)45),((byte)160),((byte)200),((byte)240)));};tile.MouseLeave+=(o,e)=> Paint();
                    tile.GotKeyboardFocus+=(o,e)=>{focused=path;Paint();};tile.LostKeyboardFocus+=(o,e)=>Paint();
                    // origin is the press point inside the tile, used later as the drag grip. The
                    // second click of a double click opens the item and cancels any pending drag
                    // instead of changing the selection.
                    Point origin=new Point();bool pressed=false;tile.MouseLeftButtonDown+=(o,e)=>{ManagedDesktopNative.SetFocus(new WindowInteropHelper(this).Handle);tile.Focus();origin=e.GetPosition(tile);pressed=true;if(e.ClickCount==2){Open(path);pressed=false;}else Select(path,Keyboard.Modifiers);focused=path;e.Handled=true;};tile.MouseLeftButtonUp+=(o,e)=>pressed=false;
                    // Nothing happens until the pointer passes the system drag distance on either
                    // axis. pressed is then cleared, so each press starts at most one drag. An
                    // empty selection, for example after a Ctrl toggle, starts nothing.
                    tile.MouseMove+=(o,e)=>{if(!pressed||e.LeftButton!=MouseButtonState.Pressed)return;Point now=e.GetPosition(tile);if(Math.Abs(now.X-origin.X)<SystemParameters.MinimumHorizontalDragDistance&&Math.Abs(now.Y-origin.Y)<SystemParameters.MinimumVerticalDragDistance)return;pressed=false;if(selection.Count==0)return;
                        // When every selected item is a system path, the tiles move inside this
                        // window with mouse capture instead of an OLE drag. If capture fails, the
                        // move is undone at once.
                        if(selection.All(WindowsShellObject.IsSystemPath)){session.DragGrip=origin;session.DragAnchor=path;movingPaths=selection.ToArray();moveBefore=movingPaths.ToDictionary(p=>p,p=>new Point(Canvas.GetLeft(tiles[p]),Canvas.GetTop(tiles[p])));moveStart=tile.TranslatePoint(origin,canvas);session.App.BeginFileDrag();internalMoving=true;if(!tile.CaptureMouse())FinishInternalMove();return;}
                        // The grip and anchor let PlacePaths keep the icons' relative layout
                        // wherever the drop lands. The data carries shell file data plus the
                        // internal format listing the full selection, system items included.
                        // dragRevision detects whether positions were saved during the drag.
                        session.DragGrip=origin;session.DragAnchor=path;int dragRevision=session.PositionRevision;DragDropEffects effect=DragDropEffects.None;var files=SelectedFiles();var data=ShellTransfer.Data(selection.ToArray());data.SetData("Norvetra.ManagedDesktopIcons",selection.ToArray());session.App.BeginFileDrag();try{QueryContinueDragEventHandler check=(sender,args) => {
                            // While the button is down, Escape is pressed or Ctrl is held, the
                            // drag is left to its default handling.
                            if(args.EscapePressed || (args.KeyStates & DragDropKeyStates.LeftMouseButton)!=0 || (args.KeyStates & DragDropKeyStates.ControlKey)!=0)return;
                            ManagedDesktopNative.PointNative native;
                            // At release without Ctrl, a drop over blank desktop outside these
                            // windows only repositions the icons there. The drag is then
                            // cancelled, so no file operation runs.
                            if(!CursorPosition(out native) || !IsDesktopBlankAt(native))return;
                            try{Point p=canvas.PointFromScreen(new Point(native.X,native.Y));PlacePaths(selection.ToArray(),p);}catch(Exception ex){session.Status("图标位置未保存："+ex.Message);}
                            args.Action=DragAction.Cancel;args.Handled=true;
                        };tile.QueryContinueDrag+=check;try{effect=DragDrop.DoDragDrop(tile,data,files.Length>0?DragDropEffects.Copy|DragDropEffects.Move|DragDropEffects.Link:DragDropEffects.Move);}finally{tile.QueryContinueDrag-=check;}}catch(Exception ex){session.Status("拖放未完成："+ex.Message);}finally{session.App.EndFileDrag();if(effect!=DragDropEffects.None&&session.PositionRevision==dragRevision)session.Changed();}};
                    // Right-clicking an unselected tile selects only that tile first, so the menu
                    // acts on what was clicked.
                    tile.MouseRightButtonUp+=(o,e)=>{if(!selection.Contains(path)){selection.Clear();selection.Add(path);Paint();}ShowMenu();e.Handled=true;};
                }
            }
            // The rubber band is re-added if missing so it stays on the canvas.
            if(!canvas.Children.Contains(rubber))canvas.Children.Add(rubber);Paint();if(inputRegion!=null)inputRegion.Update();
        }

        /// <summary>
        /// Puts every moved tile back at its start position. PlacePaths then applies the real
        /// result, or the icons stay put on cancel. EndFileDrag pairs with the BeginFileDrag from
        /// the move start. Pass false when capture is already lost.
        /// </summary>
        void FinishInternalMove(bool releaseCapture=true){if(!internalMoving)return;internalMoving=false;foreach(var entry in moveBefore){Border item;if(tiles.TryGetValue(entry.Key,out item)){Canvas.SetLeft(item,entry.Value.X);Canvas.SetTop(item,entry.Value.Y);}}if(releaseCapture)Mouse.Capture(null);session.App.EndFileDrag();if(inputRegion!=null)inputRegion.Update();}
        /// <summary>
        /// Shift with a live anchor replaces the selection with the visual range and keeps the
        /// anchor. For example, with order [A,B,C,D] and anchor D, Shift-clicking B selects B,C,D.
        /// Ctrl toggles the item. A plain click on an already selected item keeps a multi-selection
        /// intact, so it can be dragged.
        /// </summary>
        void Select(string path,ModifierKeys modifiers){if((modifiers&ModifierKeys.Shift)!=0&&anchor!=null&&tiles.ContainsKey(anchor)){var order=VisualOrder();int a=order.IndexOf(anchor),b=order.IndexOf(path);selection.Clear();selection.UnionWith(order.Skip(Math.Min(a,b)).Take(Math.Abs(a-b)+1));}else if((modifiers&ModifierKeys.Control)!=0){if(!selection.Add(path))selection.Remove(path);anchor=path;}else{if(!selection.Contains(path)){selection.Clear();selection.Add(path);}anchor=path;}Paint();}
        /// <summary>
        /// Sorts left first, then top, which matches the column-first fill order used by Refresh.
        /// </summary>
        List<string> VisualOrder(){return tiles.Keys.OrderBy(p=>Canvas.GetLeft(tiles[p])).ThenBy(p=>Canvas.GetTop(tiles[p])).ToList();}
        /// <summary>
        /// No modifiers clear the selection first. Ctrl alone only moves focus and leaves the
        /// selection as it is. Shift extends from the anchor.
        /// </summary>
        void Navigate(string path,ModifierKeys modifiers){if((modifiers&(ModifierKeys.Control|ModifierKeys.Shift))==0)selection.Clear();if((modifiers&ModifierKeys.Control)==0||(modifiers&ModifierKeys.Shift)!=0)Select(path,(modifiers&ModifierKeys.Shift)!=0?ModifierKeys.Shift:ModifierKeys.None);focused=path;tiles[path].Focus();tiles[path].BringIntoView();Paint();}
        /// <summary>
        /// Selection tint and border come first. A focused but unselected tile shows the highlight
        /// border only while this window holds keyboard focus.
        /// </summary>
        void Paint(){foreach(var tile in tiles)tile.Value.Background=selection.Contains(tile.Key)?new SolidColorBrush(Color.FromArgb(((byte)85),((byte)100),((byte)160),((byte)220))):Brushes.Transparent;foreach(var tile in tiles)tile.Value.BorderBrush=selection.Contains(tile.Key)?new SolidColorBrush(Color.FromArgb(((byte)180),((byte)170),((byte)210),((byte)255))):focused==tile.Key&&IsKeyboardFocusWithin?SystemColors.HighlightBrush:Brushes.Transparent;}
        /// <summary>
        /// Only real, existing files; system items are dropped, so file commands never receive
        /// them.
        /// </summary>
        string[] SelectedFiles(){return selection.Where(p=>!WindowsShellObject.IsSystemPath(p)&&StorageEngine.Exists(p)).ToArray();}
        /// <summary>
        /// System items open through explorer.exe with the path as its argument; other items go to
        /// the app. Failures are reported in the status and do not throw.
        /// </summary>
        void Open(string path){try{if(WindowsShellObject.IsSystemPath(path))Process.Start(new ProcessStartInfo("explorer.exe",path){UseShellExecute=true});else session.App.TryOpen(path,false);}catch(Exception ex){session.Status("打开失败："+ex.Message);}}
        /// <summary>
        /// With nothing selected, the desktop background menu opens near the window's top-left.
        /// Rename of a single non-system item is handled here, and returning true tells the menu
        /// the verb is done.
        /// </summary>
        void ShowMenu(){try{string[] paths=selection.ToArray();if(paths.Length==0){ManagedDesktopNative.BackgroundMenu(session.Host,PointToScreen(new Point(10,10)));return;}NativeFileMenu.ShowMany(paths,this,false,verb=>{if(verb=="rename"&&paths.Length==1&&!WindowsShellObject.IsSystemPath(paths[0])){WindowsFileCommands.Rename(session.App,this,paths[0],session.Changed);return true;}return false;});session.Changed();}catch(Exception ex){session.Status("Windows菜单暂不可用："+ex.Message);}}
        /// <summary>
        /// The positions and the prefer flag are deep-copied before changes, so a failed save can
        /// roll them back.
        /// </summary>
        void PlacePaths(string[] paths,Point point){if(session.ShellLayout!=null&&(session.ShellLayout.Flags&1u)!=0){session.Status("已启用 Windows 自动排列，图标跟随系统排序。");return;}bool wasPreferred=session.PreferShellPositions;var oldPositions=session.App.State.DesktopIconPositions.Select(p=>new DesktopIconPosition{Key=p.Key,Screen=p.Screen,X=p.X,Y=p.Y}).ToList();session.PreferShellPositions=false;Dictionary<string,Point> sourcePoints=new Dictionary<string,Point>();
            // Each path's current top-left is looked up in whichever monitor window shows it;
            // missing ones count as (0,0). The anchor lands at the drop point minus the grip, and
            // the others keep their offset from it. For example, drop (500,300), grip (20,30),
            // anchor at (100,100) and another icon at (100,204) give (480,270) and (480,374). Flag
            // bit 4 snaps to the grid: with IconSize 48, (480,270) becomes (468,320).
            foreach(string path in paths)foreach(ManagedDesktopWindow other in session.Windows){Border source;if(other.tiles.TryGetValue(path,out source)){sourcePoints[path]=PointFromScreen(other.canvas.PointToScreen(new Point(Canvas.GetLeft(source),Canvas.GetTop(source))));break;}}Point grip=session.DragAnchor!=null&&sourcePoints.TryGetValue(session.DragAnchor,out var origin)?origin:(sourcePoints.Count>0?sourcePoints.Values.First():new Point());foreach(string path in paths){string key=session.KeyFor(path);if(string.IsNullOrEmpty(key))continue;var place=session.App.State.DesktopIconPositions.FirstOrDefault(p=>p.Key==key);if(place==null){place=new DesktopIconPosition{Key=key};session.App.State.DesktopIconPositions.Add(place);}place.Screen=screen;Point source;sourcePoints.TryGetValue(path,out source);place.X=Math.Max(0,point.X-session.DragGrip.X+source.X-grip.X);place.Y=Math.Max(0,point.Y-session.DragGrip.Y+source.Y-grip.Y);if(session.ShellLayout!=null&&(session.ShellLayout.Flags&4u)!=0){double stepX=Math.Max(92,session.ShellLayout.IconSize+26),stepY=session.ShellLayout.IconSize+56;place.X=8+Math.Round(Math.Max(0,place.X-8)/stepX)*stepX;place.Y=8+Math.Round(Math.Max(0,place.Y-8)/stepY)*stepY;}}
            // On save failure the state is rolled back and the error rethrown. Success bumps
            // PositionRevision. If every path has a tile here, tiles move in place. Otherwise
            // every monitor window refreshes, so icons can change screens.
            try{session.App.SaveStrict();}catch{session.App.State.DesktopIconPositions=oldPositions;session.PreferShellPositions=wasPreferred;throw;}session.PositionRevision++;if(paths.All(p=>tiles.ContainsKey(p))){foreach(string path in paths){var place=session.App.State.DesktopIconPositions.First(p=>p.Key==session.KeyFor(path));var tile=tiles[path];Canvas.SetLeft(tile,place.X);Canvas.SetTop(tile,Math.Min(place.Y,Math.Max(0,canvas.Height-tile.Height)));canvas.Width=Math.Max(canvas.Width,place.X+tile.Width+8);}if(inputRegion!=null)inputRegion.Update();}else foreach(ManagedDesktopWindow other in session.Windows)other.Refresh(session.App.DesktopProjectionPaths());}

        void KeyPressed(object sender,KeyEventArgs e){
            // During an internal move only Escape, which cancels, is handled; other keys pass
            // through.
            if(internalMoving){if(e.Key==Key.Escape){FinishInternalMove(true);e.Handled=true;}return;}
            try{
                // The handled keys cover selection, opening, menus, rename, delete, the clipboard
                // and navigation. Keys that match nothing return without marking the event
                // handled, and errors are reported and marked handled.
                bool control=(Keyboard.Modifiers&ModifierKeys.Control)!=0;string[] selected=SelectedFiles();
                if(e.Key==Key.A&&control){selection.UnionWith(tiles.Keys);Paint();}
                else if(e.Key==Key.Escape){selection.Clear();Paint();}
                else if(e.Key==Key.Return)foreach(string path in selection.Take(20).ToArray())Open(path);
                else if(e.Key==Key.Apps||(e.Key==Key.F10&&(Keyboard.Modifiers&ModifierKeys.Shift)!=0))ShowMenu();
                else if(e.Key==Key.F2&&selected.Length==1)WindowsFileCommands.Rename(session.App,this,selected[0],session.Changed);
                else if(e.Key==Key.Delete&&selected.Length>0){WindowsFileCommands.Execute(session.App,this,3,selected,null,(Keyboard.Modifiers&ModifierKeys.Shift)!=0);session.Changed();}
                else if(control&&(e.Key==Key.C||e.Key==Key.X)&&selection.Count>0){var data=ShellTransfer.Data(selection.ToArray());data.SetData("Preferred DropEffect",new MemoryStream(BitConverter.GetBytes(e.Key==Key.X?2:1)));Clipboard.SetDataObject(data,true);}
                else if(control&&e.Key==Key.V){var data=System.Windows.Clipboard.GetDataObject();var paths=data==null?null:data.GetData(DataFormats.FileDrop) as string[];if(paths!=null){var effect=data.GetData("Preferred DropEffect") as MemoryStream;bool move=effect!=null&&effect.Length>=4&&BitConverter.ToInt32(effect.ToArray(),0)==2;if(WindowsFileCommands.Execute(session.App,this,move?1u:2u,paths,session.App.ComparisonDesktopRoot,false)&&move)System.Windows.Clipboard.Clear();session.Changed();}}
                else if(e.Key==Key.F5)session.Changed();
                else if(e.Key==Key.Home||e.Key==Key.End){var order=VisualOrder();if(order.Count>0)Navigate(e.Key==Key.Home?order.First():order.Last(),Keyboard.Modifiers);}
                else if(e.Key==Key.Left||e.Key==Key.Right||e.Key==Key.Up||e.Key==Key.Down){var order=VisualOrder();if(order.Count>0){string current=focused!=null&&tiles.ContainsKey(focused)?focused:selection.FirstOrDefault(p=>tiles.ContainsKey(p));if(current==null)Navigate(order[0],Keyboard.Modifiers);else{Point from=new Point(Canvas.GetLeft(tiles[current]),Canvas.GetTop(tiles[current]));bool horz=e.Key==Key.Left||e.Key==Key.Right;int direction=e.Key==Key.Left||e.Key==Key.Up?-1:1;var best=order.Where(p=>p!=current).Select(p=>new {Path=p,DX=Canvas.GetLeft(tiles[p])-from.X,DY=Canvas.GetTop(tiles[p])-from.Y}).Where(p=>((horz?p.DX:p.DY)*direction)>1).OrderBy(p=>Math.Abs(horz?p.DX:p.DY)+Math.Abs(horz?p.DY:p.DX)*4).FirstOrDefault();if(best!=null)Navigate(best.Path,Keyboard.Modifiers);}}}
                else return;e.Handled=true;
            }catch(Exception ex){session.Status("文件操作未完成："+ex.Message);e.Handled=true;}
        }

    }
}
