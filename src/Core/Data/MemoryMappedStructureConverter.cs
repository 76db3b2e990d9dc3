using System.Runtime.InteropServices;

namespace ValtaBex.Core.Data
{
    /// <summary>
    /// Turns the bytes read from the shared-memory map into a Shared sample.
    /// </summary>
    public static class MemoryMappedStructureConverter
    {
        /// <summary>
        /// The array is pinned while it is marshalled, so the GC cannot move it.
        /// </summary>
        public static Shared ReadStruct(byte[] bytes)
        {
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return (Shared)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(Shared));
            }
            finally
            {
                handle.Free();
            }
        }
    }
}
