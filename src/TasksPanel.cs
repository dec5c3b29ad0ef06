/*
 * Runs the task panel's quick-entry and list logic. Text typed into the entry box is parsed for
 * natural-language times and previewed, and files dropped on the list start a review that creates
 * a task. Hovering over a partition during a drag opens it after a short delay. The constructor
 * builds the header buttons and the entry line, restores the saved filter and draft, renders the
 * list, and starts a one-second timer that refreshes statuses. The fields draftDue, manualTime and
 * ignoredTime together decide what PreviewTime returns. The overviewReady flag switches between
 * the classic layout and the overview layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Media;
using WinForms = System.Windows.Forms;
namespace Norvetra {
public partial class TasksPanel : PanelWindow {
    /// <summary>
    /// Win32 imports bound under local names; Add calls this SetForegroundWindow binding with the
    /// panel's window handle right after Activate.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")] private static extern bool ActivateCompositionWindow(IntPtr hwnd);

    /// <summary>
    /// GetAsyncKeyState returns a short whose high bit is set while the given virtual key is down.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")]
    private static extern short AttachmentMouseState(int key);
    /// <summary>
    /// GetCursorPos fills the out struct with the cursor's screen coordinates and returns false on
    /// failure.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
    private static extern bool AttachmentCursor(out AttachmentPoint point);

    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    private static extern IntPtr AttachmentForeground();

    /// <summary>
    /// SetWindowPos reorders or moves a window; the flags argument selects which of position, size
    /// and z-order it applies.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool AttachmentZOrder(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
    private string lastFeedback = "";
    /// <summary>
    /// Only the five filter names checked in the constructor and in VisibleAt have any effect; the
    /// constructor falls back to "今天" for any other saved value.
    /// </summary>
    private string filter = "今天";
    private string statusKey = "";
    private readonly Dictionary<string, string> rowSignatures = new Dictionary<string, string>();
    private readonly Dictionary<string, string> rowTitles = new Dictionary<string, string>();
    private readonly Dictionary<string, string> titleDrafts = new Dictionary<string, string>();
    public string QuickGroup = "";
    private readonly Dictionary<Window, Action> taskFilesRender = new Dictionary<Window, Action>();
    private TimingSession focusTiming = new TimingSession(null);
    private const string TaskDragFormat = "Norvetra.TaskOrder";
    private readonly Dictionary<Border, Tuple<Brush, Thickness>> taskDropStyles = new Dictionary<Border, Tuple<Brush, Thickness>>();
    private readonly List<FilesPanel> companions = new List<FilesPanel>();
    private readonly Dictionary<FilesPanel, int> companionSlots = new Dictionary<FilesPanel, int>();
    private readonly List<string> partitionOrder = new List<string>();
    private int capturePriority = -1;
    private string[] reviewFiles = new string[0];
    private string draftLocation = "";
    private string draftToolNote = "";
    /// <summary>
    /// The pending hover-to-open state for drag-over partitions: dropHoverGroup is the group
    /// waiting to open, and dropHoverTimer is the delay before it opens.
    /// </summary>
    private DispatcherTimer dropHoverTimer;
    private string dropHoverGroup;
    private TextBox quick;
    private StackPanel rows;
    private TextBlock placeholder;
    /// <summary>
    /// UTC instant after which lastFeedback stops counting as visible.
    /// </summary>
    private DateTime feedbackUntil;
    private Button filterButton;
    private Button timePreview;
    private Button submitButton;
    /// <summary>
    /// draftDue, manualTime and ignoredTime override the parsed time in PreviewTime; Escape resets
    /// all three.
    /// </summary>
    private DateTime draftDue;
    private bool manualTime;
    private bool ignoredTime;
    /// <summary>
    /// True while an IME composition is in progress, so that Enter confirms the candidate instead
    /// of submitting the task.
    /// </summary>
    private bool composing;
    private bool submitting;
    private string focusedId;
    private Action undoAction;
    private Action redoAction;
    private int editors;
    private bool pendingRender;
    private string renderedSignature;
    private Border entryFailure;
    private TextBlock failureText;
    private bool focusTools;
    private string activePlanId;
    private bool focusCountdown;
    private bool focusSettings;
    private bool pausingFocus;
    private TextBox focusMinutes;
    private TextBlock focusStatus;
    private DispatcherTimer planTimer;
    private TextBlock planTime;
    internal Action FocusProgressCommittedForTest;
    private TextBlock captureHint;
    private DispatcherTimer draftTimer;
    private bool overviewReady;
    private bool overviewExpanded;
    private bool overviewFocus;
    private bool overviewChanging;
    private bool overviewPlanPeek;
    private ScrollViewer overviewFooterHost;
    private StackPanel overviewSummary;
    private StackPanel overviewFooter;
    private TextBlock overviewDropHint;
    private FrameworkElement overviewComposer;
    private FrameworkElement overviewDropEntry;
    private Grid partitionStrip;
    private Button overviewPin;
    private Button overviewSwitch;
    private Button overviewMore;
    private DockPanel overviewHeader;
    private TextBlock overviewTitle;
    private Button overviewCollect;
    private TextBlock overviewDropSubtitle;
    private string partitionSignature;
    private string summarySignature;
    private DispatcherTimer overviewLeave;
    private DispatcherTimer overviewHover;
    private DispatcherTimer overviewWatch;
    private bool overviewResizing;
    private bool overviewPreserveFocusResize;
    private FilesPanel companion;
    private string movingPartition;
    private int movingPartitionSteps;
    private DateTime overviewEditUntil;
    private bool overviewComposing;
    private bool openingDropPartition;
    private bool overviewLayoutPending;
    private bool overviewLayoutBusy;
    private bool overviewComposeOpen;
    private Popup focusAttachmentsPopup;
    private DispatcherTimer focusAttachmentsLeave;
    private Button focusAttachmentsPin;
    private bool focusAttachmentsPinned;
    private FrameworkElement focusAttachmentsAnchor;
    private bool focusAttachmentsDeactivationRegistered;
    private string focusAttachmentsTask;
    private DispatcherTimer focusAttachmentsMonitor;
    private bool focusAttachmentsPressed;
    private IntPtr focusAttachmentsForeground;
    private bool captureReviewOpen;
    private bool reviewReturnFocus;
    private bool reviewReturnExpanded;
    private DateTime captureDeadline;
    private FrameworkElement captureReview;
    private Button reviewPlanTime;
    private Button reviewDeadline;
    private Button reviewBack;
    private bool reviewJoinToday;
    private long captureDraftRevision;
    private TaskBudget draftBudget;
    private TextBox reviewTitle;
    private Button reviewImportance;
    private StackPanel reviewTools;
    private bool syncingReviewTitle;
    private bool priorityManual;
    internal Window LastTaskTool;
    internal Func<string, bool> CopyTextForTest;
    internal Func<string, Task<List<WeatherCity>>> WeatherLookupForTest;
    internal Func<WeatherCity, Task> WeatherRefreshForTest;
    private bool overviewFocusAutoFit;
    private double overviewMeasuredFloor;
    private Border focusActionHost;
    private Todo editingTask;
    private FrameworkElement savedCaptureView;
    private string editOldDraft;

    /// <summary>
    /// Debounces opening a partition while something is dragged over it. A repeat call for the same
    /// group returns without restarting the 180 ms delay, and a call for a different group cancels
    /// the earlier one. On tick the group is read and cleared, so a cancel that lands before the
    /// tick leaves null and nothing opens. openingDropPartition is true only for the duration of
    /// OpenOverviewPartition and is reset in finally even if it throws.
    /// </summary>
    private void OpenDropPartition(string group) {
        if (dropHoverGroup == group) return;
        CancelDropPartition(null);
        dropHoverGroup = group;
        dropHoverTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        dropHoverTimer.Tick += (o, e) => {
            dropHoverTimer.Stop();
            var target = dropHoverGroup;
            dropHoverGroup = null;
            if (target == null) return;
            openingDropPartition = true;
            try { OpenOverviewPartition(target, false); } finally { openingDropPartition = false; }
        };
        dropHoverTimer.Start();
    }
    /// <summary>
    /// With null, cancels any pending open. With a group, cancels only if that group is the one
    /// pending: after moving from A onto B, a late leave from A does not cancel B.
    /// </summary>
    private void CancelDropPartition(string group) {
        if (group != null && dropHoverGroup != group) return;
        if (dropHoverTimer != null) dropHoverTimer.Stop();
        dropHoverGroup = null;
    }
    /// <summary>
    /// Ends a file drag. It cancels any pending hover open and resets each partition button's title
    /// and tooltip to its group name. Then it redraws the strip and tells the companion the pointer
    /// has left. It requires partitionStrip to be built.
    /// </summary>
    internal void FinishFileDrag() {
        CancelDropPartition(null);
        foreach (var button in partitionStrip.Children.OfType<Button>()) {
            var face = button.Content as Grid;
            if (face != null) {
                foreach (var title in face.Children.OfType<TextBlock>()) {
                    title.Text = App.GroupName((string)button.Tag);
                }
            }
            button.ToolTip = App.GroupName((string)button.Tag);
        }
        DrawPartitionStrip();
        CompanionPointerLeft();
    }

    internal int ListRevision { get; private set; }
    internal TextBox QuickEntry { get { return quick; } }
    internal Button SubmitButton { get { return submitButton; } }
    /// <summary>
    /// The base panel opens at 380×390. Each header button is inserted at index 0 and docked right,
    /// and a DockPanel gives the first right-docked child the rightmost slot. The final order from
    /// the right is therefore 搜文件, the filter button, then ⚙. Build must run before quick.Text is
    /// assigned. That assignment fires TextChanged, which bumps the draft revision and refreshes
    /// the time preview.
    /// </summary>
    public TasksPanel(DesktopApp app, double x, double y) : base(app, "tasks", "今日待办", x, y, 380, 390) {
        filter = new[] { "今天", "全部", "过期", "已完成", "已移除" }.Contains(app.State.TaskFilter) ? app.State.TaskFilter : "今天";
        var settings = UI.Button("⚙", () => SettingsMenu()); settings.Background = Brushes.Transparent;
        DockPanel.SetDock(settings, Dock.Right); Header.Children.Insert(0, settings);
        filterButton = Small("今天 ▾", FilterMenu);
        filterButton.Background = Brushes.Transparent;
        DockPanel.SetDock(filterButton, Dock.Right); Header.Children.Insert(0, filterButton);
        MinWidth = 320;
        Build();
        quick.Text = app.State.TaskDraft;
        BuildDraftPersistence();
        var files = Small("搜文件", () => App.SearchFilesDialog()); files.Background = Brushes.Transparent;
        DockPanel.SetDock(files, Dock.Right); Header.Children.Insert(0, files);
        Render();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (o, e) => RefreshStatuses();
        timer.Start();
        Closed += (o, e) => timer.Stop();
        InitializeOverviewFlow();
    }
    /// <summary>
    /// Creates a compact header or entry button. Its styling depends on overviewReady at the moment
    /// of creation. Buttons made while the flag is false get the classic look at 11 pt, and later
    /// ones get the overview material at 12 pt.
    /// </summary>
    private Button Small(string label, Action action) { var b = UI.Button(label, action); if (overviewReady) { OverviewMaterial.Button(b); b.Margin = new Thickness(0); b.Foreground = OverviewMaterial.B("Ink"); } b.FontSize = overviewReady ? 12 : 11; b.Padding = new Thickness(6, 3, 6, 3); return b; }
    /// <summary>
    /// Builds the list body and the entry footer. The text box shares a star-width grid cell with a
    /// placeholder that is not hit-testable, so clicks pass through to the box. Two 30-pixel
    /// columns hold the time and add buttons.
    /// </summary>
    private void Build() {
        rows = new StackPanel();
        Body.Children.Add(rows);
        scroll.AllowDrop = true; scroll.Background = Brushes.Transparent;
        // Only file drops are accepted here. The effect becomes Link, and the hint changes until
        // DragLeave restores it through UpdatePlaceholder.
        scroll.DragOver += (o, e) => { if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return; e.Effects = DragDropEffects.Link; if (captureHint != null) captureHint.Text = "松开，创建待办并加入今天"; e.Handled = true; }; scroll.DragLeave += (o, e) => UpdatePlaceholder();
        // A dropped file list is sent to the review with the join-today flag set; any drop that
        // does not yield a string array is ignored.
        scroll.Drop += (o, e) => { var paths = e.Data.GetData(DataFormats.FileDrop) as string[]; if (paths == null) return; BeginFilesReview(paths, true); e.Handled = true; };
        var entry = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        var entryLine = new Grid(); entryLine.ColumnDefinitions.Add(new ColumnDefinition()); entryLine.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) }); entryLine.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
        quick = UI.Input(""); quick.Padding = new Thickness(6); quick.ToolTip = "Enter 或右侧 + 添加；支持明天下午3点、晚上10点半、15分钟后";
        placeholder = UI.Text("记一件事，也可以拖入文件来形成待办事件", 12); placeholder.Tag = "keep-ink"; placeholder.IsHitTestVisible = false; placeholder.Margin = new Thickness(10, 0, 0, 0); placeholder.VerticalAlignment = VerticalAlignment.Center; placeholder.TextWrapping = TextWrapping.NoWrap; placeholder.TextTrimming = TextTrimming.CharacterEllipsis; placeholder.ToolTip = "记一件事，也可以拖入文件来形成待办事件";
        entryLine.Children.Add(quick); entryLine.Children.Add(placeholder);
        // Every edit bumps captureDraftRevision and refreshes the placeholder and time preview.
        // The add button is enabled only while the text has non-whitespace content.
        quick.TextChanged += (o, e) => { captureDraftRevision++; UpdatePlaceholder(); UpdateDraft(); if (submitButton != null) submitButton.IsEnabled = !String.IsNullOrWhiteSpace(quick.Text); };
        // The composition start sets the flag, committed text input clears it, and losing focus
        // clears it so a stale flag cannot block Enter.
        TextCompositionManager.AddPreviewTextInputStartHandler(quick, (o, e) => composing = true);
        TextCompositionManager.AddPreviewTextInputHandler(quick, (o, e) => composing = false);
        quick.LostKeyboardFocus += (o, e) => composing = false;
        quick.PreviewKeyDown += (o, e) => {
            // Enter is marked handled even when it is a key repeat, so holding it down adds the
            // task once.
            if (e.Key == System.Windows.Input.Key.Return && !composing) { if (!e.IsRepeat) QuickAdd(); e.Handled = true; }
            // Escape first closes an open capture review. Otherwise it clears the draft and every
            // time override.
            if (e.Key == System.Windows.Input.Key.Escape) {
                if (captureReviewOpen) { CancelCaptureReview(); e.Handled = true; return; }
                overviewComposeOpen = false; quick.Clear(); manualTime = ignoredTime = false; draftDue = DateTime.MinValue; UpdateDraft(); e.Handled = true;
            }
        };
        // choose is declared before it is assigned so the lambda can capture it as the popup's
        // anchor.
        Button choose = null; choose = Small("◷", () => OpenDraftTime(choose)); choose.ToolTip = "选择提醒时间"; choose.Background = Brushes.Transparent; Grid.SetColumn(choose, 1); entryLine.Children.Add(choose);
        submitButton = Small("+", () => QuickAdd()); submitButton.FontSize = 16; submitButton.Padding = new Thickness(0); submitButton.IsEnabled = false;
        submitButton.ToolTip = "添加待办 · Enter"; submitButton.Background = UI.Accent; submitButton.Foreground = Brushes.White;
        Grid.SetColumn(submitButton, 2); entryLine.Children.Add(submitButton);
        entry.Children.Add(entryLine);
        // The recognized-time chip stays collapsed until UpdateDraft finds a recognized time or a
        // parser note.
        timePreview = Small("", () => OpenDraftTime(timePreview)); timePreview.Visibility = Visibility.Collapsed; timePreview.HorizontalAlignment = HorizontalAlignment.Left; timePreview.ToolTip = "点击修改提醒时间；不设时间可忽略识别"; entry.Children.Add(timePreview);
        BuildEntryFailure(entry);
        SetFooter(entry); BuildLightCapture(entry);
    }

    internal Popup DraftTimePopup;
    /// <summary>
    /// Opens the time picker seeded with the current preview due time. Choosing DateTime.MinValue
    /// means no time, which also sets ignoredTime. When the popup closes, focus returns to the
    /// entry at Input priority, after the close has finished processing.
    /// </summary>
    private void OpenDraftTime(FrameworkElement target) {
        DraftTimePopup = TimePopup(target, PreviewTime.Due, d => { draftDue = d; manualTime = true; ignoredTime = d == DateTime.MinValue; UpdateDraft(); }, null, "计划时间");
        DraftTimePopup.Closed += (o, e) => Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => quick.Focus()));
    }

    /// <summary>
    /// Guards against calls made before timePreview exists. A parser note is shown in red in place
    /// of the time description, and the chip is shown when a time is recognized or a note exists.
    /// </summary>
    private void UpdateDraft() {
        if (timePreview == null) return;
        var parsed = PreviewTime;
        timePreview.Visibility = parsed.Recognized || parsed.Note != "" ? Visibility.Visible : Visibility.Collapsed;
        timePreview.Content = parsed.Note != "" ? parsed.Note : "识别时间 · " + NaturalTime.Describe(parsed.Due, parsed.AllDay);
        timePreview.Foreground = parsed.Note != "" ? Brushes.Firebrick : UI.Accent;
        if (overviewReady) SyncOverviewPresentation();
    }
    /// <summary>
    /// Leaves the same state as picking "no time" in the popup: PreviewTime then returns the raw
    /// text as the title with no due time.
    /// </summary>
    public void IgnoreRecognizedTime() {
        manualTime = true; draftDue = DateTime.MinValue; ignoredTime = true;
        UpdateDraft();
    }
    /// <summary>
    /// The placeholder shows only for empty text. The capture hint shows the latest feedback while
    /// FeedbackVisible holds, otherwise the default drop hint.
    /// </summary>
    private void UpdatePlaceholder() {
        placeholder.Visibility = quick.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        placeholder.Text = overviewReady ? "记一件事，或拖入文件" : "记一件事，也可以拖入文件来形成待办事件";
        if (captureHint != null) captureHint.Text = FeedbackVisible ? lastFeedback : "支持拖入文件创建待办";
        UpdateOverviewStatus();
    }
    /// <summary>
    /// Each call pushes feedbackUntil six seconds ahead and starts its own timer. Earlier timers
    /// see the later deadline and leave the text alone. Example: feedback set at 0 s and again at 4
    /// s; the first timer fires at 6 s, sees a deadline of 10 s and keeps the text, and the second
    /// timer clears it at 10 s.
    /// </summary>
    private void SetFeedback(string text) {
        lastFeedback = text;
        feedbackUntil = DateTime.UtcNow.AddSeconds(6);
        UpdatePlaceholder();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        timer.Tick += (o, e) => {
            timer.Stop();
            if (DateTime.UtcNow >= feedbackUntil) { lastFeedback = ""; UpdatePlaceholder(); }
        };
        timer.Start();
    }
    /// <summary>
    /// Makes the panel visible and unfolds it if folded. Placement, size limiting, remembering and
    /// saving run in that order, only on unfold. Show and Activate are skipped when the app is
    /// isolated.
    /// </summary>
    private void EnsureOpen() {
        OpenOverviewPlan();
        Place.Visible = true;
        if (!App.IsIsolated) Show();
        if (Place.Folded) {
            Place.Folded = false;
            ApplyShape();
            App.TryPlacePanel(this);
            App.LimitPanel(this);
            Remember();
            App.Save();
        }
        Render();
        if (!App.IsIsolated) Activate();
    }
    /// <summary>
    /// Opens the composer and focuses the entry. SetForegroundWindow runs only when the window is
    /// visible and already has a handle. Both logical and keyboard focus are set on the text box.
    /// </summary>
    public void Add() {
        overviewComposeOpen = true;
        EnsureOpen();
        if (IsVisible) {
            Activate();
            var handle = new WindowInteropHelper(this).Handle;
            if (handle != IntPtr.Zero) ActivateCompositionWindow(handle);
        }
        quick.Focus();
        Keyboard.Focus(quick);
    }
    /// <summary>
    /// True only when feedback text exists, the entry is empty, and the six-second deadline has not
    /// passed.
    /// </summary>
    public bool FeedbackVisible { get { return lastFeedback != "" && quick.Text.Length == 0 && DateTime.UtcNow < feedbackUntil; } }
    public ParsedTime PreviewTime {
        get {
            var auto = NaturalTime.Parse(quick.Text, DateTime.Now);
            // With a manual time, the reminder keeps the offset the text implied. If the text gave
            // due 15:00 with reminder 14:45 and the user picks 16:00, the reminder becomes 15:45.
            // Clearing the time keeps the raw text as the title, without the parser stripping time
            // words, and clears the reminder.
            if (manualTime) return new ParsedTime {
                Title = draftDue == DateTime.MinValue ? quick.Text : auto.Title,
                Due = draftDue, Repeat = auto.Repeat,
                RemindAt = auto.RemindAt == DateTime.MinValue || draftDue == DateTime.MinValue ? DateTime.MinValue : draftDue - (auto.Due - auto.RemindAt)
            };
            // Without a manual pick, an ignored time yields the raw text as the title with no due
            // time; otherwise the parser's result is used as is.
            return ignoredTime ? new ParsedTime { Title = quick.Text } : auto;
        }
    }
    /// <summary>
    /// Forces a layout pass so ActualHeight is current, then sums the first two rows' heights plus
    /// their vertical margins. With one row it returns that row's total, and with none it returns
    /// 0.
    /// </summary>
    public double FirstTwoRowsHeight {
        get {
            UpdateLayout();
            return rows.Children.Cast<FrameworkElement>().Take(2).Sum(child => child.ActualHeight + child.Margin.Top + child.Margin.Bottom);
        }
    }
    public double ListViewport { get { return scroll.ViewportHeight; } }
    public string Draft { get { return quick.Text; } set { quick.Text = value; } }
    /// <summary>
    /// Persists the filter into app state and re-renders; no check is made that the value is one of
    /// the known names.
    /// </summary>
    public string Filter { get { return filter; } set { filter = value; App.State.TaskFilter = value; Render(); } }
    public List<Todo> VisibleTasks { get { return VisibleAt(DateTime.Now); } }
    /// <summary>
    /// The removed filter shows only deleted tasks, and every other filter excludes them. Completed
    /// shows done tasks; the rest show only undone tasks. 今天 keeps tasks with no due time, a due
    /// date on or before now's date, or TodayPinned. The domain filter applies only in classic
    /// mode. Sorting puts pinned tasks first in classic mode only. Tasks listed in TaskOrder come
    /// next by index, and unlisted ones follow. Then come expired, urgent and other tasks, with no
    /// due time sorting last. Example: two unlisted tasks, one due yesterday and one with no due
    /// time; the expired one sorts first.
    /// </summary>
    public List<Todo> VisibleAt(DateTime now) {
        return App.State.Tasks.Where(t => filter == "已移除" ? t.Deleted
                : !t.Deleted && (filter == "已完成" ? t.Done : !t.Done && (filter == "全部" || (filter == "过期" && NaturalTime.Expired(t, now)) || (filter == "今天" && (t.Due == DateTime.MinValue || t.Due.Date <= now.Date || t.TodayPinned))))
        ).Where(t => overviewReady || App.State.TaskDomainFilter == "全部" || PlanInfo(t).Domain.Contains(App.State.TaskDomainFilter)).OrderBy(t => !overviewReady && t.Pinned ? -1 : 0).ThenBy(t => App.State.TaskOrder.Contains(t.Id) ? App.State.TaskOrder.IndexOf(t.Id) : int.MaxValue).ThenBy(t => NaturalTime.Expired(t, now) ? 0 : (NaturalTime.Urgent(t, now) ? 1 : 2)).ThenBy(t => t.Due == DateTime.MinValue ? DateTime.MaxValue : t.Due).ToList();
    }
}
}
