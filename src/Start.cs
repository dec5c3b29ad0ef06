using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Norvetra
{
    /// <summary>
    /// The program's entry point. With no argument it starts the desktop program; otherwise the
    /// first argument picks a mode and the mode's return value becomes the exit code. Main names no
    /// WPF type, so the modes without a window load WPF only when they reach it themselves.
    /// </summary>
    public static class Launcher
    {
        [STAThread]
        internal static int Main(string[] args)
        {
            // "--qa" takes the QA class name as its second argument.
            string mode = args.Length == 0 ? "" : args[0] == "--qa" && args.Length > 1 ? "--qa " + args[1] : args[0];
            switch (mode)
            {
                case "": return Desktop(false);
                case "--in-place": return Desktop(true);
                // The forms that StartMaintenanceHelper and DesktopIconLease launch: mode, quoted path, id.
                case "--restart": return PackageDeployment.Restart(args[1], int.Parse(args[2]));
                case "--cleanup": return PackageDeployment.Cleanup(args[1], int.Parse(args[2]));
                case "--icon-guard": return DesktopIconLease.Guard(args[1], args[2]);
                case "--repair": return DesktopRepair.Run(args[1], args[2], args[3], args.Length > 4 && args[4] == "--apply", args.Length > 5 ? args[5] : null);
                case "--return-to-desktop": return DesktopRepair.ReturnToDesktop(args[1], args[2], args[3]);
                case "--compare": return Compare(false);
                case "--compare-in-place": return Compare(true);
                case "--lab": return InteractionLab.Run();
                case "--self-test": return Tests.Run();
                // Tests.Soak reads "--minutes" from the command line in the same way.
                case "--soak": return Tests.SoakRun(Array.IndexOf(args, "--minutes") >= 0 ? int.Parse(args[Array.IndexOf(args, "--minutes") + 1], System.Globalization.CultureInfo.InvariantCulture) : 10);
                case "--qa AuditQA": return AuditQA.Run();
                case "--qa BatchPerformanceQA": return BatchPerformanceQA.Run(args.Length < 3 || bool.Parse(args[2]), args.Length < 4 || bool.Parse(args[3]));
                case "--qa ClockAdaptiveQA": return ClockAdaptiveQA.Run();
                case "--qa CollectionQueueQA": return CollectionQueueQA.Run();
                case "--qa DirectoryInvalidationQA": return DirectoryInvalidationQA.Run();
                case "--qa FlowQA": return FlowQA.Run();
                case "--qa FocusCardQA": return FocusCardQA.Run();
                case "--qa IntegratedMovePerformanceQA": return IntegratedMovePerformanceQA.Run();
                case "--qa IterationQA": return IterationQA.Run();
                case "--qa LightQA": return LightQA.Run();
                case "--qa NewFilesViewQA": return NewFilesViewQA.Run();
                case "--qa PerformanceQA": return PerformanceQA.Run(args.Length > 2 && args[2] == "warm");
                case "--qa PlanFirstQA": return PlanFirstQA.Run();
                case "--qa PreparedCollectionQA": return PreparedCollectionQA.Run();
                case "--qa PreviewReceiptQA": return PreviewReceiptQA.Run();
                case "--qa QueueRecoveryQA": return QueueRecoveryQA.Run();
                case "--qa StartupAsyncExitQA": return StartupAsyncExitQA.Run();
                case "--qa StartupDirectoryQA": return StartupDirectoryQA.Run();
                case "--qa StartupSmokeQA": return StartupSmokeQA.Run(args.Skip(2).ToArray());
                default: Console.Error.WriteLine("Unknown mode: " + string.Join(" ", args)); return 1;
            }
        }

        /// <summary>
        /// A failure in Start goes the same way as one in the dispatcher: HandleFatalExit records
        /// it, puts the files back and shuts down with 1, which Run then returns. Both modes share
        /// one mutex, so a second start exits instead of taking the running one's session for an
        /// unclean exit. The release notices are modal, so they run inside Run, where quitting
        /// from the tray during them ends Run normally.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static int Desktop(bool inPlace)
        {
            using (Mutex single = new Mutex(true, "Local\\NorvetraDesktop", out bool owned))
            {
                if (!owned) { System.Windows.MessageBox.Show("由我已在运行。"); return 0; }
                var app = new DesktopApp(null, null, inPlace);
                try
                {
                    app.Start();
                    app.InitializeStartupPreference(); app.InitializeUsageStatistics(); app.ResumeSessionCollections();
                    app.Dispatcher.BeginInvoke(new Action(app.ShowReleaseNotices));
                }
                catch (Exception error) { app.HandleFatalExit(error); }
                return app.Run();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static int Compare(bool inPlace) { return DesktopComparison.Run(inPlace); }
    }
}
