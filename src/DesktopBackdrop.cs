/*
 * Asks the window manager for a translucent backdrop behind a native window and reports the
 * outcome as a status string. Request first sets the system backdrop attribute through dwmapi.
 * When that call reports failure or its export is missing, it copies an accent structure into
 * unmanaged memory and passes it to the user32 composition call. A missing library or entry point
 * never escapes as an exception; it becomes a status string instead.
 */
using System;
using System.Runtime.InteropServices;

namespace Norvetra
{
    static class DesktopBackdrop
    {
        // Windows 11 build 22523 added system acrylic (DWMWA_SYSTEMBACKDROP_TYPE).
        // Use that first; use the old compatibility blur only when the system
        // attribute is unavailable.  This is a window effect only.
        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

        [DllImport("user32.dll")] static extern int SetWindowCompositionAttribute(nint hwnd, ref Data data);

        internal static string Request(nint hwnd)
        {
            if (hwnd == IntPtr.Zero) return "no-window-handle";
            const int DWMWA_SYSTEMBACKDROP_TYPE = 38;
            int requested = 3; // DWMSBT_TRANSIENTWINDOW
            // A zero HRESULT means the attribute was accepted; any other result, or a missing
            // export, drops through to the blur path.
            try { if (DwmSetWindowAttribute(hwnd, DWMWA_SYSTEMBACKDROP_TYPE, ref requested, 4) == 0) return "system-acrylic-requested"; }
            catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
            IntPtr pointer = IntPtr.Zero;
            try
            {
                var accent = new Accent { State = 3 }; // ACCENT_ENABLE_BLURBEHIND
                pointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Accent)));
                Marshal.StructureToPtr(accent, pointer, false);
                var data = new Data { Attribute = 19, Value = pointer, Size = Marshal.SizeOf(typeof(Accent)) }; // WCA_ACCENT_POLICY
                return SetWindowCompositionAttribute(hwnd, ref data) != 0 ? "compatibility-blur-requested" : "unsupported-transparent-fallback";
            }
            catch (DllNotFoundException) { return "unsupported-transparent-fallback"; }
            catch (EntryPointNotFoundException) { return "unsupported-transparent-fallback"; }
            finally
            {
                // Runs after every outcome, including the missing-export catches, so the unmanaged
                // copy is freed whenever it was allocated.
                if (pointer != IntPtr.Zero) Marshal.FreeHGlobal(pointer);
            }
        }

        struct Accent { public int State, Flags, Color, Animation; }
        struct Data { public int Attribute; public IntPtr Value; public int Size; }
    }
}
