/*
 * Regression checks that drive a live DesktopApp through real panels, windows, files on disk,
 * loopback HTTP servers and native window handles. Each check uses Assert, saves screenshots under
 * root with Capture or CaptureElement, and prints a PASS or MEASURE line. Most methods record the
 * shared state they are about to change and put it back in a finally block, so the later checks
 * start from the same collections and colors. WorkContextQA, AssistanceQA and PublishingQA need at
 * least one stored, non-directory asset to exist beforehand, because their First calls throw
 * otherwise.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Xml.Serialization;
using Win = System.Windows.Forms;
using Ink = System.Windows.Ink;
using Media = System.Windows.Media;
using Imaging = System.Windows.Media.Imaging;
using Drawing = System.Drawing;
using System.Windows.Interop;
using Microsoft.Win32;

namespace Norvetra {
  public static partial class Tests {
    /// <summary>
    /// Stresses lookup and rendering by adding 1000 real text files as stored assets and 100 tasks
    /// on top of the current state. The finally block assigns the saved lists back and re-renders,
    /// so the fixtures disappear from the UI even when an assertion throws.
    /// </summary>
    private static void DensityQA(DesktopApp app, FilesPanel files, string root) {
      // The originals are only referenced, never modified: the test builds new lists with Concat,
      // and the originals are reassigned untouched on exit.
      var oldA = app.State.Assets; var oldE = app.Entries; var oldT = app.State.Tasks;
      var extra = new List<Asset>(); string dir = Path.Combine(root, "density"); Directory.CreateDirectory(dir);
      // Names are zero-padded to four digits (i=7 gives density-0007.txt), so they sort in index
      // order; Original and Current start as the same path.
      for (int i=0;i<1000;i++){ string p=Path.Combine(dir,"density-"+i.ToString("0000")+".txt"); File.WriteAllText(p,"fixture "+i); extra.Add(new Asset{Original=p,Current=p,Stage="stored"});}
      try {
        app.State.Assets=oldA.Concat(extra).ToList();
        // Entries use a fixed Size of 12 and type TXT rather than reading each file, since only
        // the count and paths matter for virtualization.
        app.Entries=oldE.Concat(extra.Select(v=>new Entry{Path=v.Current,Name=Path.GetFileName(v.Current),Type="TXT",Size=12})).ToList();
        app.State.Tasks=Enumerable.Range(0,100).Select(i=>new Todo{Text="隔离负载事项 "+i}).ToList();
        // Unfolding the panel and pinning its height to 380 in details view gives a bounded
        // viewport, so only part of the 1000 rows can be visible.
        files.Place.Folded=false; files.Place.H=380; files.Place.View="details"; files.ApplyShape();
        var sw=Stopwatch.StartNew();
        // i%1000 cycles through the fixtures, so each of the 1000 assets is looked up 100 times;
        // the elapsed time includes the Assert calls.
        for(int i=0;i<100000;i++) Assert(app.Store.Find(extra[i%1000].Current)==extra[i%1000],"indexed asset lookup remains accurate at 1000 files");
        // The stopwatch is restarted here so the render figure excludes the lookup loop; it covers
        // the files panel plus every tasks panel.
        long lookup=sw.ElapsedMilliseconds; sw.Restart(); app.RenderFiles(); foreach(var p in app.Panels.OfType<TasksPanel>()) p.Render(); Pump(80); long render=sw.ElapsedMilliseconds;
        foreach(string mode in new[]{"details","small","large"}) {
          files.Place.View=mode; files.Render(); Pump(80);
          Console.WriteLine("VIRTUAL "+mode+": "+files.VirtualMeasurements);
          // A realized count from 1 to 99 out of 1000 entries shows that tiles are created only
          // for the viewport and not for the whole list.
          Assert(files.FileListVirtualized && files.RealizedFileTileCount>0 && files.RealizedFileTileCount<100,"1000-item view realizes only viewport tiles: "+mode);
          // Two items near the start are selected before scrolling to the last fixture, so the
          // check proves the selection count survives tile recycling.
          files.SelectPaths(new[]{extra[100].Current,extra[101].Current}); files.ScrollVirtualTo(extra[999].Current); Pump(80);
          Assert(files.RealizedFilePaths.Contains(extra[999].Current) && files.SelectedCount==2,"recycled scrolling reaches target and preserves independent multi-selection: "+mode);
          Capture(files,Path.Combine(root,"virtual-"+mode+"-v011.png"));
        }
        // The working set is divided by 1048576 to report megabytes.
        Capture(files,Path.Combine(root,"density-v0106.png")); Console.WriteLine("MEASURE: 1000 physical fixture files / 100 tasks; 100000 indexed lookups="+lookup+"ms; full virtualized render="+render+"ms; realized tiles="+files.RealizedFileTileCount+"; working set="+(Process.GetCurrentProcess().WorkingSet64/1048576)+"MB (isolated regression process)");
      } finally { app.State.Assets=oldA; app.Entries=oldE; app.State.Tasks=oldT; app.RenderFiles(); app.RefreshTaskWidgets(false); }
    }

    /// <summary>
    /// Covers the base appearance presets, per-panel text color overrides, display density, layout
    /// preset round-trips and the readability backing. Four global strings and the files panel's
    /// local text settings are saved first and written back directly in the finally block.
    /// </summary>
    private static void DisplayQA(DesktopApp app, FilesPanel files, string root) {
      string[] oldBase={ app.State.BaseAppearance, app.State.BaseSurfaceColor, app.State.TextColor, app.State.DisplayDensity };
      var task=app.Panels.OfType<TasksPanel>().First(); bool oldUse=files.Place.UseGlobalTextColor; string oldLocal=files.Place.TextColor;
      try {
        // The local text color is set before switching to dark, so the assertion below can show
        // that a preset change leaves the panel override in place.
        app.SetTextColor(files,"#405576",true); app.SetBaseAppearance("dark");
        // Only panels that inherit the global surface color are expected to take the dark surface;
        // the global text color must change while the files panel keeps its own color.
        Assert(app.State.TextColor=="#EFF6EF" && files.EffectiveTextColor=="#405576" && app.Panels.Where(p=>p.Place.UseGlobalSurfaceColor).All(p=>p.Place.Color=="#202B28"),"dark preset updates inherited colors while retaining local text override");
        var window=app.CreateDisplayPreferencesWindow(); window.Show(); Pump(80);
        CaptureElement(window,Path.Combine(root,"display-v011.png")); window.Close();
        // UpdateLayout after each density change makes FirstTwoRowsHeight reflect the new spacing;
        // the compact height must be strictly below the comfortable one.
        app.SetDisplayDensity("comfortable"); task.UpdateLayout(); double normal=task.FirstTwoRowsHeight; app.SetDisplayDensity("compact"); task.UpdateLayout();
        Assert(task.FirstTwoRowsHeight<normal,"compact density reduces list spacing while keeping type sizes");
        // The preset is saved while the state is dark and compact, then both values are changed,
        // so loading the preset must bring both back.
        app.SaveLayoutPreset("显示样式验收"); app.SetBaseAppearance("light"); app.SetDisplayDensity("comfortable"); app.LoadLayoutPreset("显示样式验收");
        Assert(app.State.BaseAppearance=="dark" && app.CompactDensity,"layout snapshots retain base appearance and density");
        // Alpha is on a 0–255 scale, so above 100 means the white text gets a visibly opaque
        // backing on the light surface.
        app.SetBaseAppearance("light"); app.SetTextColor(files,"#FFFFFF",true); Assert(((SolidColorBrush)files.ReadabilitySurface).Color.A>100,"white custom text on light inherited surface receives reading backing even above 60% opacity");
        files.Place.Folded=false; files.Render(); Capture(files,Path.Combine(root,"white-text-readability-v100.png"));
        Console.WriteLine("PASS: virtualized details/small/large views at 1000 files, recycled target scrolling and selection; light/dark inherited surfaces, local color retention, compact density, layout roundtrip and white-on-light reading backing");
      } finally {
        // Assigning the fields directly skips the setters, so the panels are refreshed by hand on
        // the following lines.
        app.State.BaseAppearance=oldBase[0]; app.State.BaseSurfaceColor=oldBase[1]; app.State.TextColor=oldBase[2]; app.State.DisplayDensity=oldBase[3];
        // Inheriting panels get the saved base surface color back; every panel is reshaped so the
        // restored values are drawn.
        files.Place.UseGlobalTextColor=oldUse; files.Place.TextColor=oldLocal; foreach(var p in app.Panels){ if(p.Place.UseGlobalSurfaceColor) p.Place.Color=oldBase[1]; p.ApplyShape(); }
        app.RenderFiles(); app.RefreshTaskWidgets(false);
      }
    }

    /// <summary>
    /// Replacing Tasks with an empty list lets the Single calls below find exactly the tasks this
    /// test creates. The finally block puts the old list and filter back and saves.
    /// </summary>
    private static void WorkContextQA(DesktopApp app, string root) {
      var task=app.Panels.OfType<TasksPanel>().First(); var oldTasks=app.State.Tasks; string oldFilter=task.Filter;
      try {
        app.State.Tasks=new List<Todo>(); task.Filter="全部";
        var baseline=new DateTime(2031,1,10,9,0,0);
        var parsed=NaturalTime.Parse("明天下午三点交报表，提前半小时提醒",baseline);
        // From the baseline, the deadline must land at 15:00 on the next day, and the reminder
        // exactly 30 minutes earlier as a separate value.
        Assert(parsed.Title=="交报表" && parsed.Due==baseline.Date.AddDays(1).AddHours(15) && parsed.RemindAt==parsed.Due.AddMinutes(-30),"natural deadline and independent early reminder");
        Assert(NaturalTime.Parse("每天上午9点确认报表",baseline).Repeat=="daily","recurrence recognition");
        // An input with no time must leave a non-empty Note, so the draft stays open for editing
        // instead of being created silently.
        Assert(NaturalTime.Parse("交报表，提前半小时提醒",baseline).Note!="","ambiguous early reminder remains editable rather than silently creating");
        // The draft goes through the same QuickAdd path the UI uses; the list was empty, so Single
        // returns the new task.
        task.Draft="明天下午三点交报表，提前半小时提醒"; task.QuickAdd(); var create=app.State.Tasks.Single();
        Assert(create.RemindAt==create.Due.AddMinutes(-30) && Model.IsDue(create,create.RemindAt) && !NaturalTime.Expired(create,create.RemindAt),"real task route persists early reminder without premature expiry");
        var asset=app.State.Assets.First(a=>a.Stage=="stored" && !a.Directory); string path=asset.Current;
        // Passing the same path twice must produce a single asset id, and the file must stay where
        // it is.
        Assert(task.LinkTaskFiles(create,new[]{path,path}) && create.AssetIds.Count==1 && File.Exists(path),"attachments share existing entity with no physical move");
        app.Store.Restore(asset,false,null);
        // The attachment is resolved through its asset id, so it must report the path the restore
        // moved the file to, not a stored copy.
        Assert(app.State.Assets.Single(a=>create.AssetIds.Contains(a.Id)).Current==asset.Original,"attachment resolves updated path after restore");
        // Collecting and rescanning returns the asset to storage before the recurrence checks
        // reuse the task's links.
        app.Store.Collect(asset.Current); app.Scan();
        // A due time two hours ahead with a daily repeat means completing the task must create the
        // next occurrence.
        create.Group="项目资料"; create.Repeat="daily"; create.Due=DateTime.Now.AddHours(2); create.RemindAt=create.Due.AddMinutes(-30);
        task.SetDone(create,true);
        Assert(create.Done && app.State.Tasks.Count==2,"complete recurrence creates exactly one next occurrence");
        var nextTask=app.State.Tasks.Single(t=>t!=create);
        Assert(nextTask.Due==create.Due.AddDays(1) && nextTask.RemindAt==nextTask.Due.AddMinutes(-30) && nextTask.AssetIds.SequenceEqual(create.AssetIds),"next occurrence retains interval and identity links");
        // Completing the task a second time while it is already done must not add a third task.
        task.SetDone(create,true); Assert(app.State.Tasks.Count==2,"repeated completion does not duplicate recurrence");
        // A single Undo must clear Done and remove the generated occurrence together.
        task.Undo(); Assert(!create.Done && app.State.Tasks.Count==1,"completion undo removes generated occurrence atomically");
        // While this handle holds the state file's .tmp companion without sharing, the checks in
        // the try block expect saving to fail. The handle is released in finally so later saves
        // succeed.
        var lockFile=new FileStream(app.StateFilePath+".tmp",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        // The rejected schedule moves the due time three days and switches to weekly; both the due
        // time and the daily repeat must stay unchanged.
        try { task.SetDone(create,true); Assert(!create.Done && app.State.Tasks.Count==1,"failed recurring persistence rolls back parent and next item"); var oldDue=create.Due; task.SetSchedule(create,oldDue.AddDays(3),DateTime.MinValue,true,false,"weekly"); Assert(create.Due==oldDue && create.Repeat=="daily","failed schedule commit rolls back complete schedule"); }
        finally { lockFile.Dispose(); }
        // With the lock gone, the same kind of call commits and sets Repeat to weekly, which the
        // reload check below depends on.
        task.SetSchedule(create,create.Due,create.Due.AddMinutes(-30),false,false,"weekly"); Assert(!task.SaveFailureVisible,"schedule retry clears failure feedback");
        // Each dialog is shown, checked against the screen work area, captured and closed before
        // the next one opens.
        foreach(var item in new[]{Tuple.Create(task.CreateTaskDetailsWindow(create),"task-schedule-v012.png"),Tuple.Create(task.CreateTaskFilesWindow(create),"task-files-v012.png"),Tuple.Create(app.CreateWorkContextWindow("项目资料"),"work-context-v012.png"),Tuple.Create(app.CreateWorkReviewWindow("项目资料"),"work-review-v012.png"),Tuple.Create(app.CreateArchiveSelectionWindow("项目资料"),"archive-selection-v012.png")}){
          item.Item1.Show(); Pump(80); Assert(item.Item1.ActualHeight<SystemParameters.WorkArea.Height,"work dialog fits actual work area"); CaptureElement(item.Item1,Path.Combine(root,item.Item2)); item.Item1.Close();
        }
        // The path list from before the archive preview is compared after cancelling to prove no
        // file moved.
        var beforeEntries=app.State.Assets.Select(a=>a.Current).ToArray();
        // ArchiveTheme opens its preview window itself, so the test finds it as the last visible
        // window with that title.
        app.ArchiveTheme("项目资料"); Pump(80); var archive=app.Windows.Cast<Window>().Last(w=>w.IsVisible && w.Title=="选择归档资料");
        Assert(Descendants<CheckBox>(archive).Any() && Descendants<CheckBox>(archive).All(c=>!(c.IsChecked??false)),"legacy assistance archive entry starts with editable unselected preview");
        // Raising Click directly on the cancel button follows the same handler a user click would.
        Descendants<Button>(archive).Single(b=>Convert.ToString(b.Content)=="取消").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert(beforeEntries.SequenceEqual(app.State.Assets.Select(a=>a.Current)),"cancelled assistance archive preview does not move any entity");
        // The state is read from disk, so the check covers what was actually serialized. Only one
        // task remains, because Undo removed the occurrence and the locked completion rolled back.
        var reloaded=Model.Read(app.StateFilePath).Tasks.Single();
        Assert(reloaded.AssetIds.SequenceEqual(create.AssetIds) && reloaded.RemindAt==create.RemindAt && reloaded.Repeat=="weekly","schedule and attachments survive actual serialization");
        Console.WriteLine("PASS: independent early reminders, natural recurrence, entity-identity attachments after restore/recollection, idempotent recurring completion and undo, failed transaction rollback, designed theme/review/schedule/attachment/archive dialogs and consistent user-selected archive entry");
      } finally { app.State.Tasks=oldTasks; task.Filter=oldFilter; app.RefreshTaskWidgets(false); app.Save(); }
    }

    /// <summary>
    /// Covers opt-in local suggestions, ignoring candidates, and the AI client's HTTP success,
    /// error, timeout, cancel and bounds handling against loopback fixtures. The opt-in flag and
    /// copies of the ignored and usage lists are put back in finally.
    /// </summary>
    private static void AssistanceQA(DesktopApp app, string root) {
      bool oldSuggest=app.State.LocalSuggestions; var oldIgnored=app.State.IgnoredCandidates.ToList(); var oldUses=app.State.Uses.ToList();
      try {
        var asset=app.State.Assets.First(a=>a.Stage=="stored" && !a.Directory);
        // With the opt-in flag off, no candidates may be returned at all.
        app.State.LocalSuggestions=false; Assert(app.LocalCandidates("",null).Count==0,"suggestions are disabled without opt-in");
        // RecordUse logs an open of the asset, so its candidate's reason is expected to mention
        // opening and to point at an existing file.
        app.State.LocalSuggestions=true; app.RecordUse(asset.Current); var candidate=app.LocalCandidates("",null).First(a=>a.Asset==asset); Assert(candidate.Reason.Contains("打开") && File.Exists(candidate.Asset.Current),"local candidates explain actual usage and point to real entity");
        // The ignored list is cleared after the check so the screenshot below shows candidates
        // again.
        app.IgnoreCandidate(candidate); Assert(!app.LocalCandidates("",null).Any(a=>a.Key==candidate.Key),"ignored candidate stays suppressed"); app.State.IgnoredCandidates.Clear();
        var suggestionWindow=app.CreateLocalSuggestionsWindow("",null); suggestionWindow.Show(); Pump(80); CaptureElement(suggestionWindow,Path.Combine(root,"local-suggestions-v013.png")); suggestionWindow.Close();
        // A minimal response with one choice; Ask is expected to return that message's content
        // text.
        string ok="{\"choices\":[{\"message\":{\"content\":\"测试建议，不执行动作\"}}]}";
        using(var server=new AiTransportFixture(200,ok,0)) Assert(AiClient.Ask(server.Request(),"deepseek-flash","公开测试文本").GetAwaiter().GetResult()=="测试建议，不执行动作","real HTTP fixture exercises production text body/response parsing");
        // Each status code must raise WebException, and ErrorMessage must turn it into non-empty
        // feedback.
        foreach(int code in new[]{401,402,429,503}) using(var server=new AiTransportFixture(code,"{}",0)) { try { AiClient.Ask(server.Request(),"deepseek-flash","公开测试文本").GetAwaiter().GetResult(); Assert(false,"error response should fail"); } catch(WebException ex) { Assert(!string.IsNullOrWhiteSpace(AiClient.ErrorMessage(ex)),"HTTP error has actionable feedback"); } }
        // The request timeouts of 100 are set well below the fixture's delay argument of 700, so
        // the call must fail with a Timeout status.
        using(var server=new AiTransportFixture(200,ok,700)) { var request=server.Request(); request.Timeout=100; request.ReadWriteTimeout=100; try { AiClient.Ask(request,"deepseek-flash","公开测试文本").GetAwaiter().GetResult(); Assert(false,"timeout must be observed"); } catch(WebException ex) { Assert(ex.Status==WebExceptionStatus.Timeout,"actual response delay respects timeout"); } }
        // Abort is called right after Ask starts, before the delayed reply arrives, so the pending
        // task must fail as RequestCanceled.
        using(var server=new AiTransportFixture(200,ok,700)) { var request=server.Request(); var pending=AiClient.Ask(request,"deepseek-flash","公开测试文本"); request.Abort(); try { pending.GetAwaiter().GetResult(); Assert(false,"cancel must abort request"); } catch(WebException ex) { Assert(ex.Status==WebExceptionStatus.RequestCanceled,"cancel aborts production request"); } }
        // 130000 bytes of ASCII must make ReadBounded throw InvalidDataException rather than
        // return the text.
        bool rejected=false; try { AiClient.ReadBounded(new MemoryStream(Encoding.UTF8.GetBytes(new string('x',130000)))); } catch(InvalidDataException) { rejected=true; } Assert(rejected,"oversized response is rejected before UI display");
        // Any exception counts here; the only requirement is that an empty object is not parsed as
        // a suggestion.
        bool malformed=false; try { AiClient.Parse("{}"); } catch { malformed=true; } Assert(malformed,"malformed response does not appear as successful suggestion");
        Console.WriteLine("PASS: opt-in explainable local suggestions, durable ignore, real loopback HTTP success/auth/balance/rate/server failures, timeout/cancel and bounded malformed response; paid DeepSeek generation remains unverified without a user key");
      } finally { app.State.LocalSuggestions=oldSuggest; app.State.IgnoredCandidates=oldIgnored; app.State.Uses=oldUses; app.Save(); }
    }

    /// <summary>
    /// Covers settings export and restore, rollback when persistence fails, backup validation,
    /// hotkeys, startup isolation, and installing and removing the program. The settings snapshot
    /// is restored only at the end and not in a finally block.
    /// </summary>
    private static void PublishingQA(DesktopApp app, string root) {
      var backup=app.SnapshotSettings();
      var task=app.Panels.OfType<TasksPanel>().First(); var assets=app.State.Assets; string vault=app.State.Vault,key=app.State.AIKey; bool auto=app.State.Automatic;
      // Byte hashes of existing asset files, keyed by Id, let the test prove later that a restore
      // did not touch entity contents.
      var originalPaths=assets.Select(a=>a.Current).ToArray(); var originalHashes=assets.Where(a=>!a.Directory && File.Exists(a.Current)).ToDictionary(a=>a.Id,a=>PackageDeployment.Hash(a.Current));
      string file=Path.Combine(root,"settings-backup.xml"); app.ExportSettings(file); string exported=File.ReadAllText(file);
      // The exported text must contain neither the vault path nor the AIKey or Assets elements.
      Assert(!exported.Contains(vault) && !exported.Contains("<AIKey>") && !exported.Contains("<Assets>"),"settings backup excludes vault paths, credentials and entity registry");
      var read=DesktopApp.ReadSettingsBackup(file);
      // The text color is changed and a task added and saved before restoring, so the restore has
      // real differences to undo.
      app.State.TextColor="#405576"; app.State.Tasks.Add(new Todo{Text="恢复前临时事项"}); app.Save(); app.RestoreSettings(read);
      // ReferenceEquals shows the live asset list object was kept rather than replaced, while the
      // vault, key and automatic flag stay as they were.
      Assert(app.State.TextColor==backup.Text && app.State.Tasks.Count==backup.Tasks.Count && object.ReferenceEquals(assets,app.State.Assets) && app.State.Vault==vault && app.State.AIKey==key && app.State.Automatic==auto,"restoration updates settings while retaining live entities and operational controls");
      Assert(originalPaths.SequenceEqual(app.State.Assets.Select(a=>a.Current)) && originalHashes.All(item=>PackageDeployment.Hash(app.State.Assets.First(a=>a.Id==item.Key).Current)==item.Value),"configuration restoration does not move or alter actual entity bytes");
      // The same .tmp lock makes RestoreSettings throw IOException; the color and every panel's
      // placement reference in Layout must stay unchanged.
      var writeLock=new FileStream(app.StateFilePath+".tmp",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
      try { string oldColor=app.State.TextColor; read.Text="#7D5144"; bool rejected=false; try { app.RestoreSettings(read); } catch(IOException) { rejected=true; } Assert(rejected && app.State.TextColor==oldColor && app.Panels.All(panel=>app.State.Layout.Contains(panel.Place)),"failed settings restoration preserves live values and placement references"); }
      finally { writeLock.Dispose(); } read.Text=backup.Text;
      // A fresh snapshot with an invalid color in its first layout entry is passed only to
      // ValidateBackup, so live settings are never exposed to it.
      var baseline=app.SnapshotSettings(); baseline.Layout[0].Color="bad-color"; bool malformed=false;
      try { DesktopApp.ValidateBackup(baseline); } catch(InvalidDataException) { malformed=true; }
      Assert(malformed,"malformed surface color is rejected before altering settings");
      Assert(app.NativeHotkeyConflictQA(),"actual native hotkey conflict is detected and both test registrations released");
      // The test expects the current shortcut to be none and to stay none after the invalid key is
      // rejected.
      Assert(!app.SetSearchShortcut("invalid",out _) && app.State.SearchShortcut=="none","unsupported global key retains original configuration");
      Assert(!app.SetStartup(true,out _),"isolated run refuses to change Windows login startup");
      // Install copies the running program from the base directory into a folder under root and
      // returns that folder's path.
      string install=Path.Combine(root,"installed-programs"); string installed=PackageDeployment.Install(AppDomain.CurrentDomain.BaseDirectory,install);
      Assert(PackageDeployment.Hash(Path.Combine(installed,"Norvetra.exe"))==PackageDeployment.Hash(System.Reflection.Assembly.GetExecutingAssembly().Location),"actual installed executable is hash-identical to tested binary");
      // A second install of the same version must return the same folder.
      Assert(PackageDeployment.Install(AppDomain.CurrentDomain.BaseDirectory,install)==installed,"same-version installation is repeatable without replacing content");
      string shortcut=Path.Combine(root,"qa-start.lnk"); PackageDeployment.CreateShortcut(Path.Combine(installed,"Norvetra.exe"),shortcut);
      Assert(PackageDeployment.ShortcutTarget(shortcut)==Path.Combine(installed,"Norvetra.exe"),"actual Windows shell link resolves installed executable");
      // The note is not in the install manifest, so it must survive while Norvetra.exe is deleted;
      // the returned list is expected to be empty.
      string note=Path.Combine(installed,"用户保留资料.txt"); File.WriteAllText(note,"keep-me"); var removed=PackageDeployment.RemoveOwnedFiles(installed,install);
      Assert(removed.Count==0 && File.ReadAllText(note)=="keep-me" && !File.Exists(Path.Combine(installed,"Norvetra.exe")),"manifest removal deletes owned program files and preserves unknown user data");
      // root contains the install folder rather than lying inside it, so ValidateFolder must throw
      // IOException.
      bool escaped=false; try { PackageDeployment.ValidateFolder(root,install); } catch(IOException) { escaped=true; }
      Assert(escaped,"installation cleanup rejects paths outside its explicit root");
      // The folder name must be v followed by the executable's ProductVersion.
      Assert(Path.GetFileName(installed)=="v"+FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).ProductVersion,"candidate installation retains release label to avoid collision with stable-version folder");
      foreach(var item in new[]{Tuple.Create(app.CreateSettingsBackupWindow(),"backup-v100.png"),Tuple.Create(app.CreateSystemPreferencesWindow(),"system-preferences-v100.png"),Tuple.Create(app.CreateMaintenanceWindow(),"maintenance-v100.png")}){ item.Item1.Show(); Pump(80); Assert(item.Item1.ActualHeight<SystemParameters.WorkArea.Height,"release maintenance surface fits actual work area"); CaptureElement(item.Item1,Path.Combine(root,item.Item2)); item.Item1.Close(); }

      // The snapshot taken at the start is put back here; if an assertion above throws, this
      // restore does not run.
      app.RestoreSettings(backup);
      Console.WriteLine("PASS: actual backup/export/restore and rollback retain entity identity/bytes, invalid settings rejection, native hotkey conflict cleanup, startup isolation, hash-verified candidate installation, Windows shortcut resolution and manifest-only removal preserving user data; designed maintenance/backup/shortcut dialogs");
    }

    /// <summary>
    /// Places a separate top-level window over a visible panel and checks that the native recovery
    /// moves the panel back above it, and does nothing when nothing has changed.
    /// </summary>
    private static void DesktopLayerQA(DesktopApp app) {
      var visiblePanel=app.Panels.First(p=>p.Key!="toolbar" && p.Place.Visible); visiblePanel.Show();
      // Owner is cleared so the host is an independent top-level window that the panel can sit
      // below.
      var host=UI.Dialog("桌面层级隔离验收",300); host.Owner=null; host.Show(); Pump(80);
      IntPtr hostHandle=new WindowInteropHelper(host).Handle; IntPtr panelHandle=new WindowInteropHelper(visiblePanel).Handle;
      // The host is repositioned in z-order only, with zero coordinates and size; the next
      // assertion expects the panel to be covered afterwards.
      Native.SetWindowPos(hostHandle,IntPtr.Zero,0,0,0,0,19u);
      Assert(DesktopApp.IsBelowHost(panelHandle,hostHandle),"fixture covers native module without minimizing it");
      // DesktopRecoveryCount is compared before and after to prove that a recovery actually ran.
      int before=app.DesktopRecoveryCount; app.RecoverAgainstTestHost(hostHandle);
      Assert(!DesktopApp.IsBelowHost(panelHandle,hostHandle) && app.DesktopRecoveryCount>before,"native layer recovery rescues a covered non-minimized module");
      // A second call with the layering already correct must leave the counter unchanged.
      before=app.DesktopRecoveryCount; app.RecoverAgainstTestHost(hostHandle); Assert(app.DesktopRecoveryCount==before,"unchanged layer recovery avoids repeated z-order operations");
      host.Close();
      Console.WriteLine("PASS: actual native z-order coverage/recovery and idle no-op in isolated host; physical Show Desktop remains a separate device gate");
    }
  }
}
