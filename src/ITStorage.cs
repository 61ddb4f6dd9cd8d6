/*
 * Declares COM interop types for opening a structured-storage file through the ITStorage
 * interface. An ITStorageClass instance cast to ITStorage offers StgOpenStorage, and its IStorage
 * result opens nested storages and streams by name. The uint grfMode arguments take STGM bits.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security;

namespace ValsaTia.Components
{
    [Flags]
    public enum STGM
    {
        /// <summary>
        /// Zero, so any mode without WRITE or READWRITE bits means read access, and testing READ
        /// with HasFlag is always true.
        /// </summary>
        READ = 0x0,
        WRITE = 0x1,
        READWRITE = 0x2,
        SHARE_EXCLUSIVE = 0x10,
        SHARE_DENY_WRITE = 0x20
    }

    // COM calls by vtable slot, not by name: each interface lists its methods in their real order up
    // to the last one called here; the ones not called only hold their slot.
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("0000000B-0000-0000-C000-000000000046"), SuppressUnmanagedCodeSecurity]
    public interface IStorage
    {
        void CreateStream();
        IStream OpenStream([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, IntPtr reserved1, uint grfMode, uint reserved2);
        void CreateStorage();
        IStorage OpenStorage([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, IntPtr pstgPriority, uint grfMode, IntPtr snbExclude, uint reserved);
        void CopyTo();
        void MoveElementTo();
        void Commit();
        void Revert();
        void EnumElements(uint reserved1, IntPtr reserved2, uint reserved3, out IEnumSTATSTG ppenum);
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("88CC31DE-27AB-11D0-9DF9-00A0C922E6EC"), SuppressUnmanagedCodeSecurity]
    public interface ITStorage
    {
        void StgCreateDocfile();
        void StgCreateDocfileOnILockBytes();
        void StgIsStorageFile();
        void StgIsStorageILockBytes();
        /// <summary>
        /// Failed HRESULTs from these methods surface as COMException rather than return codes.
        /// </summary>
        IStorage StgOpenStorage([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, IntPtr pstgPriority, uint grfMode, IntPtr snbExclude, uint reserved);
    }

    /// <summary>
    /// Creating this class with new makes the COM object for this CLSID, and a cast to an interface
    /// queries it for that interface.
    /// </summary>
    [ComImport, Guid("5D02926A-212E-11D0-9DF9-00A0C922E6EC")]
    public class ITStorageClass
    {
    }
}
