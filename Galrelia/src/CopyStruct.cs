/*
 * Converts a struct of type T to and from its marshaled bytes through a pinned buffer.
 * StructToByte marshals out and ByteToStruct marshals back in. Copy and IsEqual are built on that
 * round trip, so each of them works on the marshaled form and not on the managed fields.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Galrelia
{
    /// <summary>
    /// Copia fra le strutture [StructLayout] dello strumento e i loro byte, per marshalling
    /// </summary>
    public static class CopyStruct<T> where T : struct
    {
        public static void ByteToStruct(ref T dest, byte[] data)
        {
            // The buffer always has the marshaled size. Shorter data leaves the tail at zero and
            // longer data is cut, so 10 bytes given to a 16-byte struct fill the last 6 with
            // zeros.
            int size = Marshal.SizeOf(typeof(T));
            byte[] buffer = new byte[size];
            Array.Copy(data, buffer, Math.Min(size, data.Length));
            // Pinning keeps the buffer from moving while PtrToStructure reads from its address.
            // The handle is freed in finally even when marshaling throws.
            GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                dest = (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                handle.Free();
            }
        }

        public static void ByteToStruct(ref T dest, BinaryReader reader)
        {
            // Near the end of the stream ReadBytes returns fewer bytes than asked, and the
            // overload above pads them with zeros.
            ByteToStruct(ref dest, reader.ReadBytes(Marshal.SizeOf(typeof(T))));
        }

        public static byte[] StructToByte(T source)
        {
            byte[] buffer = new byte[Marshal.SizeOf(typeof(T))];
            GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                // The buffer is newly allocated, so there is no earlier content to release, hence
                // false.
                Marshal.StructureToPtr(source, handle.AddrOfPinnedObject(), false);
            }
            finally
            {
                handle.Free();
            }
            return buffer;
        }

        /// <summary>
        /// Copia profonda: anche gli array della struttura sono nuovi
        /// </summary>
        public static void Copy(T source, ref T dest)
        {
            ByteToStruct(ref dest, StructToByte(source));
        }

        /// <summary>
        /// Equality is byte by byte on the marshaled form, so two values are equal exactly when
        /// they marshal to the same bytes.
        /// </summary>
        public static bool IsEqual(T a, T b)
        {
            byte[] ba = StructToByte(a);
            byte[] bb = StructToByte(b);
            if (ba.Length != bb.Length)
                return false;
            for (int i = 0; i < ba.Length; i++)
                if (ba[i] != bb[i])
                    return false;
            return true;
        }
    }
}
