using System.Runtime.InteropServices;

namespace Dalrotia.Managed.Sdk {
    /// <summary>
    /// Stores a struct in HGlobal memory. Struct must not contain any pointers.
    /// </summary>
    /// <typeparam name="T">The type of the struct</typeparam>
    public class HGlobalStruct<T> : HGlobalRaii {
        /// <summary>
        /// Copies the provided object to HGlobal memory.
        /// </summary>
        /// <param name="obj">The struct to store in HGlobal memory</param>
        public HGlobalStruct(T obj) :
            base(Marshal.SizeOf(obj)) {
            // Object keeps the managed copy, which later changes to the unmanaged block do not
            // update.
            Object = obj;
            // Nothing is freed first, because the block is new and there is no earlier structure
            // in it.
            Marshal.StructureToPtr(Object, Pointer, false);
        }

        /// <summary>
        /// Destructor.
        /// </summary>
        ~HGlobalStruct() {
            // A finalizer releases the block when Dispose was never called.
            Dispose();
        }

        /// <summary>
        /// The stored object.
        /// </summary>
        public T Object { get; }
    }
}
