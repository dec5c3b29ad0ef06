/*
 * Shows one partition's stored files in a floating panel window and keeps that view in step with
 * the shared application state. Render filters the group's entries and builds a signature string
 * from them. It rebuilds Body only when that string differs from the last one drawn, using plain
 * tiles or a virtualized row list depending on the count. The same Body element is moved between
 * the panel's own scroll viewer, a flyout popup opened above or below a folded panel, and a
 * resizable plan card popup placed beside a TasksPanel. Selection, clipboard keys, drag-out,
 * native shell menus and an outside-click poll all work through shared fields such as selection,
 * tiles, planOwner and upwardPopup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Effects;

namespace Norvetra {
    /// <summary>
    /// Each panel's Key is "group:" followed by the group name, so every Key.Substring(6) below
    /// strips that six-character prefix to get the group name back.
    /// </summary>
    public class FilesPanel : PanelWindow {
        /// <summary>
        /// partitionDropHint is true while the plan card status line shows the drop hint.
        /// beforeDropStatus keeps the text the hint replaced, so it can be restored when the drag
        /// leaves.
        /// </summary>
        bool partitionDropHint; string beforeDropStatus;
        /// <summary>
        /// hoverEditUntil is a UTC deadline that each text change or committed IME composition
        /// inside the flyout pushes 1200 ms ahead. hoverComposing is true between the start of a
        /// composition and its committed text. HoverInteractionHeld reads both.
        /// </summary>
        DateTime hoverEditUntil; bool hoverComposing;
        /// <summary>
        /// rendering is a re-entry guard. While a Render call is running, nested calls, such as one
        /// raised by the search box TextChanged during a rebuild, return at once.
        /// </summary>
        Button view,foldButton; TextBlock itemCount; bool rendering;
        /// <summary>
        /// Shell icons cached by full path. Both FileIcon and BindNativeIcon clear the whole
        /// dictionary once it holds more than 500 entries, instead of evicting single items.
        /// </summary>
        Dictionary<string,ImageSource> icons=new Dictionary<string,ImageSource>();
        /// <summary>
        /// localFileSearch starts as an empty string, and IndexOf with an empty string returns 0,
        /// so an empty search matches every name. A null renderedSignature never equals a built
        /// signature, so setting it to null forces the next Render to rebuild.
        /// </summary>
        string localFileSearch=""; TextBox localSearchBox; string renderedSignature;
        /// <summary>
        /// The selection compares paths case-insensitively. selectionAnchor is the fixed end of a
        /// Shift range and moves only on plain or Ctrl clicks.
        /// </summary>
        HashSet<string> selection=new HashSet<string>(StringComparer.OrdinalIgnoreCase); string selectionAnchor;
        /// <summary>
        /// Maps each realized tile's path to its Border. Render clears it, BuildFileTile adds to it
        /// and ReleaseFileTile removes from it, so it holds only tiles currently built.
        /// </summary>
        Dictionary<string,Border> tiles=new Dictionary<string,Border>();
        /// <summary>
        /// Paths of the entries that survived every filter, in display order. Shift ranges, Ctrl+A
        /// and SelectedPaths all work against this list.
        /// </summary>
        List<string> visiblePaths=new List<string>();
        /// <summary>
        /// loadingIcons holds paths whose background icon read is in flight. iconWaiters collects
        /// every Image waiting for that path, so a single read feeds all of them.
        /// </summary>
        HashSet<string> loadingIcons=new HashSet<string>();
        Dictionary<string,List<Image>> iconWaiters=new Dictionary<string,List<Image>>();
        /// <summary>
        /// beforeNewOffset is the scroll offset saved on entering the new-files view, restored on
        /// leaving it. flyoutClosed is the time the flyout closed while the left button was held;
        /// HandleUpwardToggle compares against it.
        /// </summary>
        Button newBadge; bool newOnly; double beforeNewOffset; DateTime flyoutClosed;
        /// <summary>
        /// upwardPopup hosts both the plain flyout and the plan card; whichever opened last owns
        /// it. flyoutScroll and flyoutBorder belong to that same popup.
        /// </summary>
        Popup upwardPopup; ScrollViewer flyoutScroll; Border flyoutBorder,flyoutBacking;
        /// <summary>
        /// virtualHeightHooked makes the SizeChanged subscription in BuildVirtualFileList happen
        /// once per panel. virtualRows keeps the row objects of the current virtual list for
        /// ScrollVirtualTo.
        /// </summary>
        bool virtualHeightHooked; ListBox virtualFileList; ScrollViewer virtualFileScroll; List<FileRow> virtualRows;
        /// <summary>
        /// previousCandidates is the candidate count shown last time. UpdateCollectionHint pulses
        /// the header hint only when the count rises above it.
        /// </summary>
        Button collectionHint; int previousCandidates;
        /// <summary>
        /// When set, OpenPlanContents reports each phase label with the milliseconds elapsed since
        /// the open began.
        /// </summary>
        internal Action<string,double> PlanOpenProbe;
        /// <summary>
        /// A non-null planOwner means Body is currently shown as a companion card for that
        /// TasksPanel. planAnchor and the planClosed callback belong to the same open.
        /// </summary>
        TextBlock planCollectionStatus; TasksPanel planOwner; FrameworkElement planAnchor;
        bool planPinned,planPreviewOnly; Action planClosed;
        Button planCollectButton,planPinControl; Border planCollectionBadge; TextBlock planCollectionCount; ContextMenu planMenu;
        Border planSearchHost; WrapPanel planFilterHost; bool planContentsResizing; TextBlock planSearchPlaceholder;
        /// <summary>
        /// planContentsBounds is the card rectangle relative to planOwner's top-left corner.
        /// planResizeOrigin is its snapshot at the start of a resize. planBoundsManuallySized stops
        /// automatic horizontal repositioning once the user has resized the card.
        /// </summary>
        Rect planContentsBounds,planResizeOrigin; bool planBoundsReady,planBoundsManuallySized; Point planResizePointer;
        /// <summary>
        /// fileManagementMenuOpen is true only while the WPF file menu opened by ShowFileManagement
        /// is showing. The tile right-click handlers check it to let that menu through.
        /// </summary>
        bool fileManagementMenuOpen; ContextMenu currentFileManagementMenu; Button planSortControl;
        /// <summary>
        /// outsidePoll is the 80 ms timer that watches the foreground window and left-button
        /// presses while the plan card is open. outsidePressed is the button state seen on its
        /// previous tick.
        /// </summary>
        bool outsideClickRegistered; DispatcherTimer outsidePoll; bool outsidePressed;
        /// <summary>
        /// NativeOutsideMonitorForTest lets isolated mode still run the native outside-click
        /// polling and window positioning. nativeFileMenuOpen is true while the shell context menu
        /// call is running.
        /// </summary>
        internal bool NativeOutsideMonitorForTest; bool nativeFileMenuOpen;
        /// <summary>
        /// Only the plain flyout is adjusted, because the plan card popup is always created with
        /// StaysOpen true. Setting StaysOpen keeps WPF from light-dismissing the popup while the
        /// drag moves outside it.
        /// </summary>
        internal void HoldForFileDrag(){
            if(planOwner==null&&upwardPopup!=null&&upwardPopup.IsOpen)upwardPopup.StaysOpen=true;
        }
        internal void SettleFileDrag(){
            // An active OLE drag bypasses DragLeave and should not by itself
            // collapse the open partition at a card or window boundary. Once the
            // drag has ended, restore strict pointer ownership even if WPF failed
            // to deliver a final leave event.
            if(planOwner==null&&upwardPopup!=null&&upwardPopup.IsOpen)
                upwardPopup.StaysOpen=App.HoverOwnsPartition(this);
        }
        /// <summary>
        /// Rewrites selected paths after the item at from has moved to to, covering both an exact
        /// match and any path StorageEngine.Within places under from. Example: from "C:\A\", to
        /// "C:\B", path "C:\A\x\y.txt". The trim gives length 4, the substring from index 5 is
        /// "x\y.txt", and the result is "C:\B\x\y.txt".
        /// </summary>
        internal void RemapSelectedPath(string from,string to){
            Func<string,string> f=path=>string.Equals(path,from,StringComparison.OrdinalIgnoreCase)?to:
                StorageEngine.Within(path,from)?Path.Combine(to,path.Substring(from.TrimEnd(Path.DirectorySeparatorChar).Length+1)):path;
            // The set is rebuilt rather than edited in place, which keeps the case-insensitive
            // comparer and merges two old paths that now map to the same new one.
            selection=new HashSet<string>(selection.Select(f),StringComparer.OrdinalIgnoreCase);
            if(selectionAnchor!=null)selectionAnchor=f(selectionAnchor);
        }
        void ShowPartitionDropHint(){
            if(planCollectionStatus==null)return;
            // The current text is saved only on the first call of a hover. Repeated DragOver
            // events would otherwise overwrite the saved status with the hint itself.
            if(!partitionDropHint)beforeDropStatus=planCollectionStatus.Text;
            partitionDropHint=true;
            planCollectionStatus.Text=App.InPlaceMode?"转入此分区 · 文件位置不变":"收纳到此分区 · 保留任务关联";
            planCollectionStatus.Visibility=Visibility.Visible;
        }
        /// <summary>
        /// Does nothing unless a hint is showing. Restoring an empty saved status collapses the
        /// line again instead of leaving a blank gap.
        /// </summary>
        void ClearPartitionDropHint(){
            if(!partitionDropHint||planCollectionStatus==null)return;
            partitionDropHint=false;
            planCollectionStatus.Text=beforeDropStatus;
            planCollectionStatus.Visibility=string.IsNullOrEmpty(beforeDropStatus)?Visibility.Collapsed:Visibility.Visible;
        }
        /// <summary>
        /// DropPoint is declared sequential with two ints so it matches the Win32 POINT layout
        /// these calls fill in screen pixels.
        /// </summary>
        [DllImport("user32")]static extern bool GetCursorPos(out DropPoint point);
        [DllImport("user32")]static extern IntPtr WindowFromPoint(DropPoint point);
        [DllImport("user32")]static extern bool SetForegroundWindow(IntPtr hwnd);
        [DllImport("user32")]static extern short GetAsyncKeyState(int key);
        [StructLayout(LayoutKind.Sequential)]
        struct DropPoint {public int X; public int Y;}
        /// <summary>
        /// True while anything in progress should keep hover-opened content from closing: a file
        /// drag or window drag, either file menu, a pinned plan card, a resize, the plan menu, a
        /// menu inside the flyout, or IME composition with focus inside. Otherwise it stays true
        /// until the 1200 ms edit deadline passes.
        /// </summary>
        internal bool HoverInteractionHeld{get{
            if(App.FileDragActive||nativeFileMenuOpen||fileManagementMenuOpen||(planPinned&&PlanContentsOpen)||planContentsResizing||App.IsDragging||
                (planMenu!=null&&planMenu.IsOpen)||(flyoutBorder!=null&&OverviewVisual.MenuOpen(flyoutBorder))||
                (hoverComposing&&flyoutBorder!=null&&flyoutBorder.IsKeyboardFocusWithin))return true;
            return DateTime.UtcNow<hoverEditUntil;}}
        /// <summary>
        /// hoverComposing is reset first, so a composition left unfinished by an earlier flyout
        /// does not hold the new one. Nothing is attached when no flyout border exists yet.
        /// </summary>
        internal void PrepareHoverContent(){
            hoverComposing=false;
            if(flyoutBorder==null)return;
            // Composition start marks hover as held. The final text input clears the flag and
            // starts the 1200 ms grace period, so the flyout stays open briefly after an IME
            // commit.
            TextCompositionManager.AddPreviewTextInputStartHandler(flyoutBorder,
                (o,e)=>{hoverComposing=true;});
            TextCompositionManager.AddPreviewTextInputHandler(flyoutBorder,
                (o,e)=>{hoverComposing=false;
                    hoverEditUntil=DateTime.UtcNow.AddMilliseconds(1200);});
            // TextChanged bubbles up from any text box inside the flyout, including the local
            // search box, so typing anywhere extends the deadline.
            flyoutBorder.AddHandler(TextBoxBase.TextChangedEvent,new TextChangedEventHandler(
                (o,e)=>hoverEditUntil=DateTime.UtcNow.AddMilliseconds(1200)));
        }
        /// <summary>
        /// After a hover capture ends, the plain flyout stays pinned open only while a file drag is
        /// still active; otherwise WPF light dismissal applies again.
        /// </summary>
        internal void ReleaseHoverCapture(){
            if(planOwner==null&&upwardPopup!=null&&upwardPopup.IsOpen)
                upwardPopup.StaysOpen=App.FileDragActive;
        }
        /// <summary>
        /// Hover opening is allowed only when the setting is on, the panel is folded and nothing is
        /// already open. The pointer must also be more than 8 DIP inside every edge: on a panel 360
        /// wide, X = 355 is past 352 and ignored. Moves made with the left button held are skipped,
        /// so dragging the panel does not open it.
        /// </summary>
        internal void InitializePartitionHover() {
            Action<Point> enter=point=>{
                if(!App.State.HoverExpandPartitions||!Place.Folded||PlanContentsOpen||FlyoutActive)return;
                if(point.X<8||point.Y<8||point.X>ActualWidth-8||point.Y>ActualHeight-8)return;
                App.OpenHoverPartition(this,this,null);
            };
            MouseEnter+=(o,e)=>enter(e.GetPosition(this));
            MouseMove+=(o,e)=>{if(e.LeftButton!=MouseButtonState.Pressed)enter(e.GetPosition(this));};
            Closed+=(o,e)=>{if(App.HoverOwnsPartition(this))CloseFlyout();};
        }
        /// <summary>
        /// The base window gets key "group:" + group and a default size of 360 by 228. Header
        /// controls are each inserted at index 0, so the control added most recently comes first
        /// among the Header children. Among right-docked children the first one takes the outer
        /// right edge.
        /// </summary>
        public FilesPanel(DesktopApp app, string group, double x, double y)
            : base(app, "group:" + group, group, x, y, 360, 228) {
            view = UI.Button("视图 ▾", () => ViewMenu());
            view.Background = Brushes.Transparent;
            view.Padding = new Thickness(8, 5, 8, 5);view.FontSize = 11;view.Width = 80;
            DockPanel.SetDock(view, Dock.Right);
            Header.Children.Insert(0, view);
            var sectionControl = UI.Button("⚙", () => SectionMenu());
            sectionControl.ToolTip="整理 · 搜索 · 外观 · 布局 · 分区管理 · 应用设置";
            sectionControl.Background=Brushes.Transparent;
            sectionControl.Padding=new Thickness(5,4,5,4);
            sectionControl.Width=30;
            DockPanel.SetDock(sectionControl,Dock.Right);
            // The gear stays collapsed in the header. SectionMenu finds it again by passing its
            // caption to HeaderButton and opens the menu from it.
            sectionControl.Visibility=Visibility.Collapsed;
            Header.Children.Insert(0,sectionControl);
            // Fold/unfold the partition — main feature, prominent chevron.
            foldButton = UI.Button("⌃", () => ToggleFold());
            foldButton.Width = 28;
            foldButton.ToolTip = "收起 / 展开分区 · 右键选择方块或标题条";
            var foldMenu=new ContextMenu();
            var makeTile=new MenuItem{Header="收为方块"};
            makeTile.Click+=(o,e)=>SetCompactTile(true);foldMenu.Items.Add(makeTile);
            var makeBar=new MenuItem{Header="收为标题条"};
            makeBar.Click+=(o,e)=>SetCompactTile(false);foldMenu.Items.Add(makeBar);
            foldButton.ToolTip = "收起 / 展开分区";
            foldButton.Background = Brushes.Transparent;
            foldButton.Padding = new Thickness(7, 4, 7, 4);
            DockPanel.SetDock(foldButton, Dock.Right);
            Header.Children.Insert(0, foldButton);
            itemCount = UI.Text("", 10);
            itemCount.Width=46;itemCount.TextAlignment=TextAlignment.Right;itemCount.Foreground = UI.Muted;
            itemCount.VerticalAlignment=VerticalAlignment.Center;
            DockPanel.SetDock(itemCount, Dock.Right);
            Header.Children.Insert(0, itemCount);
            var context=new ContextMenu();
            var manage=new MenuItem{Header="创建 / 删除 / 编辑分区"};manage.Click+=(o,e)=>app.GroupManager();context.Items.Add(manage);
            var settings=new MenuItem{Header="整理设置"};settings.Click+=(o,e)=>app.ShowSettings();context.Items.Add(settings);
            // The header menu is rebuilt every time it opens, so the retry entry for failed drops
            // always reflects the current failed paths.
            Header.ContextMenu=BuildFocusedSectionMenu();
            Header.ContextMenuOpening+=(o,e)=>Header.ContextMenu=BuildFocusedSectionMenu();
            InitializePartitionHover();
            BuildNewBadge();
            // Hiding the panel closes any flyout or preview, so a popup never stays on screen for
            // an invisible panel.
            IsVisibleChanged+=(o,e)=>{if(!IsVisible)CloseFlyout();};
            SetupFileKeys();
            AllowDrop = true;
            // During a drag that would be accepted, a folded panel opens its contents so the user
            // can see where the files will land.
            DragOver += (s, e) => {e.Effects=FileDropEffect(e);
                    if(e.Effects!=DragDropEffects.None&&Place.Folded&&!FlyoutActive)
                        OpenUpwardContents();e.Handled = true;};
            // The drop effect is checked again at drop time because the drag source may have
            // changed its allowed effects since the last DragOver. The group name comes from the
            // constructor argument, not from Key.
            Drop += (s, e) => { var paths=e.Data.GetData(DataFormats.FileDrop) as string[];
                    if(paths!=null && FileDropEffect(e)!=DragDropEffects.None) {
                        app.DropIntoPartition(paths,group);e.Effects=FileDropEffect(e);} e.Handled = true; };
        }
        /// <summary>
        /// Builds the full partition menu. The theme item is nested in the partition-and-theme
        /// submenu. The edit and archive entries appear only when a theme has exactly this group's
        /// name, and the ungroup entry only when the panel belongs to a column group.
        /// </summary>
        public ContextMenu LegacyBuildSectionMenu() {var m=new ContextMenu();string group=Key.Substring(6);
            var theme=new MenuItem{Header="工作主题与事项…"};theme.Click+=(o,e)=>App.CreateWorkContextWindow(group).Show();
            var collect=new MenuItem{Header="整理到此分区…"};collect.Click+=(o,e)=>App.ConfirmMatchingFiles(group);m.Items.Add(collect);
            var rename=new MenuItem{Header="重命名分区…"};rename.Click+=(o,e)=>App.RenameGroupDialog(group);m.Items.Add(rename);
            m.Items.Add(BuildFileSortMenu());
            var find=new MenuItem{Header="搜索文件 / 待办…",InputGestureText="Ctrl+F"};find.Click+=(o,e)=>App.SearchDialog();m.Items.Add(find);
            var skin=new MenuItem{Header="外观与透明度…"};skin.Click+=(o,e)=>App.TransparencyDialog(this);m.Items.Add(skin);
            var layout=new MenuItem{Header="布局"};
            var collapseTile=new MenuItem{Header="收为方块"};collapseTile.Click+=(o,e)=>SetCompactTile(true);m.Items.Add(collapseTile);
            var collapseBar=new MenuItem{Header="收为标题条"};collapseBar.Click+=(o,e)=>SetCompactTile(false);m.Items.Add(collapseBar);
            var fit=new MenuItem{Header="按内容自适应高度",IsCheckable=true,IsChecked=Place.AutoHeight};
            // WPF toggles a checkable item before raising Click, so fit.IsChecked already holds
            // the new state when it is stored in Place.AutoHeight.
            fit.Click+=(o,e)=>{Place.AutoHeight=fit.IsChecked;Render();App.Save();};layout.Items.Add(fit);
            var presets=new MenuItem{Header="保存 / 切换布局…"};presets.Click+=(o,e)=>App.LayoutManager();layout.Items.Add(presets);
            var align=new MenuItem{Header="紧密对齐同排分区"};align.Click+=(o,e)=>App.AlignRow(this);layout.Items.Add(align);
            if(!string.IsNullOrEmpty(Place.ColumnGroup)){var unjoin=new MenuItem{Header="解除分组"};unjoin.Click+=(o,e)=>App.ToggleColumn(this);layout.Items.Add(unjoin);}
            m.Items.Add(layout);
            var separate=new MenuItem{Header="分区与工作主题"};separate.Items.Add(theme);
            var createTheme=new MenuItem{Header="创建主题分区…"};createTheme.Click+=(o,e)=>App.EditTheme(null);separate.Items.Add(createTheme);
            var groupTheme=App.State.Themes.FirstOrDefault(t=>t.Name==group);
            if(groupTheme!=null){var edit=new MenuItem{Header="编辑此主题…"};edit.Click+=(o,e)=>App.EditTheme(groupTheme);separate.Items.Add(edit);
                var archive=new MenuItem{Header="选择归档位置…"};archive.Click+=(o,e)=>App.ArchiveTheme(group);separate.Items.Add(archive);}
            var manage=new MenuItem{Header="管理全部分区…"};manage.Click+=(o,e)=>App.GroupManager();separate.Items.Add(manage);
            m.Items.Add(separate);
            var close=new MenuItem{Header="关闭此分区"};close.Click+=(o,e)=>Close();m.Items.Add(close);
            var settings=new MenuItem{Header="应用设置…"};settings.Click+=(o,e)=>App.ShowSettings();m.Items.Add(settings);
            return m;}
        /// <summary>
        /// The public menu entry points return the focused menu, which BuildCommonCardMenu
        /// supplies.
        /// </summary>
        public ContextMenu BuildSectionMenu() {
            return BuildFocusedSectionMenu();}
        /// <summary>
        /// The menu is attached to the gear button and placed against it before IsOpen, so it opens
        /// next to the button and not at the pointer.
        /// </summary>
        public void SectionMenu() {var b=HeaderButton("⚙");var m=BuildSectionMenu();b.ContextMenu=m;m.PlacementTarget=b;m.IsOpen=true;}
        /// <summary>
        /// Offers the three view modes with the current one checked. Place.View is part of the
        /// render signature, so choosing a mode always rebuilds Body.
        /// </summary>
        void ViewMenu() {var m=new ContextMenu();
            foreach(string mode in new[] {"details","large","small"}) {
                string selected=mode;var item=new MenuItem{Header=mode=="details"?"详情列表":mode=="large"?"大图标":"小图标",IsCheckable=true,IsChecked=Place.View==mode};
                item.Click+=(o,e)=>{Place.View=selected;App.Save();Render();};m.Items.Add(item);}
            m.Items.Add(new Separator());var manage=new MenuItem{Header="分区管理"};manage.Click+=(o,e)=>App.GroupManager();m.Items.Add(manage);
            m.PlacementTarget=view;m.IsOpen=true;}
        /// <summary>
        /// Synchronous icon lookup. Paths CloudBoundary manages get only the type placeholder. The
        /// listed document extensions get a small drawn page glyph tinted by type. Every other path
        /// uses the shell icon through the shared cache.
        /// </summary>
        ImageSource FileIcon(Entry item) {
            if(CloudBoundary.IsManaged(item.Path))return Placeholder(item.Type);
            if(!item.Directory && new[]{".pdf",".txt",".doc",".docx",".xlsx",".xls",".pptx",".md"}.Contains(
                Path.GetExtension(item.Path).ToLowerInvariant())) {
                string ext=Path.GetExtension(item.Path).ToLowerInvariant();
                // Tint choice: ".pdf" is red-brown, anything containing "xls" (".xls" or ".xlsx")
                // is green, anything containing "ppt" is amber, and ".txt", ".doc", ".docx" and
                // ".md" fall to blue.
                var color=ext==".pdf"?Color.FromRgb(193,107,91):ext.Contains("xls")?Color.FromRgb(80,142,108):ext.Contains("ppt")?Color.FromRgb(203,155,87):Color.FromRgb(104,140,168);
                var visual=new DrawingVisual();
                using(var drawing=visual.RenderOpen()) {
                    drawing.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(28,color.R,color.G,color.B)),null,new Rect(0,0,44,44),10,10);
                    drawing.DrawRoundedRectangle(new SolidColorBrush(color),null,new Rect(12,8,20,28),3,3);
                    drawing.DrawLine(new Pen(Brushes.White,1.4),new Point(17,16),new Point(27,16));
                    drawing.DrawLine(new Pen(Brushes.White,1.4),new Point(17,21),new Point(27,21));
                    // The drawing is frozen, which makes it immutable and lets it be shared across
                    // threads and tiles.
                    drawing.DrawLine(new Pen(Brushes.White,1.4),new Point(17,26),new Point(24,26));} var icon=new DrawingImage(visual.Drawing);icon.Freeze();return icon;}
            ImageSource cachedIcon;
            if(icons.TryGetValue(item.Path, out cachedIcon)) return cachedIcon;
            Native.SHFILEINFO info;
            // SHGetFileInfo returns an icon handle owned by the caller. The finally block destroys
            // it after WPF copies it into a bitmap, including when the copy throws.
            Native.SHGetFileInfo(item.Path,0,out info,(uint)Marshal.SizeOf(typeof(Native.SHFILEINFO)),0x100);
            if(info.hIcon==IntPtr.Zero) return null;
            try {cachedIcon=Imaging.CreateBitmapSourceFromHIcon(info.hIcon,Int32Rect.Empty,System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                // When the cache is past 500 entries it is emptied before the new icon is stored,
                // so the next lookups start again from a cache of one.
                cachedIcon.Freeze();if(icons.Count>500)icons.Clear();icons[item.Path]=cachedIcon;return cachedIcon;}
            finally {Native.DestroyIcon(info.hIcon);}
        }
        /// <summary>
        /// DocumentFilter is part of the signature, so Render rebuilds. The scroll jumps to the top
        /// because the old offset means nothing for a different filtered list.
        /// </summary>
        public void SelectDocumentFilter(string kind){Place.DocumentFilter=kind;App.Save();Render();ActiveFileScroll.ScrollToTop();}
        /// <summary>
        /// Count after the search, new-only and document-type filters. The header count shows the
        /// unfiltered total instead.
        /// </summary>
        public int VisibleFileCount{get;private set;}
        /// <summary>
        /// Each call refreshes the header state first, then builds a signature and returns early
        /// when it matches the previous one. Only a changed signature clears and rebuilds Body. The
        /// finally block clears the guard and fits the height even after an early return.
        /// </summary>
        public void Render() {if(rendering)return;rendering=true;
            try{UpdateNewBadge();
            UpdateCollectionHint();
            view.Content=Place.View=="details"?"详情 ▾":(Place.View=="large"?"大图标 ▾":"小图标 ▾");
        // The offset is read before Body is cleared, so the same position can be restored once the
        // new tiles exist.
        var oldOffset = ActiveFileScroll.VerticalOffset;
        string group=Key.Substring(6);
        // Only entries whose store record has stage "stored" and that belong to this group are
        // shown. They are ordered by name first, and SortFiles then applies the panel's chosen
        // rule.
        var items=App.Entries.Where(f =>{var asset=App.Store.Find(f.Path); return asset!=null&&asset.Stage=="stored"
            &&App.InGroup(f, group);}).OrderBy(f =>f.Name).ToList();
        items=SortFiles(items);
        // allItems is the snapshot before any text or type filter. Header count, chip counts,
        // selection pruning and the signature all use it.
        var allItems=items.ToList();
        // The local search always applies. The global App.Search is ignored in the new-files view
        // so that new items are not hidden by an unrelated search.
        items=items.Where(f=>f.Name.IndexOf(localFileSearch,StringComparison.OrdinalIgnoreCase)>=0&&
            (newOnly||f.Name.IndexOf(App.Search,StringComparison.OrdinalIgnoreCase)>=0)).ToList();
        if(newOnly)items=items.Where(f=>App.IsNew(group,f.Path)).ToList();
        // The document-type filter applies only to the group named "工作文档", and never while the
        // new-files view is showing.
        if(!newOnly&&group=="工作文档"&&Place.DocumentFilter!="全部")
            items=items.Where(f=>Model.DocumentKind(f.Path)==Place.DocumentFilter).ToList();
        VisibleFileCount=items.Count;
        visiblePaths=items.Select(f=>f.Path).ToList();
        // Selection is pruned against allItems, not items, so a file hidden only by the current
        // search keeps its selection. SelectedPaths then limits it to what is visible.
        selection.RemoveWhere(path=>!allItems.Any(item=>string.Equals(item.Path,path,StringComparison.OrdinalIgnoreCase)));
        TitleText.Text=App.GroupName(group);
        TitleText.ToolTip=TitleText.Text;
        itemCount.Text=allItems.Count+" 项";
        // The view button is hidden, which keeps its space, when folded or when the panel is
        // narrower than 340 DIP.
        view.Visibility=Place.Folded||Width<340?Visibility.Hidden:Visibility.Visible;
        foldButton.Content=Place.Folded?"⌄":"⌃";
        foldButton.FontSize=17;foldButton.FontWeight=FontWeights.SemiBold;
        itemCount.Visibility=Place.Folded ? Visibility.Hidden : Visibility.Visible;
            // Any change in search text, view, filter, exact width ("R" round-trips the double),
            // fold or popup state, global settings, candidate count, or in any file's path, name,
            // size or modified ticks forces a rebuild. newOnly is not in the string, so code that
            // toggles it clears renderedSignature itself.
            var signature=localFileSearch+"|"+Place.View+"|"+Place.DocumentFilter+"|"+Width.ToString("R")+"|"+Place.Folded+"|"+FlyoutActive+"|"+PlanContentsOpen+"|"+App.State.Automatic+"|"+App.State.DisplayDensity+"|"+App.Search+"|"+App.CandidateCount(group)+"|"+string.Join("|",allItems.Select(f=>f.Path+":"+f.Name+":"+f.Size+":"+f.Modified.Ticks));
            // Returning inside try still runs the finally block, so rendering is reset and the
            // height refit even when nothing is rebuilt.
            if(signature==renderedSignature) return;
            renderedSignature=signature;
            // ListRevision rises only when Body is actually rebuilt, which gives observers a cheap
            // change counter.
            ListRevision++;
            // Old tile references and the old virtual list are dropped together with Body's
            // children, so nothing below points at elements that are no longer shown.
            Body.Children.Clear();tiles.Clear();virtualFileList=null;virtualFileScroll=null;
            QueueAppearance();
            // A folded panel with no flyout or card shows only its header, so Body stays empty.
            if(Place.Folded&&!FlyoutActive&&!PlanContentsOpen)return;
            // The plan card has its own compact layout and search bar and never reaches the
            // regular layout below.
            if(PlanContentsOpen) {RenderPlanFileBody(items,oldOffset);return;}
            // The search box is created once and reused across rebuilds so that its text and caret
            // survive. Escape clears non-empty text and stops there; on an empty box it falls
            // through to the panel key handling.
            if(localSearchBox==null){localSearchBox=UI.Input("");localSearchBox.ToolTip="搜索当前分区文件";
                localSearchBox.TextChanged+=(o,e)=>{localFileSearch=localSearchBox.Text;Render();};
                localSearchBox.PreviewKeyDown+=(o,e)=>{if(e.Key==System.Windows.Input.Key.Escape&&localSearchBox.Text.Length>0)
                    {localSearchBox.Clear();e.Handled=true;}};}
            var search=new DockPanel{Margin=new Thickness(0,0,0,6)};
            var magnifier=UI.Text("⌕",15);magnifier.ToolTip="当前分区搜索";
            magnifier.Margin=new Thickness(4);
            DockPanel.SetDock(magnifier,Dock.Left);search.Children.Add(magnifier);
            // A WPF element can have only one parent, and the box may still sit in the previous
            // search row or the plan card's grid, so it is detached before being added again.
            if(localSearchBox.Parent is Panel) ((Panel)localSearchBox.Parent).Children.Remove(localSearchBox);
            search.Children.Add(localSearchBox);Body.Children.Add(search);
            if(newOnly) {var hint=UI.Text("新增资料 · "+items.Count+" 项 · Esc 返回",11);hint.Margin=new Thickness(0,0,0,8);Body.Children.Add(hint);}
            else if(group=="工作文档") {var filters=new WrapPanel{Margin=new Thickness(0,0,0,8)};
                foreach(var type in new[]{"全部","PDF","Excel","PPT","Word","文本"}) {
                    // Chip counts come from allItems, so they show the group's totals whatever the
                    // current search.
                    string selected=type;int count=type=="全部"?allItems.Count:allItems.Count(f=>Model.DocumentKind(f.Path)==type);
                    var chip=UI.Button(type+" "+count,()=>SelectDocumentFilter(selected));
                    chip.FontSize=10;chip.Padding=new Thickness(8,4,8,4);
                    chip.Background=Place.DocumentFilter==type?UI.Accent:Brushes.Transparent;
                    chip.Foreground=Place.DocumentFilter==type?Brushes.White:UI.Ink;filters.Children.Add(chip);}
                Body.Children.Add(filters);}
            // The empty message says "no match" when a global search is active or the group has
            // files; otherwise it depends on automatic mode. The sort-preview button is still
            // offered.
            if(items.Count==0) {
                var empty=new StackPanel{Margin=new Thickness(0,12,0,12)};
                var mark=UI.Text("＋",25);mark.Foreground=new SolidColorBrush(Color.FromRgb(180,199,184));mark.HorizontalAlignment=HorizontalAlignment.Center;empty.Children.Add(mark);
                var text=UI.Text(App.Search!=""||allItems.Count>0?"没有匹配的文件":(App.State.Automatic?"留一点空白给桌面":"把文件拖到这里"),12);
                text.Foreground=UI.Muted;text.HorizontalAlignment=HorizontalAlignment.Center;empty.Children.Add(text);
                Body.Children.Add(empty);
                Body.Children.Add(UI.Button("整理到此分区…",()=>App.SortPreview(group)));
                return;}
            bool detail = Place.View == "details",large=Place.View=="large";
            if(detail){ var details=new Grid{Margin=new Thickness(5,0,5,9)};
                details.ColumnDefinitions.Add(new ColumnDefinition());
                details.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(45)});
                details.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(55)});
                var name=UI.Text("文件名称",10);name.Foreground=UI.Muted;details.Children.Add(name);
                var type=UI.Text("类型",10);type.Foreground=UI.Muted;Grid.SetColumn(type,1);details.Children.Add(type);
                var size=UI.Text("大小",10);size.Foreground=UI.Muted;Grid.SetColumn(size,2);details.Children.Add(size);
                Body.Children.Add(details);}
            virtualFileList=null;virtualFileScroll=null;
            // More than 80 items go to the virtualized list. Smaller sets are built directly:
            // large icons wrap at 96 DIP, other modes use rows of max(200, Width − 40), for
            // example 320 on a panel 360 wide.
            if(items.Count>80)Body.Children.Add(BuildVirtualFileList(items,detail,large,oldOffset));
            else {var panel=!detail ? (Panel)new WrapPanel {ItemWidth=large?96:Math.Max(200,Width-40)}:
                new StackPanel();Body.Children.Add(panel);
            foreach(var item in items) panel.Children.Add(BuildFileTile(item, group, detail, large));}
            // The selection highlight is applied after all tiles exist, and the old offset is
            // restored on whichever scroll viewer is active now.
            PaintSelection();
            ActiveFileScroll.ScrollToVerticalOffset(oldOffset);
            }finally{
            rendering=false;
            // The height is fitted only when unfolded, because a folded panel keeps its fold size.
            if(!Place.Folded)FitContentHeight();}
        }
        /// <summary>
        /// Builds one file tile. In details view it is a four-column grid: 30 DIP for the icon, a
        /// star column for the name, 45 for type and 55 for size. The icon stays in column 0 by
        /// default. The tile is registered in tiles and carries the click, drag and menu handlers.
        /// </summary>
        public Border BuildFileTile(Entry item, string group, bool detail, bool large) {
            var grid = !detail ? (Panel)new StackPanel{Orientation=large?Orientation.Vertical:Orientation.Horizontal} : new Grid();
            // The image starts without a source. BindNativeIcon sets a placeholder at once and
            // swaps in the shell icon when the background read finishes.
            var icon = new Image {Source = null,Width=large?44:22,Height=large?44:22,Margin=new Thickness(large?4:2)};
            var label=UI.Text(item.DisplayName,12);
            label.TextWrapping=large?TextWrapping.Wrap:TextWrapping.NoWrap;label.TextTrimming=TextTrimming.CharacterEllipsis;
            if(detail){ var details=(Grid)grid;
                details.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(30)});
                details.ColumnDefinitions.Add(new ColumnDefinition());
                details.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(45)});
                details.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(55)});
                grid.Width=Math.Max(200,ActualWidth-68);Grid.SetColumn(label,1);
                var type=UI.Text(item.Type,10);type.Foreground=UI.Muted;type.VerticalAlignment=VerticalAlignment.Center;Grid.SetColumn(type,2);
                // Sizes above 1 MiB show one decimal in MB; others show whole KB with a floor of
                // 1. For example, 3,145,728 bytes gives "3.0 MB", while 500 bytes gives 1 KB and
                // 1536 gives 1 KB through integer division.
                var size=UI.Text(item.Directory?"—":(item.Size>1048576 ? (item.Size/1048576.0).ToString("0.0")+" MB":Math.Max(1,item.Size/1024)+" KB"),10);
                size.VerticalAlignment=VerticalAlignment.Center;Grid.SetColumn(size,3);
                grid.Children.Add(type);grid.Children.Add(size);label.VerticalAlignment=VerticalAlignment.Center;}
            else {label.Width=large?76:Math.Max(120,Width-95);}
            grid.Children.Add(icon);grid.Children.Add(label);
            BindNativeIcon(icon,item);
            var tile = new Border {Child=grid,Margin=new Thickness(2),Padding=new Thickness(large?6:App.CompactDensity?1:4),CornerRadius=new CornerRadius(9),Background=Brushes.Transparent,ToolTip = item.Path + "\n双击打开；拖到桌面放回；按Ctrl复制；其他应用接收文件"};
            // down holds the press position within the tile, used for the drag threshold in
            // MouseMove.
            Point down=new Point();
            tile.MouseLeftButtonDown += (s, e) => {
                down=e.GetPosition(tile);FocusFileInput();
                // Pressing an item that is already part of a multi-selection, with no modifier,
                // keeps the selection so a following drag carries every selected file. Any other
                // press goes through SelectOne.
                if(!selection.Contains(item.Path)||selection.Count<=1||Keyboard.Modifiers!=ModifierKeys.None)
                    SelectOne(item.Path,Keyboard.Modifiers);
                // A double-click on a stored file opens it through its store id and marks it read;
                // a path without a store record is opened directly.
                if(e.ClickCount==2){var asset=App.Store.Find(item.Path);
                    if(asset!=null)App.OpenAndMarkRead(group,asset.Id);else App.Open(item.Path);
                    e.Handled=true;}};
            tile.MouseMove+=(s,e)=>{var point=e.GetPosition(tile);
                // A drag starts once the pointer moves more than 6 DIP on either axis with the
                // left button held.
                if(e.LeftButton==MouseButtonState.Pressed&&(Math.Abs(point.X-down.X)>6||Math.Abs(point.Y-down.Y)>6))DragFileOut(tile,item.Path);};
            tile.MouseEnter +=(s,e)=>tile.Background=new SolidColorBrush(Color.FromArgb(230,232,241,233));
            tile.MouseLeave +=(s,e)=>PaintSelection();
            // Right-button down selects the item unless it is already selected, so the native menu
            // then acts on the whole selection.
            tile.PreviewMouseRightButtonDown+=(o,e)=>{FocusFileInput();SelectedFor(item.Path);};
            // Right-button up is marked handled so the WPF context menu does not open. While
            // ShowFileManagement has its own menu open, the event passes through.
            tile.PreviewMouseRightButtonUp+=(o,e)=>{if(!fileManagementMenuOpen){e.Handled=true;ShowNativeFileMenu(item.Path);}};
            tiles[item.Path]=tile;
            var menu=new ContextMenu();
            AddMenu(menu,"打开",()=>{var asset=App.Store.Find(item.Path);if(asset!=null)App.OpenAndMarkRead(group,asset.Id);else App.Open(item.Path);});
            AddMenu(menu,"在资源管理器中定位",()=>App.Reveal(item.Path));
            // The collect entry appears only for files without a store record.
            if(App.Store.Find(item.Path)==null)AddMenu(menu,"收纳此文件",()=>App.CollectPaths(new[]{item.Path},true));
            var assign=new MenuItem{Header="加入分区"};
            foreach(string name in App.AllGroups){string target=name;var option=new MenuItem{Header=name,IsEnabled=true};
                // SelectedFor runs at click time, so the assignment covers every visible selected
                // file when the clicked item is part of the selection.
                option.Click+=(s,e)=>App.Assign(SelectedFor(item.Path),target);assign.Items.Add(option);}
            menu.Items.Add(assign);
            AddMenu(menu,"移除分区关联（保留文件）",()=>{foreach(string path in SelectedFor(item.Path))App.RemoveLink(path,group);});
            AddMenu(menu,"放回原桌面",()=>{foreach(string path in SelectedFor(item.Path))App.RestoreFile(path);});
            AddMenu(menu,Place.PinnedFiles.Contains(FileIdentity(item))?"取消文件置顶":"置顶文件",()=>TogglePinnedFile(item.Path));
            tile.ContextMenu=menu;
            // ContextMenuOpening is also intercepted. The WPF menu built above therefore opens
            // only through ShowFileManagement, which sets fileManagementMenuOpen first.
            tile.ContextMenuOpening+=(o,e)=>{if(!fileManagementMenuOpen){e.Handled=true;ShowNativeFileMenu(item.Path);}};
            // Plan card tiles are rebuilt into the compact three-column row after the shared
            // handlers are attached.
            if(PlanContentsOpen)ConfigurePlanFileTile(tile,item,detail,large);
            ApplyFileCutVisual(tile,App.IsCutFile(item.Path));
            return tile;
        }
        void AddMenu(ContextMenu menu,string text,Action action){var item=new MenuItem{Header=text};item.Click+=(s,e)=>action();menu.Items.Add(item);}
        /// <summary>
        /// Decides whether the cursor is over the desktop. The app's own managed desktop layer
        /// answers for itself. Other windows must have one of four shell class names and have
        /// Progman or WorkerW among themselves or their first five ancestors. Example: a
        /// SysListView32 whose parent is SHELLDLL_DefView under Progman matches two levels up.
        /// </summary>
        static bool DesktopDropTarget(){
            DropPoint point;
            if(!GetCursorPos(out point))return false;
            IntPtr hwnd=WindowFromPoint(point);
            if(ManagedDesktopNative.IsLayer(hwnd)){
                return ManagedDesktopNative.DesktopReturnTarget(hwnd,
                    new Point(point.X,point.Y));
            }
            // A 128-character buffer is used for each class name, and it is cleared before every
            // lookup in the walk.
            var className=new StringBuilder(128);
            Native.GetClassName(hwnd,className,className.Capacity);
            string cls=className.ToString();
            if(cls!="SysListView32"&&cls!="SHELLDLL_DefView"&&cls!="Progman"&&cls!="WorkerW")return false;
            int depth=0;
            for(IntPtr h=hwnd;h!=IntPtr.Zero&&depth<6;h=Native.GetParent(h),depth++){
                className.Clear();Native.GetClassName(h,className,className.Capacity);
                string parentClass=className.ToString();
                if(parentClass=="Progman"||parentClass=="WorkerW")return true;
            }
            return false;}
        [StructLayout(LayoutKind.Sequential)]
        struct CursorPoint {public int X;public int Y;}
        [DllImport("user32")]static extern bool GetCursorPos(out CursorPoint p);
        /// <summary>
        /// Used to find which process owns the foreground window, so the plan card can close when
        /// another program takes focus.
        /// </summary>
        [DllImport("user32")]static extern uint GetWindowThreadProcessId(IntPtr window,out uint process);
        /// <summary>
        /// Starts an OLE drag of the selection. On each QueryContinueDrag, if the left button has
        /// been released over the desktop without Ctrl or Escape, the drop is cancelled and the
        /// files are put back through RestoreFile instead. With Ctrl held, the drop proceeds
        /// normally.
        /// </summary>
        void DragFileOut(Border tile,string path) {
            var selected=SelectedFor(path);bool returnToDesktop=false;
            QueryContinueDragEventHandler guard=(sender,e)=>{
                if(!e.EscapePressed && (e.KeyStates & DragDropKeyStates.LeftMouseButton)==0 &&
                    (e.KeyStates & DragDropKeyStates.ControlKey)==0 && DesktopDropTarget()){
                    returnToDesktop=true;e.Action=DragAction.Cancel;e.Handled=true;}};
            tile.QueryContinueDrag+=guard;
            App.BeginFileDrag();
            try {var drag=new DataObject(DataFormats.FileDrop,selected);
                // The extra format carries this panel's Key, so a receiving partition can tell
                // where the drag came from.
                drag.SetData("Norvetra.PartitionSource",Key);
                // DoDragDrop blocks until the drag ends. Only copy and link are offered, so no
                // target can move the file away through this drag.
                DragDrop.DoDragDrop(tile,drag,DragDropEffects.Copy|DragDropEffects.Link);
                if(returnToDesktop){foreach(var one in selected)App.RestoreFile(one);
                    SelectPaths(new string[0]);}
            } finally {tile.QueryContinueDrag-=guard;App.EndFileDrag();}}
        internal int ListRevision{get;private set;}
        /// <summary>
        /// Shared by all panels: at most four shell icon reads run at once; further ones wait their
        /// turn.
        /// </summary>
        static SemaphoreSlim iconSlots=new SemaphoreSlim(4);
        public bool IconsLoading{get{return loadingIcons.Count>0;}}
        /// <summary>
        /// Selected paths that are currently visible, in set enumeration order, which is not
        /// necessarily display order. Space previews the first of them.
        /// </summary>
        public string[] SelectedPaths {get{return selection.Where(visiblePaths.Contains).ToArray();}}
        public int SelectedCount{get{return SelectedPaths.Length;}}
        /// <summary>
        /// Replaces the selection without moving the anchor. When exactly one path is selected, the
        /// virtual list scrolls it into view.
        /// </summary>
        public void SelectPaths(IEnumerable<string> paths) {selection=new HashSet<string>(paths,StringComparer.OrdinalIgnoreCase);
            PaintSelection();if(selection.Count==1)ScrollVirtualTo(selection.First());}
        /// <summary>
        /// Clicking outside the selection makes the clicked path the only selection; inside it, the
        /// whole visible selection is returned unchanged.
        /// </summary>
        string[] SelectedFor(string path){if(!selection.Contains(path))SelectPaths(new [] {path});return selection.Where(visiblePaths.Contains).ToArray();}
        /// <summary>
        /// Shift extends from a visible anchor as an inclusive range. Anchor index 2 and click 5
        /// skip 2 and take 4 (items 2 to 5); a click on 0 takes items 0 to 2. Ctrl toggles one path
        /// and moves the anchor. Shift with no usable anchor acts as a plain click.
        /// </summary>
        void SelectOne(string path,ModifierKeys modifiers) {
            if((modifiers&ModifierKeys.Shift)!=0 && selectionAnchor!=null && visiblePaths.Contains(selectionAnchor)) {
                int a=visiblePaths.IndexOf(selectionAnchor),b=visiblePaths.IndexOf(path);
                selection=new HashSet<string>(visiblePaths.Skip(Math.Min(a,b)).Take(Math.Abs(b-a)+1),StringComparer.OrdinalIgnoreCase);
            } else if((modifiers&ModifierKeys.Control)!=0) {if(!selection.Add(path))selection.Remove(path);selectionAnchor=path;}
            else {selection.Clear();selection.Add(path);selectionAnchor=path;}
            PaintSelection();}
        /// <summary>
        /// Cut opacity is reapplied to every tile each time. In the plan card the highlight goes on
        /// the blurred backing inside the row and the tile itself stays transparent; elsewhere the
        /// tile gets a translucent green background.
        /// </summary>
        void PaintSelection() {foreach(var pair in tiles){ApplyFileCutVisual(pair.Value,App.IsCutFile(pair.Key));
            if(PlanContentsOpen){
                var grid=pair.Value.Child as Grid;
                var backing=grid==null?null:grid.Children.OfType<Border>().FirstOrDefault(b=>b.Name=="FileSelectionBacking");
                if(backing!=null)backing.Background=selection.Contains(pair.Key)?
                    OverviewMaterial.B("SelectedSurface"):Brushes.Transparent;
                pair.Value.Background=Brushes.Transparent;
            } else pair.Value.Background=selection.Contains(pair.Key)?new SolidColorBrush(Color.FromArgb(50,77,122,97)):Brushes.Transparent;}}
        /// <summary>
        /// The window is brought to the foreground and given native focus before WPF focus, so key
        /// presses reach HandleFileKey. The flyout is focused instead of the panel when it is open.
        /// </summary>
        internal void FocusFileInput() {
            FrameworkElement target=FlyoutActive&&flyoutBorder!=null?flyoutBorder:this;
            var source=PresentationSource.FromVisual(target) as HwndSource;
            if(source!=null){SetForegroundWindow(source.Handle);ManagedDesktopNative.SetFocus(source.Handle);}
            target.Focusable=true;Keyboard.Focus(target);}
        /// <summary>
        /// Walks up the visual tree from the event source. A text box or password box anywhere
        /// above means the key belongs to text editing. GetParent throws for non-visual nodes,
        /// which ends the walk.
        /// </summary>
        bool FileTextInput(object source) {
            for(DependencyObject d=source as DependencyObject;d!=null;) {
                if(d is TextBoxBase || d is PasswordBox) return true;
                try{d=VisualTreeHelper.GetParent(d);}catch(InvalidOperationException){break;}
            }
            return false;}
        internal void RefreshFileCutState() {PaintSelection();}
        /// <summary>
        /// Sets 0.45 opacity on every image and text block under the node, or back to 1 when not
        /// cut; other element types keep their own opacity.
        /// </summary>
        void ApplyFileCutVisual(DependencyObject node,bool cut) {
            if(node is Image || node is TextBlock) ((UIElement)node).Opacity=cut?.45:1;
            for(int i=0;i<VisualTreeHelper.GetChildrenCount(node);i++) ApplyFileCutVisual(VisualTreeHelper.GetChild(node,i),cut);
        }
        void SetupFileKeys() {
            Focusable=true;
            KeyDown+=(o,e)=>HandleFileKey(e);
        }
        /// <summary>
        /// Order matters: text editing is ignored, Windows-style file shortcuts come first, then
        /// Ctrl+F, Ctrl+A and Space preview. Escape cancels a pending cut, then leaves the
        /// new-files view if active, and otherwise clears the selection.
        /// </summary>
        void HandleFileKey(KeyEventArgs e) {
            if(FileTextInput(e.OriginalSource))return;
            if(WindowsFileShortcut(e))return;
            if(e.Key==System.Windows.Input.Key.F&&(Keyboard.Modifiers&ModifierKeys.Control)!=0){App.SearchDialog();e.Handled=true;return;}
            if(e.Key==System.Windows.Input.Key.A&&(Keyboard.Modifiers&ModifierKeys.Control)!=0){SelectPaths(visiblePaths);e.Handled=true;}
            if(e.Key==System.Windows.Input.Key.Space&&SelectedPaths.Length>0){App.Preview(SelectedPaths[0]);e.Handled=true;}
            if(e.Key==System.Windows.Input.Key.Escape) {App.CancelFileCut();
                if(ExitNewFilesView()){e.Handled=true;return;}
                SelectPaths(new string[0]);}
        }
        /// <summary>
        /// Shows a placeholder at once, then loads the shell icon off the UI thread. Several images
        /// asking for the same path share one read. After each await the method continues on the
        /// captured dispatcher context, so the dictionaries and Image sources are touched there.
        /// </summary>
        async void BindNativeIcon(Image image,Entry entry) {
            if(CloudBoundary.IsManaged(entry.Path)){image.Source=Placeholder(entry.Type);return;}
            ImageSource known;
            if(icons.TryGetValue(entry.Path,out known)){image.Source=known;return;
            }
            image.Source=Placeholder(entry.Type);
            List<Image> waiters;
            if (!iconWaiters.TryGetValue(entry.Path,out waiters)){
                waiters=new List<Image>();iconWaiters[entry.Path]=waiters;}
            // If loadingIcons already has the path, a read is in flight and will fill this image
            // too, so only the first caller goes on to load.
            waiters.Add(image);if(!loadingIcons.Add(entry.Path))return;
            await iconSlots.WaitAsync();
            try {Func<ImageSource> read=() =>{
                    Native.SHFILEINFO info;
                    Native.SHGetFileInfo(entry.Path,0,out info,(uint)Marshal.SizeOf(typeof(Native.SHFILEINFO)),
                        0x101);if(info.hIcon==IntPtr.Zero) return null;
                    try{var value=Imaging.CreateBitmapSourceFromHIcon(info.hIcon,Int32Rect.Empty,
                            System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());value.Freeze();return
                        value;}finally{Native.DestroyIcon(info.hIcon);}};
                var answer=await Task.Run(read);
                // A null handle leaves the placeholders in place. A real icon is cached and
                // assigned to every waiting image.
                if(answer!=null){if(icons.Count>500)icons.Clear();icons[entry.Path]=answer;
                    foreach(var waiting in waiters)waiting.Source=answer;}
            }catch{} finally{iconWaiters.Remove(entry.Path);
                loadingIcons.Remove(entry.Path);iconSlots.Release();}
        }
        /// <summary>
        /// Draws a small tile with up to the first three characters of the type, for example "doc"
        /// for "docx". A null type falls back to a default label.
        /// </summary>
        static ImageSource Placeholder(string type) {
            var visual=new DrawingVisual();
            using(var drawing=visual.RenderOpen()) {
                drawing.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(213,224,216)),null,new Rect(2,1,19,22),3,3);
                drawing.DrawText(new FormattedText((type??"文件").Substring(0,Math.Min(3,(type??"文件").Length)),
                    System.Globalization.CultureInfo.CurrentCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),7,UI.Accent),new Point(3,8));}
            var img=new DrawingImage(visual.Drawing);img.Freeze();return img;}
        internal bool NewOnlyView{get{return newOnly;}}
        internal Button NewFilesBadge{get{return newBadge;}}
        /// <summary>
        /// Entering the view saves the offset and unfolds a folded panel first. It clears the
        /// signature because newOnly is not part of it. The scroll to the top is queued on the
        /// dispatcher so it runs after the new layout.
        /// </summary>
        internal void ToggleNewFilesView() {if(newOnly){ExitNewFilesView();return;}
            beforeNewOffset=ActiveFileScroll.VerticalOffset;
            newOnly=true;if(Place.Folded)ToggleFold();renderedSignature=null;Render();
            Dispatcher.BeginInvoke(new Action(()=>{ActiveFileScroll.ScrollToVerticalOffset(0);}));}
        /// <summary>
        /// Returns false when the view is not active, which lets Escape go on to clear the
        /// selection. The saved offset is copied before the deferred restore.
        /// </summary>
        internal bool ExitNewFilesView() {if(!newOnly)return false;newOnly=false;renderedSignature=null;Render();
            double offset=beforeNewOffset;
            Dispatcher.BeginInvoke(new Action(()=>{ActiveFileScroll.ScrollToVerticalOffset(offset);}));
            return true;}
        void BuildNewBadge() {
            // The badge docks left. Clicking it toggles the new-files view, and UpdateNewBadge
            // sets its caption.
            newBadge=UI.Button("●",ToggleNewFilesView);newBadge.Width=26;newBadge.FontSize=10;
            newBadge.Padding=new Thickness(1);newBadge.Margin=new Thickness(0);newBadge.Background=Brushes.Transparent;
            newBadge.Foreground=new SolidColorBrush(Color.FromRgb(190,77,68));
            DockPanel.SetDock(newBadge,Dock.Left);Header.Children.Insert(0,newBadge);}
        void UpdateNewBadge() {
            if(newBadge==null)return;int count=App.NewCount(Key.Substring(6));
            // Counts above 99 show as "99+". While the view is active the badge reads "返回" and
            // acts as the way back.
            newBadge.Content=newOnly?"返回":(count>99?"99+":count.ToString());
            // Hidden rather than collapsed, so the title does not shift when the count drops to
            // zero.
            newBadge.Visibility=count>0||newOnly?Visibility.Visible:Visibility.Hidden;
            newBadge.ToolTip=newOnly?"查看新增文件中 · 点击或按Esc返回原视图":count+" 个新加入文件 · 点击只看新增";}
        public bool HasNewBadge{get{return newBadge!=null&&newBadge.Visibility==Visibility.Visible;}}
        /// <summary>
        /// True for either kind of popup, the plain flyout or the plan card, while it is open.
        /// </summary>
        public bool FlyoutActive{get{return upwardPopup!=null&&upwardPopup.IsOpen;}}
        /// <summary>
        /// A loaded virtual list scrolls inside its own ScrollViewer. Otherwise the flyout's viewer
        /// is used while a popup is open, and the panel's own one in all other cases.
        /// </summary>
        ScrollViewer ActiveFileScroll {get{return virtualFileScroll!=null&&virtualFileScroll.IsLoaded?virtualFileScroll:
            FlyoutActive?flyoutScroll:scroll;}}
        /// <summary>
        /// Returns true when the fold click has been handled here. An open flyout closes unless
        /// hover owns it. An unfolded panel returns false so the base unfolds it. A click within
        /// 150 ms of the popup closing under a pressed button is swallowed, so the same click does
        /// not reopen it.
        /// </summary>
        public bool HandleUpwardToggle() {
            if(FlyoutActive){
                if(App.HoverOwnsPartition(this))return true;
                upwardPopup.IsOpen=false;return true;}
            if(!Place.Folded)return false;
            if((DateTime.UtcNow-flyoutClosed).TotalMilliseconds<150) return true;
            var work=WorkAreaAt(PointToScreen(new Point(Width/2,Height/2)));
            Rect expanded=new Rect(Left,Top,Width,Math.Max(UPWARD_MIN,Place.H));
            // Unfolding in place is refused when the expanded rectangle does not fit the work area
            // or overlaps another visible panel. The toolbar and panels in the same column group
            // do not count.
            bool collides=!App.GroupExpansionFits(this,new Rect(Left,Top,Width,Height),expanded.Height,work)
                ||App.Panels.Any(p=>p!=this&&p.Key!="toolbar"&&p.Place.Visible&&
                    (string.IsNullOrEmpty(Place.ColumnGroup)||p.Place.ColumnGroup!=Place.ColumnGroup)&&
                    expanded.IntersectsWith(new Rect(p.Left,p.Top,p.Width,p.Height)));
            // Example for "auto": work area bottom 1040, panel top 1000, stored height 300. Only
            // 40 DIP remain below, which is less than 300, so the contents open as a flyout.
            bool needsUpward=Place.OpenDirection=="up"||(Place.OpenDirection=="auto"&&
                work.Bottom-Top<Math.Max(UPWARD_MIN,Place.H));
            if(!needsUpward&&!collides) return false;
            OpenUpwardContents();return true;}
        const double UPWARD_MIN=110;
        /// <summary>
        /// Opens downward when forced to, or when the direction is not "up" and there is at least
        /// as much room below as above. available is that room minus 8, at least 80. Body then
        /// moves from the panel's viewer into the flyout. Example: top space 700, bottom space 300
        /// gives an upward flyout with available 692.
        /// </summary>
        public void OpenUpwardContents(bool hover=false) {
            if(FlyoutActive)return;var work=WorkAreaAt(PointToScreen(new Point(Width/2,Height/2)));
            double top=Top-work.Top,bottom=work.Bottom-Top-Height;
            bool down=Place.OpenDirection=="down"||(Place.OpenDirection!="up"&&bottom>=top);
            double available=Math.Max(80,(down?work.Bottom-Top-Height-8:Top-work.Top-8));
            var layout=new DockPanel();
            var header=new DockPanel{Margin=new Thickness(0,0,0,8)};
            var close=UI.Button("×",()=>upwardPopup.IsOpen=false);close.ToolTip="收起内容 · 标题位置不变";
            close.Padding=new Thickness(5,2,5,2);DockPanel.SetDock(close,Dock.Right);header.Children.Add(close);
            header.Children.Add(UI.Text(App.GroupName(Key.Substring(6)),13));
            DockPanel.SetDock(header,Dock.Top);layout.Children.Add(header);
            // 72 DIP are held back for the header and padding, leaving at least 50 DIP for the
            // scrolling file list.
            flyoutScroll=new ScrollViewer{MaxHeight=Math.Max(50,available-72),VerticalScrollBarVisibility=ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,
                Style=scroll.Style};layout.Children.Add(flyoutScroll);
            var solid=new Grid();
            flyoutBacking=new Border{CornerRadius=new CornerRadius(8),Background=ReadabilitySurface,
                IsHitTestVisible=false,Margin=new Thickness(-5)};
            solid.Children.Add(flyoutBacking);
            solid.Children.Add(layout);
            flyoutBorder=new Border{Width=Math.Max(280,Place.W),MaxHeight=available,
                CornerRadius=new CornerRadius(12),BorderThickness=new Thickness(1),BorderBrush=UI.Accent,
                Padding=new Thickness(15),Child=solid};
            flyoutBorder.Loaded+=(o,e)=>ProtectText(flyoutBorder);
            RefreshFlyoutSurface();
            scroll.Content=null;flyoutScroll.Content=Body;
            flyoutBorder.AllowDrop=true;
            flyoutBorder.DragOver+=(o,e)=>{e.Effects=FileDropEffect(e);e.Handled=true;};
            flyoutBorder.Drop+=(o,e)=>{var paths=e.Data.GetData(DataFormats.FileDrop) as string[];
                if(paths!=null && FileDropEffect(e)!=DragDropEffects.None) {App.DropIntoPartition(paths,Key.Substring(6));e.Effects=FileDropEffect(e);} e.Handled=true; };
            flyoutBorder.KeyDown+=(o,e)=>HandleFileKey(e);
            // StaysOpen is true only for hover or drag openings; a click-opened flyout closes on
            // an outside click in the usual WPF way.
            upwardPopup=new Popup {PlacementTarget=this,Placement=down?PlacementMode.Bottom:PlacementMode.Top,
                VerticalOffset=down?6:-6,StaysOpen=hover||App.FileDragActive,
                AllowsTransparency=true,Child=flyoutBorder};
            var openedPopup=upwardPopup;var openedScroll=flyoutScroll;
            // The captured popup reference ignores Closed events from a popup that has since been
            // replaced, which would otherwise pull Body away from the newer one. flyoutClosed is
            // stamped only when the left button is down, which is what the 150 ms guard looks for.
            upwardPopup.Closed+=(o,e)=>{if(!ReferenceEquals(openedPopup,upwardPopup))return;flyoutClosed=Mouse.LeftButton==MouseButtonState.Pressed?DateTime.UtcNow:DateTime.MinValue;
                openedScroll.Content=null;
                scroll.Content=Body;};
            flyoutBorder.PreviewKeyDown+=(o,e)=>{if(e.Key==System.Windows.Input.Key.Escape){upwardPopup.IsOpen=false;e.Handled=true;}};
            // FlyoutActive is part of the signature and now lets a folded panel draw its body, so
            // this Render fills the flyout.
            upwardPopup.IsOpen=true;Render();
            flyoutBorder.UpdateLayout();
            flyoutBorder.Focusable=true;
            // Hover openings do not take focus, so whatever the user was typing elsewhere keeps
            // the keyboard.
            if(!hover)flyoutBorder.Focus();
        }
        /// <summary>
        /// A preview-only plan card is closed first. Only when no preview was open does the popup
        /// itself close.
        /// </summary>
        public void CloseFlyout() {if(ClosePlanPreview())return;if(upwardPopup!=null)upwardPopup.IsOpen=false;}
        /// <summary>
        /// Closes the flyout or plan card even while a pin or hover would hold it open.
        /// </summary>
        internal void ForceClose() {planPinned=false;if(!ClosePlanPreview()&&upwardPopup!=null)upwardPopup.IsOpen=false;}
        /// <summary>
        /// Ends the companion role after the plan card has closed: pinning, resizing and the
        /// outside-click polling stop, and the partition draws its own layout again.
        /// </summary>
        internal void Leave() {planPinned=false;planContentsResizing=false;if(outsidePoll!=null)outsidePoll.Stop();renderedSignature=null;Render();}
        /// <summary>
        /// The group name, taken from the key "group:" + name.
        /// </summary>
        public string Group{get{return Key.Substring(6);}}
        /// <summary>
        /// Bounds of the file tiles shown in the panel itself, relative to the window, top to
        /// bottom.
        /// </summary>
        public List<Rect> Items{get{return tiles.Values.Where(t=>t.IsVisible&&t.IsDescendantOf(this))
            .Select(t=>new Rect(t.TransformToAncestor(this).Transform(new Point(0,0)),new Size(t.ActualWidth,t.ActualHeight)))
            .OrderBy(r=>r.Top).ThenBy(r=>r.Left).ToList();}}
        /// <summary>
        /// Folds the partition into a 72 DIP square, or into a title bar with the expanded width.
        /// </summary>
        public void SetCompactTile(bool tile) {
            // When the panel is expanded, Remember runs before the style changes, and again after
            // the new shape is applied.
            CloseFlyout();if(!Place.Folded)Remember();
            // A tile carries no group strip, so the strip is settled for the new style first.
            Place.FoldStyle=tile?"tile":"bar";Place.Folded=true;RefreshGroupHandle(true,true);
            // A tile fold is a 72 by 72 square. A bar keeps its width and is 66 DIP tall plus the
            // cap inset.
            if(tile){Place.FoldW=72;Place.FoldH=72;}else Place.FoldH=66+Place.CapInset;
            ApplyShape();App.RefreshGroupHandles();Remember();Render();App.Save();}
        /// <summary>
        /// A folded partition that has no room to unfold in place opens its contents as a flyout.
        /// </summary>
        public override void ToggleFold() {if(HandleUpwardToggle())return;base.ToggleFold();Render();}
        /// <summary>
        /// Restyles the open popup. The plan card gets a transparent backing and the surface colour
        /// at PlanContentsOpacity. The plain flyout gets a readability backing, sized from its
        /// laid-out size or a guess before layout, and the partition colour at the panel's own
        /// opacity.
        /// </summary>
        public void RefreshFlyoutSurface() {
            if(flyoutBorder!=null){flyoutBorder.BorderBrush=OverviewMaterial.B("BorderBrush");flyoutBorder.BorderThickness=new Thickness(1);
                flyoutBorder.CornerRadius=new CornerRadius(OverviewMaterial.N("CardRadius"));flyoutBorder.Effect=PanelWindow.panelFrameShadow;
                OverviewMaterial.RefreshBackings(flyoutBorder,EffectiveTextBackingOpacity);
                if(planOwner!=null){
                    ProtectText(flyoutBorder);
                    flyoutBacking.Background=Brushes.Transparent;
                    flyoutBorder.Background=new SolidColorBrush(((SolidColorBrush)OverviewMaterial.B("Surface")).Color){
                        Opacity=PlanContentsOpacity};
                }else{
                flyoutBacking.Background=ReadabilitySurfaceFor(flyoutBacking.ActualWidth>0?flyoutBacking.ActualWidth:flyoutBorder.Width-20,
                    flyoutBacking.ActualHeight>0?flyoutBacking.ActualHeight:200);
                flyoutBorder.Background=new SolidColorBrush((Color)ColorConverter.ConvertFromString(Place.Color)){Opacity=planOwner==null?EffectiveOpacity:planOwner.EffectiveOpacity};
                ProtectText(flyoutBorder);}
            }
        }
        public FrameworkElement FlyoutVisual{get{return flyoutBorder;}}
        internal int RealizedFileTileCount{get{return tiles.Count;}}
        internal bool FileListVirtualized{get{return virtualFileList!=null;}}
        /// <summary>
        /// Depth-first search that returns the root itself or the first descendant of type T, or
        /// null.
        /// </summary>
        static T VirtualChild<T>(DependencyObject root) where T : DependencyObject {
            if(root is T)return (T)root;for(int i=0;i<VisualTreeHelper.GetChildrenCount(root);i++) {var answer=VirtualChild<T>(VisualTreeHelper.GetChild(root,i));if(answer!=null)return answer;}return null;}
        /// <summary>
        /// Diagnostic text describing the virtual list: item count, loaded state, heights, scroll
        /// extent, realized tiles and whether the panel found inside virtualizes with a scroll
        /// owner.
        /// </summary>
        internal string VirtualMeasurements{get{
            if(virtualFileList==null)return "no list";
            var host=VirtualChild<VirtualizingStackPanel>(virtualFileList);
            return "items="+virtualFileList.Items.Count+", loaded="+virtualFileList.IsLoaded+", height="+virtualFileList.ActualHeight+
                ", scroll="+(virtualFileScroll==null?"null":virtualFileScroll.ViewportHeight+"/"+virtualFileScroll.ExtentHeight+" content="+virtualFileScroll.CanContentScroll)+
                ", realized="+tiles.Count+", host="+(host==null?"null":host.Children.Count+" children, virtual="+
                VirtualizingPanel.GetIsVirtualizing(virtualFileList)+", owner="+(host.ScrollOwner!=null));}}
        internal string[] RealizedFilePaths{get{return tiles.Keys.ToArray();}}
        /// <summary>
        /// Removes the path only when the stored tile is this exact Border, so a recycled container
        /// that already registered a newer tile for the path is not dropped.
        /// </summary>
        internal void ReleaseFileTile(string path,Border tile){
            Border current;
            if(tiles.TryGetValue(path,out current)&&ReferenceEquals(current,tile))tiles.Remove(path);
        }
        internal void RefreshVirtualAppearance(DependencyObject node) {
            ProtectText(node);PaintSelection();}
        /// <summary>
        /// Groups entries into rows: one per row, or for large icons floor((Width − 42) / 96) per
        /// row, at least 1. Example: width 360 gives 3 columns, and 100 entries make 34 rows, the
        /// last holding one. Each row becomes a FileRowControl inside a recycling, pixel-scrolled
        /// list.
        /// </summary>
        FrameworkElement BuildVirtualFileList(List<Entry> entries,bool detail,bool large,double offset) {
            // VirtualizingStackPanel realizes only viewport rows, so a large
            // partition does not mount every tile at once.
            int columns=large?Math.Max(1,(int)Math.Floor((Width-42)/96)):1;
            virtualRows=new List<FileRow>();
            for(int start=0;start<entries.Count;start+=columns)
                virtualRows.Add(new FileRow{Entries=entries.Skip(start).Take(columns).ToList(),Detail=detail,Large=large});
            var virtualList=new ListBox {ItemsSource=virtualRows,Background=Brushes.Transparent,BorderThickness=new Thickness(0),
                Padding=new Thickness(0),Focusable=false,HorizontalContentAlignment=HorizontalAlignment.Stretch};
            virtualFileList=virtualList;
            var cardFactory=new FrameworkElementFactory(typeof(FileRowControl));
            // Minimum row heights are 104 DIP for large icons, and 32 or 38 for compact or normal
            // density.
            cardFactory.SetValue(MinHeightProperty,large?104.0:(App.CompactDensity?32.0:38.0));
            cardFactory.SetValue(FileRowControl.OwnerProperty,new FileViewOwner{Panel=this});
            // A path-less Binding passes the FileRow item itself into the row control.
            cardFactory.SetBinding(FileRowControl.RowProperty,new Binding());
            virtualList.ItemTemplate=new DataTemplate{VisualTree=cardFactory};
            var virtualPanel=new FrameworkElementFactory(typeof(VirtualizingStackPanel));
            virtualList.ItemsPanel=new ItemsPanelTemplate(virtualPanel);
            ScrollViewer.SetCanContentScroll(virtualList,true);
            VirtualizingPanel.SetIsVirtualizing(virtualList,true);
            VirtualizingPanel.SetVirtualizationMode(virtualList,VirtualizationMode.Recycling);
            VirtualizingPanel.SetScrollUnit(virtualList,ScrollUnit.Pixel);
            // The item container template is reduced to a bare ContentPresenter, which removes the
            // ListBox selection and focus styling; selection is painted on the tiles instead.
            var rowStyle=new Style(typeof(ListBoxItem));
            rowStyle.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(0)));
            // Stretch keeps the file name and status buttons on separate sides;
            // center-aligned containers allowed adjacent virtual rows to collide.
            rowStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty,HorizontalAlignment.Stretch));
            rowStyle.Setters.Add(new Setter(Control.IsTabStopProperty,false));rowStyle.Setters.Add(new Setter(UIElement.FocusableProperty,false));
            var rowPresenter=new FrameworkElementFactory(typeof(ContentPresenter));
            rowPresenter.SetBinding(ContentPresenter.ContentProperty,new Binding("Content") {RelativeSource=new RelativeSource(RelativeSourceMode.TemplatedParent)});
            rowPresenter.SetBinding(ContentPresenter.ContentTemplateProperty,new Binding("ContentTemplate") {RelativeSource=new RelativeSource(RelativeSourceMode.TemplatedParent)});
            rowStyle.Setters.Add(new Setter(Control.TemplateProperty,new ControlTemplate(typeof(ListBoxItem)) {VisualTree=rowPresenter}));
            virtualList.ItemContainerStyle=rowStyle;
            // The list's own ScrollViewer is named so the Loaded handler can fetch it with
            // FindName for offset restore and for ActiveFileScroll.
            var scrollHost=new FrameworkElementFactory(typeof(ScrollViewer),"VirtualScroller");
            scrollHost.SetValue(ScrollViewer.CanContentScrollProperty,true);
            scrollHost.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty,ScrollBarVisibility.Auto);
            scrollHost.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty,ScrollBarVisibility.Disabled);
            scrollHost.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
            virtualList.Template=new ControlTemplate(typeof(ListBox)){VisualTree=scrollHost};
            UpdateVirtualHeight();
            // The handler ignores lists replaced before they loaded. It restores the offset only
            // once the inner ScrollViewer exists, then measures the height again with real sizes.
            var virtualScroll=new RoutedEventHandler((o,e)=>{
                if(virtualFileList!=virtualList)return;
                virtualFileScroll=virtualList.Template.FindName("VirtualScroller",virtualList) as ScrollViewer;
                if(virtualFileScroll!=null)virtualFileScroll.ScrollToVerticalOffset(offset);
                UpdateVirtualHeight();});
            virtualList.Loaded+=virtualScroll;
            // Each rebuild creates a new list, but the SizeChanged handler reads the current
            // field, so it is attached only once.
            if(!virtualHeightHooked){
                virtualHeightHooked=true;
                this.SizeChanged+=(o,e)=>UpdateVirtualHeight();}
            return virtualList;
        }
        /// <summary>
        /// Gives the list a fixed height equal to the viewport minus the other Body children, so
        /// its own ScrollViewer scrolls instead of the outer one and only visible rows are
        /// realized. Before layout it falls back to estimates: for example, a plan card 400 high
        /// with filters shown gives 400 − 160 − 32 = 208.
        /// </summary>
        void UpdateVirtualHeight() {
            if(virtualFileList==null) return;
            var activeScroll=FlyoutActive||PlanContentsOpen?flyoutScroll:scroll;
            double fixedHeight=Body.Children.Cast<FrameworkElement>().Where(e=>e!=virtualFileList).
                Sum(e=>Math.Max(e.ActualHeight,e.DesiredSize.Height)+e.Margin.Top+e.Margin.Bottom);
            var active=activeScroll.ActualHeight;if(active<40)active=PlanContentsOpen&&flyoutBorder!=null?
                Math.Max(40,flyoutBorder.Height-160-
                    (planFilterHost!=null&&planFilterHost.Visibility==Visibility.Visible?32:0)):FlyoutActive?
                flyoutScroll.MaxHeight:Math.Max(50,Height-Place.CapInset-80);
            // The 2 DIP are subtracted after the other children's heights, and the result never
            // goes below 40.
            virtualFileList.Height=Math.Max(40,active-fixedHeight-2);
        }
        /// <summary>
        /// Finds the row containing the path, ignoring case, and asks the list to bring it into
        /// view; paths not in the list are ignored.
        /// </summary>
        internal void ScrollVirtualTo(string path){
            if(virtualFileList==null||virtualRows==null)return;
            var row=virtualRows.FirstOrDefault(r=>r.Entries.Any(e=>string.Equals(e.Path,path,StringComparison.OrdinalIgnoreCase)));
            if(row!=null)virtualFileList.ScrollIntoView(row);
        }
        internal void ScrollVirtualEnd(){if(virtualFileScroll!=null)virtualFileScroll.ScrollToEnd();}
        /// <summary>
        /// Clears the signature and renders, for callers whose changes the signature cannot see.
        /// </summary>
        internal void InvalidateFileList() {renderedSignature=null;Render();}
        /// <summary>
        /// Refreshes the plan card badge and then the header hint, creating the hint on first use.
        /// It is hidden when there is nothing to collect and no check is running. "检查中" replaces a
        /// zero count while a directory check runs, and counts above 99 show as "99+".
        /// </summary>
        internal void UpdateCollectionHint(){UpdatePlanCollectionHint();
            if(collectionHint==null) {
                collectionHint=UI.Button("",()=>App.ConfirmMatchingFiles(Key.Substring(6)));
                collectionHint.FontSize =11;collectionHint.Padding=new Thickness(6,3,6,3);
                collectionHint.Background=Brushes.Transparent;
                collectionHint.Foreground=UI.Accent;
                DockPanel.SetDock(collectionHint, Dock.Right);Header.Children.Insert(0,collectionHint);}
            int count=App.CandidateCount(Key.Substring(6));
            bool checking=App.DirectoryChecking(Key.Substring(6));
            collectionHint.IsEnabled=count>0;
            collectionHint.Content=checking&&count==0?"检查中":(count>99?"99+":count.ToString());
            collectionHint.MinWidth=22;
            collectionHint.Background=new SolidColorBrush(Color.FromArgb(38,61,105,79));
            collectionHint.Visibility=count>0||checking?Visibility.Visible:Visibility.Collapsed;
            collectionHint.ToolTip=checking&&count==0?"后台检查文件夹内容，尚未移动文件":
                count+" 个符合规则的桌面文件 · 点击确认整理"+
                (App.CloudDesktopSkipped?" · 同步程序停止后可移动已本地化资料":"");
            // In in-place mode the tooltip is always replaced, whether or not a check is running.
            if(App.InPlaceMode)collectionHint.ToolTip=count+" 个待分类文件 · 点击加入分区，位置保持不变";
            // Pulses once, from 0.35 to 1 and back over 500 ms, when the count rises and system
            // animations are on. previousCandidates starts at 0, so the first nonzero count also
            // pulses.
            if(count>previousCandidates&&count>0&&previousCandidates>=0&&SystemParameters.ClientAreaAnimation)
                collectionHint.BeginAnimation(UIElement.OpacityProperty,new System.Windows.Media.Animation.DoubleAnimation(0.35,1,TimeSpan.FromMilliseconds(500)){AutoReverse=true,
                    RepeatBehavior=new System.Windows.Media.Animation.RepeatBehavior(1),FillBehavior=System.Windows.Media.Animation.FillBehavior.Stop});
            previousCandidates=count;
        }
        internal int TestCandidateCount{get{return previousCandidates;}}
            internal void ResetSortSnapshot() {renderedSignature=null;}
        /// <summary>
        /// Sorting rules live in FileSortRules and use the panel's Place settings.
        /// </summary>
        internal System.Collections.Generic.List<Entry> SortFiles(System.Collections.Generic.List<Entry> files) {
                return FileSortRules.Sort(App,Place,files);
            }
            /// <summary>
            /// Choosing a mode stores it and tries to save. If saving fails, the old mode and its
            /// checkmark come back and a status message is shown. On success the checkmarks are
            /// synced so only the new mode is checked, and the list redraws.
            /// </summary>
            internal MenuItem BuildFileSortMenu() {var menu=new MenuItem{Header="文件排序"};
            foreach(string mode in new[]{"名称","修改时间","类型","最近使用"}){
                string value=mode;var item=new MenuItem{Header=mode,IsCheckable=true,IsChecked=Place.SortMode==mode};
                item.Click+=(o,e)=>{string old=Place.SortMode;Place.SortMode=value;string saveError;
                    if(!App.TrySaveState(out saveError)){
                        Place.SortMode=old;
                        foreach(var sortItem in menu.Items.OfType<MenuItem>())sortItem.IsChecked=Convert.ToString(sortItem.Header)==old;
                        App.ReportOperationStatus("排序未保存，原规则已保留。");return;}
                    foreach(var sortItem in menu.Items.OfType<MenuItem>())sortItem.IsChecked=Convert.ToString(sortItem.Header)==Place.SortMode;
                    ResetSortSnapshot();Render();};menu.Items.Add(item);}
            return menu;}
            /// <summary>
            /// A stored file is identified by its store id, which is expected to survive renames;
            /// an unstored one by its path.
            /// </summary>
            string FileIdentity(Entry entry) {var asset=App.Store.Find(entry.Path);return asset!=null?asset.Id:entry.Path;}
            /// <summary>
            /// The entry lookup compares paths exactly, case included. Remove returning false means
            /// the id was absent, so it is added instead; either way the list redraws and state is
            /// saved.
            /// </summary>
            void TogglePinnedFile(string path) {
                var entry=App.Entries.FirstOrDefault(v=>v.Path==path);if(entry==null)return;
                string id=FileIdentity(entry);
                if(!Place.PinnedFiles.Remove(id))Place.PinnedFiles.Add(id);
                renderedSignature=null;App.Save();Render();}
            /// <summary>
            /// After collecting, the card's status line shows the app's last feedback, or collapses
            /// when there is none.
            /// </summary>
            void CollectPlanContents() {
                App.ConfirmMatchingFiles(Key.Substring(6));
                if(planCollectionStatus!=null){
                    planCollectionStatus.Text=App.LastCollectionFeedback;
                    planCollectionStatus.Visibility=string.IsNullOrEmpty(App.LastCollectionFeedback)?
                        Visibility.Collapsed:Visibility.Visible;}
            }
            /// <summary>
            /// While the card is open this is the live width; otherwise the stored width, at least
            /// 280.
            /// </summary>
            internal double PlanContentsWidth{get{return PlanContentsOpen&&flyoutBorder!=null?
                    flyoutBorder.Width:Math.Max(280,Place.PlanContentsWidth);}}
            /// <summary>
            /// The panel's own opacity, unless the card is owned by a TasksPanel and the
            /// global-opacity setting is on, in which case the owner's opacity is used.
            /// </summary>
            internal double PlanContentsOpacity{get{return planOwner==null||!Place.UseGlobalOpacity?
                    EffectiveOpacity:planOwner.EffectiveOpacity;}}
            /// <summary>
            /// The card counts as open while its popup shows, and also during preview-only mode
            /// when no popup is open.
            /// </summary>
            internal bool PlanContentsOpen{get{return planOwner!=null&&(FlyoutActive||planPreviewOnly);}}
            internal bool PlanContentsPinned{get{return PlanContentsOpen&&planPinned;}}
            internal void SetPlanContentsPinned(bool value) {planPinned=value;
                if(planPinControl!=null)planPinControl.Background=value?OverviewVisual.BlueSurface:Brushes.Transparent;}
            /// <summary>
            /// Only a preview-only card is closed here. Body returns to the panel, the owner is
            /// cleared, and the callback is taken out of the field before it runs, so it is invoked
            /// at most once.
            /// </summary>
            internal bool ClosePlanPreview() {if(!planPreviewOnly)return false;
                planPreviewOnly=false;flyoutScroll.Content=null;scroll.Content=Body;
                planOwner=null;planAnchor=null;
                var closed=planClosed;planClosed=null;if(closed!=null)closed();
                return true;}
        /// <summary>
        /// Uses the desktop pointer when the app can read it; otherwise falls back to WPF's own
        /// mouse-over state on the border.
        /// </summary>
        bool FlyoutPointerInside() {
            Point absolute;
            if(!App.TryReadDesktopPointer(out absolute)) return flyoutBorder!=null&&
                flyoutBorder.IsMouseOver;
            return App.PointerHits(flyoutBorder,absolute);
        }
        /// <summary>
        /// Like HoverInteractionHeld, but for the plan card; it also counts the pointer being
        /// inside the card.
        /// </summary>
        internal bool PlanContentsHeld{get{ return PlanContentsOpen&&(App.FileDragActive||nativeFileMenuOpen
                    ||planPinned||planContentsResizing||FlyoutPointerInside()||HoverInteractionHeld
                    ||(planMenu!=null&&planMenu.IsOpen)||OverviewVisual.MenuOpen(flyoutBorder));}}
            /// <summary>
            /// Closes any earlier popup, resets card state, then builds the header, footer, search,
            /// filter and scroll parts. Body moves into the new popup, which is placed beside the
            /// owner. Preview-only mode lays everything out without showing a popup. Otherwise the
            /// outside-click poll starts, Render runs while planPreviewOnly is temporarily set, the
            /// popup opens and a short fade-and-slide plays.
            /// </summary>
            internal void OpenPlanContents(TasksPanel owner,FrameworkElement anchor,Action closed,bool previewOnly=false) {
                var phase=PlanOpenProbe==null?null:Stopwatch.StartNew();
                Action<string> mark=label=>{if(phase!=null)PlanOpenProbe(label,phase.Elapsed.TotalMilliseconds);};
                CloseFlyout();
                planOwner=owner;planAnchor=anchor;planClosed=closed;planPinned=false;
                planPreviewOnly=previewOnly;planBoundsReady=false;planBoundsManuallySized=false;planContentsResizing=false;
                renderedSignature=null;
                var layout=new DockPanel();
                var header=new DockPanel{Height=32,Margin=new Thickness(0,0,0,6)};
                var close=UI.Button("≪",()=>CloseFlyout());close.Padding=new Thickness(4,2,4,2);
                close.Background=Brushes.Transparent;DockPanel.SetDock(close,Dock.Right);close.Visibility=Visibility.Collapsed;
                var pin=planPinControl=UI.Button("保持展开",()=>SetPlanContentsPinned(!planPinned));
                pin.Name="PartitionPin";
                var pinIcon=OverviewVisual.Icon("pin",17);pinIcon.Margin=new Thickness(0);pin.Content=pinIcon;
                OverviewMaterial.Button(pin);pin.Margin=new Thickness(0);pin.ToolTip="保持展开";
                pin.Width=24;pin.Padding=new Thickness(2);pin.Background=Brushes.Transparent;
                DockPanel.SetDock(pin,Dock.Right);
                header.Children.Add(pin);
                Button more=null;
                more=UI.Button("⋯",()=>PlanFilesMenu(more));
                more.Background=Brushes.Transparent;more.Padding=new Thickness(2);
                more.Width=23;DockPanel.SetDock(more,Dock.Right);more.Visibility=Visibility.Collapsed;
                header.Children.Add(more);
                header.ContextMenu=BuildFocusedSectionMenu();
                header.ContextMenuOpening+=(o,e)=>header.ContextMenu=BuildFocusedSectionMenu();
                var title=OverviewVisual.Label("folder",App.GroupName(Key.Substring(6)),16);
                // The cast takes the label's second child as its text block.
                var titleText=(TextBlock)title.Children[1];
                titleText.TextTrimming=TextTrimming.CharacterEllipsis;
                    titleText.TextWrapping=TextWrapping.NoWrap;titleText.MaxWidth=160;
                        titleText.ToolTip=App.GroupName(Key.Substring(6));
                header.Children.Add(title);
                DockPanel.SetDock(header,Dock.Top);layout.Children.Add(header);
                var collect=planCollectButton=UI.Button("",CollectPlanContents);
                collect.Name="PartitionCollectFooter";
                var collectLabel=OverviewVisual.Label("bolt","收纳这个分区",12);
                planCollectionCount=new TextBlock{Name="PartitionCollectCount",FontSize=11,Foreground=OverviewMaterial.B("Ink"),
                    FontWeight=FontWeights.SemiBold,VerticalAlignment=VerticalAlignment.Center};
                planCollectionBadge=new Border{Name="PartitionCollectBadge",CornerRadius=new CornerRadius(10),
                    Background=OverviewMaterial.B("CandidateSurface"),Padding=new Thickness(7,2,7,2),Margin=new Thickness(8,0,0,0),
                    VerticalAlignment=VerticalAlignment.Center,Child=planCollectionCount};
                collectLabel.Children.Add(planCollectionBadge);collect.Content=collectLabel;
                OverviewMaterial.Button(collect);collect.Height=36;collect.Margin=new Thickness(0,6,0,0);
                collect.Background=OverviewMaterial.B("ControlSurface");
                DockPanel.SetDock(collect,Dock.Bottom);layout.Children.Add(collect);
                planCollectionStatus=UI.Text("",11);planCollectionStatus.Name="PlanCollectionStatus";
                planCollectionStatus.Visibility=Visibility.Collapsed;
                DockPanel.SetDock(planCollectionStatus,Dock.Bottom);layout.Children.Add(planCollectionStatus);
                planSearchHost=new Border{Margin=new Thickness(0,0,0,6)};
                DockPanel.SetDock(planSearchHost,Dock.Top);layout.Children.Add(planSearchHost);
                planFilterHost=new WrapPanel{Margin=new Thickness(0,0,0,6),Visibility=Key=="group:工作文档"?
                    Visibility.Visible:Visibility.Collapsed};
                DockPanel.SetDock(planFilterHost,Dock.Top);layout.Children.Add(planFilterHost);
                flyoutScroll=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,
                    Style=OverviewMaterial.ScrollStyle};layout.Children.Add(flyoutScroll);
                var solid=new Grid();
                flyoutBacking=new Border{CornerRadius=new CornerRadius(8),IsHitTestVisible=false,Margin=new Thickness(4),
                    Background=Brushes.Transparent};
                solid.Children.Add(flyoutBacking);
                solid.Children.Add(layout);
                flyoutBorder=new Border{Width=Math.Max(280,Place.PlanContentsWidth),
                    Height=Math.Max(280,Place.PlanContentsHeight),
                    CornerRadius=new CornerRadius(12),BorderThickness=new Thickness(1),
                    BorderBrush=OverviewMaterial.B("BorderBrush"),Padding=new Thickness(10),Child=solid,Focusable=true};
                AddPlanResizeHandles(solid);
                // The native backdrop is applied once the border is loaded, and its result is kept
                // in BackdropStatus.
                flyoutBorder.Loaded+=(o,e)=>BackdropStatus=OverviewMaterial.ApplyNative(flyoutBorder,App.IsIsolated);
                flyoutBorder.MouseEnter+=(o,e)=>owner.CompanionPointerEntered();
                flyoutBorder.MouseLeave+=(o,e)=>owner.CompanionPointerLeft();
                // Escape closes the overlay
                flyoutBorder.PreviewKeyDown+=(o,e)=>{if(e.Key==System.Windows.Input.Key.Escape){CloseFlyout();e.Handled=true;}};
                flyoutBorder.AllowDrop=true;
                flyoutBorder.DragOver+=(o,e)=>{e.Effects=FileDropEffect(e);
                    if(e.Effects!=DragDropEffects.None){owner.CompanionPointerEntered();ShowPartitionDropHint();}e.Handled=true;};
                // DragLeave also fires when the pointer moves onto a child element, so the hint is
                // cleared only when the pointer is really outside the border.
                flyoutBorder.DragLeave+=(o,e)=>{var p=e.GetPosition(flyoutBorder);
                    if(p.X<0||p.Y<0||p.X>flyoutBorder.ActualWidth||p.Y>flyoutBorder.ActualHeight)ClearPartitionDropHint();};
                flyoutBorder.Drop+=(o,e)=>{ClearPartitionDropHint();
                    var paths=e.Data.GetData(DataFormats.FileDrop)as string[];if(paths!=null&&FileDropEffect(e)!=DragDropEffects.None){
                        App.DropIntoPartition(paths,Key.Substring(6));planCollectionStatus.Text=App.LastPartitionDropStatus;
                        planCollectionStatus.Visibility=Visibility.Visible;e.Effects=FileDropEffect(e);}e.Handled=true;};
                flyoutBorder.KeyDown+=(o,e)=>HandleFileKey(e);
                // The card is never light-dismissed by WPF. It closes through Escape, the close
                // button, the foreground check or the outside-press poll.
                upwardPopup=new Popup{PlacementTarget=owner,Placement=PlacementMode.Custom,AllowsTransparency=true,
                    StaysOpen=true,Child=flyoutBorder};
                // Custom placement puts the card at planContentsBounds, whose top-left is relative
                // to the owner window's top-left.
                upwardPopup.CustomPopupPlacementCallback=(popupSize,targetSize,offset)=>{EnsurePlanBounds();
                    return new[]{new CustomPopupPlacement(planContentsBounds.TopLeft,PopupPrimaryAxis.Horizontal)};};
                scroll.Content=null;
                flyoutScroll.Content=Body;
                var openedPopup=upwardPopup;
                var openedScroll=flyoutScroll;
                // Like the flyout's handler, it acts only for the popup it belongs to. It stops
                // polling, returns Body, clears the owner and invokes the callback once.
                upwardPopup.Closed+=(o,e)=>{if(!ReferenceEquals(openedPopup,upwardPopup))return;
                    openedScroll.Content=null;
                    if(outsidePoll!=null)outsidePoll.Stop();
                    scroll.Content=Body;
                    planOwner=null;planAnchor=null;
                    var closedCallback=planClosed;planClosed=null;
                    if(closedCallback!=null)closedCallback();};
                // In preview mode the panel is marked unfolded and laid out inside the card's tree
                // without opening a popup.
                if(previewOnly){
                    Place.Folded=false;Render();RepositionPlanContents();
                    flyoutScroll.MaxHeight=double.PositiveInfinity;RefreshFlyoutSurface();return;}
                mark("chrome");
                    RegisterOutsideSectionClick();
                    upwardPopup.Opened+=(o,e)=>SetPlanPopupLayer();
                // planPreviewOnly is forced true during this first Render, which makes
                // PlanContentsOpen true before the popup exists, so the compact card layout is
                // used. The finally block clears it.
                planPreviewOnly=true;
                try{Render();mark("body");RepositionPlanContents();RefreshFlyoutSurface();mark("appearance");
                    // Measuring and arranging before IsOpen means the card's first frame already
                    // has its final layout.
                    flyoutBorder.Measure(new Size(flyoutBorder.Width,flyoutBorder.Height));
                    flyoutBorder.Arrange(new Rect(0,0,flyoutBorder.Width,flyoutBorder.Height));
                }finally{planPreviewOnly=false;}
                mark("measure");upwardPopup.IsOpen=true;mark("shown");
                // The entrance animation is skipped during a file drag or a hover-owned open, and
                // when system animations are off.
                if(SystemParameters.ClientAreaAnimation&&!App.FileDragActive&&!App.HoverOwnsPartition(this)){
                    flyoutBorder.BeginAnimation(UIElement.OpacityProperty,new System.Windows.Media.Animation.DoubleAnimation(
                        0.30,1,TimeSpan.FromMilliseconds(160)){
                        FillBehavior=System.Windows.Media.Animation.FillBehavior.Stop});
                    var slide=new System.Windows.Media.TranslateTransform();
                    flyoutBorder.RenderTransform=slide;
                    slide.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,
                        new System.Windows.Media.Animation.DoubleAnimation(12,0,TimeSpan.FromMilliseconds(160)){
                            FillBehavior=System.Windows.Media.Animation.FillBehavior.Stop});}
            }
            internal Rect PlanContentsBounds{get{EnsurePlanBounds();return planContentsBounds;}}
            /// <summary>
            /// Computes the card bounds once per open, relative to the owner. It sits left of the
            /// owner, and its bottom aligns 12 DIP above the owner's bottom, clamped into the work
            /// area. Example: owner top 100, height 600, card height 400, work area 0 to 1040 gives
            /// y = min(188, 540) = 188.
            /// </summary>
            void EnsurePlanBounds() {
                if(planBoundsReady||planOwner==null)return;var work=App.PanelArea(planOwner);
                double w=flyoutBorder.Width,h=flyoutBorder.Height;
                double x=12-planOwner.CompanionLeftExtent(this,w);
                double y=Math.Max(work.Top-planOwner.Top,Math.Min(planOwner.Height-12-h,work.Bottom-planOwner.Top-h));
                x=Math.Max(work.Left-planOwner.Left,Math.Min(x,work.Right-planOwner.Left-w));
                planContentsBounds=new Rect(x,y,w,h);planBoundsReady=true;}
            /// <summary>
            /// Refreshes size limits and background. Unless the user has resized the card or is
            /// resizing it now, the card moves horizontally to sit beside the owner again; the
            /// vertical position is kept.
            /// </summary>
            internal void RepositionPlanContents() {
                if(!PlanContentsOpen)return;
                var work=App.PanelArea(planOwner);
                flyoutBorder.MaxHeight=Math.Max(280,work.Height-24);
                // Maximum width is the room between the work area's left edge and the owner,
                // capped at 640 and never below 280.
                flyoutBorder.MaxWidth=Math.Max(280,Math.Min(640,planOwner.Left+12-work.Left-planOwner.CompanionLeftExtent(this,0)));
                flyoutScroll.MaxHeight=double.PositiveInfinity;
                flyoutBorder.Background=new SolidColorBrush(((SolidColorBrush)OverviewMaterial.B("Surface")).Color){
                    Opacity=PlanContentsOpacity};
                EnsurePlanBounds();
                if(!planContentsResizing&&!planBoundsManuallySized){
                    double x=12-planOwner.CompanionLeftExtent(this,planContentsBounds.Width);
                    x=Math.Max(work.Left-planOwner.Left,Math.Min(x,work.Right-planOwner.Left-planContentsBounds.Width));
                    planContentsBounds=new Rect(x,planContentsBounds.Y,
                        planContentsBounds.Width,planContentsBounds.Height);}
                PositionPlanContents();
            }
            /// <summary>
            /// WPF popups are created as topmost windows; this puts the card's window back among
            /// ordinary windows.
            /// </summary>
            void SetPlanPopupLayer() {
                if(!upwardPopup.IsOpen)return;
                var planHwnd=PresentationSource.FromVisual(flyoutBorder)as HwndSource;
                // Not topmost; no size, no move, no activation.
                if(planHwnd!=null)Native.SetWindowPos(planHwnd.Handle,
                    new IntPtr(-2),0,0,0,0,19u);}
            /// <summary>
            /// Sets the popup offsets. Outside isolated mode, and while open, it also moves the
            /// popup window to the owner's screen point for the bounds, rounded to whole pixels,
            /// and then resets the layer.
            /// </summary>
            void PositionPlanContents() {
                upwardPopup.HorizontalOffset=planContentsBounds.X;
                upwardPopup.VerticalOffset=planContentsBounds.Y;
                if((App.IsIsolated&&!NativeOutsideMonitorForTest)||!upwardPopup.IsOpen)return;
                        var hostWindow=PresentationSource.FromVisual(flyoutBorder)as HwndSource;
                if(hostWindow==null)return;
                Point screen=planOwner.PointToScreen(planContentsBounds.TopLeft);
                // No size, no z-order change, no activation.
                Native.SetWindowPos(hostWindow.Handle,IntPtr.Zero,
                    (int)Math.Round(screen.X),
                    (int)Math.Round(screen.Y),0,0,21u);
                SetPlanPopupLayer();
            }
            /// <summary>
            /// Snapshots the bounds as the resize origin and stops the entrance animation and
            /// slide. Otherwise a resize started mid-animation would keep a partial opacity or
            /// offset.
            /// </summary>
            internal void BeginPlanContentsResize() {if(!PlanContentsOpen)return;EnsurePlanBounds();
                planContentsResizing=true;planResizeOrigin=planContentsBounds;
                flyoutBorder.BeginAnimation(UIElement.OpacityProperty,null);
                flyoutBorder.Opacity=1;
                flyoutBorder.RenderTransform=System.Windows.Media.Transform.Identity;
                planOwner.CompanionPointerEntered();}
            /// <summary>
            /// Computes size from the origin plus the pointer delta, never from the previous step.
            /// Width stays between 280 and the room allowed (at most 640); height between 280 and
            /// the allowed room. Example: edge "L", origin x −300, width 300, dx −50 gives width
            /// 350 and x −350, so the right edge stays put. Ignored while the layout is locked.
            /// </summary>
            internal void ResizePlanContentsFromOrigin(string edge,double dx,double dy) {
                if(!PlanContentsOpen||App.State.Locked)return;
                if(!planContentsResizing)BeginPlanContentsResize();
                var origin=planResizeOrigin;var work=App.PanelArea(planOwner);
                double w=origin.Width;
                double h=origin.Height;
                if(edge.Contains("L")||edge.Contains("R"))w+=edge.Contains("L")?-dx:dx;
                if(edge.Contains("T")||edge.Contains("B"))h+=edge.Contains("T")?-dy:dy;
                double leftLimit=edge.Contains("L")?origin.Right-(work.Left-planOwner.Left):
                    Math.Min(flyoutBorder.MaxWidth,12-planOwner.CompanionLeftExtent(this,0)-origin.Left);
                double topLimit=edge.Contains("T")?origin.Bottom-(work.Top-planOwner.Top):work.Bottom-planOwner.Top-origin.Top;
                w=Math.Max(280,Math.Min(Math.Max(280,Math.Min(640,leftLimit)),w));
                h=Math.Max(280,Math.Min(Math.Max(280,Math.Min(flyoutBorder.MaxHeight,topLimit)),h));
                double x=edge.Contains("L")?origin.Right-w:origin.Left;
                double y=edge.Contains("T")?origin.Bottom-h:origin.Top;
                planBoundsManuallySized=true;
                planContentsBounds=new Rect(x,y,w,h);flyoutBorder.Width=w;
                // The new size is written to Place at once, but App.Save runs only when the resize
                // ends.
                flyoutBorder.Height=h;Place.PlanContentsWidth=w;Place.PlanContentsHeight=h;
                PositionPlanContents();}
            /// <summary>
            /// Ends a resize once. Passing save as false keeps the new size in memory without
            /// saving it.
            /// </summary>
            internal void EndPlanContentsResize(bool save=true) {
                if(!planContentsResizing)return;planContentsResizing=false;
                if(save)App.Save();}
            // Resize continuously recomputes from one origin, so a slow drag cannot
            // accumulate partial steps or exceed min/max bounds.
            internal void ResizePlanContents(string edge,double dx,double dy) {BeginPlanContentsResize();
                // A one-shot resize, used outside thumb drags, which stores the size but does not
                // save it.
                ResizePlanContentsFromOrigin(edge,dx,dy);EndPlanContentsResize(false);}
            /// <summary>
            /// Converts the pointer to screen coordinates and then from device pixels to DIPs.
            /// Deltas therefore stay steady while the border moves and match the DIP sizes used for
            /// the card.
            /// </summary>
            Point PlanPointerPosition() {
                var p=flyoutBorder.PointToScreen(Mouse.GetPosition(flyoutBorder));
                var source=PresentationSource.FromVisual(flyoutBorder);
                return source==null||source.CompositionTarget==null?p:source.CompositionTarget.TransformFromDevice.Transform(p);}
            /// <summary>
            /// Adds eight invisible thumbs, one per side and corner. Sides are 8 DIP thick and
            /// corners 12 square, and a −10 margin extends them past the card edge.
            /// </summary>
            void AddPlanResizeHandles(Grid layers) {
                foreach(string edge in new[]{"L","R","T","B","LT","RT","LB","RB"}) {
                    string direction=edge;bool corner=edge.Length==2;
                    var thumb=new Thumb{Name="PartitionResize"+edge,Background=Brushes.Transparent,
                        HorizontalAlignment=edge.Contains("L")?HorizontalAlignment.Left:
                            (edge.Contains("R")?HorizontalAlignment.Right:HorizontalAlignment.Stretch),
                        VerticalAlignment=edge.Contains("T")?VerticalAlignment.Top:
                            (edge.Contains("B")?VerticalAlignment.Bottom:VerticalAlignment.Stretch),
                        Width=edge.Contains("L")||edge.Contains("R")?(corner?12:8):double.NaN,
                        Height=edge.Contains("T")||edge.Contains("B")?(corner?12:8):double.NaN,
                        Margin=new Thickness(-10),Cursor=corner?(edge=="LT"||edge=="RB"?
                            Cursors.SizeNWSE:Cursors.SizeNESW):(edge=="L"||edge=="R"?Cursors.SizeWE:Cursors.SizeNS),
                        ToolTip="拖动边缘调整分区大小"};
                    var visual=new FrameworkElementFactory(typeof(Border));
                    visual.SetValue(Border.BackgroundProperty,Brushes.Transparent);
                    thumb.Template=new ControlTemplate(typeof(Thumb)){VisualTree=visual};
                    // The thumb's own deltas are not used. Each DragDelta measures from the
                    // pointer position captured at DragStarted, which matches the origin-based
                    // resize.
                    thumb.DragStarted+=(o,e)=>{BeginPlanContentsResize();planResizePointer=PlanPointerPosition();};
                    thumb.DragDelta+=(o,e)=>{var now=PlanPointerPosition();
                        ResizePlanContentsFromOrigin(direction,now.X-planResizePointer.X,now.Y-planResizePointer.Y);};
                    thumb.DragCompleted+=(o,e)=>EndPlanContentsResize();
                    layers.Children.Add(thumb);
                }
            }
            /// <summary>
            /// Does nothing until a plan card has built its collect button. The accessible name
            /// repeats the count for screen readers.
            /// </summary>
            internal void UpdatePlanCollectionHint() {
                if(planCollectButton==null)return;
                int count=App.CandidateCount(Key.Substring(6));
                planCollectionCount.Text=count+" 项";
                planCollectionBadge.Visibility=count>0?Visibility.Visible:Visibility.Collapsed;
                planCollectButton.ToolTip=count>0?count+" 项待收纳":"收纳这个分区";
                AutomationProperties.SetName(planCollectButton,count>0?"收纳这个分区，"+
                    count+" 项待收纳":"收纳这个分区");}
            /// <summary>
            /// The flag is set before opening, so the tile's right-click handlers let this WPF menu
            /// through. Removing the Closed handler before adding it keeps reopened menus from
            /// collecting duplicate handlers. planMenu is set so the outside-press poll holds the
            /// card open.
            /// </summary>
            void ShowFileManagement(Border tile) {
                var menu=tile.ContextMenu;fileManagementMenuOpen=true;currentFileManagementMenu=menu;
                menu.Closed-=FileManagementClosed;menu.Closed+=FileManagementClosed;
                menu.PlacementTarget=tile;planMenu=menu;menu.IsOpen=true;}
            /// <summary>
            /// Only the menu currently recorded clears the flag, so a late Closed event from an
            /// older menu does not reset it.
            /// </summary>
            void FileManagementClosed(object sender,RoutedEventArgs e) {
                if(ReferenceEquals(sender,currentFileManagementMenu)) {
                    fileManagementMenuOpen=false;currentFileManagementMenu=null;}}
            /// <summary>
            /// Starts from the section menu. The view submenu is added only when no card is open,
            /// since the card always uses compact rows. For the "工作文档" group a type filter submenu
            /// is inserted at the top.
            /// </summary>
            void PlanFilesMenu(FrameworkElement anchor) {
                planMenu=BuildSectionMenu();
                var viewItem=new MenuItem{Header="显示方式"};
                foreach(string mode in new[]{"small","large","details"}){string value=mode;
                    var item=new MenuItem{Header=mode=="small"?"紧凑列表":mode=="large"?"大图标":"详细列表",
                        IsCheckable=true,IsChecked=Place.View==mode};
                    item.Click+=(o,e)=>{Place.View=value;App.Save();Render();};viewItem.Items.Add(item);}
                if(!PlanContentsOpen)planMenu.Items.Insert(0,viewItem);
                if(Key=="group:工作文档") {var filters=new MenuItem{Header="文件类型"};
                    foreach(string kind in new[]{"全部","PDF","Excel","PPT","Word","文本"}) {
                        string value=kind;var item=new MenuItem{Header=value,IsCheckable=true,
                            IsChecked=Place.DocumentFilter==kind};
                        item.Click+=(o,e)=>SelectDocumentFilter(value);filters.Items.Add(item);}
                    planMenu.Items.Insert(0,filters);}
                planMenu.PlacementTarget=anchor;planMenu.IsOpen=true;}
            /// <summary>
            /// Builds the card body. The search bar and sort button are created once per card
            /// (OpenPlanContents makes a new host each time), while the sort label and filter chips
            /// are refreshed on every render. More than 12 items use the virtual list; fewer get
            /// plain compact rows.
            /// </summary>
            void RenderPlanFileBody(System.Collections.Generic.List<Entry> items,double offset) {
                if(localSearchBox==null){localSearchBox=UI.Input("");
                    localSearchBox.TextChanged+=(o,e)=>{localFileSearch=localSearchBox.Text;Render();};
                    localSearchBox.PreviewKeyDown+=(o,e)=>{if(e.Key==System.Windows.Input.Key.Escape&&localSearchBox.Text.Length>0)
                        {localSearchBox.Clear();e.Handled=true;}};}
                if(planSearchHost.Child==null) {
                    if(localSearchBox.Parent is Panel)((Panel)localSearchBox.Parent).Children.Remove(localSearchBox);
                    OverviewMaterial.Input(localSearchBox);localSearchBox.FontSize=13;
                    localSearchBox.Foreground=OverviewMaterial.B("Ink");localSearchBox.Padding=new Thickness(0,3,0,3);
                    localSearchBox.BorderThickness=new Thickness(0);localSearchBox.Background=Brushes.Transparent;
                    localSearchBox.ToolTip="搜索资料";localSearchBox.Height=30;
                    var searchParts=new Grid{Margin=new Thickness(0)};
                    searchParts.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(26)});
                    searchParts.ColumnDefinitions.Add(new ColumnDefinition());
                    searchParts.Children.Add(OverviewVisual.Icon("search",16));
                    Grid.SetColumn(localSearchBox,1);searchParts.Children.Add(localSearchBox);
                    planSearchPlaceholder=new TextBlock{Text="搜索资料",FontSize=13,
                        Foreground=new SolidColorBrush(Color.FromRgb(124,128,145)),VerticalAlignment=VerticalAlignment.Center,
                        IsHitTestVisible=false,Visibility=localSearchBox.Text.Length==0?
                            Visibility.Visible:Visibility.Collapsed};
                    Grid.SetColumn(planSearchPlaceholder,1);searchParts.Children.Add(planSearchPlaceholder);
                    var searchBar=new Grid();searchBar.ColumnDefinitions.Add(new ColumnDefinition());
                    searchBar.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
                    searchBar.Children.Add(OverviewMaterial.Surface(searchParts,OverviewMaterial.B("ControlSurface"),new Thickness(8,0,8,0),9));
                    planSortControl=UI.Button("",()=>{
                        var sortMenu=new ContextMenu();var sort=BuildFileSortMenu();
                        // Items are copied to a list and removed from the submenu before being
                        // added, because a menu item can have only one parent and the collection
                        // cannot change while it is being enumerated.
                        foreach(object item in sort.Items.Cast<object>().ToList()){sort.Items.Remove(item);sortMenu.Items.Add(item);}
                        planMenu=sortMenu;sortMenu.PlacementTarget=planSortControl;sortMenu.IsOpen=true;});
                    planSortControl.Name="PartitionSort";
                    planSortControl.FontSize=11;planSortControl.Padding=new Thickness(4);
                    planSortControl.Margin=new Thickness(5,0,0,0);planSortControl.Background=Brushes.Transparent;
                    planSortControl.BorderThickness=new Thickness(0);Grid.SetColumn(planSortControl,1);searchBar.Children.Add(planSortControl);
                    planSearchHost.Child=searchBar;
                }
                planSearchPlaceholder.Visibility=localSearchBox.Text.Length==0?
                    Visibility.Visible:Visibility.Collapsed;
                var sortContent=new StackPanel{Orientation=Orientation.Horizontal};
                sortContent.Children.Add(new TextBlock{Text=Place.SortMode,FontSize=11,
                    Foreground=OverviewMaterial.B("Muted"),VerticalAlignment=VerticalAlignment.Center});
                var sortChevron=OverviewVisual.Icon("down",12);
                sortContent.Children.Add(sortChevron);planSortControl.Content=sortContent;
                AutomationProperties.SetName(planSortControl,"文件排序："+Place.SortMode);
                UpdatePlanCollectionHint();
                if(planFilterHost!=null&&Key=="group:工作文档") {planFilterHost.Children.Clear();
                    foreach(string kind in new[]{"全部","PDF","Excel","PPT","Word","文本"}) {
                        string value=kind;var chip=UI.Button(kind,()=>SelectDocumentFilter(value));
                        chip.Name="DocumentFilter"+kind;
                        chip.FontSize=11;chip.Padding=new Thickness(6,3,6,3);chip.Margin=new Thickness(0,0,2,0);
                        OverviewMaterial.Button(chip);
                        chip.Background=Place.DocumentFilter==kind?OverviewMaterial.B("SelectedSurface"):Brushes.Transparent;
                        planFilterHost.Children.Add(chip);}}
                // The partition card always lists its files as compact rows.
                bool detail = false, large=false;
                // The empty message depends only on the local search text; the global search does
                // not apply in the card.
                if(items.Count==0){Body.Children.Add(new TextBlock{Text=localFileSearch.Length>0?
                        "没有匹配的资料":"拖入文件，放到这个分区",FontSize=13,
                        Foreground=OverviewVisual.Navy,Margin=new Thickness(5,16,5,16)});return;}
                if(items.Count>12)Body.Children.Add(BuildVirtualFileList(items,detail,large,offset));
                else {
                    var panel=large ? (Panel)new WrapPanel():new StackPanel();
                    foreach(var item in items)panel.Children.Add(BuildFileTile(item,Key.Substring(6),detail,large));
                    Body.Children.Add(panel);}
                PaintSelection();flyoutScroll.ScrollToVerticalOffset(offset);
            }
            /// <summary>
            /// Depth-first search for the first Image under the tile, used to reuse the tile's
            /// original icon element.
            /// </summary>
            static Image FindPlanFileImage(DependencyObject node) {
                if(node is Image)return (Image)node;
                if(node==null)return null;
                for(int i=0;i<VisualTreeHelper.GetChildrenCount(node);i++) {
                    var image=FindPlanFileImage(VisualTreeHelper.GetChild(node,i));if(image!=null)return image;}
                return null;}
            /// <summary>
            /// Restyles a compact tile into a three-column row: icon, name and a hidden "more"
            /// button. The Image already bound by BindNativeIcon is moved rather than replaced, so
            /// its pending icon still arrives. A blurred backing named "FileSelectionBacking" is
            /// what PaintSelection looks for.
            /// </summary>
            void ConfigurePlanFileTile(Border tile,Entry item,bool detail,bool large) {
                if(large||detail)return;
                var matrix=new Grid{Height=App.CompactDensity?32:38};
                matrix.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(26)});
                matrix.ColumnDefinitions.Add(new ColumnDefinition());
                matrix.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(24)});
                var icon=FindPlanFileImage(tile.Child)??new Image();
                icon.Name="NativeFileIcon";icon.Width=19;icon.Height=21;
                icon.Margin=new Thickness(0);
                icon.VerticalAlignment=VerticalAlignment.Center;icon.HorizontalAlignment=HorizontalAlignment.Left;
                // The image must leave its old panel before joining the new grid, since an element
                // can have only one parent.
                if(icon.Parent is Panel)((Panel)icon.Parent).Children.Remove(icon);
                matrix.Children.Add(icon);
                var text=new TextBlock{Text=item.DisplayName,FontSize=13,Foreground=OverviewVisual.Navy,
                    VerticalAlignment=VerticalAlignment.Center,TextTrimming=TextTrimming.CharacterEllipsis,
                    ToolTip=item.Path};Grid.SetColumn(text,1);matrix.Children.Add(text);
                var more=UI.Button("",()=>ShowFileManagement(tile));
                var dots=new Canvas{Width=18,Height=18};
                for(int i=0;i<3;i++){var dot=new System.Windows.Shapes.Ellipse{Width=2,Height=2,Fill=OverviewMaterial.B("Ink")};Canvas.SetLeft(dot,2+i*6);
                    Canvas.SetTop(dot,8);dots.Children.Add(dot);}more.Content=dots;
                more.Name="FileManagement";AutomationProperties.SetName(more,"由我文件管理");
                more.Width=24;more.Height=28;
                tile.MouseEnter+=(o,e)=>more.Visibility=Visibility.Visible;
                // The button hides on leave only when it does not hold keyboard focus, so keyboard
                // users can still reach it.
                tile.MouseLeave+=(o,e)=>{if(!more.IsKeyboardFocusWithin)more.Visibility=Visibility.Hidden;};
                more.GotKeyboardFocus+=(o,e)=>more.Visibility=Visibility.Visible;
                more.LostKeyboardFocus+=(o,e)=>{if(!tile.IsMouseOver)more.Visibility=Visibility.Hidden;};
                more.FontSize=16;more.Background=Brushes.Transparent;more.Padding=new Thickness(0);
                more.Margin=new Thickness(0);more.ToolTip="由我文件管理";
                Grid.SetColumn(more,2);more.Visibility=Visibility.Hidden;matrix.Children.Add(more);
                var hotspot=new Grid();
                hotspot.Children.Add(new Border{Name="FileSelectionBacking",Background=Brushes.Transparent,
                    CornerRadius=new CornerRadius(7),Margin=new Thickness(4,4,4,4),IsHitTestVisible=false,
                    Effect=new System.Windows.Media.Effects.BlurEffect{Radius=8}});hotspot.Children.Add(matrix);
                tile.Child=hotspot;tile.Padding=new Thickness(5,0,3,0);tile.Margin=new Thickness(0);
                tile.CornerRadius=new CornerRadius(7);
            }
            /// <summary>
            /// Builds the common card menu plus the hover option. When this group holds files whose
            /// drop failed, a retry entry with their count goes to the top, using a copy of the
            /// failed paths.
            /// </summary>
            internal ContextMenu BuildFocusedSectionMenu() {
                var menu=BuildCommonCardMenu();
                menu.Items.Add(App.CreatePartitionHoverMenuItem());
                if(App.FailedPartitionGroup==Key.Substring(6)&&App.FailedPartitionPaths.Length>0) {
                    var retry=new MenuItem{Header="重试放入失败的文件（"+App.FailedPartitionPaths.Length+"）"};
                    retry.Click+=(o,e)=>App.DropIntoPartition(App.FailedPartitionPaths.ToArray(),App.FailedPartitionGroup);
                    menu.Items.Insert(0,retry);}
                return menu;}
            /// <summary>
            /// Starts an 80 ms timer that closes the card on a new left-button press outside it or
            /// when another process takes the foreground. A second call only restarts the existing
            /// timer. The initial button state is recorded so that a press already held while the
            /// card opens does not count.
            /// </summary>
            void RegisterOutsideSectionClick() {
                if(App.IsIsolated&&!NativeOutsideMonitorForTest)return;
                if(outsideClickRegistered) {outsidePoll.Start();return;}
                    outsideClickRegistered=true;
                // GetAsyncKeyState(1) reads the left mouse button; the high bit 0x8000 is set
                // while it is down.
                outsidePressed=(GetAsyncKeyState(1)&0x8000)!=0;
                outsidePoll=new DispatcherTimer {Interval=TimeSpan.FromMilliseconds(80)};
                outsidePoll.Tick+=(o,e)=>{
                    ProcessPlanForeground(Native.GetForegroundWindow());
                    bool pressed=(GetAsyncKeyState(1)&0x8000)!=0;
                    CursorPoint cursor;
                    // Acts only on the tick where the button goes from up to down, and only when
                    // no pin, resize, menu or interaction dialog is holding the card.
                    if(pressed&&!outsidePressed&&PlanContentsOpen&&!planPinned&&!planContentsResizing&&
                        (planMenu==null||!planMenu.IsOpen)&&!OverviewVisual.MenuOpen(flyoutBorder)&&
                        !App.HasOpenInteractionDialog(planOwner)&&
                        GetCursorPos(out cursor))
                        ProcessPlanPointerPress(flyoutBorder.PointFromScreen(new Point(cursor.X,cursor.Y)));
                    outsidePressed=pressed;};
                outsidePoll.Start();
                Closed+=(o,e)=>outsidePoll.Stop();
            }
            /// <summary>
            /// Closes the card when the foreground window belongs to another process. A zero
            /// process id, from a failed lookup, is ignored, as is every case where something holds
            /// the card open.
            /// </summary>
            internal void ProcessPlanForeground(IntPtr foreground) {
                if(!PlanContentsOpen||App.FileDragActive||planPinned||nativeFileMenuOpen||planContentsResizing||
                    foreground==IntPtr.Zero||App.HasOpenInteractionDialog(planOwner)||
                    (planMenu!=null&&planMenu.IsOpen)||OverviewVisual.MenuOpen(flyoutBorder))return;
                if(App.HoverOwnsPartition(this)&&App.PartitionHoverHolds(planOwner))return;
                uint process=0;GetWindowThreadProcessId(foreground,out process);
                if(process!=0&&process!=(uint)Process.GetCurrentProcess().Id)CloseFlyout();
            }
            /// <summary>
            /// Presses within 12 DIP of the border still count as inside. On a card 320 wide, x =
            /// 330 keeps it open while x = 333 closes it.
            /// </summary>
            internal void ProcessPlanPointerPress(Point local) {
                if(!PlanContentsOpen||App.FileDragActive||nativeFileMenuOpen||planPinned||planContentsResizing)return;
                if(local.X<-12||local.Y<-12||local.X>flyoutBorder.ActualWidth+12||
                    local.Y>flyoutBorder.ActualHeight+12)
                    CloseFlyout();
            }
            /// <summary>
            /// Input pre-processing check for a mouse-down outside the card. It walks up from the
            /// source and stops at the card border or any ContextMenu. The walk ends at the first
            /// non-visual node.
            /// </summary>
            void OutsideSectionClick(object sender,PreProcessInputEventArgs e) {
                var mouse=e.StagingItem.Input as MouseButtonEventArgs;
                if(mouse==null||mouse.RoutedEvent!=Mouse.PreviewMouseDownEvent||!PlanContentsOpen||planPinned)return;
                for(var node=mouse.OriginalSource as DependencyObject;node!=null;
                    node=node is Visual?VisualTreeHelper.GetParent(node):null) {
                    if(ReferenceEquals(node,flyoutBorder))return;
                    if(node is ContextMenu)return;
                }
                if((planMenu!=null&&planMenu.IsOpen)||OverviewVisual.MenuOpen(flyoutBorder)||
                    App.HasOpenInteractionDialog(planOwner))return;
                CloseFlyout();
            }
            /// <summary>
            /// Shows the shell context menu for the selection while nativeFileMenuOpen holds the
            /// card open. The owner is the plan owner if there is one, otherwise this panel. Open
            /// and rename verbs can be handled by the app, and copy or cut refresh the cut state.
            /// Afterwards the files are rescanned and the list redrawn. Errors are reported in the
            /// status line, and the flag is always cleared.
            /// </summary>
            void ShowNativeFileMenu(string path) {
                // In isolated mode, without a test hook, the menu opens only when fixture menus
                // are allowed and every selected path belongs to the comparison set.
                if(App.IsIsolated&&NativeFileMenu.ShowForTest==null) {
                    if(!NativeFileMenu.AllowOwnedFixtureMenus||SelectedFor(path).Any(p=>!App.ComparisonOwns(p)))return;
                }
                nativeFileMenuOpen=true;
                try{
                FocusFileInput();
                var source=PresentationSource.FromVisual(FlyoutActive?(Visual)flyoutBorder:this) as HwndSource;
                Window owner=planOwner??(Window)this;
                if(NativeFileMenu.ShowForTest!=null) {
                    if(NativeFileMenu.Show(path,owner,false)) {
                            App.RecordFileUseSafely(path);
                        App.TrackUsage("file_opened");}
                } else {
                            string[] paths=SelectedFor(path);
                    if(NativeFileMenu.ShowMany(paths,owner,false,verb=>{
                        if(App.FileLaunchForTest!=null&&(verb=="open"||verb=="edit"||verb=="opennewwindow")) {
                            foreach(string selected in paths)App.TryOpen(selected,false);return true;}
                        if(verb=="rename"&&paths.Length==1) {
                            WindowsFileCommands.Rename(App,owner,paths[0],
                                ()=>{App.Scan();Render();});return true;}return false;},
                        source==null?IntPtr.Zero:source.Handle,verb=>{
                        if(verb=="copy"||verb=="cut") {
                            if(App.FileClipboardWrittenForTest!=null)App.FileClipboardWrittenForTest();
                            App.RefreshClipboardCut();foreach(string selected in paths)App.RecordFileUseSafely(selected);}
                    })) {
                            App.RecordFileUseSafely(path);
                        App.TrackUsage("file_opened");
                    }
                }
                App.Scan();ResetSortSnapshot();Render();
            }catch(Exception ex) {App.ReportOperationStatus("系统文件菜单暂不可用："+ex.Message);} finally{nativeFileMenuOpen=false;}}
            /// <summary>
            /// Explorer-style keys. Ctrl+V works without a selection and assigns clipboard files to
            /// this group. Enter, F2, Delete, the menu keys and Ctrl+C or Ctrl+X need at least one
            /// selected path that still exists. Any other key returns false so HandleFileKey goes
            /// on.
            /// </summary>
            internal bool WindowsFileShortcut(KeyEventArgs e) {
                if(e.OriginalSource is TextBox)return false;
                bool ctrl=(Keyboard.Modifiers&ModifierKeys.Control)!=0;
                if(ctrl&&e.Key==System.Windows.Input.Key.V){
                    try{var data=Clipboard.GetDataObject();string[] paths=data==null?null:
                            data.GetData(DataFormats.FileDrop) as string[];
                        if(paths!=null&&paths.Length>0){App.Assign(paths,Key.Substring(6));
                            foreach(string path in paths)App.RecordFileUseSafely(path);
                            App.Scan();Render();App.ReportOperationStatus("已按当前分区的整理规则加入资料。");}
                    }catch(Exception ex){App.ReportOperationStatus("粘贴到分区未完成："+ex.Message);}
                    e.Handled=true;return true;}
                if(selection.Count==0)return false;
                string[] selected=SelectedPaths.Where(StorageEngine.Exists).ToArray();
                if(selected.Length==0)return false;
                    Window owner=planOwner??(Window)this;
                try{
                    if(e.Key==System.Windows.Input.Key.Return) {
                        // Enter opens at most the first 20 selected files.
                        foreach(string path in selected.Take(20))App.OpenAndMarkRead(Key.Substring(6),App.Store.Find(path).Id);
                    } else if(e.Key==System.Windows.Input.Key.F2&&selected.Length==1)WindowsFileCommands.Rename(App,owner,selected[0],
                        ()=>{App.Scan();Render();});
                    else if(e.Key==System.Windows.Input.Key.Delete) {
                        // Shift held with Delete is passed on to the file command as its final
                        // flag.
                        WindowsFileCommands.Execute(App,owner,3u,selected,null,(Keyboard.Modifiers&ModifierKeys.Shift)!=0);
                        App.Scan();Render();
                    }
                    else if(e.Key==System.Windows.Input.Key.Apps||(e.Key==System.Windows.Input.Key.F10&&(Keyboard.Modifiers&ModifierKeys.Shift)!=0))ShowNativeFileMenu(selected[0]);
                    else if((ctrl&&(e.Key==System.Windows.Input.Key.C||e.Key==System.Windows.Input.Key.X))){
                        var files=new DataObject(DataFormats.FileDrop,selected);
                        // "Preferred DropEffect" is the shell's clipboard hint: 2 (move) for cut
                        // and 1 (copy) for copy, stored as a four-byte integer. A paste in
                        // Explorer then moves or copies to match.
                        files.SetData("Preferred DropEffect",new MemoryStream(BitConverter.GetBytes(e.Key==System.Windows.Input.Key.X?2:1)));
                        // Passing true keeps the files on the clipboard after the app exits. Cut
                        // state is refreshed so the affected tiles dim.
                        Clipboard.SetDataObject(files,true);if(App.FileClipboardWrittenForTest!=null)App.FileClipboardWrittenForTest();App.RefreshClipboardCut();
                        foreach(var path in selected)App.RecordFileUseSafely(path);
                    }else return false;e.Handled=true;return true;
                }catch(Exception ex){App.ReportOperationStatus("文件操作未完成："+ex.Message);e.Handled=true;return true;}}
                /// <summary>
                /// Accepts only file-list drags and tells the app a file drag is active. It prefers
                /// Link, falls back to Copy and never offers Move, so a drop into a partition does
                /// not move the file through this drag.
                /// </summary>
                internal static DragDropEffects FileDropEffect(DragEventArgs e) {
                if(!e.Data.GetDataPresent(DataFormats.FileDrop))return DragDropEffects.None;
                var app=Application.Current as DesktopApp;if(app!=null)app.ObserveFileDrag();
                if((e.AllowedEffects&DragDropEffects.Link)!=0)return DragDropEffects.Link;
                return (e.AllowedEffects&DragDropEffects.Copy)!=0
                    ?DragDropEffects.Copy:DragDropEffects.None;
            }
    }
}
