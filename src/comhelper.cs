/*
 * Obtains a COM class factory directly from a loaded DLL by calling its exported
 * DllGetClassObject, so the class needs no registration. The export is located with
 * Win32Helper.GetProcAddress on the module handle passed in.
 */
using System;
using System.Runtime.InteropServices;

namespace Jalvatro
{
    internal static class ComHelper
    {
        /// <summary>
        /// Returns null when the DLL lacks the export or the call returns a nonzero HRESULT; a
        /// malformed clsid string makes the Guid constructor throw.
        /// </summary>
        internal static IClassFactory GetClassFactory(IntPtr dllHandle, String clsid)
        {
            IntPtr pointer = Win32Helper.GetProcAddress(dllHandle, "DllGetClassObject");
            if (pointer == IntPtr.Zero)
                return null;

            DllGetClassObjectDelegate dllGetClassObject = (DllGetClassObjectDelegate)Marshal.GetDelegateForFunctionPointer(
                                                            pointer, typeof(DllGetClassObjectDelegate));
            Guid clsidGuid = new Guid(clsid);
            // Requests the interface whose IID matches the Guid on IClassFactory below, so the
            // cast at the end succeeds.
            Guid iidGuid = new Guid("00000001-0000-0000-C000-000000000046");
            Object factoryObject;
            if (dllGetClassObject(ref clsidGuid, ref iidGuid, out factoryObject) != 0)
                return null;

            return factoryObject as IClassFactory;
        }


        private delegate int DllGetClassObjectDelegate(ref Guid ClassId,
                                                        ref Guid InterfaceId,
                                                        [MarshalAs(UnmanagedType.Interface)]out Object ppunk);
    }


    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("00000001-0000-0000-C000-000000000046")]
    [ComVisible(false)]
    internal interface IClassFactory
    {
        void CreateInstance([MarshalAs(UnmanagedType.Interface)] object pUnkOuter,
                            ref Guid refiid,
                            [MarshalAs(UnmanagedType.Interface)] out object ppunk);

        void LockServer(bool fLock);
    }
}
