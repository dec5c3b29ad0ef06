/*
 * Moves visible desktop entries into a local vault and back, writing each entry's outcome to a
 * JSON report. Run checks each non-hidden, non-system entry with CloudBoundary.RequireMove and,
 * only when apply is set, hands ready entries to StorageEngine.Collect. ReturnToDesktop restores
 * every asset whose stage is "stored" into a chosen desktop. Both copy the profile to a
 * timestamped backup before changing it and save the shared State with Model.Write after each
 * changed asset and once more at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace Norvetra {
    public static class DesktopRepair {
        /// <summary>
        /// Returns 0 when every stored asset came back and 1 otherwise; with no stored assets it
        /// writes an empty items list and returns 0.
        /// </summary>
        public static int ReturnToDesktop(string profile, string desktop, string report) {
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            if (Process.GetProcessesByName("Norvetra").Length > 1) throw new IOException("请先退出其他由我进程。");
            profile = Path.GetFullPath(profile);
            desktop = Path.GetFullPath(desktop);
            // The target must already exist and must not be reported as managed by
            // CloudBoundary.IsManaged.
            if (CloudBoundary.IsManaged(desktop) || !Directory.Exists(desktop)) throw new IOException("恢复位置必须是存在的本地桌面。");
            var state = Model.Read(profile);
            // Overwrite is false and the name only has second precision, so a second run within
            // the same second throws here before anything moves.
            File.Copy(profile, profile + ".before-return-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".xml", false);
            // The second delegate rewrites every assignment or exclusion whose Path equals the old
            // path, ignoring case, so those rules follow the moved item.
            var engine = new StorageEngine(state, () => Model.Write(profile, state),
                (before, after) => { foreach (var link in state.Assignments.Concat(state.Exclusions).Where(v => String.Equals(v.Path, before, StringComparison.OrdinalIgnoreCase))) link.Path = after; });
            var items = new List<Dictionary<string, string>>();
            // ToList takes a snapshot first, because Restore changes Stage while the loop runs.
            foreach (var asset in state.Assets.Where(v => v.Stage == "stored").ToList()) {
                var item = new Dictionary<string, string> { { "id", asset.Id }, { "source", asset.Current } };
                items.Add(item);
                try {
                    var target = Path.Combine(desktop, Path.GetFileName(asset.Original));
                    var current = engine.Restore(asset, false, target);
                    asset.ResumeOnStart = false;
                    Model.Write(profile, state);
                    item["target"] = current;
                    // Without an exception the item still counts as restored only if the returned
                    // path exists and the stage became "desktop".
                    item["status"] = StorageEngine.Exists(current) && asset.Stage == "desktop" ? "restored" : "verification-failed";
                } catch (Exception error) { item["status"] = "failed"; item["reason"] = error.Message; }
            }
            // Switches off both collection modes and clears ResumeOnStart on every asset,
            // including failed ones, before the final save.
            state.Automatic = false;
            state.LiveCollect = false;
            foreach (var asset in state.Assets) asset.ResumeOnStart = false;
            Model.Write(profile, state);
            File.WriteAllText(report, new JavaScriptSerializer().Serialize(new { desktop, items }));
            Console.WriteLine("Restored " + items.Count(v => v["status"] == "restored") + "; failed " + items.Count(v => v["status"] != "restored"));
            return items.Any(v => v["status"] != "restored") ? 1 : 0;
        }

        /// <summary>
        /// Without apply this is a dry run that only reports ready or skipped entries and changes
        /// neither the profile nor the desktop.
        /// </summary>
        public static int Run(string profile, string desktop, string report, bool apply, string restoreDesktop = null) {
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            if (DesktopApp.AnotherBuildRunning() || Process.GetProcessesByName("Norvetra").Length > 1)
                throw new IOException("请先退出由我其他进程，避免记录并发写入。");
            if (CloudBoundary.SyncRunning()) throw new IOException("OneDrive仍在运行，未进行修复。");
            profile = Path.GetFullPath(profile);
            desktop = Path.GetFullPath(desktop);
            State state = Model.Read(profile);
            // A missing or cloud-managed vault is replaced by vault-local beside the profile; this
            // change is only saved when apply runs.
            if (!Directory.Exists(state.Vault) || CloudBoundary.IsManaged(state.Vault))
                state.Vault = Path.Combine(Path.GetDirectoryName(profile), "vault-local");
            var items = new List<Dictionary<string, string>>();
            // Hidden or system entries are left out of the report entirely rather than listed as
            // skipped.
            foreach (var path in Directory.GetFileSystemEntries(desktop).Where(entry => (File.GetAttributes(entry) & (FileAttributes.Hidden | FileAttributes.System)) == 0).ToList()) {
                try {
                    // A throw from RequireMove marks the entry skipped with its message; the last
                    // argument tells it whether the entry is a folder.
                    CloudBoundary.RequireMove(path, state.Vault, Directory.Exists(path));
                    items.Add(new Dictionary<string, string> { { "source", path }, { "status", "ready" } });
                } catch (Exception error) {
                    items.Add(new Dictionary<string, string> { { "source", path }, { "status", "skipped" }, { "reason", error.Message } });
                }
            }
            if (apply) {
                var backup = profile + ".desktop-repair-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".xml";
                File.Copy(profile, backup, false);
                var engine = new StorageEngine(state, () => Model.Write(profile, state),
                    (before, after) => { foreach (var link in state.Assignments.Concat(state.Exclusions).Where(v => String.Equals(v.Path, before, StringComparison.OrdinalIgnoreCase))) link.Path = after; });
                foreach (var item in items.Where(entry => entry["status"] == "ready")) {
                    try {
                        var asset = engine.Collect(item["source"]);
                        // This check runs after Collect, so if it throws, the item is reported
                        // failed even though Collect has already run.
                        if (!String.IsNullOrEmpty(restoreDesktop)) {
                            restoreDesktop = Path.GetFullPath(restoreDesktop);
                            if (!Directory.Exists(restoreDesktop) || CloudBoundary.IsManaged(restoreDesktop))
                                throw new IOException("恢复桌面必须是存在的非同步目录。");
                            asset.Original = Path.Combine(restoreDesktop, Path.GetFileName(item["source"]));
                            Model.Write(profile, state);
                            item["restoreTo"] = asset.Original;
                        }
                        item["target"] = asset.Current; item["id"] = asset.Id;
                        // Collected needs the source gone, the vault copy present and the asset
                        // not ReferenceOnly.
                        item["status"] = !StorageEngine.Exists(item["source"]) && StorageEngine.Exists(asset.Current) && !asset.ReferenceOnly ? "collected" : "verification-failed";
                    } catch (Exception error) { item["status"] = "failed"; item["reason"] = error.Message; }
                }
                Model.Write(profile, state);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(report)));
            File.WriteAllText(report, new JavaScriptSerializer().Serialize(new { applied = apply, profile, desktop, vault = state.Vault, items }));
            Console.WriteLine("Ready/collected: " + items.Count(item => item["status"] == "ready" || item["status"] == "collected") + "; skipped: " + items.Count(item => item["status"] == "skipped") + "; failed: " + items.Count(item => item["status"] == "failed" || item["status"] == "verification-failed"));
            // Skipped entries leave the exit code at 0; only failed or verification-failed ones
            // give 1.
            return items.Any(item => item["status"] == "failed" || item["status"] == "verification-failed") ? 1 : 0;
        }
    }
}
