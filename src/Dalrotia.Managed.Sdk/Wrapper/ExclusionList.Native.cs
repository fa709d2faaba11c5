/*
 * Builds a native array of UTF-8 string pointers from the managed paths for an ExclusionListType
 * and hands native code the array's address together with a deleter callback. The array is pinned
 * so its address stays fixed. That address maps back to this instance in the static DeleterMap, so
 * when native code calls the deleter with the pointer, the matching instance disposes itself.
 * Dispose releases the strings, the pin and the delegate handle, removes the map entry, and
 * notifies the owner once through onDispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Dalrotia.Managed.Sdk.Callbacks.Native.Configuration;
using Dalrotia.Managed.Sdk.Types;

namespace Dalrotia.Managed.Sdk.Wrapper
{
    internal class ExclusionList : IDisposable
    {
        private Logger logger;
        private Func<ExclusionListType, IEnumerable<string>> getExclusionList;
        /// <summary>
        /// Pins array so the address given to native code stays valid until Dispose.
        /// </summary>
        private GCHandle gch;
        private IntPtr address;
        /// <summary>
        /// Holds the deleter delegate so the garbage collector does not collect it while native
        /// code may still call it.
        /// </summary>
        private GCHandle gchDeleter;
        /// <summary>
        /// Own the UTF-8 buffers that the entries of array point to, so they must live as long as
        /// native code reads the array.
        /// </summary>
        private Utf8StringConverter[] toBeFreedUtf8Converted;
        private IntPtr[] array;
        private const string LogCategory = "ExclusionList";
        /// <summary>
        /// Shared by all instances; keyed by the pinned array address returned to native code.
        /// </summary>
        private static readonly Dictionary<IntPtr, ExclusionList> DeleterMap = new Dictionary<IntPtr, ExclusionList>();
        private Action<ExclusionList> onDispose;

        #region IDisposable Support

        internal ExclusionList(Logger logger, Func<ExclusionListType, IEnumerable<string>> getExclusionList, Action<ExclusionList> onDispose)
        {
            this.logger = logger;
            this.getExclusionList = getExclusionList;
            this.onDispose = onDispose;
        }

        ~ExclusionList()
        {
            Dispose();
        }

        /// <summary>
        /// Each release step is guarded, so a second call, or the finalizer after an explicit call,
        /// finds nothing left to free. onDispose is cleared after it runs, so the owner hears about
        /// this instance only once.
        /// </summary>
        public void Dispose()
        {
            if (toBeFreedUtf8Converted != null)
            {
                logger?.Log(LogSeverity.Debug, LogCategory, $"Managed ExclusionList: disposing elements");
                foreach (Utf8StringConverter utf8StringConverter in toBeFreedUtf8Converted)
                    utf8StringConverter.Dispose();
                toBeFreedUtf8Converted = null;
            }

            if (gch.IsAllocated)
            {
                logger?.Log(LogSeverity.Debug, LogCategory, $"Managed ExclusionList: calling gch free");
                gch.Free();
            }

            if (gchDeleter.IsAllocated)
            {
                logger?.Log(LogSeverity.Debug, LogCategory, $"Managed ExclusionList: calling gchDeleter free");
                gchDeleter.Free();
            }

            if (address != IntPtr.Zero)
            {
                logger?.Log(LogSeverity.Debug, LogCategory, $"Managed ExclusionList: calling map's remove");
                DeleterMap.Remove(address);
            }

            logger?.Log(LogSeverity.Debug, LogCategory, $"Managed ExclusionList: disposed");

            onDispose?.Invoke(this);
            onDispose = null;

            logger = null;
            getExclusionList = null;
            address = IntPtr.Zero;
        }

        private void DoDelete()
        {
            logger?.Log(LogSeverity.Debug, LogCategory, $"Managed ExclusionList: calling dispose");
            Dispose();
        }

        #endregion

        /// <summary>
        /// Entry point for native code's delete call. Pointers not in the map, including ones
        /// already removed by an earlier Dispose, are ignored.
        /// </summary>
        internal static void DeleteList(IntPtr nativePtr, UIntPtr numberOfElements)
        {
            if (!DeleterMap.ContainsKey(nativePtr))
                return;
            ExclusionList exclusionList = DeleterMap[nativePtr];
            exclusionList?.DoDelete();
        }

        /// <summary>
        /// Must run before Dispose, which clears getExclusionList. For example, paths {"a", "b"}
        /// give elements = 2 and a two-pointer array, each entry pointing at a UTF-8 copy, and the
        /// return value is the pinned address of that array.
        /// </summary>
        internal IntPtr GetExclusionList(ExclusionListType type, out UIntPtr elements, out ExclusionListPathDeleter deleter)
        {
            IEnumerable<string> exclusionList = getExclusionList(type);
            // Materialized once so the count and the contents come from the same enumeration.
            string[] paths = exclusionList.ToArray();
            elements = (UIntPtr)paths.Length;
            array = new IntPtr[paths.Length];
            toBeFreedUtf8Converted = new Utf8StringConverter[paths.Length];
            for (int i = 0; i < paths.Length; i++)
            {
                toBeFreedUtf8Converted[i] = new Utf8StringConverter(paths[i]);
                array[i] = toBeFreedUtf8Converted[i].Pointer;
            }

            gch = GCHandle.Alloc(array, GCHandleType.Pinned);
            address = gch.AddrOfPinnedObject();

            // Registers the address so that DeleteList can find this instance when native code
            // passes the address back.
            DeleterMap[address] = this;
            ExclusionListPathDeleter del = DeleteList;
            gchDeleter = GCHandle.Alloc(del);
            deleter = del;

            logger?.Log(LogSeverity.Debug, LogCategory, $"Managed ExclusionList: returning {address}");
            return address;
        }
    }
}
