/*
 * Shows the Windows shell context menu for one or more files or folders at the mouse cursor, then
 * runs the command the user picks. Show is a single-path entry point that hands off to a test hook
 * when one is set. ShowMany does the work: it turns each path into a shell item id list, asks the
 * desktop folder for one context-menu object covering all of them, and fills a popup menu. It then
 * tracks that menu against an owner window, while a window hook forwards menu messages to the
 * shell object. Every native handle and COM reference taken along the way is released in the
 * finally block.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace Norvetra
{
    internal static class NativeFileMenu
    {
        /// <summary>
        /// When set, Show calls this in place of the real shell menu, except in inspect-only mode.
        /// </summary>
        internal static Func<string, Window, bool> ShowForTest;
        internal static bool AllowOwnedFixtureMenus;
        /// <summary>
        /// Receives the window handle the shell menu is bound to, right after the context-menu
        /// object is created.
        /// </summary>
        internal static Action<IntPtr> MenuOwnerObservedForTest;
        /// <summary>
        /// Receives the lower-cased verb once a command has been invoked; it is not called when
        /// intercept claims the command.
        /// </summary>
        internal static Action<string> CommandObservedForTest;

        [DllImport("shell32.dll")]
        private static extern int SHGetDesktopFolder(out IntPtr folder);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHParseDisplayName(string name, IntPtr context, out IntPtr pidl, uint flags, out uint attributes);

        /// <summary>
        /// Used to call a desktop-folder vtable entry by slot position; the pidl array is
        /// marshalled with its length taken from the count argument.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int GetMenu(IntPtr folder, IntPtr window, uint count, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] IntPtr[] pidls, ref Guid iid, IntPtr reserved, out IntPtr menu);

        /// <summary>
        /// Calls go through vtable slots, so the declared method order must match the native
        /// interface even for methods this code never calls.
        /// </summary>
        [ComImport, Guid("000214E4-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IContextMenu
        {
            [PreserveSig] int QueryContextMenu(IntPtr menu, uint index, uint first, uint last, uint flags);
            void InvokeCommand(ref CommandInfo info);
            void GetCommandString(UIntPtr command, uint flags, IntPtr reserved, [Out, MarshalAs(UnmanagedType.LPStr)] StringBuilder text, uint count);
        }

        [DllImport("user32.dll")]
        private static extern IntPtr CreatePopupMenu();

        [DllImport("user32.dll")]
        private static extern bool DestroyMenu(IntPtr menu);

        [DllImport("user32.dll")]
        private static extern uint TrackPopupMenuEx(IntPtr menu, uint flags, int x, int y, IntPtr owner, IntPtr parameters);

        [DllImport("user32.dll")]
        private static extern int GetMenuItemCount(IntPtr menu);

        /// <summary>
        /// Obtained by an as-cast on the same object and used only for HandleMenuMsg, when
        /// IContextMenu3 is not available.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F4-0000-0000-C000-000000000046")]
        private interface IContextMenu2
        {
            [PreserveSig]
            int QueryContextMenu(IntPtr menu, uint index, uint first, uint last, uint flags);

            void InvokeCommand(ref CommandInfo info);

            void GetCommandString(UIntPtr command, uint flags, IntPtr reserved, IntPtr text, uint count);

            [PreserveSig]
            int HandleMenuMsg(uint message, IntPtr wParam, IntPtr lParam);
        }

        /// <summary>
        /// Sequential layout passed to InvokeCommand; Size must be set from Marshal.SizeOf, and
        /// Verb carries a numeric menu offset rather than a string pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CommandInfo
        {
            public int Size;
            public uint Mask;
            public IntPtr Window;
            public IntPtr Verb;
            public IntPtr Parameters;
            public IntPtr Directory;
            public int Show;
            public uint HotKey;
            public IntPtr Icon;
        }

        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("BCFCE0A0-EC17-11D0-8D10-00A0C90F2719")]
        private interface IContextMenu3
        {
            [PreserveSig]
            int QueryContextMenu(IntPtr menu, uint index, uint first, uint last, uint flags);

            void InvokeCommand(ref CommandInfo info);

            void GetCommandString(UIntPtr command, uint flags, IntPtr reserved, IntPtr text, uint count);

            [PreserveSig]
            int HandleMenuMsg(uint message, IntPtr wParam, IntPtr lParam);

            [PreserveSig]
            int HandleMenuMsg2(uint message, IntPtr wParam, IntPtr lParam, out IntPtr result);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct CursorPoint
        {
            public int X;
            public int Y;
        }

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hwnd);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out CursorPoint point);

        /// <summary>
        /// Inspect-only calls skip ShowForTest so that the real shell menu is still queried for its
        /// item count.
        /// </summary>
        internal static bool Show(string path, Window owner, bool inspectOnly = false)
        {
            if (ShowForTest != null && !inspectOnly)
                return ShowForTest(path, owner);
            return ShowMany(new[] { path }, owner, inspectOnly);
        }

        /// <summary>
        /// Returns true only when the chosen verb is edit, open or opennewwindow, even if intercept
        /// handled it; in inspect-only mode it returns whether the shell added any items. A
        /// non-zero inputOwner replaces the owner window's handle everywhere.
        /// </summary>
        internal static bool ShowMany(string[] paths, Window owner, bool inspectOnly = false, Func<string, bool> intercept = null, IntPtr inputOwner = default(IntPtr), Action<string> invoked = null)
        {
            // Removes duplicates ignoring case, so C:\A.txt and c:\a.txt become one item; an empty
            // list returns false before any native call.
            paths = paths.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (paths.Length == 0)
                return false;
            IntPtr desktop = IntPtr.Zero, contextInterface = IntPtr.Zero, menu = IntPtr.Zero;
            object contextObject = null;
            // Created before the try block so the finally loop can free whichever entries were
            // filled, even if parsing fails partway through.
            IntPtr[] pidls = new IntPtr[paths.Length];
            HwndSource hwndSource = null;
            HwndSourceHook windowHook = null;
            try
            {
                // Placeholder with the same anonymous type, so the hook can capture a variable
                // that is later reassigned with the real interfaces.
                var windowData = new { third = default(IContextMenu3), second = default(IContextMenu2) };
                for (int i = 0; i < paths.Length; i++)
                {
                    // A path that is not a system path and is neither an existing file nor a
                    // folder throws here; any pidls parsed earlier are still freed in finally.
                    if (!WindowsShellObject.IsSystemPath(paths[i]) && !System.IO.File.Exists(paths[i]) && !System.IO.Directory.Exists(paths[i]))
                        throw new System.IO.FileNotFoundException("文件已不存在", paths[i]);
                    uint attributes;
                    Marshal.ThrowExceptionForHR(SHParseDisplayName(paths[i], IntPtr.Zero, out pidls[i], 0, out attributes));
                }
                Marshal.ThrowExceptionForHR(SHGetDesktopFolder(out desktop));
                var contextIid = new Guid("000214E4-0000-0000-C000-000000000046");
                // Reads the desktop object's vtable pointer, takes the function at slot 10, and
                // calls it through the GetMenu signature with the IContextMenu interface id.
                var folder = (GetMenu)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(Marshal.ReadIntPtr(desktop), 10 * IntPtr.Size), typeof(GetMenu));
                var hwnd = inputOwner != IntPtr.Zero ? inputOwner : new WindowInteropHelper(owner).EnsureHandle();
                Marshal.ThrowExceptionForHR(folder(desktop, hwnd, (uint)paths.Length, pidls, ref contextIid, IntPtr.Zero, out contextInterface));
                if (MenuOwnerObservedForTest != null)
                    MenuOwnerObservedForTest(hwnd);
                contextObject = Marshal.GetObjectForIUnknown(contextInterface);
                var context = (IContextMenu)contextObject;
                menu = CreatePopupMenu();
                // Command ids start at 1 so that 0 can mean nothing was chosen; holding Shift
                // passes an extra flag to the shell.
                Marshal.ThrowExceptionForHR(context.QueryContextMenu(menu, 0, 1, 0x7fff, (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 0x00000100u : 0));
                // Returns before any hook is installed or the menu is shown; finally still
                // destroys the menu and releases the objects.
                if (inspectOnly)
                    return GetMenuItemCount(menu) > 0;
                // FromHwnd gives null for a window that has no WPF source; that case is checked
                // after the hook is built and throws.
                hwndSource = HwndSource.FromHwnd(hwnd);
                windowData = new
                {
                    third = contextObject as IContextMenu3,
                    second = contextObject as IContextMenu2
                };
                // For the four listed message ids, IContextMenu3 is tried first and its result
                // returned when it succeeds. Otherwise IContextMenu2 handles the message and the
                // hook returns zero.
                windowHook = delegate(IntPtr h, int msg, IntPtr wp, IntPtr lp, ref bool handled)
                {
                    if (msg == 0x0117 || msg == 0x002b || msg == 0x002c || msg == 0x0120)
                    {
                        if (windowData.third != null)
                        {
                            IntPtr result;
                            if (windowData.third.HandleMenuMsg2((uint)msg, wp, lp, out result) >= 0)
                            {
                                handled = true;
                                return result;
                            }
                        }
                        else if (windowData.second != null && windowData.second.HandleMenuMsg((uint)msg, wp, lp) >= 0)
                            handled = true;
                    }
                    return IntPtr.Zero;
                };
                if (hwndSource == null)
                    throw new InvalidOperationException("文件菜单所属窗口已关闭，请重新展开分区。");
                hwndSource.AddHook(windowHook);
                CursorPoint point;
                if (!GetCursorPos(out point))
                    throw new InvalidOperationException("无法取得菜单位置，请重试。");
                // Bringing the owner to the foreground before tracking, and posting message 0
                // afterwards, is the usual pairing that lets a tracked popup close when the user
                // clicks elsewhere.
                SetForegroundWindow(hwnd);
                // The return value is used as the chosen command id; 0 means the menu was
                // dismissed.
                var selected = TrackPopupMenuEx(menu, 0x0102, point.X, point.Y, hwnd, IntPtr.Zero);
                PostMessage(hwnd, 0, IntPtr.Zero, IntPtr.Zero);
                if (selected == 0)
                    return false;
                StringBuilder commandText = new StringBuilder(256);
                // The offset is the id minus 1 because ids began at 1; for example, id 5 is offset
                // 4. Any failure is swallowed and leaves the text empty, so the command still runs
                // but the method returns false.
                try { context.GetCommandString(new UIntPtr(selected - 1), 0, IntPtr.Zero, commandText, 256); } catch { }
                string command = commandText.ToString().ToLowerInvariant();
                if (intercept == null || !intercept(command))
                {
                    // Verb carries the same id-minus-1 offset as an integer pointer instead of a
                    // verb string.
                    var info = new CommandInfo { Size = Marshal.SizeOf(typeof(CommandInfo)), Window = hwnd, Verb = new IntPtr(selected - 1), Show = 1 };
                    context.InvokeCommand(ref info);
                    if (invoked != null)
                        invoked(command);
                    if (CommandObservedForTest != null)
                        CommandObservedForTest(command);
                }
                return command == "edit" || command == "open" || command == "opennewwindow";
            }
            finally
            {
                // The hook is removed before the menu and COM object go away. GetObjectForIUnknown
                // takes its own reference, so the wrapper and the raw contextInterface pointer are
                // released separately.
                if (hwndSource != null && windowHook != null) hwndSource.RemoveHook(windowHook);
                if (menu != IntPtr.Zero) DestroyMenu(menu);
                if (contextObject != null && Marshal.IsComObject(contextObject)) Marshal.FinalReleaseComObject(contextObject);
                if (contextInterface != IntPtr.Zero) Marshal.Release(contextInterface);
                if (desktop != IntPtr.Zero) Marshal.Release(desktop);
                foreach (var pidl in pidls)
                    if (pidl != IntPtr.Zero) Marshal.FreeCoTaskMem(pidl);
            }
        }
    }
}
