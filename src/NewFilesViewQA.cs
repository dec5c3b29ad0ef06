using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Norvetra {
 // Visual verifier for the ephemeral new-file filter. It uses a temporary settings file
 // and disposable desktop fixture; it never mutates the user's real Desktop or settings.
 public static class NewFilesViewQA {
  /// <summary>
  /// Throws on the first failed check; the catch in Run turns that into exit code 1.
  /// </summary>
  static void Check(bool ok,string text){if(!ok)throw new Exception(text);Console.WriteLine("PASS "+text);}
  /// <summary>
  /// Lays the window out before rendering and rounds its size up to whole pixels so the edge is not
  /// cropped.
  /// </summary>
  static void Capture(Window w,string path){w.UpdateLayout();var fe=(FrameworkElement)w.Content;var bitmap=new RenderTargetBitmap((int)Math.Ceiling(fe.ActualWidth),(int)Math.Ceiling(fe.ActualHeight),96,96,PixelFormats.Pbgra32);bitmap.Render(fe);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using(var stream=File.Create(path))encoder.Save(stream);}
  /// <summary>
  /// Blocks in a nested frame until a Background-priority item runs. Work queued at higher
  /// priorities, such as layout and render, completes before the next check.
  /// </summary>
  static void Pump(){var frame=new DispatcherFrame();Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,new Action(()=>frame.Continue=false));Dispatcher.PushFrame(frame);}
  /// <summary>
  /// Each run gets its own GUID folder, so its desktop fixture and settings never touch another
  /// run's files.
  /// </summary>
  public static int Run(){Console.SetOut(new StreamWriter(Console.OpenStandardOutput()){AutoFlush=true});string root=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"qa","new-files-view-"+Guid.NewGuid().ToString("N"));string desktop=Path.Combine(root,"desktop");Directory.CreateDirectory(desktop);var app=new DesktopApp(Path.Combine(root,"settings.xml"),new[]{desktop},false);int exit=0;
   // Deferred to ApplicationIdle because the body needs the dispatcher started by app.Run.
   app.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,new Action(()=>{try{
    var panel=new FilesPanel(app,"工作文档",40,40);app.Panels.Add(panel);panel.Show();
    // Every file holds "original-" plus its name, so a later move or overwrite shows up as a
    // content mismatch.
    var assets=new List<Asset>();foreach(string name in new[] {"旧报表.xlsx","新增1.pdf","新增2.pdf","新增3.pdf"}){string p=Path.Combine(desktop,name);File.WriteAllText(p,"original-"+name);assets.Add(app.Store.Collect(p));}
    // Skip(1) marks only the three PDFs as new. The spreadsheet is the single file the Excel
    // filter shows.
    app.Scan();app.State.NewMemberships=assets.Skip(1).Select(a=>new MembershipStamp(){Group="工作文档",AssetId=a.Id,Added=DateTime.Now}).ToList();app.Save();
    // A prior category filter hides the new unrelated files, then the badge temporarily opens all three.
    panel.SelectDocumentFilter("Excel");Check(panel.VisibleFileCount==1,"prior document filter shows one original spreadsheet");
    // Pump lets the click's queued updates finish before the visible count is read.
    panel.NewFilesBadge.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));Pump();Check(panel.NewOnlyView&&panel.VisibleFileCount==3,"badge button opens three new files ignoring prior filter");Check(panel.Place.DocumentFilter=="Excel","new-only view never mutates saved category filter");
    // Same ephemeral state survives light/dark theme switches.
    foreach(string theme in new[] {"light","dark"}){app.SetBaseAppearance(theme);Pump();Check(panel.NewOnlyView&&panel.VisibleFileCount==3&&app.NewCount("工作文档")==3,"theme switch preserves new-file state "+theme);Capture(panel,Path.Combine(root,theme+"-new-files.png"));}
    // A failed notice save publishes no partial removal and restores the whole in-memory set.
    using(var blocker=new FileStream(app.StateFilePath+".tmp",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))Check(!app.TryMarkRead("工作文档",assets[1].Id)&&app.NewCount("工作文档")==3&&panel.VisibleFileCount==3,"failed notice save restores all unread memberships and visible files");
    // Viewing an item clears exactly that notice while preserving the other two.
    Check(app.TryMarkRead("工作文档",assets[1].Id)&&app.NewCount("工作文档")==2&&panel.VisibleFileCount==2,"viewing one item only removes its unread marker");Check(Model.Read(app.StateFilePath).NewMemberships.Count==2&&Model.Read(app.StateFilePath).Layout.First(p=>p.Key==panel.Key).DocumentFilter=="Excel","remaining markers and original filter persist together");
    // Escape is a panel-scoped command and never changes the saved, user-selected category filter.
    var source=PresentationSource.FromVisual(panel);panel.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice,source,0,Key.Escape){RoutedEvent=Keyboard.KeyDownEvent});Pump();Check(!panel.NewOnlyView&&panel.VisibleFileCount==1&&panel.Place.DocumentFilter=="Excel","Escape restores original category view");
    // Reads each file at its Current location but compares against its Original name, so content
    // must follow the file wherever it sits.
    Check(assets.All(a=>File.ReadAllText(a.Current)=="original-"+Path.GetFileName(a.Original))&&app.State.Assets.Count==4,"new-file interaction never moves copies or changes physical contents");
    // Launcher refusal, exception, and failure to persist the notice removal all keep the
    // unread marker. A successful launch clears it only once the removal is saved.
    int launches=0;app.FileLaunchForTest=path=>{launches++;return false;};
    // The counter proves the launcher was actually called once, and that a refusal alone keeps the
    // marker.
    Check(!app.OpenAndMarkRead("工作文档",assets[2].Id)&&app.NewCount("工作文档")==2&&launches==1,"rejected launch never clears new-file marker");
    // OpenAndMarkRead must absorb this exception and return false; if it propagated, the check
    // would never run.
    app.FileLaunchForTest=path=>{launches++;throw new IOException("fixture launch unavailable");};
    Check(!app.OpenAndMarkRead("工作文档",assets[2].Id)&&app.NewCount("工作文档")==2,"throwing launcher retains unread notice");
    app.FileLaunchForTest=path=>{launches++;return true;};
    // The launcher accepts while the held .tmp path makes the save fail, so the marker must
    // survive for a retry.
    using(var blocker=new FileStream(app.StateFilePath+".tmp",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))Check(!app.OpenAndMarkRead("工作文档",assets[2].Id)&&app.NewCount("工作文档")==2,"accepted launch with failed notice save retains marker for retry");
    // Same asset, retried once the blocker is released; only now may the count drop to 1.
    Check(app.OpenAndMarkRead("工作文档",assets[2].Id)&&app.NewCount("工作文档")==1,"accepted launch clears only successfully saved notice");Check(Model.Read(app.StateFilePath).NewMemberships.Count==1,"successful launch notice removal persists");
    // A missing physical file is rejected before the launcher is reached.
    int beforeMiss=launches;string missing=assets[3].Current;File.Move(missing,missing+".fixture-backup");
    // The finally restores the file and clears the fake launcher, even if the check throws, before
    // shutdown closes the windows.
    try{Check(!app.OpenAndMarkRead("工作文档",assets[3].Id)&&launches==beforeMiss&&app.NewCount("工作文档")==1,"missing physical file is rejected before launcher and retains notice");}finally{File.Move(missing+".fixture-backup",missing);app.FileLaunchForTest=null;}
    Console.WriteLine("QA "+root);
   }catch(Exception failure){Console.WriteLine(failure);exit=1;}finally{app.Exiting=true;foreach(Window w in app.Windows.Cast<Window>().ToList())w.Close();app.Shutdown();}
  }));
  // Run blocks until the finally block calls Shutdown; the lambda has set `exit` by then.
  app.Run();return exit;
 }
}
}
