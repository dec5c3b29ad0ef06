/*
 * Turns a filesystem path, or one of the listed shell namespace strings, into a display name and a
 * frozen icon bitmap using shell32 APIs. Read checks that the path exists, parses it to an ID
 * list, and asks the shell for its name. It then loads the icon through the shell item image
 * factory on a thread-pool thread, freeing native memory in finally blocks. Fingerprint condenses
 * the result into a string built from the name, the icon size and a hash of the icon's pixels.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Norvetra
{
    internal sealed class WindowsShellObject
    {
        /// <summary>
        /// These are parsing names of shell folders that have no filesystem path. IsSystemPath
        /// matches them case-insensitively, and Read skips its existence check for them.
        /// </summary>
        internal static readonly string[] SystemPaths =
        {
            "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}", // This PC
            "::{450D8FBA-AD25-11D0-98A8-0800361B1103}", // User's Documents
            "::{645FF040-5081-101B-9F08-00AA002F954E}", // Recycle Bin
            "::{5399E694-6CE5-4D6C-8FCE-1D8870FDCBA0}", // Control Panel
        };

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHParseDisplayName(
            string name,
            IntPtr context,
            out IntPtr pidl,
            uint flags,
            out uint attributes);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(
            IntPtr pidl,
            uint attrs,
            out Info info,
            uint size,
            uint flags);

        [DllImport("shell32.dll")]
        private static extern int SHGetNameFromIDList(IntPtr pidl, uint kind, out IntPtr text);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr icon);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHCreateItemFromParsingName(
            string name,
            IntPtr context,
            ref Guid iid,
            [MarshalAs(UnmanagedType.Interface)] out ImageFactory factory);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr bitmap);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Info
        {
            public IntPtr Icon;
            public int Index;
            public uint Attributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string Type;
        }

        internal string Path;
        internal string Name;
        internal ImageSource Icon;
        /// <summary>
        /// True for SystemPaths entries; the desktop view uses it to keep these entries out of file
        /// operations.
        /// </summary>
        internal bool SystemEntry;

        internal string Fingerprint()
        {
            BitmapSource bitmap = (BitmapSource)Icon;
            // The stride rounds bits up to whole bytes per row; width 48 at 32 bits per pixel
            // gives (1536+7)/8 = 192 bytes, so the buffer holds 192*48 = 9216 bytes.
            int stride = (bitmap.PixelWidth * bitmap.Format.BitsPerPixel + 7) / 8;
            byte[] pixels = new byte[stride * bitmap.PixelHeight];
            bitmap.CopyPixels(pixels, stride, 0);
            using (SHA256 hash = SHA256.Create())
            {
                // The result changes if the name, the icon size or any pixel changes.
                return Name + ":" + bitmap.PixelWidth + ":" + bitmap.PixelHeight + ":" +
                    Convert.ToBase64String(hash.ComputeHash(pixels));
            }
        }

        internal static bool IsSystemPath(string path)
        {
            return SystemPaths.Contains(path, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Creates a shell item for the path, requesting the image factory interface by its GUID.
        /// It fetches a size-by-size HBITMAP and converts it to a WPF BitmapSource.
        /// </summary>
        private static ImageSource ReadSizedIcon(string path, int size)
        {
            ImageFactory factory = null;
            IntPtr bitmapHandle = IntPtr.Zero;
            try
            {
                Guid imageFactory = typeof(ImageFactory).GUID;
                Marshal.ThrowExceptionForHR(SHCreateItemFromParsingName(path, IntPtr.Zero, ref imageFactory, out factory));
                Marshal.ThrowExceptionForHR(factory.GetImage(new ImageSize { X = size, Y = size }, 0x4, out bitmapHandle));
                BitmapSource bitmap = Imaging.CreateBitmapSourceFromHBitmap(
                    bitmapHandle,
                    IntPtr.Zero,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                // Freezing makes the bitmap usable outside the pool thread that creates it in
                // Read.
                bitmap.Freeze();
                return bitmap;
            }
            finally
            {
                // The GDI bitmap and the COM object are released here whether or not conversion
                // succeeded.
                if (bitmapHandle != IntPtr.Zero)
                    DeleteObject(bitmapHandle);
                if (factory != null)
                    Marshal.ReleaseComObject(factory);
            }
        }

        [ComImport]
        [Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ImageFactory
        {
            /// <summary>
            /// PreserveSig makes GetImage return its HRESULT, which ReadSizedIcon checks with
            /// ThrowExceptionForHR.
            /// </summary>
            [PreserveSig]
            int GetImage(ImageSize size, uint flags, out IntPtr bitmap);
        }

        private struct ImageSize
        {
            public int X;
            public int Y;
        }

        internal static WindowsShellObject Read(string path, int size = 48)
        {
            // Only non-system paths are checked; a missing one throws FileNotFoundException, which
            // Refresh reports before skipping it.
            if (!IsSystemPath(path) && !File.Exists(path) && !Directory.Exists(path))
                throw new FileNotFoundException("Windows对象已不存在", path);
            IntPtr pidl = IntPtr.Zero;
            IntPtr namePointer = IntPtr.Zero;
            Info info = new Info();
            try
            {
                uint attributes;
                Marshal.ThrowExceptionForHR(SHParseDisplayName(path, IntPtr.Zero, out pidl, 0, out attributes));
                // The name buffer is allocated by the shell and freed in the finally block with
                // FreeCoTaskMem, like the ID list.
                Marshal.ThrowExceptionForHR(SHGetNameFromIDList(pidl, 0, out namePointer));
                string name = Marshal.PtrToStringUni(namePointer);
                // An empty or whitespace name is treated as a failure.
                if (string.IsNullOrWhiteSpace(name))
                    throw new IOException("Windows未返回对象名称");
                // The size is clamped to 16–256, so 48 stays 48, 8 becomes 16 and 512 becomes 256.
                // The caller blocks until the pool thread finishes, and GetAwaiter().GetResult()
                // rethrows any failure without wrapping it.
                ImageSource image = Task.Run(() => ReadSizedIcon(
                    path,
                    Math.Max(16, Math.Min(256, size)))).GetAwaiter().GetResult();
                return new WindowsShellObject
                {
                    Path = path,
                    Name = name,
                    Icon = image,
                    SystemEntry = IsSystemPath(path),
                };
            }
            finally
            {
                if (info.Icon != IntPtr.Zero) DestroyIcon(info.Icon);
                if (namePointer != IntPtr.Zero) Marshal.FreeCoTaskMem(namePointer);
                if (pidl != IntPtr.Zero) Marshal.FreeCoTaskMem(pidl);
            }
        }
    }
}
