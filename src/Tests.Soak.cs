/*
 * Runs a timed soak test of the desktop app on a DispatcherTimer that fires every 10 seconds. Each
 * tick rescans and checks that a typed task draft survives. It also checks that the file list is
 * rebuilt only on view changes, that realized tiles stay bounded, and that 100 tasks and the first
 * asset's hash are intact. Every sixth tick changes the view and appends a memory sample to
 * samples.json. When the configured minutes pass, or any check throws, the test restores the
 * desktop files, writes result.json and shuts the app down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Serialization;
using Microsoft.Win32;
namespace Norvetra
{
 public static partial class Tests
 {
  /// <summary>
  /// Walks the visual tree depth-first, yielding the node itself before its children, in child
  /// order.
  /// </summary>
  static IEnumerable<T> Descendants<T>(DependencyObject node) where T:DependencyObject
  {
   if(node is T match)yield return match;
   for(var i=0;i<VisualTreeHelper.GetChildrenCount(node);i++)foreach(var item in Descendants<T>(VisualTreeHelper.GetChild(node,i))) yield return item;
  }
  static int Soak(string root,string desktop,DesktopApp app,Asset firstAsset,string initial,string checksum)
  {
   // Reads the value that follows --minutes, parsed with invariant culture; without the flag the
   // run lasts 10 minutes.
   var minutes=int.Parse(Array.IndexOf(Environment.GetCommandLineArgs(),"--minutes")>=0?Environment.GetCommandLineArgs()[Array.IndexOf(Environment.GetCommandLineArgs(),"--minutes")+1]:"10",System.Globalization.CultureInfo.InvariantCulture);
   FilesPanel files=app.Panels.OfType<FilesPanel>().First();TasksPanel tasks=app.Panels.OfType<TasksPanel>().First();ClockPanel clock=app.Panels.OfType<ClockPanel>().First();
   var watch=Stopwatch.StartNew();var timer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(10)};var samples=new List<object>();long firstMemory=0;int cycles=0,code=0;
   bool IsInitial(Asset a)=>a.Original==initial;
   timer.Tick+=(_,__)=>
   {
    try
    {
     cycles++;
     tasks.Draft="持续保留的输入草稿";
     var listRevision=files.ListRevision;
     app.Scan();
     Assert(tasks.Draft=="持续保留的输入草稿","soak preserves task draft");
     // The view rotates by tick number: tick 6 gives small, 12 details, 18 large, 24 details and
     // 36 large. The scroll index (cycles*17)%1000 is 102 at tick 6, so the app needs at least
     // 1000 entries.
     if(cycles%6==0)
     {
      files.Place.View=cycles%18==0?"large":cycles%12==0?"details":"small";files.InvalidateFileList();
      files.ScrollVirtualTo(app.Entries[(cycles*17)%1000].Path);
     }
     else Assert(files.ListRevision==listRevision,"unchanged scan reuses file tree");
     clock.Tick();
     files.UpdateLayout();Pump(80);
     Console.WriteLine("SOAK_VIEW: "+files.VirtualMeasurements);
     Assert(files.RealizedFileTileCount>0&&files.RealizedFileTileCount<100,"soak bounds realized rows");
     Assert(app.State.Tasks.Count==100&&File.Exists(firstAsset.Current)&&PackageDeployment.Hash(firstAsset.Current)==checksum,"soak preserves entity and task count");
     if (cycles%6==0)
     {
      // The first sample, taken at tick 6 (about a minute in), becomes the baseline memory
      // reported at the end.
      var memory=Process.GetCurrentProcess().PrivateMemorySize64;if(firstMemory==0)firstMemory=memory;samples.Add(new{ElapsedSeconds=Math.Round(watch.Elapsed.TotalSeconds,1),PrivateMB=Math.Round(memory/1048576.0,1),WorkingSetMB=Math.Round(Process.GetCurrentProcess().WorkingSet64/1048576.0,1),Realized=files.RealizedFileTileCount,Revisions=files.ListRevision});
      File.WriteAllText(Path.Combine(root,"samples.json"),new JavaScriptSerializer().Serialize(samples));
      Console.WriteLine("SAMPLE: "+watch.Elapsed.TotalMinutes.ToString("0.0")+"min; private "+memory/1048576+"MB; tiles "+files.RealizedFileTileCount);
     }
     if(watch.Elapsed.TotalMinutes>=minutes)
     {
      // Collecting, draining finalizers and collecting again frees objects released by finalizers
      // before the final memory reading.
      timer.Stop();GC.Collect();GC.WaitForPendingFinalizers();GC.Collect();
      var memory = Process.GetCurrentProcess().PrivateMemorySize64;
      Console.WriteLine("END: elapsed="+watch.Elapsed.TotalMinutes.ToString("0.00")+"min, cycles="+cycles+", initial sampled private="+firstMemory/1048576+"MB, final private="+memory/1048576+"MB; no loss/draft failure/realization overflow observed; no claim about physical workflows");
      // Shutdown preparation must leave nothing behind, the desktop must be back to 1000 files,
      // and the initial file must match its checksum.
      var leftovers=app.PrepareSystemShutdown();Assert(leftovers.Count==0&&Directory.GetFiles(desktop).Length==1000&&PackageDeployment.Hash(initial)==checksum,"soak exit restores all actual fixture files");
      File.WriteAllText(Path.Combine(root,"result.json"),new JavaScriptSerializer().Serialize(new{Passed=true,Minutes=watch.Elapsed.TotalMinutes,Cycles=cycles,PrivateMB=memory/1048576.0,SampleStartMB=firstMemory/1048576.0}));
      app.PrepareSystemShutdown();app.Shutdown();
     }
    }
    catch(Exception ex){code=1;timer.Stop();Console.WriteLine(ex);File.WriteAllText(Path.Combine(root,"result.json"),new JavaScriptSerializer().Serialize(new{Passed=false,Error=ex.Message,Minutes=watch.Elapsed.TotalMinutes}));app.PrepareSystemShutdown();app.Shutdown();}
   };
   // Returns at once. The checks run later in timer ticks on the dispatcher, and each outcome is
   // written to result.json.
   timer.Start();return 0;
  }
 }
}
