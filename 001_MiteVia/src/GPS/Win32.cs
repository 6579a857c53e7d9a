/*
 * Declares the coredll.dll LocalAlloc and LocalFree imports, bound by export ordinal, plus the
 * flag that makes LocalAlloc return zero-filled memory.
 */
using System;

namespace MiteVia.GPS
{
    public class Win32
    {
        public const int LMEM_ZEROINIT = 0x0040;

        [System.Runtime.InteropServices.DllImport("coredll.dll", SetLastError = true, EntryPoint = "#33")]
        public static extern IntPtr LocalAlloc(int flags, int byteCount);

        [System.Runtime.InteropServices.DllImport("coredll.dll", SetLastError = true, EntryPoint = "#36")]
        public static extern IntPtr LocalFree(IntPtr hMem);
    }
}
