/*
 * Locates a named stream inside a compiled help storage file and exposes it as a .NET Stream.
 * CHH.Find opens the file read-only through the ITStorage object, upper-cases the resource path
 * and splits it on '/', then walks nested storages one path segment per level, comparing element
 * names in upper case. The stream it finds is wrapped in ComStream, which forwards Stream calls to
 * the COM IStream and passes pinned boxed values to receive positions and byte counts. The
 * returned ComStream holds the IStream and releases it on Close or finalization, while Find
 * releases each storage it opens before returning.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.IO;
using System.Security;

namespace ValsaTia.Components
{
    public enum ECompactionLev
    {
        COMPACT_DATA,
        COMPACT_DATA_AND_PATH
    }

    public struct ITS_Control_Data
    {
        private int cdwControlData;
        private int adwControlData;
    }
    /// <summary>
    /// Next, Skip and Reset return their HRESULT instead of throwing, so the search loop can stop
    /// on any nonzero result, such as S_FALSE at the end of the enumeration; Clone keeps default
    /// marshaling and throws on failure.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("0000000D-0000-0000-C000-000000000046"), SuppressUnmanagedCodeSecurity]
    public interface IEnumSTATSTG
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Next(int celt, out System.Runtime.InteropServices.ComTypes.STATSTG rgVar, out int pceltFetched);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Skip(int celt);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Reset();
        int Clone(out IEnumSTATSTG newEnum);
    }
    public class CHH
    {
        public static ComStream Find(string chm, string res)
        {
            IStorage storage = ((ITStorage)new ITStorageClass()).StgOpenStorage(chm,IntPtr.Zero, (uint)(STGM.READ | STGM.SHARE_DENY_WRITE), IntPtr.Zero, 0);
            try {
                // Example: "/html//Page.htm" becomes ["HTML", "PAGE.HTM"], because empty segments
                // from leading or doubled slashes are dropped. If nothing matches, the search
                // returns null and the ComStream constructor throws ArgumentNullException.
                IStream stream = Find(storage, res.ToUpper().Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries), 0);
                return new ComStream(stream);
            } finally {
                Marshal.ReleaseComObject(storage);
            }
        }

        /// <summary>
        /// Matches res[first] against the elements of storage and recurses into a sub-storage with
        /// first + 1 for each level. Returns null when the path runs out at a storage or when no
        /// element name matches.
        /// </summary>
        private static IStream Find(IStorage storage, string[] res, int first)
        {
            System.Runtime.InteropServices.ComTypes.STATSTG stg;
            IEnumSTATSTG enumerator = null;
            int celtFetched = 0;
            // A path that ends at a storage, or an empty one, names no stream.
            if (first == res.Length)
                return null;
            storage.EnumElements(0, IntPtr.Zero, 0, out enumerator);
            try
            {
                enumerator.Reset();
                // Fetches one element per call and ends on the first nonzero HRESULT.
                while (enumerator.Next(1, out stg, out celtFetched) == 0)
                {
                    string name = stg.pwcsName.ToUpper();
                    if (name == res[first])
                    {
                        // Type 1 is a storage (STGTY_STORAGE) and type 2 is a stream
                        // (STGTY_STREAM). A matching storage ends the search at this level: its
                        // result, even null, is returned without checking later siblings.
                        if (stg.type == 1)
                        {
                            // The sub-storage is released once the recursion below it returns.
                            IStorage subStg = storage.OpenStorage(stg.pwcsName, IntPtr.Zero, (uint)(STGM.READ | STGM.SHARE_EXCLUSIVE), IntPtr.Zero, 0);
                            try
                            {
                                return Find(subStg, res, first + 1);
                            }
                            finally
                            {
                                Marshal.ReleaseComObject(subStg);
                            }
                        }
                        else if (stg.type == 2)
                        {
                            return storage.OpenStream(name,IntPtr.Zero, (uint)(STGM.READ | STGM.SHARE_EXCLUSIVE), 0);
                        }
                    }
                }
            }
            finally
            {
                Marshal.ReleaseComObject(enumerator);
            }
            return null;
        }
    }

    public class ComStream : Stream
    {
        private IStream _stream;

        public ComStream(IStream stream)
        {
            _stream = stream;
            if (_stream == null)
                throw new ArgumentNullException("IStream");
        }

        /// <summary>
        /// Runs only if Close was never called, because Close suppresses finalization.
        /// </summary>
        ~ComStream()
        {
            Close();
        }

        protected IStream IStream
        {
            get { return _stream; }
        }

        public override bool CanRead => _stream != null;

        public override bool CanSeek => true;

        public override bool CanWrite
        {
            get {
                if (_stream == null) return false;
                System.Runtime.InteropServices.ComTypes.STATSTG stat;
                // The access mode the stream was opened with tells whether it takes writes.
                _stream.Stat(out stat, 1);
                return (stat.grfMode & (int)(STGM.WRITE | STGM.READWRITE)) != 0;
            }
        }

        public override long Length
        {
            get {
                if (_stream == null) throw new ObjectDisposedException("IStream");
                System.Runtime.InteropServices.ComTypes.STATSTG stat;
                _stream.Stat(out stat, 1);
                return stat.cbSize;
            }
        }

        public override void SetLength(long Value)
        {
            if (_stream == null) throw new ObjectDisposedException("IStream");
            _stream.SetSize(Value);
        }

        public override long Position
        {
            // Seeking zero bytes from the current position leaves it unchanged and reports it.
            get { return Seek(0, SeekOrigin.Current); }
            set { Seek(value, SeekOrigin.Begin); }
        }

        /// <summary>
        /// The SeekOrigin values 0, 1 and 2 match STREAM_SEEK_SET, STREAM_SEEK_CUR and
        /// STREAM_SEEK_END, so the cast passes them straight through.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            if (_stream == null)
                throw new ObjectDisposedException("IStream");
            Int64 Pos = 0;
            GCHandle h = default(GCHandle);
            try
            {
                // Pos is boxed and the box is pinned. IStream.Seek writes the new position into
                // the box through the pointer, and h.Target reads it back into Pos.
                h = GCHandle.Alloc(Pos, GCHandleType.Pinned);
                _stream.Seek(offset, (int)origin, h.AddrOfPinnedObject());
                Pos =(Int64)h.Target;
            }
            finally
            {
                if (h.IsAllocated)
                {
                    h.Free();
                }
            }
            return Pos;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_stream == null)
                throw new ObjectDisposedException("IStream");
            int read = 0;
            GCHandle h = default(GCHandle);
            try
            {
                // A pinned boxed int receives the number of bytes actually read, which can be less
                // than count near the end of the stream.
                h = GCHandle.Alloc(0, GCHandleType.Pinned);
                IntPtr ptr = h.AddrOfPinnedObject();
                if (offset != 0) // Read does not support an offset, so we need to read into a temporary buffer, and then copy
                {
                    // Example: with offset 10 and count 4, up to 4 bytes go into temp, and only
                    // the read bytes are copied to buffer starting at index 10.
                    byte[] temp = new byte[count];
                    _stream.Read(temp, count, ptr);
                    read = (int)h.Target;
                    Array.Copy(temp, 0, buffer, offset, read);
                }
                else
                {
                    _stream.Read(buffer, count, ptr);
                    read = (int)h.Target;
                }
            }
            finally
            {
                if (h.IsAllocated)
                {
                    h.Free();
                }
            }
            return read;
        }
        
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (_stream == null) throw new ObjectDisposedException("IStream");
            if (offset == 0)
            {
                // Passing IntPtr.Zero means the number of bytes written is not reported back.
                _stream.Write(buffer, count, IntPtr.Zero);
            }
            else
            {
                byte[] data = new byte[count];
                Array.Copy(buffer, offset, data, 0, count);
                _stream.Write(data, count, IntPtr.Zero);
            }
        }

        public override void Close()
        {
            if (_stream != null)
            {
                // Commits pending changes before releasing the COM reference. Setting _stream to
                // null makes later calls throw ObjectDisposedException and makes a second Close do
                // nothing.
                _stream.Commit(0);
                Marshal.ReleaseComObject(_stream);
                _stream = null;
                GC.SuppressFinalize(this);
            }
        }

        public override void Flush()
        {
            if (_stream == null) throw new ObjectDisposedException("IStream");
            _stream.Commit(0);
        }
    }
}
