/*
 * Declares the Win32 calls the program makes on top-level windows and on shell file information:
 * the class name, the foreground and related windows, the minimized and visible state, the
 * extended style that holds the topmost bit, window titles, and file icons with their release.
 * GetParent and SetWindowPos forward to ManagedDesktopNative, so callers reach every window call
 * through this one class.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Norvetra
{
    internal static class Native
    {
        /// <summary>
        /// GetWindowLong index of the extended window style, and its topmost bit.
        /// </summary>
        internal const int GWL_EXSTYLE = -20;
        internal const int WS_EX_TOPMOST = 0x0008;
        /// <summary>
        /// Sequential layout with Unicode strings matches the wide form of SHGetFileInfo. The two
        /// ByValTStr fields are fixed inline character buffers, so the marshalled size is constant,
        /// and the size argument of SHGetFileInfo expects exactly that size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct SHFILEINFO
        {
            /// <summary>
            /// When SHGetFileInfo fills an icon handle here, the caller owns it and must release it
            /// with DestroyIcon.
            /// </summary>
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
        }
        /// <summary>
        /// Copies at most capacity characters, counting the terminator, into the builder. It
        /// returns the number of characters copied, or zero on failure.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern int GetClassName(IntPtr window, StringBuilder name, int capacity);
        [DllImport("user32.dll")] internal static extern IntPtr GetForegroundWindow();
        /// <summary>
        /// The command value chooses which related window is returned, such as the owner or the
        /// next window in z-order.
        /// </summary>
        [DllImport("user32.dll")] internal static extern IntPtr GetWindow(IntPtr window, uint command);
        [DllImport("user32.dll")] internal static extern bool IsIconic(IntPtr window);
        [DllImport("user32.dll")] internal static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll")] internal static extern bool ShowWindow(IntPtr window, int command);
        /// <summary>
        /// The 32-bit forms are enough here: the extended style fits in 32 bits on both platforms.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] internal static extern int GetWindowLong(IntPtr window, int index);
        /// <summary>
        /// Returns the previous value of the slot, so a caller can keep the old style and restore
        /// it later.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")] internal static extern int SetWindowLong(IntPtr window, int index, int value);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern bool SetWindowText(IntPtr window, string text);
        /// <summary>
        /// The meaning of the return value depends on the flags; icon fields in info are filled
        /// only when the flags ask for them.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] internal static extern IntPtr SHGetFileInfo(string path, uint attributes, out SHFILEINFO info, uint size, uint flags);
        [DllImport("user32.dll")] internal static extern bool DestroyIcon(IntPtr icon);
        // GetParent and SetWindowPos are already imported by ManagedDesktopNative.
        internal static IntPtr GetParent(IntPtr window) { return ManagedDesktopNative.GetParent(window); }
        internal static bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags) { return ManagedDesktopNative.SetWindowPos(window, after, x, y, width, height, flags); }
    }
}
