/*
 * Connects the app to the Windows desktop shell and to its own storage folders. Drag data is built
 * from real paths as a file list plus a packed shell item-ID list. Desktop snapshots and the
 * Hidden toggle both do their work inside ShellDesktopIcons.WithShellView, which opens the
 * desktop's view, passes it to a callback and releases every COM pointer once the callback
 * returns. Snapshots turn icon size, view flags, sort columns and icon screen positions into
 * comparable signature strings. ManagedFileFinder rechecks which recorded or stored files still
 * exist, and FileIdentity tags a file by volume serial and file index.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace Norvetra {
// 真实Shell/COM拖拽对象，不暴露项目内部对象图。
internal static class ShellTransfer {
    [DllImport("shell32.dll", CharSet=CharSet.Unicode)] static extern int SHParseDisplayName(string path, IntPtr context, out IntPtr pidl, uint flags, out uint attributes);
    [DllImport("shell32.dll")] static extern uint ILGetSize(IntPtr pidl);
    /// <summary>
    /// Parses a path into an absolute item-ID list that the caller must free with FreeCoTaskMem; a
    /// failing HRESULT becomes an exception, so one unparseable path aborts the whole drag object.
    /// </summary>
    static IntPtr Parse(string path) { IntPtr p; uint a; Marshal.ThrowExceptionForHR(SHParseDisplayName(path, IntPtr.Zero, out p, 0, out a)); return p; }
    /// <summary>
    /// Every path goes into the ID-list format, including those left out of FileDrop, so shell
    /// targets see all items while plain file targets see only user paths; with no user paths
    /// FileDrop is not set at all.
    /// </summary>
    internal static DataObject Data(string[] paths) {
        var data = new DataObject();
        // 系统对象不得进入普通文件路径集合。
        var userPaths = paths.Where(p => !WindowsShellObject.IsSystemPath(p)).ToArray();
        if(userPaths.Length > 0) data.SetData(DataFormats.FileDrop, userPaths);
        var pidls = new List<IntPtr>();
        // Pointers are collected as they are parsed so the finally block frees exactly those
        // obtained so far, even when a later Parse throws.
        try { foreach(var p in paths) pidls.Add(Parse(p));
            using(var ms = new MemoryStream()) using(var bw = new BinaryWriter(ms, Encoding.Unicode, true)) {
                bw.Write(pidls.Count);
                // The header is the item count followed by one 4-byte offset for the parent and
                // one per item; with 2 paths the data therefore starts at 4 + 4*3 = 16.
                int offset = 4 + 4 * (pidls.Count + 1);
                // The parent entry is an empty list, just the 2-byte zero written below, which
                // stands for the desktop because every parsed item is absolute; the first item
                // then starts at 18.
                bw.Write(offset); offset += 2;
                // Each offset is the running sum of earlier sizes, e.g. sizes 30 and 40 give
                // offsets 18 and 48, so the byte order in the loop below must match this order.
                foreach(var p in pidls) { bw.Write(offset); offset += (int)ILGetSize(p); }
                bw.Write((ushort)0);
                foreach(var p in pidls) { var b = new byte[ILGetSize(p)]; Marshal.Copy(p,b,0,b.Length); bw.Write(b); }
                // The bytes are copied into a fresh stream because the writer's stream is disposed
                // when the using block ends.
                data.SetData("Shell IDList Array", new MemoryStream(ms.ToArray()));
            }
        } finally { foreach(var p in pidls) Marshal.FreeCoTaskMem(p); }
        return data;
    }
}
// 桌面所有者读取真实Shell状态；游戏侧仅保存低频快照。
internal sealed class ShellDesktopSnapshot {
    /// <summary>
    /// Keyed case-insensitively by desktop-absolute parsing name, so names that differ only in case
    /// share one entry and the last one read wins.
    /// </summary>
    internal readonly Dictionary<string,Point> Positions = new Dictionary<string,Point>(StringComparer.OrdinalIgnoreCase);
    internal uint Flags;
    /// <summary>
    /// This default holds only until Read overwrites it with the size the view reports.
    /// </summary>
    internal int IconSize=40;
    internal string Signature;
    /// <summary>
    /// Covers only view settings, so it stays equal when icons merely move or the Hidden bit
    /// changes; Signature adds every position on top of it.
    /// </summary>
    internal string SettingsSignature;
    [DllImport("shell32.dll", CharSet=CharSet.Unicode)] static extern int SHGetNameFromIDList(IntPtr pidl, uint kind, out IntPtr text);
    [DllImport("user32.dll")] static extern bool ClientToScreen(IntPtr window, ref NativePoint point);
    [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string name, string title);
    /// <summary>
    /// Calls a COM method by vtable slot: it reads the table pointer from the object's first word,
    /// then the entry at slot*IntPtr.Size (slot 25 is byte 200 on 64-bit), and wraps that entry as
    /// delegate T.
    /// </summary>
    static T Method<T>(IntPtr instance, int slot) { var methods=Marshal.ReadIntPtr(instance); return (T)(object)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(methods,slot*IntPtr.Size),typeof(T)); }
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Size(IntPtr self,out uint mode,out int size);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int FlagsRead(IntPtr self,out uint flags);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int CountItems(IntPtr self,uint flags,out int count);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Item(IntPtr self,int index,out IntPtr pidl);
    struct NativePoint { public int X,Y; }
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Position(IntPtr self,IntPtr pidl,out NativePoint point);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int ColumnCount(IntPtr self,out int count);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int Columns(IntPtr self,IntPtr columns,int count);
    /// <summary>
    /// All work runs inside the callback because the view pointer is released as soon as WithView
    /// returns; host is used only to locate the window for coordinate conversion.
    /// </summary>
    internal static ShellDesktopSnapshot Read(IntPtr host) { return ShellDesktopIcons.WithView(delegate(IntPtr view) {
        // The view mode is returned as well but is discarded; only the icon size is kept.
        var snapshot=new ShellDesktopSnapshot(); uint iconMode; Marshal.ThrowExceptionForHR(Method<Size>(view,36)(view,out iconMode,out snapshot.IconSize));
        Marshal.ThrowExceptionForHR(Method<FlagsRead>(view,25)(view,out snapshot.Flags));
        int count; Marshal.ThrowExceptionForHR(Method<CountItems>(view,7)(view,2,out count));
        // More than 4096 items aborts the read rather than producing a truncated snapshot.
        if(count>4096) throw new System.IO.IOException("Windows桌面项目过多");
        // The conversion window is chosen in order: the list-view child of the shell view under
        // host, else the shell view window, else the window reported by the view itself, which
        // opens a second shell session nested inside this one.
        var shell=FindWindowEx(host,IntPtr.Zero,"SHELLDLL_DefView",null);var listView=FindWindowEx(shell,IntPtr.Zero,"SysListView32",null);if(listView==IntPtr.Zero)listView=shell;if(listView==IntPtr.Zero)listView=ShellDesktopIcons.DesktopViewWindow();
        for(int i=0;i<count;i++) {
            IntPtr pidl=IntPtr.Zero,text=IntPtr.Zero;
            // A failure to fetch the item throws, but a failure to read its position or name only
            // skips it; continue still runs the finally block, so both buffers are freed.
            try { Marshal.ThrowExceptionForHR(Method<Item>(view,6)(view,i,out pidl));
                NativePoint point; if(Method<Position>(view,11)(view,pidl,out point)<0) continue;
                // The desktop-absolute parsing name is the full path (or ::{CLSID}), the key the
                // managed icon layer looks positions up by.
                if(SHGetNameFromIDList(pidl,0x80028000,out text)<0) continue;
                var name=Marshal.PtrToStringUni(text);
                // 原生SFVM_GETITEMPOSITION返回桌面客户区坐标；转换为屏幕点后才相减。
                if(!ClientToScreen(listView,ref point)) throw new System.IO.IOException("Windows桌面坐标暂不可读取");
                // Empty names are dropped. For example, client point (100,50) in a window whose
                // client origin is at screen (0,40) is stored as (100,90).
                if(!string.IsNullOrEmpty(name)) snapshot.Positions[name]=new Point(point.X,point.Y); }
            finally { if(text!=IntPtr.Zero) Marshal.FreeCoTaskMem(text); if(pidl!=IntPtr.Zero) Marshal.FreeCoTaskMem(pidl); }
        }
        int columns; Marshal.ThrowExceptionForHR(Method<ColumnCount>(view,26)(view,out columns));
        // Values outside 0..16 throw, which also caps the native buffer below at 384 bytes.
        if(columns<0||columns>16) throw new System.IO.IOException("Windows排序信息无效");
        string sortScheme="";
        // Each column entry is taken as 24 bytes, and the raw bytes are Base64-encoded so the sort
        // state compares as text without being interpreted; with no columns, sortScheme stays
        // empty.
        if(columns>0) { IntPtr memory=Marshal.AllocCoTaskMem(columns*24);
            try { Marshal.ThrowExceptionForHR(Method<Columns>(view,28)(view,memory,columns));
                var bytes=new byte[columns*24];Marshal.Copy(memory,bytes,0,bytes.Length);sortScheme=Convert.ToBase64String(bytes); }
            finally { Marshal.FreeCoTaskMem(memory); } }
        // Example: IconSize 48 and Flags 0x1220 give "48:544:" followed by the sort text, because
        // the mask clears bit 0x1000, the bit Hidden writes, leaving 0x220 = 544.
        snapshot.SettingsSignature=snapshot.IconSize+":"+(snapshot.Flags&0xFFFFEFFF)+":"+sortScheme;
        // Positions are sorted case-insensitively by name and written as name, colon and the
        // Point's string form, joined by '|', so an identical layout yields an identical string
        // whatever the dictionary order.
        snapshot.Signature=snapshot.SettingsSignature+":"+string.Join("|",snapshot.Positions.OrderBy(p=>p.Key,StringComparer.OrdinalIgnoreCase).Select(p=>p.Key+":"+p.Value));
        return snapshot; }); }
}
/// <summary>
/// Fields default to empty strings rather than null.
/// </summary>
public class ShellRenameRecord { public string Before="",After="",AssetId=""; }
// 外部删除、搬走或手动恢复后，只根据真实文件复核，不自动补建伪成功。
internal sealed class FoundManagedFile { internal string Path, Kind; internal string Name, Category, Status, BackupPath, AssetId; internal bool ExpectedLocationAvailable, CanRestore; internal List<FoundManagedFile> Locations = new List<FoundManagedFile>(); }
internal static class ManagedFileFinder {
    /// <summary>
    /// True only for a non-blank path that passes the cloud availability check and whose attributes
    /// can be read, so directories count as well as files; any exception yields false.
    /// </summary>
    internal static bool Present(string path) {
        if(string.IsNullOrWhiteSpace(path)) return false;
        try { CloudBoundary.RequireAvailable(path);File.GetAttributes(path);return true; }
        catch { return false; }
    }
    /// <summary>
    /// In the first pass, each non-deleted asset's recorded paths that still exist are added, and
    /// the storage roots they sit under are derived. In the second pass, the files and
    /// recovery-backups areas under each root are walked for entries inside 32-hex-digit
    /// directories. unavailable counts roots, directories or walks that could not be fully read,
    /// and cancellation returns what was found so far.
    /// </summary>
    internal static List<FoundManagedFile> Find(IEnumerable<Asset> assets,string vault,Func<bool> cancelled,out int unavailable) {
        var found=new Dictionary<string,FoundManagedFile>(StringComparer.OrdinalIgnoreCase);var roots=new HashSet<string>(StringComparer.OrdinalIgnoreCase);unavailable=0;
        if(!string.IsNullOrWhiteSpace(vault))roots.Add(vault);
        // The first label recorded for a path wins, so a path that is both Current and Original
        // keeps the Current label.
        Action<string,string> add=delegate(string path,string kind) { if(!string.IsNullOrWhiteSpace(path) && Present(path) && !found.ContainsKey(path)) found[path]=new FoundManagedFile{Path=path,Kind=kind}; };
        foreach(var asset in assets.Where(a=>a.Stage!="deleted")) {
            if(cancelled()) break;
            add(asset.Current,asset.Stage=="desktop"?"原位置":asset.Stage=="archived"?"归档位置":"收纳记录");add(asset.Original,"原位置");add(asset.PendingTarget,"中断操作目标");add(asset.BackupTarget,"恢复保护备份");
            foreach(var p in new[]{asset.Current,asset.PendingTarget,asset.BackupTarget}
                    .Where(p=>!string.IsNullOrWhiteSpace(p))) {
                // Example: with Id "abc", "D:\Vault\files\abc\x.txt" yields root "D:\Vault";
                // filesIndex must be above 0, so a marker at the very start adds no root.
                var marker=Path.DirectorySeparatorChar+"files"+Path.DirectorySeparatorChar+asset.Id+Path.DirectorySeparatorChar;
                int filesIndex=p.IndexOf(marker,StringComparison.OrdinalIgnoreCase);
                if(filesIndex>0) roots.Add(p.Substring(0,filesIndex));
                if(p==asset.BackupTarget) {
                    // Backup paths also yield the prefix before a recovery-backups segment, e.g.
                    // "D:\Vault\recovery-backups\..." gives "D:\Vault".
                    var backupIndex=p.IndexOf(Path.DirectorySeparatorChar+"recovery-backups"
                        +Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
                    if(backupIndex>0) roots.Add(p.Substring(0,backupIndex));
                }
            } }
        // 只从本应用自己创建的存储区域查找，不能提交根目录或普通祖父目录。
        foreach(var root in roots) {
            if(cancelled()) break;
            try { CloudBoundary.RequireAvailable(root);
                // A missing root counts as unavailable instead of failing the scan.
                if(!Directory.Exists(root)) { unavailable++;continue; }
                foreach(var scope in new[]{"files","recovery-backups"}) { var area=Path.Combine(root,scope);
                    // Depth-first walk with an explicit stack, capped at 10000 popped directories
                    // per area.
                    if(!Directory.Exists(area)) continue;var stack=new Stack<string>();stack.Push(area);int visited=0;
                    while(stack.Count>0&&visited++<10000&&!cancelled()) { var dir=stack.Pop();
                        try {
                            // 自己创建过工作区/或备份目录后又被替换为联接点时不可进入。
                            if((File.GetAttributes(dir)&FileAttributes.ReparsePoint)!=0) continue;
                            foreach(var item in Directory.EnumerateFileSystemEntries(dir)) { if(cancelled()) break;
                                var attrs=File.GetAttributes(item);
                                if((attrs&FileAttributes.ReparsePoint)!=0) continue;
                                var directory=(attrs&FileAttributes.Directory)!=0;
                                var dirName=Path.GetFileName(dir);
                                // An entry counts as a stored item when its parent directory's
                                // name is exactly 32 hex digits; such entries, files or
                                // directories, are added and never descended into, while other
                                // subdirectories are pushed, and reparse points are skipped so
                                // links are not followed.
                                bool manifestName=dirName.Length==32&&dirName.All(c=>Uri.IsHexDigit(c));
                                if(manifestName) add(item,scope=="files"?"收纳区":"恢复保护备份");
                                else if(directory) stack.Push(item); } }
                        catch { unavailable++; } }
                    // Directories still left on the stack because of the cap or cancellation count
                    // once as unavailable, as does any error at root level.
                    if(stack.Count>0) unavailable++; } } catch { unavailable++; } }
        // Sorted by file name in the current culture, ignoring case; only Path and Kind are filled
        // in on each result.
        return found.Values.OrderBy(f=>Path.GetFileName(f.Path),StringComparer.CurrentCultureIgnoreCase).ToList(); }
}
// 用操作系统文件号识别同一个对象，路径或名字可以被复制回去。
internal static class FileIdentity {
    /// <summary>
    /// Field order and types must match the native by-handle file information layout, because
    /// GetFileInformationByHandle fills the struct by position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct Info { public uint Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME Created, Accessed, Written;
        public uint Volume,SizeHigh,SizeLow,Links,IndexHigh,IndexLow; }
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
    static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string path,uint access,uint share,IntPtr security,uint disposition,uint flags,IntPtr template);
    [DllImport("kernel32.dll",SetLastError=true)]
    static extern bool GetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle file,out Info info);
    /// <summary>
    /// Returns volume and index as fixed-width hex, e.g. volume 0x1A2B3C4D with index high 0 and
    /// low 0x5E gives "1A2B3C4D:000000000000005E"; an invalid handle, a failed call or any
    /// exception, including the availability check, yields an empty string.
    /// </summary>
    internal static string Read(string path) { try { CloudBoundary.RequireAvailable(path);
        using(var h=CreateFile(path,0x80,7,IntPtr.Zero,3,0x02000000,IntPtr.Zero)) { Info i; return h.IsInvalid||!GetFileInformationByHandle(h,out i)?"":i.Volume.ToString("X8")+":"+i.IndexHigh.ToString("X8")+i.IndexLow.ToString("X8"); } } catch { return ""; } }
}
// 兼容的Shell/SysListView公共接口实现。
internal sealed class ShellDesktopIcons : IDesktopIcons {
    /// <summary>
    /// Declares only QueryService, so the desktop window object can be asked for a service by GUID.
    /// </summary>
    [ComImport, Guid("6D5140C1-7436-11CE-8034-00AA006009FA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface Provider { [PreserveSig] int QueryService(ref Guid service, ref Guid iid, out IntPtr result); }
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int ReadFlags(IntPtr self,out uint flags);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int WriteFlags(IntPtr self,uint mask,uint flags);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int WindowHandle(IntPtr self,out IntPtr window);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int ActiveView(IntPtr self,out IntPtr view);
    static T Method<T>(IntPtr instance, int slot) { var methods=Marshal.ReadIntPtr(instance); return (T)(object)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(methods,slot*IntPtr.Size),typeof(T)); }
    internal static T WithView<T>(Func<IntPtr,T> action) { return WithShellView(action,false); }
    /// <summary>
    /// Creates a COM object from a fixed class ID, uses its FindWindowSW result to query a browser
    /// service, takes that service's active view and passes action either the raw view or the
    /// queried view interface. Every pointer is released in the finally block after action returns
    /// or throws, so action must not keep it. Each call opens a fresh session.
    /// </summary>
    static T WithShellView<T>(Func<IntPtr,T> action, bool rawView) {
        dynamic shell=null;
        object provider=null;
        IntPtr service=IntPtr.Zero,view=IntPtr.Zero,active=IntPtr.Zero;
        try {
            shell=Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39")));
            object clsid=0,desktop=null;
            int pid;
            provider=shell.FindWindowSW(ref clsid,ref desktop,8,out pid,1);
            if(provider==null) throw new InvalidOperationException("Windows桌面暂不可用");
            var serviceId=new Guid("4C96BE40-915C-11CF-99D3-00AA004AE837");var iid=new Guid("000214E2-0000-0000-C000-000000000046");
            Marshal.ThrowExceptionForHR(((Provider)provider).QueryService(ref serviceId,ref iid,out service));
            Marshal.ThrowExceptionForHR(Method<ActiveView>(service,15)(service,out active));
            // rawView只读取窗口信息；写入仍严格经过IFolderView2。
            if(rawView) return action(active);
            var folderView2=new Guid("1AF3A467-214F-4298-908E-06B03E0B39F9");Marshal.ThrowExceptionForHR(Marshal.QueryInterface(active,ref folderView2,out view));
            return action(view);
        } finally {
            // Pointers are released in reverse order of acquisition; view stays zero on the raw
            // path because it is only set after the query.
            if(view!=IntPtr.Zero)Marshal.Release(view);
            if(active!=IntPtr.Zero)Marshal.Release(active);
            if(service!=IntPtr.Zero)Marshal.Release(service);
            if(provider!=null&&Marshal.IsComObject(provider))Marshal.FinalReleaseComObject(provider);
            if(shell!=null&&Marshal.IsComObject(shell))Marshal.FinalReleaseComObject(shell);
        }
    }
    /// <summary>
    /// Returns the active view's own window without querying the other interface.
    /// </summary>
    internal static IntPtr DesktopViewWindow() {
        // IShellView::GetWindow是唯一决定滚动容器的OLE激活根窗口的接口。
        return WithShellView(delegate(IntPtr view) { IntPtr window; Marshal.ThrowExceptionForHR(Method<WindowHandle>(view,3)(view,out window)); return window; },true);
    }
    /// <summary>
    /// Each get or set opens its own shell session; the getter tests bit 0x1000 of the view flags.
    /// </summary>
    public bool Hidden { get{return WithView(delegate(IntPtr view) { uint f;Marshal.ThrowExceptionForHR(Method<ReadFlags>(view,25)(view,out f));return (f&0x1000)!=0; });}
        // The 0x1000 mask confines the write to that bit and leaves the other flags unchanged;
        // true sets the bit and false clears it.
        set{WithView(delegate(IntPtr view) { Marshal.ThrowExceptionForHR(Method<WriteFlags>(view,24)(view,0x1000,value?0x1000u:uint.MinValue));return 0; });} }
}
/// <summary>
/// LayerWindows starts as an empty array rather than null.
/// </summary>
public class IconJournal { public int ProcessId; public long StartTicks; public string Token; public bool OriginalHidden, Managed; public long[] LayerWindows=new long[0]; }
}
