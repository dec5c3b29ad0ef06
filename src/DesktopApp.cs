/*
 * Builds the application's privacy and usage-statistics dialogs and shows its start-up notices;
 * the class also holds fields for panels, scanning, the clipboard, hotkeys and test hooks.
 * ShowReleaseNotices reports a recovered configuration and a leftover error file, then opens the
 * modal first-run consent dialog while the stored consent version is below 2. The consent and
 * preferences dialogs both change the setting through SetUsageStatistics and link to the agreement
 * window. Both read State.UsageStatisticsEnabled, and the consent dialog also writes it.
 * releaseServices.Website decides whether a statistics endpoint and a feedback page exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Forms=System.Windows.Forms;
namespace Norvetra {
public partial class DesktopApp : Application {
/// <summary>
/// Shown as the scrollable body of CreatePrivacyAgreement, which both the first-run consent dialog
/// and the preferences dialog open.
/// </summary>
internal const string PrivacyAgreementText = "由我隐私协议 · 2026-10-18\n\n基础统计为可选功能。不同意或暂不开启，不影响使用由我；可随时从全局设置关闭。\n\n同意后，由我记录并发送软件版本、事件时间、随机安装标识，以及启动、创建/开始/完成待办、计时、打开工具或资料、已捕获异常和恢复操作的次数，用于发现问题并决定改进优先级。随机标识用于估算活跃安装实例，不代表真实人数，也不是完全不可关联的匿名数据。\n\n不发送待办文字、文件名、文件路径、文档、AI问题、联系方式或崩溃堆栈。应用崩溃详情仅保存在本机。无法捕获的崩溃不会计入异常事件，异常退出也不等同于崩溃。\n\n离线记录最多保留7天和1000条；联网后通过配置的HTTPS服务发送，服务保留最近30天事件用于私有管理概览。关闭会清理本机待发送记录并停止新请求，在途请求可能完成；已汇总数据不会因关闭开关自动回溯删除。已配置线上服务时，开启统计后会上传上述记录。\n\n公开反馈是单独的主动提交行为：只需填写正文，软件入口可自动附带版本，正文、版本和开发者回复对所有人可见；举报原因仅开发者可见。页面不再提供称呼或联系方式填写项。请勿在公开正文中填写个人资料，可通过举报或申请隐藏请求处理；隐藏无法撤回他人已复制的内容。\n\n官网与反馈通过 OpenAI Sites 托管，服务运行于 Cloudflare，业务记录保存在 D1 数据库，可能在中国大陆以外处理。邮件服务未配置；开发者通过后台查看留言。联系邮箱：feedback@support.example。天气、地图与用户主动打开的外部AI平台按其各自规则处理请求。";
private const int SearchHotkeyId = 20826;
internal bool previousSessionUnclean;
/// <summary>
/// Loaded once when the application object is built. An empty Website means no online service,
/// which empties StatisticsEndpoint and disables the feedback page.
/// </summary>
internal readonly ReleaseServices releaseServices=ReleaseServices.Load();
private readonly object scanNotificationLock=new object();
/// <summary>
/// The case-insensitive comparer makes paths that differ only in letter case count as one entry.
/// The same holds for the other path sets and dictionaries here.
/// </summary>
private readonly HashSet<string> scanNotificationPaths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
private readonly HashSet<string> scanCreatedPaths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
private bool scanNotificationQueued;
private bool scanNotificationOverflow;
private int fileDragDepth;
private bool observedExternalDrag;
private DispatcherTimer observedDragTimer;
internal string LastPartitionDropStatus;
internal string[] FailedPartitionPaths;
internal string FailedPartitionGroup;
private PartitionHoverController partitionHover;
internal Func<Point?> DesktopPointerForTest;
internal Func<Point,IntPtr> DesktopWindowForTest;
public State State;
public List<PanelWindow> Panels=new List<PanelWindow>();
public List<Entry> Entries=new List<Entry>();
public string Search;
public bool Exiting;
public StorageEngine Store;
private Window dropPreview;
private TextBlock dropLabel;
private DesktopVisibilityGuard desktopGuard;
private bool quitting;
private string statePath;
private Forms.NotifyIcon tray;
private Toolbar toolbar;
private TasksPanel tasks;
private List<FileSystemWatcher> watchers=new List<FileSystemWatcher>();
private Stack<UndoFrame> history=new Stack<UndoFrame>();
private DispatcherTimer debounce;
private string[] roots;
private HashSet<string> seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
private bool scanning;
private bool repairLayout;
private readonly bool firstUseProfile;
private bool configurationRecovered;
internal Func<string,bool> FileLaunchForTest;
private PanelDragSession panelDrag;
public readonly List<string> RecoveryIssues=new List<string>();
internal Func<IDataObject> FileClipboardForTest;
internal Action FileClipboardWrittenForTest;
private readonly HashSet<string> cutFilePaths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
private DispatcherTimer fileClipboardTimer;
private uint fileClipboardSequence;
private Window searchWindow;
private readonly Queue<DiagnosticEvent> diagnosticEvents=new Queue<DiagnosticEvent>();
private DispatcherTimer lifecycleTimer;
private bool lifecycleActive;
private bool displayPending;
internal string RestorePreferenceNotice;
private HwndSource hotkeySource;
private bool hotkeyRegistered;
internal Func<string> ReadStartupForTest;
internal Action<string> WriteStartupForTest;
internal int CandidateProbeAttempts;
private bool collectingStartupScan;
private readonly Dictionary<string,DirectoryProbe> directoryChecks=new Dictionary<string,DirectoryProbe>(StringComparer.OrdinalIgnoreCase);
private readonly object directoryWorkerGate=new object();
internal Action DirectoryProbeTestDelay;
private int directoryEpoch;
private readonly Dictionary<string,DirectoryProbe> startupDirectoryChecks=new Dictionary<string,DirectoryProbe>(StringComparer.OrdinalIgnoreCase);
internal Action<string,long> StartupResumeProbe;
private CollectionQueue startupCollectionQueue;
private bool startupExitPending;
private DispatcherTimer startupExitTimer;
internal Action<PreparedCollection> StartupCollectionExecutor;
private Window candidateNotice;
private Dictionary<string,int> lastCandidateCounts;
internal string LastCollectionFeedback;
private DispatcherTimer themeObserver;
internal Action<List<TaskAlarm>> AlarmDeliveredForTest;
internal Action<List<TaskAlarm>> PresentAlarmsForTest;
private readonly HashSet<string> presentedAlarms=new HashSet<string>();
private bool fatalExitStarted;
private UsageStatistics usageStatistics;
private bool usageSessionRecorded;
private bool startupRecoveryBlocked;
private readonly HashSet<string> inPlaceParents=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
private ManagedDesktopSession managedDesktop;
internal IntPtr ManagedHostForTest;
private int managedRebuildAttempts;
private DesktopIconLease iconLease;
private DispatcherTimer iconMonitor;
internal IDesktopIcons DesktopIconsForTest;
internal Action<string> IconGuardianForTest;
/// <summary>
/// These user32 imports are called without managed wrappers. RegisterHotKey sets the last error, so
/// Marshal.GetLastWin32Error can report why a registration failed.
/// </summary>
[DllImport("user32.dll",EntryPoint="GetAsyncKeyState")] private static extern short GetAsyncKeyState(int key);
[DllImport("user32.dll",EntryPoint="WindowFromPoint")] private static extern IntPtr HoverWindowFromPoint(HoverNativePoint point);
[DllImport("user32.dll",EntryPoint="IsChild")] private static extern bool HoverIsChild(IntPtr parent,IntPtr child);
[DllImport("user32.dll",EntryPoint="GetCursorPos")] private static extern bool GetCursorPos(out HoverNativePoint point);
[DllImport("user32.dll",EntryPoint="GetClipboardSequenceNumber")] private static extern uint GetClipboardSequenceNumber();
[DllImport("user32.dll",EntryPoint="RegisterHotKey",SetLastError=true)] private static extern bool RegisterHotKey(IntPtr handle,int id,uint modifiers,uint key);
[DllImport("user32.dll",EntryPoint="UnregisterHotKey")] private static extern bool UnregisterHotKey(IntPtr handle,int id);
/// <summary>
/// Returns the window unshown, so each caller chooses the mode. OpenPrivacyPage shows it modeless,
/// and the consent dialog shows it as an owned modal.
/// </summary>
internal Window CreatePrivacyAgreement() {
var window=UI.Dialog("隐私协议",460);var s=new StackPanel{Margin=new Thickness(22)};window.Content=s;
// The height cap is the work area minus 260 but never under 180. A work area of 1040 gives 780,
// while one of 400 is raised to 180.
s.Children.Add(new ScrollViewer{Content=UI.Text(PrivacyAgreementText,12),MaxHeight=Math.Max(180,SystemParameters.WorkArea.Height-260),VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
s.Children.Add(UI.Button("返回",()=>window.Close()));return window;}
internal void OpenPrivacyPage() { CreatePrivacyAgreement().Show(); }
/// <summary>
/// The dialog is returned unshown, and ShowReleaseNotices runs it with ShowDialog. The local chosen
/// flag tells a deliberate answer apart from simply closing the window.
/// </summary>
internal Window CreateStartupConsent() {
// A first-run agreement must remain visible and usable on small laptop screens.
var window=UI.Dialog("由我 · 隐私与可选统计",430);var s=new StackPanel{Margin=new Thickness(24)};window.Content=new ScrollViewer{Content=s,MaxHeight=Math.Max(240,SystemParameters.WorkArea.Height-180),VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
s.Children.Add(UI.Text("帮助改进由我",20));
s.Children.Add(UI.Text("分享使用情况，帮助改进由我。",12));
s.Children.Add(UI.Button("阅读《隐私协议》",()=>{var w=CreatePrivacyAgreement();w.Owner=window;w.ShowDialog();}));
// The box starts unchecked, so enabling always takes an explicit tick.
var c=new CheckBox{Name="StartupPrivacyConsent",Content=new TextBlock{Text="我已阅读并同意《隐私协议》，开启基础统计。",TextWrapping=TextWrapping.Wrap,MaxWidth=310},IsChecked=false,Margin=new Thickness(0,12,0,10)}; s.Children.Add(c);
var status=UI.Text("",11); s.Children.Add(status); bool chosen=false;
// On success, chosen is set before Close, so the Closing handler skips its fallback. Declining
// never blocks: if saving fails, the in-memory flag is still forced off and the window closes. A
// failed attempt to enable keeps the window open with a message, and chosen stays false.
Action<bool> finish=e=>{string m;if(SetUsageStatistics(e,out m)){chosen=true;window.Close();}else if(!e){State.UsageStatisticsEnabled=false;chosen=true;window.Close();}else status.Text="选择未保存，统计尚未开启。请重试或暂不开启。";};
// The handler checks IsChecked again, even though the button is disabled while the box is
// unchecked.
var agree=UI.Primary("同意并开启",()=>{if(c.IsChecked==true)finish(true);});agree.Name="AgreeAndEnableStatistics";agree.IsEnabled=false;
c.Checked+=(_,__)=>agree.IsEnabled=true;c.Unchecked+=(_,__)=>agree.IsEnabled=false;s.Children.Add(agree);
var skip=UI.Button("暂不开启，继续使用",()=>finish(false));skip.Name="ContinueWithoutStatistics";s.Children.Add(skip);
s.Children.Add(UI.Text("仅首次启动或协议更新时询问。不同意不影响功能。",11));
// Closing without choosing, for example from the title bar, counts as declining. The save result
// is ignored and the flag is forced off either way.
window.Closing+=(_,__)=>{if(!chosen){string ignored;SetUsageStatistics(false,out ignored);State.UsageStatisticsEnabled=false;}};
return window;}
/// <summary>
/// An empty Website gives an empty endpoint, which other code uses as the "not connected" test.
/// Otherwise "/api/events" is appended to the Website value.
/// </summary>
internal string StatisticsEndpoint { get { return releaseServices.Website.Length==0?"":releaseServices.Website+"/api/events"; } }
internal void OpenFeedbackPage() {
// With no site configured, the notice appears only when not isolated, but the method returns in
// both cases.
if(releaseServices.Website.Length==0){if(!IsIsolated)UI.Notify("公开反馈页还未配置，本候选尚未上线。请通过当前验收对话反馈。");return;}
// EscapeDataString keeps characters such as spaces or '+' in the version intact inside the query
// string.
TryOpen(releaseServices.Website+"/feedback.html?version="+Uri.EscapeDataString(UsageStatistics.CurrentVersion),false);
}
internal Window CreateUsagePreferences() {
var win=UI.Dialog("帮助改进由我",420);var s=new StackPanel{Margin=new Thickness(24)};win.Content=new ScrollViewer{Content=s,MaxHeight=Math.Max(240,SystemParameters.WorkArea.Height-180),VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
s.Children.Add(UI.Text("让由我更稳，也更顺手",20));
s.Children.Add(UI.Text("愿意分享不含内容的使用统计吗？帮助我们发现保存失败、恢复异常和常用功能，优先修复真正影响使用的问题。",12));
s.Children.Add(UI.Text("仅记录版本、事件时间、随机安装标识，以及启动、任务操作、工具使用和异常恢复的次数。不记录待办文字、文件名、路径、文档或反馈内容。随机标识用于估算活跃安装数，不等同于人数。",11));
s.Children.Add(UI.Text("默认关闭，不影响任何功能；可随时在全局设置关闭。关闭会清除本机待发送记录，停止后续发送；已发出的请求可能完成，已汇总的数据不会因此回溯删除。网络服务可能保留必要访问日志，详见网站隐私说明。",11));
// The box shows as checked only when statistics are on and consent is at version 2 or later.
// Consent given to an earlier agreement therefore appears unchecked.
var status=UI.Text("",11); var consent=new CheckBox{Name="UsageConsent",Content=new TextBlock{Text="我已阅读并同意《隐私协议》，愿意分享基础使用与稳定性统计",TextWrapping=TextWrapping.Wrap,MaxWidth=320},IsChecked=State.UsageStatisticsEnabled && State.UsageConsentVersion>=2,Margin=new Thickness(0,14,0,8)};
// Click fires after the toggle. If saving fails, the box reverts to the state-derived value, and
// the returned message is shown either way.
consent.Click+=(_,__)=>{string message;if(!SetUsageStatistics(consent.IsChecked==true,out message))consent.IsChecked=State.UsageStatisticsEnabled && State.UsageConsentVersion>=2;status.Text=message;};
s.Children.Add(consent);s.Children.Add(status);
// The wording depends on StatisticsEndpoint: an empty endpoint means records stay local, and
// otherwise they are uploaded.
s.Children.Add(UI.Text(StatisticsEndpoint.Length==0?"此候选尚未连接统计服务；开启后仅限量保存在本机，不会上传。":"开启后通过加密连接发送；离线时限量暂存，联网后自动重试。",11));
s.Children.Add(UI.Button("阅读《隐私协议》",OpenPrivacyPage));
s.Children.Add(UI.Button("完成",()=>win.Close()));return win;}
internal void ShowReleaseNotices() {
// In isolated mode every notice is skipped, including the consent prompt.
if(IsIsolated)return;
if(configurationRecovered)UI.Notify("主配置无法读取，已从上一份备份恢复。损坏文件已另存，原备份保留。请核对最近一次修改；可在全局设置中备份与恢复。");
// The error marker sits next to the state file.
var errorPath=Path.Combine(Path.GetDirectoryName(StateFilePath),"last-error.txt");
// Deleting the marker after the notice makes it show once. A failed delete is swallowed, so the
// notice can appear again at the next start.
if(File.Exists(errorPath)){UI.Notify("上次运行发生异常并退出。由我已尝试恢复桌面与保存记录，请核对最近一次操作；未完成项可从维护与恢复查看。异常详情仅保存在本机 crash.log，可通过公开反馈页描述问题，请勿公开个人路径或文件内容。");try{File.Delete(errorPath);}catch{}}
// Ask at first use, and ask again when a later privacy agreement version needs consent.
if(State.UsageConsentVersion<2)CreateStartupConsent().ShowDialog();
}
    }
}
