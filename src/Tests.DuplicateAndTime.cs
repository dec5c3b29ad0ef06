/*
 * Self-tests for StorageEngine's duplicate handling and the NaturalTime parser. DuplicateQA builds
 * a throwaway sandbox with its own State and settings file. It then drives engines through
 * collect, recover, restore, archive and a simulated crash, asserting stage and file contents
 * after each step. Pump runs a nested dispatcher loop for a fixed time so queued UI work can
 * execute. NaturalTimeQA parses Chinese reminder phrases against one fixed anchor time and checks
 * due times, titles, all-day flags and rejection of invalid input.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace Norvetra
{
    public static partial class Tests
    {
        private static void DuplicateQA()
        {
            // A GUID-named folder keeps repeated runs from seeing each other's files; nothing here
            // deletes it afterwards.
            string sandbox = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selftest", "duplicate-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sandbox);
            State probe = new State { Vault = Path.Combine(sandbox, "vault") };
            string probeProfile = Path.Combine(sandbox, "settings.xml");
            // Persists the probe State to the sandbox settings file; the crash scenario later
            // reads this file back to model a restart.
            Action saveProbe = delegate { Model.Write(probeProfile, probe); };
            StorageEngine probeEngine = new StorageEngine(probe, saveProbe, delegate { });
            string duplicateSource = Path.Combine(sandbox, "SakuraCat.lnk");
            File.WriteAllText(duplicateSource, "shortcut-fixture");
            // After Collect, Current points at the stored copy; the lines below overwrite fields
            // by hand to forge intermediate states.
            Asset duplicate = probeEngine.Collect(duplicateSource);
            string original = duplicate.Current;
            // Recreates an interrupted collect: an identical copy sits back at the source, the
            // stage is "collecting" and PendingTarget names the stored copy, and this state is
            // then saved.
            File.Copy(original, duplicateSource);
            duplicate.Current = duplicate.Original = duplicateSource;
            duplicate.Stage = "collecting"; duplicate.PendingTarget = original;
            saveProbe();
            // Recover must report nothing outstanding and settle the asset as "desktop", with both
            // identical files still present.
            Assert(probeEngine.Recover().Count == 0 && duplicate.Stage == "desktop" && File.Exists(original) && File.Exists(duplicateSource), "old identical collecting conflict recovers without moving copies");
            probeEngine.Collect(duplicateSource);
            // Recollecting moves the desktop copy away and keeps a separate BackupTarget with the
            // same bytes, outside the vault's files folder.
            Assert(duplicate.Stage == "stored" && !File.Exists(duplicateSource) && File.ReadAllText(duplicate.Current) == "shortcut-fixture" && File.ReadAllText(duplicate.BackupTarget) == "shortcut-fixture", "duplicate recollect preserves independent recovery backup");
            Assert(!StorageEngine.Within(duplicate.BackupTarget, Path.Combine(probe.Vault, "files")), "recovery backup separated from active files");
            // A restore followed by a collect must succeed even though the backup file from the
            // previous step already exists.
            probeEngine.Restore(duplicate, false, null); probeEngine.Collect(duplicate.Current); Assert(duplicate.Stage == "stored", "exit restore and recollect do not collide with backup");
            probeEngine.Restore(duplicate, false, null);
            // Places a file with different content at the stored path, so the next Collect meets a
            // real conflict.
            File.Copy(duplicate.Current, original);
            File.WriteAllText(original, "different-version");
            try
            {
                probeEngine.Collect(duplicate.Current);
                // Reached only if Collect did not throw; this plain Exception escapes the
                // IOException handler and fails the test.
                throw new Exception("expected conflict");
            }
            catch (IOException) { }
            Assert(duplicate.Stage == "desktop" && File.Exists(duplicate.Current) && File.ReadAllText(original) == "different-version", "different duplicate version remains desktop and no overwrite");
            // Deleting the conflicting file clears the way for a normal collect before archiving.
            File.Delete(original); probeEngine.Collect(duplicate.Current);
            string archived = Path.Combine(sandbox, "archive");
            probeEngine.Archive(duplicate, archived);
            Assert(duplicate.Stage == "archived" && StorageEngine.Within(duplicate.Current, archived) && File.Exists(duplicate.Current), "explicit archive retains searchable asset identity");
            // Each name repeats the forged "collecting" setup, covering spaces, non-ASCII text and
            // full-width parentheses in file names.
            string[] duplicateCases = { "Ezviz Studio.lnk", "SakuraCat.lnk", "Typora.lnk", "元气AI.lnk", "自然人电子税务局（扣缴端）.lnk", "钉钉.lnk" };
            foreach (string displayName in duplicateCases)
            {
                string shortcut = Path.Combine(sandbox, "six", displayName);
                Directory.CreateDirectory(Path.GetDirectoryName(shortcut));
                File.WriteAllText(shortcut, "fixture:" + displayName);
                Asset item = probeEngine.Collect(shortcut);
                string prior = item.Current;
                File.Copy(prior, shortcut);
                item.Current = item.Original = shortcut;
                item.Stage = "collecting"; item.PendingTarget = prior;
                // The result of Recover is not checked; only the recollect outcome is asserted,
                // with Current and BackupTarget the same file and the shortcut gone.
                probeEngine.Recover(); probeEngine.Collect(shortcut);
                Assert(item.Stage == "stored" && StorageEngine.SameFile(item.Current, item.BackupTarget) && !File.Exists(shortcut), "recovered shortcut recollect " + displayName);
            }
            string crashSource = Path.Combine(sandbox, "中断副本.lnk");
            File.WriteAllText(crashSource, "crash-bytes");
            Asset crash = probeEngine.Collect(crashSource);
            string crashTarget = crash.Current;
            File.Copy(crashTarget, crashSource);
            // Only Current is redirected to the identical copy at the source, so the next Collect
            // takes the duplicate path.
            crash.Current = crashSource;
            crash.Stage = "desktop";
            // The first save writes the engine's own "deduplicating" journal to disk. The second
            // save comes after the desktop copy has moved to the recovery backup; it throws without
            // saving, so the crash lands after the data has moved.
            int calls = 0;
            Action crashDuringMove = delegate
            {
                calls++;
                if (calls == 1) saveProbe();
                else if (calls == 2) throw new IOException("测试崩溃在数据移动之后");
            };
            StorageEngine crashEngine = new StorageEngine(probe, crashDuringMove, delegate { });
            // The exception from the second save is swallowed, which leaves the in-memory probe
            // ahead of the file on disk.
            try { crashEngine.Collect(crashSource); }
            catch (IOException) { }
            // The recovered state holds only what the first save wrote, just as a restarted
            // process would see it.
            State recovered = Model.Read(probeProfile);
            StorageEngine recoveryEngine = new StorageEngine(recovered, delegate { }, delegate { });
            // A fresh engine's Recover must finish the move from that journal and leave the asset
            // "stored".
            Assert(recoveryEngine.Recover().Count == 0 && recovered.Assets.First(delegate(Asset x) { return x.Id == crash.Id; }).Stage == "stored", "duplicate transaction completes from durable pre-move journal");
            Console.WriteLine("PASS: all six shortcut conflict fixtures, independent backup, re-collect cycle, different-version preservation, interrupted duplicate recovery and explicit archive identity");
        }

        /// <summary>
        /// Blocks the caller while the calling thread's dispatcher keeps processing: PushFrame runs
        /// a nested loop until the tick clears frame.Continue, which takes 80 ms by default.
        /// </summary>
        private static void Pump(int milliseconds = 80)
        {
            DispatcherFrame frame = new DispatcherFrame();
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(milliseconds) };
            // Stopping first makes the timer fire only once.
            timer.Tick += delegate { timer.Stop(); frame.Continue = false; };
            timer.Start();
            Dispatcher.PushFrame(frame);
        }

        private static void NaturalTimeQA()
        {
            // With the anchor at 20:00, any clock time earlier in the day has already passed.
            DateTime anchor = new DateTime(2026, 10, 8, 20, 0, 0);
            // 22:30 is still ahead of the anchor, so the due time stays on the same day; the text
            // after the comma becomes the title.
            ParsedTime due = NaturalTime.Parse("晚上10点半，睡觉", anchor);
            Assert(due.Due == new DateTime(2026, 10, 8, 22, 30, 0) && due.Title == "睡觉", "Chinese evening half-hour with clean title");
            due = NaturalTime.Parse("明天下午三点开会", anchor);
            Assert(due.Due == new DateTime(2026, 10, 9, 15, 0, 0) && due.Title == "开会", "tomorrow afternoon Chinese time");
            Assert(NaturalTime.Parse("15分钟后检查报表", anchor).Due == anchor.AddMinutes(15), "relative minute reminder");
            Assert(NaturalTime.Parse("半小时后休息", anchor).Due == anchor.AddMinutes(30), "relative half-hour reminder");
            Assert(NaturalTime.Parse("下周一9:05提交", anchor).Due == new DateTime(2026, 10, 12, 9, 5, 0), "weekday and explicit clock");
            // 9:30 is earlier than 20:00, so the due time moves to 9:30 the next day.
            Assert(NaturalTime.Parse("9:30处理文件", anchor).Due == new DateTime(2026, 10, 9, 9, 30, 0), "bare passed clock moves to next occurrence");
            Assert(NaturalTime.Parse("明晚10点写总结", anchor).Due == anchor.Date.AddDays(1).AddHours(22), "tomorrow evening alias retains PM");
            // Afternoon three is 15:00, already past at 20:00, so it also rolls forward one day.
            Assert(NaturalTime.Parse("下午三点复盘", anchor).Due == anchor.Date.AddDays(1).AddHours(15), "passed implicit period rolls to next occurrence");
            // An out-of-range hour, minute, month or day must leave Recognized false rather than
            // being normalised into another time.
            Assert(!NaturalTime.Parse("25:90开会", anchor).Recognized && !NaturalTime.Parse("13月32日开会", anchor).Recognized, "invalid times are not silently converted");
            // A year-like number inside the title must not be read as a time, so Due stays
            // DateTime.MinValue.
            Assert(NaturalTime.Parse("整理2026季度报表", anchor).Due == DateTime.MinValue, "ordinary title does not invent time");
            due = NaturalTime.Parse("明天提交材料", anchor);
            // A date-only phrase sets AllDay, puts Due at midnight of that date and strips the
            // date from the title.
            Assert(due.AllDay && due.Due == anchor.Date.AddDays(1) && due.Title == "提交材料", "date-only task keeps date without midnight notification");
            Assert(!Model.IsDue(new Todo { AllDay = true, Due = anchor.Date }, anchor), "date-only task never emits timed notification");
            Console.WriteLine("PASS: natural Chinese time, relative reminders, weekdays, rollover, invalid input and date-only semantics");
        }
    }
}
