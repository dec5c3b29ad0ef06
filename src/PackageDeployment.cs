/*
 * Installs a program from a source folder into a versioned folder under a root and later restarts
 * it, removes it or manages its shortcut. Install copies the allowed files into a uniquely named
 * stage folder, checks each copy by SHA-256, writes an XML manifest, then renames the stage into
 * place and records the active and prior folders in current.txt and previous.txt. Before removing
 * files or trusting a recorded folder, the code validates it with ValidateFolder, and
 * RemoveOwnedFiles deletes only manifest files whose hash still matches. Restart and Cleanup first
 * wait for a parent process, then report the outcome as an integer code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;

namespace Norvetra {
  public static class PackageDeployment {
    /// <summary>
    /// Per-user install root; Restart, Cleanup and CreateShortcut check folders and shortcut
    /// targets against it.
    /// </summary>
    public static readonly string DefaultRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Norvetra");
    /// <summary>
    /// Only these four names are copied, and ValidateFolder accepts no other names and no more than
    /// four entries.
    /// </summary>
    static readonly string[] AllowedNames = new string[] { "Norvetra.exe", "Norvetra.exe.config", "README.md", "使用说明-v1.0.md" };
    /// <summary>
    /// COM interface declaration; the method order must follow the interface's vtable, so
    /// reordering or removing members would send calls to the wrong slots.
    /// </summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)] interface IShellLinkW {
      void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int max, IntPtr data, uint flags);
      void GetIDList(out IntPtr value); void SetIDList(IntPtr value);
      void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder text, int max);
      void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string text);
      void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder text, int max);
      void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string path);
      void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder text, int max);
      void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string text);
      void GetHotkey(out short key); void SetHotkey(short key); void GetShowCmd(out int value); void SetShowCmd(int value);
      void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int max, out int index);
      void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
      void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint flags); void Resolve(IntPtr hwnd, uint flags); void SetPath([MarshalAs(UnmanagedType.LPWStr)] string path);
    }
    /// <summary>
    /// Returns 64 uppercase hex characters, because the 32 hash bytes are formatted as "AB-CD-…"
    /// and the hyphens are removed; ValidateFolder relies on that length.
    /// </summary>
    public static string Hash(string path) { using(SHA256 sha = SHA256.Create()) using(FileStream stream = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""); }
    public static string Install(string source, string root) {
      source = Path.GetFullPath(source); root = Path.GetFullPath(root);
      // Installing into the source folder itself would copy files onto themselves, so it is
      // refused.
      if (string.Equals(root, source, StringComparison.OrdinalIgnoreCase)) throw new IOException("安装位置不可覆盖程序来源。");
      Directory.CreateDirectory(root); CheckNoReparse(root); string programPath = Path.Combine(source, "Norvetra.exe"); string version = FileVersionInfo.GetVersionInfo(programPath).ProductVersion;
      if (!Regex.IsMatch(version ?? "", @"^\d{1,3}\.\d{1,3}\.\d{1,3}(?:-(?:RC\d{1,2}|preview|dev))?$")) version = AssemblyName.GetAssemblyName(programPath).Version.ToString(3);
      // The stage sits inside root, so the later Directory.Move is a rename and ValidateFolder
      // accepts the stage when cleaning up; the GUID keeps concurrent installs apart.
      string finalPath = Path.Combine(root, "v" + version), stage = Path.Combine(root, "stage-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(stage);
      InstallManifest manifest = new InstallManifest { Version = version };
      try {
        // The hash recorded is the source's, and it must equal the copy's hash, so a damaged copy
        // aborts the install.
        foreach (string name in AllowedNames) { string candidate = Path.Combine(source, name); if (File.Exists(candidate)) { File.Copy(candidate, Path.Combine(stage, name)); string hash = Hash(candidate); if (hash != Hash(Path.Combine(stage, name))) throw new IOException("程序复制校验失败。"); manifest.Files.Add(new InstalledFile { Name = name, Hash = hash }); } }
        if (!manifest.Files.Any(delegate(InstalledFile f) { return f.Name == "Norvetra.exe"; })) throw new IOException("缺少程序。");
        // The manifest is written inside the stage, so it travels with the move and lets
        // RemoveOwnedFiles validate the stage on failure.
        using(FileStream stream = File.Create(Path.Combine(stage, "install-manifest.xml"))) new XmlSerializer(typeof(InstallManifest)).Serialize(stream, manifest);
        // An existing version folder is reused only if every staged file is present there with the
        // same hash; the stage is then discarded.
        if (Directory.Exists(finalPath)) {
          ValidateFolder(finalPath, root);
          foreach (InstalledFile item in manifest.Files)
            if (!File.Exists(Path.Combine(finalPath, item.Name)) || Hash(Path.Combine(finalPath, item.Name)) != item.Hash) throw new IOException("该版本目录已有不同内容，请先检查，未覆盖。");
          // Every staged file matches its manifest hash, so all of them are deleted and the empty
          // stage folder is removed.
          RemoveOwnedFiles(stage, root);
        }
        else Directory.Move(stage, finalPath);
        string current = Path.Combine(root, "current.txt");
        // previous.txt changes only when current.txt names a different, existing and valid folder,
        // so reinstalling the same version keeps the earlier rollback target.
        if (File.Exists(current)) { string old = File.ReadAllText(current).Trim(); if (!string.Equals(old, finalPath, StringComparison.OrdinalIgnoreCase) && Directory.Exists(old)) { ValidateFolder(old, root); File.WriteAllText(Path.Combine(root, "previous.txt"), old); } }
        File.WriteAllText(current, finalPath);
      } catch { if (Directory.Exists(stage)) try { RemoveOwnedFiles(stage, root); } catch { } throw; }
      return finalPath;
    }
    /// <summary>
    /// Walks from the path up to the drive root, skipping ancestors that do not exist, and rejects
    /// any reparse point along the way.
    /// </summary>
    static void CheckNoReparse(string path) { for (DirectoryInfo d = new DirectoryInfo(path); d != null; d = d.Parent) if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("安装目录包含重定向，未进行操作。"); }
    public static InstallManifest ValidateFolder(string folder, string root) {
      // The folder must lie within root and must not be root itself, so removal never targets the
      // install root.
      folder = Path.GetFullPath(folder); root = Path.GetFullPath(root); if (!StorageEngine.Within(folder, root) || string.Equals(folder, root, StringComparison.OrdinalIgnoreCase)) throw new IOException("目录不属于由我安装范围。"); CheckNoReparse(folder);
      // The size limit is checked before parsing; a missing manifest makes FileInfo.Length throw.
      string file = Path.Combine(folder, "install-manifest.xml"); if (new FileInfo(file).Length > 32000) throw new IOException("安装记录无效。");
      // DTDs are prohibited and no resolver is set, so the XML cannot pull in external entities.
      InstallManifest manifest; using(XmlReader reader = XmlReader.Create(file, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })) manifest = (InstallManifest)new XmlSerializer(typeof(InstallManifest)).Deserialize(reader);
      // Rejects a manifest with the wrong product, no list, more than four entries, a name not on
      // the allowlist, a hash that is not 64 characters, or a duplicated name.
      if (manifest.Product != "Norvetra" || manifest.Files == null || manifest.Files.Count > AllowedNames.Length || manifest.Files.Any(delegate(InstalledFile f) { return !AllowedNames.Contains(f.Name) || f.Hash == null || f.Hash.Length != 64; }) || manifest.Files.Select(delegate(InstalledFile f) { return f.Name; }).Distinct().Count() != manifest.Files.Count) throw new IOException("安装清单无效，未操作目录。");
      return manifest;
    }
    public static List<string> RemoveOwnedFiles(string folder, string root) {
      InstallManifest manifest = ValidateFolder(folder, root); List<string> kept = new List<string>();
      // Missing files are skipped; files whose hash no longer matches are left in place and
      // returned.
      foreach (InstalledFile item in manifest.Files) { string path = Path.Combine(folder, item.Name); if (File.Exists(path)) { if (Hash(path) != item.Hash) kept.Add(path); else File.Delete(path); } }
      // The manifest stays while any file is kept, so a later call can still validate the folder
      // and retry.
      if (kept.Count == 0) File.Delete(Path.Combine(folder, "install-manifest.xml"));
      // Non-recursive delete, attempted only when the folder is already empty.
      if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder, false);
      return kept;
    }
    /// <summary>
    /// Returns null when no previous.txt exists and throws when the recorded folder fails
    /// validation.
    /// </summary>
    public static string Previous(string root) { string file = Path.Combine(root, "previous.txt"); if (!File.Exists(file)) return null; string folder = File.ReadAllText(file).Trim(); ValidateFolder(folder, root); return folder; }
    public static string ShortcutTarget(string path) {
      // Creates the shell link COM object that is cast to IShellLinkW and IPersistFile below.
      object obj = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("00021401-0000-0000-C000-000000000046")));
      // Loads the .lnk file through IPersistFile and reads a target path of at most 1024
      // characters; the object is always released.
      try { IShellLinkW link = (IShellLinkW)obj; ((System.Runtime.InteropServices.ComTypes.IPersistFile)obj).Load(path, 0); StringBuilder s = new StringBuilder(1024); link.GetPath(s, s.Capacity, IntPtr.Zero, 0); return s.ToString(); } finally { Marshal.FinalReleaseComObject(obj); }
    }
    public static void CreateShortcut(string executable, string path) {
      // An existing shortcut is overwritten only when its target lies under DefaultRoot.
      if (File.Exists(path) && !StorageEngine.Within(ShortcutTarget(path), DefaultRoot)) throw new IOException("已有同名快捷方式，未覆盖。");
      object obj = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("00021401-0000-0000-C000-000000000046")));
      try { IShellLinkW link = (IShellLinkW)obj; link.SetPath(executable); link.SetWorkingDirectory(Path.GetDirectoryName(executable)); link.SetDescription("由我 · 轻量桌面工作台"); link.SetShowCmd(1); link.SetIconLocation(executable, 0); ((System.Runtime.InteropServices.ComTypes.IPersistFile)obj).Save(path, true); } finally { Marshal.FinalReleaseComObject(obj); }
    }
    /// <summary>
    /// Waits up to 30 seconds; an ArgumentException means no process has that id, which counts as
    /// already exited.
    /// </summary>
    static bool WaitForParent(int parentPid) { try { return Process.GetProcessById(parentPid).WaitForExit(30000); } catch (ArgumentException) { return true; } }
    /// <summary>
    /// Returns 0 when the program was started, 2 when the parent is still running, and 1 on any
    /// exception.
    /// </summary>
    public static int Restart(string folder, int parentPid) {
      try { ValidateFolder(folder, DefaultRoot); if (!WaitForParent(parentPid)) return 2; Process.Start(Path.Combine(folder, "Norvetra.exe")); return 0; } catch { return 1; }
    }
    /// <summary>
    /// Returns 0 when all owned files are removed, 3 when modified files are kept, 2 when the
    /// parent is still running, and 1 on any exception, after writing the message to
    /// uninstall-result.txt.
    /// </summary>
    public static int Cleanup(string folder, int parentPid) {
      try {
        if (!WaitForParent(parentPid)) return 2; List<string> kept = RemoveOwnedFiles(folder, DefaultRoot);
        string shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "栖桌工作台.lnk");
        // The Start-menu shortcut is deleted only when it points at this folder's executable.
        if (File.Exists(shortcut) && string.Equals(ShortcutTarget(shortcut), Path.Combine(folder, "Norvetra.exe"), StringComparison.OrdinalIgnoreCase)) File.Delete(shortcut);
        // current.txt is deleted only when it still names the removed folder.
        string current = Path.Combine(DefaultRoot, "current.txt"); if (File.Exists(current) && string.Equals(File.ReadAllText(current).Trim(), folder, StringComparison.OrdinalIgnoreCase)) File.Delete(current);
        return kept.Count == 0 ? 0 : 3;
      } catch (Exception ex) { Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Norvetra")); File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Norvetra", "uninstall-result.txt"), "程序清理未完成，资料与配置保留：" + ex.Message); return 1; }
    }
  }
  /// <summary>
  /// Plain data holder; Priority and Urgency start at -1, PriorityManual at true and PrimaryAction
  /// at "auto".
  /// </summary>
  public class PlanDetail { public string Id; public string Domain = "未标记"; public string Note = ""; public string Location = ""; public bool PlanReminderCancelled; public bool DeadlineReminderCancelled; public double Seconds; public DateTime Deadline; public DateTime DeadlineNotified; public string PrimaryAction = "auto"; public string PrimaryAssetId = ""; public bool PriorityManual = true; public int Priority = -1; public int Urgency = -1; public TaskBudget Budget; }
}
