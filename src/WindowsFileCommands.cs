/*
 * Runs Windows shell file operations through SHFileOperation and shows a modal rename dialog for a
 * single path. When the app is isolated, both refuse paths that the comparison run does not own.
 * Rename validates the new name itself, then hands the change to the app and calls the caller's
 * refresh only after success.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Norvetra {
    internal static class WindowsFileCommands {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHFileOperation(ref Operation operation);
        internal static bool Execute(DesktopApp app, Window owner, uint kind, string[] sources, string destination, bool permanent = false) {
            // Each source must be an absolute path; in isolated mode each must also be owned by
            // the run.
            if (sources.Length == 0 || sources.Any(p => !Path.IsPathRooted(p) || (app.IsIsolated && !app.ComparisonOwns(p)))) throw new InvalidOperationException("对比版仅操作本版测试文件");
            // Deletion (kind 3) has no destination. For other kinds, the destination is checked by
            // probing a path inside it.
            if (app.IsIsolated && kind != 3 && (string.IsNullOrEmpty(destination) || !app.ComparisonOwns(destination + Path.DirectorySeparatorChar + ".boundary"))) throw new InvalidOperationException("目标超出测试目录");
            // SHFileOperation takes lists ending in a double null. Flag 0x0040 allows undo unless
            // deletion is permanent. Flag 0x0008 renames on collision for move and copy (1 and 2).
            Operation data = new Operation { Window = new WindowInteropHelper(owner).EnsureHandle(), Function = kind, From = string.Join("\0", sources) + "\0\0", To = destination == null ? null : destination + "\0\0", Flags = (ushort)((permanent ? 0 : 0x0040) | (kind==1||kind==2 ? 0x0008 : 0)) };
            int result = SHFileOperation(ref data);
            if (result != 0) throw new IOException("Windows文件操作未完成（" + result + "）");
            // A zero result can still mean the user cancelled; false is returned in that case.
            return !data.Aborted;
        }
        internal static void Rename(DesktopApp app, Window owner, string path, Action refresh) {
            if (app.IsIsolated && !app.ComparisonOwns(path)) throw new InvalidOperationException("超出测试目录");
            Window dialog = UI.Dialog("重命名", 340);
            // The dialog is owned only by a visible, bordered window.
            if (owner != null && owner.IsVisible && owner.WindowStyle != WindowStyle.None) dialog.Owner = owner;
            StackPanel root = new StackPanel { Margin = new Thickness(16) }; dialog.Content=root;
            TextBox input = UI.Input(Path.GetFileName(path)); root.Children.Add(input);
            TextBlock feedback = UI.Text("",11); root.Children.Add(feedback);
            Action rename = () => {
                // Rejects empty, "." and "..", invalid characters, and names ending in a dot or
                // space.
                try { string name=input.Text.Trim(); if (name.Length==0||name=="."||name==".."||name.IndexOfAny(Path.GetInvalidFileNameChars())>=0||name.EndsWith(".")||name.EndsWith(" ")) { feedback.Text="请输入有效文件名。"; return; }
                    // An identical name closes the dialog without renaming.
                    string destination=Path.Combine(Path.GetDirectoryName(path),name); if (string.Equals(path,destination,StringComparison.Ordinal)) { dialog.Close(); return; }
                    // A change only in letter case skips the existence check, because the
                    // "existing" file is the same file.
                    if (!string.Equals(path,destination,StringComparison.OrdinalIgnoreCase) && (File.Exists(destination)||Directory.Exists(destination))) { feedback.Text="已有同名文件，请更换名称。"; return; }
                    // The dialog stays open on failure. Exceptions are shown in the feedback text.
                    if (app.RenameWindowsFile(owner,path,destination)) { refresh(); dialog.Close(); }
                } catch (Exception error) { feedback.Text=error.Message; }
            };
            root.Children.Add(UI.Primary("确认",rename)); root.Children.Add(UI.Button("取消",dialog.Close));
            // Enter confirms, and on load the whole current name is selected.
            input.KeyDown += (o,e)=>{ if(e.Key==Key.Return) { rename(); e.Handled=true; } }; dialog.Loaded += (o,e)=>{ input.Focus(); input.SelectAll(); }; dialog.ShowDialog();
        }
        /// <summary>
        /// Laid out to match SHFILEOPSTRUCT; Aborted is set by the shell when the user cancels any
        /// part.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
        private struct Operation { public IntPtr Window; public uint Function; public string From; public string To; public ushort Flags; [MarshalAs(UnmanagedType.Bool)] public bool Aborted; public IntPtr Mappings; public string Progress; }
    }
}
