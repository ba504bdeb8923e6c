/*
 * Declares the kernel32 entry points that load a DLL, look up an export by name and unload it.
 * GetProcAddress uses ANSI strings, matching export names.
 */
using System;
using System.Runtime.InteropServices;

namespace Jalvatro
{
    static class Win32Helper
    {
        private const string kernel32 = "kernel32.dll";

        [DllImport(kernel32)]
        public static extern IntPtr LoadLibraryEx(string dllFilePath, IntPtr hFile, uint dwFlags);

        [DllImport(kernel32)]
        public static extern bool FreeLibrary(IntPtr dllPointer);

        [DllImport(kernel32, CharSet = CharSet.Ansi)]
        public static extern IntPtr GetProcAddress(IntPtr dllPointer, string functionName);
    }
}
