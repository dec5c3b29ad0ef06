/*
 * Checks that a directory present when automatic collection starts is collected once, while
 * directories found later or whose check is interrupted stay in place. Each stage writes a
 * 2100-file fixture, triggers collection or a scan, and waits by pumping the dispatcher. It then
 * checks disk and state and prints a PASS line. A 150 ms probe delay keeps each directory check
 * running past the call that starts it. Any thrown exception prints and returns 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace Norvetra
{
    /// <summary>Isolated live probe for startup directory continuation.</summary>
    public static class StartupDirectoryQA
    {
        private static void Pump()
        {
            DispatcherFrame f = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate { f.Continue = false; }));
            Dispatcher.PushFrame(f);
        }

        /// <summary>
        /// Pumps and polls ready about every 10 ms. Returns true as soon as it holds, or false
        /// after 20 seconds.
        /// </summary>
        private static bool Wait(Func<bool> ready)
        {
            var s = System.Diagnostics.Stopwatch.StartNew();
            while (s.ElapsedMilliseconds < 20000)
            {
                Pump();
                if (ready()) return true;
                System.Threading.Thread.Sleep(10);
            }
            return false;
        }

        /// <summary>
        /// Writes 0.txt to 2099.txt, each holding startup- plus its index, and dates the files and
        /// folder five minutes back. Later stages compare every file byte for byte.
        /// </summary>
        private static void Fixture(string dir)
        {
            Directory.CreateDirectory(dir);
            for (int i = 0; i < 2100; i++)
            {
                string file = Path.Combine(dir, i + ".txt");
                File.WriteAllBytes(file, Encoding.UTF8.GetBytes("startup-" + i));
                File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(-5));
            }
            Directory.SetLastWriteTimeUtc(dir, DateTime.UtcNow.AddMinutes(-5));
        }

        public static int Run()
        {
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "qa", "startup-directory-" + Guid.NewGuid().ToString("N"));
            string desktop = Path.Combine(root, "desktop");
            string initial = Path.Combine(desktop, "启动目录");
            Fixture(initial);
            DesktopApp app = new DesktopApp(Path.Combine(root, "settings.xml"), new[] { desktop }, false);
            int exit = 0;
            app.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(delegate
            {
                try
                {
                    app.State.Automatic = true;
                    app.DirectoryProbeTestDelay = delegate { System.Threading.Thread.Sleep(150); };
                    app.CollectAutomaticExisting();
                    // With the delay set, the check must still be in progress and the folder still
                    // present when CollectAutomaticExisting returns.
                    if (!Directory.Exists(initial) || !app.DirectoryChecking("文件夹")) throw new Exception("startup directory must defer before callback");
                    // Waits for a stored asset whose Original is the folder. Single then requires
                    // exactly one such asset, the source must be gone, and every file is read
                    // through startup.Current.
                    if (!Wait(delegate { return app.State.Assets.Any(a => a.Original == initial && a.Stage == "stored"); })) throw new Exception("startup continuation did not collect");
                    Asset startup = app.State.Assets.Single(a => a.Original == initial);
                    if (Directory.Exists(initial)) throw new Exception("startup duplicate source remains");
                    for (int i = 0; i < 2100; i++)
                        if (!File.ReadAllBytes(Path.Combine(startup.Current, i + ".txt")).SequenceEqual(Encoding.UTF8.GetBytes("startup-" + i))) throw new Exception("startup bytes changed");
                    Console.WriteLine("PASS startup background completion collects one entity and all 2100 bytes exact");

                    // A folder created after startup and found by Scan must become one candidate,
                    // stay on disk and have no Store entry.
                    string runtimeDir = Path.Combine(desktop, "运行期目录");
                    Fixture(runtimeDir);
                    app.Scan();
                    if (!Wait(delegate { return app.CandidateCount("文件夹") == 1; }) || !Directory.Exists(runtimeDir) || app.Store.Find(runtimeDir) != null)
                        throw new Exception("runtime directory was auto collected");
                    Console.WriteLine("PASS runtime background completion only offers candidate without moving");

                    // After RestoreFile, every file is reread through startup.Current.
                    app.RestoreFile(startup.Current);
                    for (int i = 0; i < 2100; i++)
                        if (!File.ReadAllBytes(Path.Combine(startup.Current, i + ".txt")).SequenceEqual(Encoding.UTF8.GetBytes("startup-" + i))) throw new Exception("restore bytes changed");
                    Console.WriteLine("PASS startup continuation restore keeps all bytes and explicit return identity");

                    // Ignoring the previous folder means the next wait for a count of 1 is
                    // satisfied by the new folder.
                    app.State.IgnoredCandidates.Add(runtimeDir);
                    string invalidDir = Path.Combine(desktop, "失效启动目录");
                    Fixture(invalidDir);
                    app.State.Automatic = true;
                    app.CollectAutomaticExisting();
                    // Invalidating all checks while the startup probe is pending must leave the
                    // folder as a manual candidate.
                    app.InvalidateDirectoryChecks(null);
                    if (!Wait(delegate { return app.CandidateCount("文件夹") == 1; }) || !Directory.Exists(invalidDir) || app.Store.Find(invalidDir) != null)
                        throw new Exception("invalidated startup snapshot was moved");
                    Console.WriteLine("PASS invalidated startup probe becomes manual candidate and never auto moves");

                    app.State.IgnoredCandidates.Add(invalidDir);
                    string disabledDir = Path.Combine(desktop, "取消启动目录");
                    Fixture(disabledDir);
                    app.State.Automatic = true;
                    app.CollectAutomaticExisting();
                    // Turning Automatic off before the delayed check finishes must also leave the
                    // folder unmoved and offered as a candidate.
                    app.State.Automatic = false;
                    if (!Wait(delegate { return app.CandidateCount("文件夹") == 1; }) || !Directory.Exists(disabledDir) || app.Store.Find(disabledDir) != null)
                        throw new Exception("disabled startup snapshot was moved");
                    Console.WriteLine("PASS disabling automatic before completion retains original directory");
                    Console.WriteLine("QA " + root);
                }
                catch (Exception ex) { Console.WriteLine(ex); exit = 1; }
                finally
                {
                    // Clears the delay hook before shutdown so it no longer slows probes.
                    app.DirectoryProbeTestDelay = null;
                    app.Exiting = true;
                    foreach (Window w in app.Windows.Cast<Window>().ToList()) w.Close();
                    app.Shutdown();
                }
            }));
            app.Run();
            return exit;
        }
    }
}
