/*
 * Keeps the workspace's system-level settings in step with its saved state: restoring a settings
 * backup into the live panels, the global search hotkey, the per-user login startup entry,
 * installed-version maintenance, and raising panels back above the desktop. Each setter changes
 * the live system setting first, then saves State, and on a failed save reverts both, so State and
 * Windows agree. A restore exports the current settings to a file first, applies the backup, and
 * on failure reapplies an in-memory snapshot. The hotkey code shares hotkeySource and
 * hotkeyRegistered; every register, unregister and detach goes through those two fields.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Forms = System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Automation;
namespace Norvetra
{
    public partial class DesktopApp : Application
    {
        public void RestoreSettings(SettingsBackup backup)
        {
            ValidateBackup(backup);
            // Each task panel must pause its timer first; the first panel that refuses aborts the
            // restore before any setting is touched.
            foreach(var tasks in Panels.OfType<TasksPanel>())
            {
                if(!tasks.PauseForSettingsRestore()) throw new IOException("当前计时未保存，请重试后恢复。");
                tasks.CloseOverviewCompanion(true);
            }
            // The snapshot and the kept Assignments and Exclusions references are what the catch
            // block reinstates; the exported file is a separate copy written before anything
            // changes.
            var snapshot=SnapshotSettings();
            var oldAssignments=State.Assignments;
            var oldExclusions=State.Exclusions;
            // Local time to the second plus six hex characters from a new GUID, so two restores
            // within the same second still get distinct files beside the state file.
            string auto=Path.Combine(Path.GetDirectoryName(statePath),
                "before-restore-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,6)+".xml");
            ExportSettings(auto);
            try
            {
                // An exception from either the apply or the strict save lands in the catch, so a
                // backup that applies but cannot be saved is rolled back too.
                ApplyBackupData(CloneXml(backup));
                SaveStrict();
            }
            catch
            {
                ApplyBackupData(snapshot);
                State.Assignments=oldAssignments;State.Exclusions=oldExclusions;
                // After the snapshot is reapplied, State.Layout holds the earlier placements; each
                // panel is pointed back at the entry with its own key, and a panel with no match
                // keeps its current placement.
                foreach(var panel in Panels)if(State.Layout.FirstOrDefault(x=>x.Key==panel.Key)is Placement old)panel.Place=old;
                throw;
            }
            // Reached only after a successful save; a rolled-back restore leaves history intact.
            history.Clear();
            var validGroups=Model.Groups.Concat(State.Themes.Select(t=>t.Name)).ToList();
            // A files panel survives only if its Group is a model group or a restored theme name;
            // ToList copies the matches first because Panels is modified inside the loop.
            foreach(var files in Panels.OfType<FilesPanel>().Where(p=>!validGroups.Contains(p.Group)).ToList()) { files.Close();Panels.Remove(files); }
            foreach(var group in AllGroups)if(!Panels.Any(p=>p.Key=="group:"+group))CreatePanel(group);
            foreach(var panel in Panels)
            {
                // A panel whose key has no restored layout entry adds its current placement to
                // State.Layout, so every panel ends up sharing an entry with the layout list.
                var place=State.Layout.FirstOrDefault(p=>p.Key==panel.Key);
                if(place==null)
                {
                    place=panel.Place;
                    State.Layout.Add(place);
                }
                panel.Place=place;
                // The group name is the key after the six-character "group:" prefix; hidden groups
                // are forced invisible even if the backup had them visible.
                if(panel.Key.StartsWith("group:")&&State.HiddenGroups.Contains(panel.Key.Substring(6)))place.Visible=false;
                // Never preserve an impossible window only to make it unusable.
                place.W=Math.Max(260,Math.Min(place.W,SystemParameters.WorkArea.Width));
                // Width is held between 260 and the work-area width, height between 100 and the
                // work-area height: with a 1920-wide work area, W 5000 becomes 1920 and W 120
                // becomes 260. FoldH stays in 66..200, so 30 becomes 66.
                place.H=Math.Max(100,Math.Min(place.H,SystemParameters.WorkArea.Height));
                place.FoldH=Math.Max(66,Math.Min(place.FoldH,200));
                panel.ApplyShape();panel.Clamp();
                // The toolbar is hidden here whatever its Visible flag says; other panels follow
                // their placement.
                if(place.Visible&&panel.Key!="toolbar")panel.Show();else panel.Hide();
            }
            ApplyThemeTokens();SyncRestoredPreferences();RefreshGroupHandles();
            // A stored filter outside the five known labels falls back to "今天".
            foreach(var tasks in Panels.OfType<TasksPanel>()) { tasks.ClearTaskUndo();tasks.Draft=State.TaskDraft;tasks.Filter=new[]{"今天","全部","过期","已完成","已移除"}.Contains(State.TaskFilter)?State.TaskFilter:"今天"; }RenderFiles();
            RefreshTaskWidgets(false);
            // Save persists the post-restore adjustments such as clamped sizes and added layout
            // entries.
            Save();RecordDiagnostic("settings-restore","ok",1);
        }
        /// <summary>
        /// Returns the window without showing it; restore reads and previews the file, and calls
        /// RestoreSettings only after the user confirms.
        /// </summary>
        public Window CreateSettingsBackupWindow()
        {
            var win=UI.Dialog("备份与恢复设置",580);
            var body=new StackPanel{Margin=new Thickness(22,12,22,22)};win.Content=body;
            body.Children.Add(UI.Text("把工作台配置留一份",19));
            body.Children.Add(UI.Text("包含布局、外观、主题、待办详情与顺序、资料关联、悬停设置、图标位置和工具偏好。文件实体、密钥、使用记录、开机启动与系统快捷键不写入备份。请保存在自己的目录。",12));
            var folder=UI.Input(Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            body.Children.Add(UI.Text("备份目录",11));body.Children.Add(folder);
            body.Children.Add(UI.Button("选择目录…", () => { string r=UI.PickFolder("备份目录",null);if(r!=null)folder.Text=r; }));
            var status=UI.Text("",12);
            body.Children.Add(UI.Primary("导出设置备份", () => { try
            {
                // A missing folder is rejected before any file is written; the exception text goes
                // to the status line.
                if(!Directory.Exists(folder.Text))throw new IOException("请选择存在的目录。");
                string path=Path.Combine(folder.Text,"由我设置-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".xml");
                ExportSettings(path);status.Text="已保存：\n"+path;
            }
            catch(Exception x) { status.Text="未导出："+x.Message; } }));
            body.Children.Add(UI.Text("恢复备份",14));
            var input=UI.Input("");input.ToolTip="粘贴设置备份 XML 的完整路径";body.Children.Add(input);
            body.Children.Add(UI.Button("选择备份文件…", () => { var dialog=new Microsoft.Win32.OpenFileDialog { Title="选择由我设置备份", Filter="由我设置备份 (*.xml)|*.xml", CheckFileExists=true }; if(dialog.ShowDialog(win)==true)input.Text=dialog.FileName; }));
            body.Children.Add(UI.Text("恢复前会另存当前配置。文件位置、收纳记录、密钥及系统集成设置保留；资料关联依靠当前文件身份匹配。恢复不会移动文件，也不等于文件备份。",11));
            body.Children.Add(UI.Button("检查并恢复…", () => { try
            {
                var preview=ReadSettingsBackup(input.Text.Trim());
                // Counts distinct asset ids referenced by the backup's tasks and links that no
                // current asset has: tasks citing A and B plus a link to A, with only A present,
                // give 1.
                var missingAssets=preview.Tasks.SelectMany(t=>t.AssetIds).Concat(preview.Links.Select(l=>l.AssetId)).Distinct().Count(id=>!State.Assets.Any(a=>a.Id==id));
                // Anything but OK cancels with nothing changed.
                if(UI.Message("恢复 "+preview.Themes.Count+" 个主题、"+preview.Tasks.Count+" 条事项与 "+preview.Layout.Count+" 个布局记录。\n"+(missingAssets>0?missingAssets+" 个资料身份未找到：事项引用保留待核查，无法匹配的分区关联不导入。\n":"")+"将替换对应配置；文件实体不会移动。","恢复预览",MessageBoxButton.OKCancel,MessageBoxImage.Information)!=MessageBoxResult.OK)return;
                RestoreSettings(preview);
                // Old backups do not contain newer preferences or fully detailed copied planning records.
                // Their missing fields therefore mean “keep the current compatible value”, never an implied reset.
                status.Text="已恢复；原配置已另存备份。"+(preview.Format==1?"旧备份未包含新增偏好及计划详情，缺失项保留当前可匹配信息。":"")+RestorePreferenceNotice;
            }
            catch(Exception x) { status.Text="未恢复，原配置已保留："+x.Message; } }));
            body.Children.Add(status);body.Children.Add(UI.Button("完成",win.Close));return win;
        }
        /// <summary>
        /// Consumes only WM_HOTKEY (0x0312) carrying the search id, and only while not exiting;
        /// BeginInvoke queues the search dialog so the hook returns first. The return value is
        /// always zero.
        /// </summary>
        IntPtr OnHotkey(IntPtr handle,int message,IntPtr wParam,IntPtr lParam,ref bool handled)
        {
            if(message == 0x0312 && wParam.ToInt32() == SearchHotkeyId && !Exiting) {
                handled=true;
                Dispatcher.BeginInvoke(new Action(SearchDialog));
            }
            return IntPtr.Zero;
        }
        /// <summary>
        /// Attaches once, to the first panel's window; EnsureHandle creates the native handle even
        /// if that panel was never shown. With no panels it throws.
        /// </summary>
        void EnsureHotkeySource()
        {
            if(hotkeySource!=null) return;
            var panel=Panels.FirstOrDefault();
            if(panel==null) throw new InvalidOperationException("桌面模块尚未准备好。");
            IntPtr hwnd=new WindowInteropHelper(panel).EnsureHandle();
            hotkeySource=HwndSource.FromHwnd(hwnd);
            hotkeySource.AddHook(OnHotkey);
        }
        /// <summary>
        /// Unregisters the current hotkey before anything else, so at most the new one is
        /// registered afterwards. "none" returns true with nothing registered; an unknown value
        /// returns false. 0x0003 is Alt+Ctrl, 0x0006 Ctrl+Shift, OR'ed with MOD_NOREPEAT 0x4000, on
        /// virtual key 0x20 (Space).
        /// </summary>
        bool ApplyNativeShortcut(string value)
        {
            if(hotkeyRegistered && hotkeySource!=null) { UnregisterHotKey(hotkeySource.Handle,SearchHotkeyId);hotkeyRegistered=false; }
            if(value=="none") return true;
            EnsureHotkeySource();
            uint modifiers=value=="ctrl-alt-space"?0x0003u:value=="ctrl-shift-space"?0x0006u:0u;
            if(modifiers==0)return false;
            hotkeyRegistered=RegisterHotKey(hotkeySource.Handle,SearchHotkeyId,modifiers|0x4000u,0x20);
            return hotkeyRegistered;
        }
        /// <summary>
        /// Validates, registers, then saves. If registration fails the old key is registered again;
        /// if the save fails both State and the registration revert to old. feedback is set on
        /// every path.
        /// </summary>
        public bool SetSearchShortcut(string value,out string feedback)
        {
            string old=State.SearchShortcut;
            if(!new[]{"none","ctrl-alt-space","ctrl-shift-space"}.Contains(value)) { feedback="不支持的快捷键。";return false;}
            if(!ApplyNativeShortcut(value)) { ApplyNativeShortcut(old);feedback="快捷键已被占用，请选择另一组；原设置已保留。";return false; }
            State.SearchShortcut=value;
            string failure;
            if(!TrySaveState(out failure)) { State.SearchShortcut=old;ApplyNativeShortcut(old);feedback="未保存快捷键，原设置已保留。";return false; }
            feedback=value=="none"?"全局快捷键已关闭。":"快捷键已启用；在其他应用中也能打开搜索。";
            return true;
        }
        /// <summary>
        /// A taken combination or a thrown error is only recorded as a diagnostic and does not stop
        /// launch.
        /// </summary>
        void StartHotkeys()
        {
            if(State.SearchShortcut=="none") return;
            try { if(!ApplyNativeShortcut(State.SearchShortcut))RecordDiagnostic("hotkey","occupied",1); }
            catch { RecordDiagnostic("hotkey","failed",1); }
        }
        /// <summary>
        /// Leaves hotkeySource null, so a later ApplyNativeShortcut attaches a fresh hook through
        /// EnsureHotkeySource.
        /// </summary>
        void StopHotkeys()
        {
            if(hotkeySource==null)return;
            if(hotkeyRegistered)UnregisterHotKey(hotkeySource.Handle,SearchHotkeyId);
            hotkeyRegistered=false;
            hotkeySource.RemoveHook(OnHotkey);hotkeySource=null;
        }
        /// <summary>
        /// Quoted so a path with spaces reads as one command; StartupEnabled compares against this
        /// exact string.
        /// </summary>
        string StartupCommand { get { return "\""+Assembly.GetExecutingAssembly().Location+"\""; } }
        /// <summary>
        /// A set read override replaces the registry; isolated runs without one throw instead of
        /// reading the user's Run key. Returns null when the key or value is missing.
        /// </summary>
        string ReadStartupCommand()
        {
            if(ReadStartupForTest!=null) return ReadStartupForTest();
            if(IsIsolated)throw new InvalidOperationException("隔离测试不会读取个人启动设置。");
            using(var key=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) return key==null?null:key.GetValue("Norvetra") as string;
        }
        /// <summary>
        /// null deletes the Run value, with no error if it is absent; any other string is written
        /// as REG_SZ.
        /// </summary>
        void WriteStartupCommand(string command)
        {
            if(WriteStartupForTest!=null) { WriteStartupForTest(command);return; }
            if(IsIsolated)throw new InvalidOperationException("隔离测试不会修改登录启动设置。");
            using(var key=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) { if(command==null) key.DeleteValue("Norvetra",false); else key.SetValue("Norvetra",command,RegistryValueKind.String); }
        }
        /// <summary>
        /// True only when the Run value equals this executable's quoted path exactly; a different
        /// path, a missing value or any read error gives false.
        /// </summary>
        public bool StartupEnabled { get { try { return ReadStartupCommand()==StartupCommand; } catch { return false; } } }
        /// <summary>
        /// changed is set only after the registry write succeeds, so the catch rewrites the old
        /// command only if something changed; an old null deletes the value again. A failed save
        /// throws into the same catch, and a failed revert is appended to feedback.
        /// </summary>
        public bool SetStartup(bool enabled,out string feedback)
        {
            bool oldValue=State.StartWithWindows;int oldVersion=State.StartupPreferenceVersion;
            string oldCommand=null;
            bool changed=false;
            try {
                oldCommand=ReadStartupCommand();WriteStartupCommand(enabled?StartupCommand:null);changed=true;
                State.StartWithWindows=enabled;State.StartupPreferenceVersion=1;
                string failure;
                if(!TrySaveState(out failure))throw new IOException("无法保存启动偏好。");
                feedback=enabled?"已开启开机自动启动（登录 Windows 后）。":"已关闭开机自动启动。";
                return true;
            }
            catch(Exception x) {
                // Never let a failed save turn into a silent startup setting change.
                State.StartWithWindows=oldValue;State.StartupPreferenceVersion=oldVersion;
                string recovery="";
                if(changed) { try{WriteStartupCommand(oldCommand);}catch{recovery=" 启动项恢复失败，请重试并检查 Windows 启动设置。";} }
                feedback="未完成启动设置："+x.Message+recovery;return false;
            }
        }
        /// <summary>
        /// Reapplies the saved preference on launch, so a Run entry holding a different path is
        /// rewritten to the current one; failures go to diagnostics and the status report.
        /// </summary>
        internal void InitializeStartupPreference()
        {
            if(IsIsolated && WriteStartupForTest==null) return;
            string feedback;if(!SetStartup(State.StartWithWindows,out feedback)) { RecordDiagnostic("startup-preference",feedback,1);ReportOperationStatus(feedback); }
        }
        internal CheckBox CreateStartupToggle(TextBlock status)
        {
            var startup=new CheckBox { Name="StartWithWindows",Content="开机自动启动",IsChecked=StartupEnabled,Margin=new Thickness(3,8,3,8) };
            // On failure the box is reset to what the registry actually reports, not just toggled
            // back.
            startup.Click += (o,e) => { string message;bool requested=startup.IsChecked==true;if(!SetStartup(requested,out message))startup.IsChecked=StartupEnabled;status.Text=message; };
            return startup;
        }
        public Window CreateSystemPreferencesWindow()
        {
            var win=UI.Dialog("快捷键",400);
            var body=new StackPanel{Margin=new Thickness(22,12,22,22)};win.Content=body;
            body.Children.Add(UI.Text("让常用动作更直接",19));
            body.Children.Add(UI.Text("全局搜索快捷键",12));
            // Indexes 1 and 2 map to the two combinations and every other stored value to 0 (off);
            // the apply button maps back the same way.
            var keys=new ComboBox { ItemsSource=new[]{"关闭","Ctrl+Alt+Space","Ctrl+Shift+Space"},SelectedIndex=State.SearchShortcut=="ctrl-alt-space"?1:State.SearchShortcut=="ctrl-shift-space"?2:0,Margin=new Thickness(3,7,3,12) };
            body.Children.Add(keys);var status=UI.Text("",12);body.Children.Add(UI.Button("应用快捷键",()=>{string message;SetSearchShortcut(keys.SelectedIndex==1?"ctrl-alt-space":keys.SelectedIndex==2?"ctrl-shift-space":"none",out message);status.Text=message;}));
            body.Children.Add(UI.Text("模块内：Ctrl+F 搜索 · Ctrl+N 添加待办。\n快捷键冲突时保留原设置；默认关闭全局快捷键。",11));
            body.Children.Add(status);body.Children.Add(UI.Button("完成",win.Close));return win;
        }
        /// <summary>
        /// Registers one Ctrl+Alt combination under two ids and returns true only when the first
        /// succeeds and the second is refused. Whichever succeeded is unregistered, and the search
        /// hotkey id is not used.
        /// </summary>
        internal bool NativeHotkeyConflictQA()
        {
            EnsureHotkeySource();
            bool first=RegisterHotKey(hotkeySource.Handle,0x5F01,0x0003u|0x4000u,0x87);
            bool second=RegisterHotKey(hotkeySource.Handle,0x5F02,0x0003u|0x4000u,0x87);
            if(first)UnregisterHotKey(hotkeySource.Handle,0x5F01);
            if(second)UnregisterHotKey(hotkeySource.Handle,0x5F02);
            return first && !second;
        }
        /// <summary>
        /// Runs from a uniquely named temp copy of the running executable, started hidden with the
        /// mode, the quoted folder and this process's id as arguments.
        /// </summary>
        void StartMaintenanceHelper(string mode,string folder)
        {
            string helperPath=Path.Combine(Path.GetTempPath(),"Norvetra-maintenance-"+Guid.NewGuid().ToString("N")+".exe");
            File.Copy(Assembly.GetExecutingAssembly().Location,helperPath);
            var helper=new ProcessStartInfo(helperPath,mode+" \""+folder+"\" "+Process.GetCurrentProcess().Id){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden};
            Process.Start(helper);
        }
        public Window CreateMaintenanceWindow()
        {
            var win=UI.Dialog("安装与版本维护",580);
            var body=new StackPanel{Margin=new Thickness(22,12,22,22)};win.Content=body;
            body.Children.Add(UI.Text("固定位置，安心升级",19));
            body.Children.Add(UI.Text("程序按版本分别安装，旧版本保留。收纳目录和用户配置独立保存。",12));
            body.Children.Add(UI.Text(PackageDeployment.DefaultRoot,11));
            var status=UI.Text("",12);
            body.Children.Add(UI.Primary("安装当前版本",()=>{try{if(IsIsolated)throw new InvalidOperationException("隔离验收只在专用目录测试安装。");string target=PackageDeployment.Install(AppDomain.CurrentDomain.BaseDirectory,PackageDeployment.DefaultRoot);PackageDeployment.CreateShortcut(Path.Combine(target,"Norvetra.exe"),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"栖桌工作台.lnk"));status.Text="已安装。正常退出当前版本后，从开始菜单「栖桌工作台」启动。\n"+target;}catch(Exception x){status.Text="未完成安装："+x.Message;}}));
            body.Children.Add(UI.Button("备份／恢复配置…",()=>CreateSettingsBackupWindow().Show()));
            body.Children.Add(UI.Button("查看上一安装版本",()=>{try{string previous=PackageDeployment.Previous(PackageDeployment.DefaultRoot);if(previous==null){status.Text="还没有上一安装版本。";return;}Reveal(Path.Combine(previous,"Norvetra.exe"));}catch(Exception x){status.Text="无法查看："+x.Message;}}));
            // Order: confirm, write State to a .before-rollback.xml beside the state file, and
            // return stored files. Unresolved files throw before the helper starts, so nothing is
            // switched; shutdown begins only after the helper is launched.
            body.Children.Add(UI.Button("退出并返回上一安装版本…",()=>{try{if(IsIsolated)throw new IOException("隔离验收不会启动其他版本。");string previous=PackageDeployment.Previous(PackageDeployment.DefaultRoot);if(previous==null)throw new IOException("还没有上一安装版本。");if(UI.Message("返回：\n"+previous+"\n先放回桌面实体并备份当前配置。旧版可能不认识新增功能；备份可用于恢复。","返回上一版",MessageBoxButton.OKCancel,MessageBoxImage.Information)!=MessageBoxResult.OK)return;Model.Write(statePath+".before-rollback.xml",State);var unresolved=PrepareExitFiles();if(unresolved.Count>0)throw new IOException("部分资料尚未放回，请先处理恢复记录。");StartMaintenanceHelper("--restart",previous);PrepareSystemShutdown();Shutdown();}catch(Exception x){status.Text="未切换："+x.Message;}}));
            // The folder is normalized without a trailing separator and validated against the
            // default root before the confirmation dialog.
            body.Children.Add(UI.Button("卸载当前安装版本…",()=>{try{if(IsIsolated)throw new IOException("隔离验收不会删除已安装程序。");string current=Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);PackageDeployment.ValidateFolder(current,PackageDeployment.DefaultRoot);if(UI.Message("卸载当前程序版本。\n先将收纳实体放回桌面；配置、收纳目录与其他版本保留。\n恢复失败则停止卸载，可在恢复面板重试。","卸载预览",MessageBoxButton.OKCancel,MessageBoxImage.Information)!=MessageBoxResult.OK)return;var unresolved=PrepareExitFiles();if(unresolved.Count>0)throw new IOException("资料放回未完成，程序与文件已保留。");
            string failure;
            // A startup entry is turned off before cleanup; if that fails the uninstall stops with
            // the program still running.
            if(StartupEnabled&&!SetStartup(false,out failure))throw new IOException(failure);
            string helperPath=Path.Combine(Path.GetTempPath(),"Norvetra-maintenance-"+Guid.NewGuid().ToString("N")+".exe");File.Copy(Assembly.GetExecutingAssembly().Location,helperPath);var startInfo=new ProcessStartInfo(helperPath,"--cleanup \""+current+"\" "+Process.GetCurrentProcess().Id) { UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden};Process.Start(startInfo);PrepareSystemShutdown();Shutdown();}catch(Exception x){status.Text="未卸载："+x.Message;}}));
            body.Children.Add(UI.Text("便携目录无需安装。正常退出、确认资料已放回后，可自行移除程序目录。卸载不会递归删除目录，也不会删除未知文件。",11));
            body.Children.Add(status);body.Children.Add(UI.Button("完成",win.Close));return win;
        }
        /// <summary>
        /// Walks from the foreground window up at most five parents looking for the shell desktop
        /// classes Progman or WorkerW; zero means the foreground is not the desktop.
        /// </summary>
        IntPtr ForegroundDesktopHost()
        {
            IntPtr current=Native.GetForegroundWindow();
            for(int i=0;current!=IntPtr.Zero&&i<5;current=Native.GetParent(current),i++)
            {
                var builder=new StringBuilder(128);Native.GetClassName(current,builder,builder.Capacity);
                string cls=builder.ToString();if(cls=="Progman"||cls=="WorkerW")return current;
            }
            return IntPtr.Zero;
        }
        /// <summary>
        /// GetWindow with 3 (GW_HWNDPREV) steps toward the top of the z-order; meeting host within
        /// 256 steps means the panel lies below it. A zero host or panel equal to host gives false.
        /// </summary>
        internal static bool IsBelowHost(IntPtr panel,IntPtr host)
        {
            if(host==IntPtr.Zero||panel==host)return false;
            IntPtr below=Native.GetWindow(panel,3);
            for(int i=0;below!=IntPtr.Zero&&i<256;i++,below=Native.GetWindow(below,3)) if(below==host)return true;return false;
        }
        /// <summary>
        /// A visible non-toolbar panel needs repair when it is minimized in WPF or Windows,
        /// natively hidden, or below the host.
        /// </summary>
        void RecoverAgainstHost(IntPtr host)
        {
            int repairs=0;
            foreach(var panel in Panels.Where(p=>p.Key!="toolbar"&&p.Place.Visible&&p.Visibility==Visibility.Visible))
            {
                IntPtr h=new WindowInteropHelper(panel).Handle;if(h==IntPtr.Zero)continue;
                bool minimized=panel.WindowState==WindowState.Minimized||Native.IsIconic(h)||!Native.IsWindowVisible(h);
                bool below=IsBelowHost(h,host);
                if(!minimized&&!below)continue;
                // ShowActivated false and ShowWindow 4 (SW_SHOWNOACTIVATE) restore without taking
                // focus; SetWindowPos with HWND_TOP and NOSIZE|NOMOVE|NOACTIVATE|NOOWNERZORDER
                // then raises the window in place.
                panel.ShowActivated=false;
                if(minimized){panel.WindowState=WindowState.Normal;Native.ShowWindow(h,4);panel.ApplyShape();}
                // A "restored" window that still remains in the desktop layer is user-perceived as minimized.
                Native.SetWindowPos(h,IntPtr.Zero,0,0,0,0,0x0001|0x0002|0x0010|0x0200);repairs++;
            }
            // Adds this pass's count to the running total and records one diagnostic.
            if(repairs>0){DesktopRecoveryCount+=repairs;RecordDiagnostic("desktop-recovery","ok",repairs);}
        }
        internal void RecoverAgainstTestHost(IntPtr host)
        {
            // Allowed only in isolated mode, against a caller-supplied host.
            if(!IsIsolated)throw new InvalidOperationException();
            RecoverAgainstHost(host);
        }
        /// <summary>
        /// Acts on the first task panel only and does nothing when there is none; the overview's
        /// expanded state follows its pinned flag.
        /// </summary>
        public void ShowPlanning()
        {
            var tasks=Panels.OfType<TasksPanel>().FirstOrDefault();
            if(tasks!=null){tasks.Place.Visible=true;tasks.Show();tasks.SetOverviewExpanded(tasks.Place.OverviewPinned);}
        }
    }
}
