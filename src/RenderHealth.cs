/*
 * Builds a one-line diagnostic of process memory, handle counts, GUI object counts and WPF render
 * tier, or returns a fixed fallback if any step throws.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Norvetra {
    internal static class RenderHealth {
        [DllImport("user32.dll")] static extern uint GetGuiResources(IntPtr process, uint flags);
        internal static string Snapshot() {
            try {
                using (Process current=Process.GetCurrentProcess()) {
                    current.Refresh();
                    // Flag 0 counts GDI objects and 1 counts USER objects. Tier keeps the render
                    // tier in its upper 16 bits, and IntPtr.Size times 8 gives 32 or 64.
                    return "render-health private=" + current.PrivateMemorySize64 + " managed=" + GC.GetTotalMemory(false) + " handles=" + current.HandleCount + " gdi=" + GetGuiResources(current.Handle,0) + " user=" + GetGuiResources(current.Handle,1) + " tier=" + (System.Windows.Media.RenderCapability.Tier>>16) + " bitness=" + (IntPtr.Size*8);
                }
            } catch { return "render-health unavailable"; }
        }
    }
}
