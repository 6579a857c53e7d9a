/*
 * Wraps the native local-heap calls, turning a null allocation into OutOfMemoryException and a
 * non-null LocalFree result, which signals failure, into ArgumentException.
 */
using System;

namespace MiteVia.GPS
{
    public class Utils
	{
		public Utils() {}

		public static IntPtr LocalAlloc(int byteCount)
		{
            IntPtr mem = Win32.LocalAlloc(Win32.LMEM_ZEROINIT, byteCount);
			if (mem == IntPtr.Zero)
				throw new OutOfMemoryException();
			return mem;
		}

		public static void LocalFree(IntPtr hMem)
		{
			IntPtr res = Win32.LocalFree(hMem);
			if (res != IntPtr.Zero)
				throw new ArgumentException();
		}
	}
}
