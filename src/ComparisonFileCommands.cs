/*
 * Runs file operations for the comparison build through the Windows SHFileOperation API, and
 * refuses any source or destination outside the comparison's owned test area. Execute checks
 * ownership, builds the shell request and reports whether the user let it finish. Rename wraps
 * Execute in a small dialog that validates the new name first.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Norvetra {
internal static class ComparisonFileCommands {
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  private struct Operation {
    public IntPtr Window; public uint Function; public string From; public string To; public ushort Flags;
    [MarshalAs(UnmanagedType.Bool)] public bool Aborted; public IntPtr Mappings; public string Progress;
  }
  [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern int SHFileOperation(ref Operation operation);

  internal static bool Execute(DesktopApp app, Window owner, uint kind, string[] sources, string destination) {
    if (!app.IsIsolated || sources.Length == 0 || sources.Any(delegate(string p) { return !Path.IsPathRooted(p) || !app.ComparisonOwns(p); })) throw new InvalidOperationException("对比版仅操作本版测试文件");
    // Kind 3 is the shell's delete code, the only one needing no destination; for other kinds a
    // child name is appended, so ownership is checked for something placed inside the destination
    // folder.
    if (kind != 3 && (string.IsNullOrEmpty(destination) || !app.ComparisonOwns(destination + Path.DirectorySeparatorChar + ".boundary"))) throw new InvalidOperationException("目标超出测试目录");
    // The shell requires double-null-terminated lists, so sources a and b become "a\0b\0\0". Flag
    // 0x40 allows undo, and moves or copies (kinds 1 and 2) add 0x08 to rename on collision.
    Operation operation = new Operation {
      Window = new System.Windows.Interop.WindowInteropHelper(owner).EnsureHandle(),
      Function = kind,
      From = string.Join("\0", sources) + "\0\0",
      To = destination == null ? null : destination + "\0\0",
      Flags = (ushort)(0x40 | (kind == 1 || kind == 2 ? 0x08 : 0))
    };
    int result = SHFileOperation(ref operation);
    if (result != 0) throw new IOException("Windows文件操作未完成（" + result + "）");
    return !operation.Aborted;
  }

  internal static void Rename(DesktopApp app, Window owner, string path, Action refresh) {
    if (!app.ComparisonOwns(path)) throw new InvalidOperationException("超出测试目录");
    Window dialog = UI.Dialog("重命名", 340); dialog.Owner = owner;
    StackPanel panel = new StackPanel { Margin = new Thickness(16) }; dialog.Content = panel;
    TextBox input = UI.Input(Path.GetFileName(path)); panel.Children.Add(input);
    TextBlock feedback = UI.Text("", 11); panel.Children.Add(feedback);
    Action rename = delegate {
      try {
        string value = input.Text.Trim();
        // Rejects empty or dot names, invalid characters, and trailing dots or spaces, which
        // Windows would strip; for example "notes." keeps the dialog open with a message.
        if (value.Length == 0 || value == "." || value == ".." || value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || value.EndsWith(".") || value.EndsWith(" ")) { feedback.Text = "请输入有效文件名。"; return; }
        string destination = Path.Combine(Path.GetDirectoryName(path), value);
        if (string.Equals(path, destination, StringComparison.Ordinal)) { dialog.Close(); return; }
        if (File.Exists(destination) || Directory.Exists(destination)) { feedback.Text = "已有同名文件，请更换名称。"; return; }
        // Kind 4 is the shell rename. The list refreshes and the dialog closes only when nothing
        // was aborted, and any thrown message appears in the dialog instead.
        if (Execute(app, owner, 4, new[] { path }, destination)) { refresh(); dialog.Close(); }
      } catch (Exception exception) { feedback.Text = exception.Message; }
    };
    panel.Children.Add(UI.Primary("确认", rename));
    panel.Children.Add(UI.Button("取消", dialog.Close));
    input.KeyDown += delegate(object o, KeyEventArgs e) { if (e.Key == Key.Return) { rename(); e.Handled = true; } };
    dialog.Loaded += delegate { input.Focus(); input.SelectAll(); };
    dialog.ShowDialog();
  }
}
}
