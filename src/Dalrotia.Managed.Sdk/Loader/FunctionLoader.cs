/*
 * Loads native DLLs from the executing assembly's folder or its bitness-specific subfolders and
 * turns their exported functions into delegates. LoadFunction resolves a DLL name through the libs
 * cache, calls LoadCorrectLibrary only on a cache miss, then looks up the export and wraps it as a
 * delegate of type T. Each loaded handle is owned by a Library object, and Dispose frees them all.
 * LoadFunction must not be called after Dispose, because Dispose sets the cache to null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Dalrotia.Managed.Sdk.Callbacks.Logging;
using Dalrotia.Managed.Sdk.Types;

namespace Dalrotia.Managed.Sdk.Loader
{
    public class FunctionLoader : IDisposable
    {
        /// <summary>
        /// Cache of loaded libraries keyed by the DLL name exactly as passed to LoadFunction. The
        /// default comparer is case-sensitive, so names that differ only in case get separate
        /// entries.
        /// </summary>
        private Dictionary<string, Library> libs = new Dictionary<string, Library>();
        /// <summary>
        /// Probe order for 32-bit processes; the first file that exists and loads wins, so the
        /// assembly folder takes precedence over the subfolders.
        /// </summary>
        private readonly List<string> searchPaths = new List<string>
        {
            CurrentDirectoryAssembly,
            Path.Combine(CurrentDirectoryAssembly, "x86"),
            Path.Combine(CurrentDirectoryAssembly, "win32"),
        };
        /// <summary>
        /// Same probe order for 64-bit processes, using the x64 and win64 subfolders instead.
        /// </summary>
        private readonly List<string> searchPathsX64 = new List<string>
        {
            CurrentDirectoryAssembly,
            Path.Combine(CurrentDirectoryAssembly, "x64"),
            Path.Combine(CurrentDirectoryAssembly, "win64"),
        };
        /// <summary>
        /// Static, so it is set before any instance initializer builds the path lists from it;
        /// falls back to the working directory when DirectoryName is null.
        /// </summary>
        private static readonly string CurrentDirectoryAssembly = new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName ?? Directory.GetCurrentDirectory();

        private LogCallbacks LogCallback { get; }

        /// <summary>
        /// Wraps a bare log action with a filter that accepts every severity, module and category.
        /// </summary>
        public FunctionLoader(Action<LogSeverity, string, string, string> logCallback)
         : this(new LogCallbacks
         {
             Log = logCallback,
             ShouldMessageBeLogged = (severity, module, category) => true
         })
        {
        }

        public FunctionLoader(LogCallbacks logCallback = null)
        {
            LogCallback = logCallback;
        }

        ~FunctionLoader()
        {
            Dispose();
        }

        /// <summary>
        /// Drops the message when no Log callback is set; a missing ShouldMessageBeLogged filter
        /// means everything is logged.
        /// </summary>
        private void Log(LogSeverity severity, string module, string category, string message)
        {
            if (LogCallback?.Log == null) return;
            if (LogCallback.ShouldMessageBeLogged == null ||
                LogCallback.ShouldMessageBeLogged(severity, module, category))
                LogCallback.Log(severity, module, category, message);
        }

        /// <summary>
        /// Walks the bitness-specific paths in order. A missing file moves on to the next path, and
        /// a successful load returns at once. Error 193, which the log message describes as an
        /// exe-format mismatch, also moves on. Any other load error stops probing, and so does
        /// running out of paths; both end in the exception at the bottom.
        /// </summary>
        private IntPtr LoadCorrectLibrary(string dllName)
        {
            List<string> paths = Environment.Is64BitProcess ? searchPathsX64 : searchPaths;
            foreach (string fullPath in paths.Select(s => Path.Combine(s, dllName)))
            {
                if (!File.Exists(fullPath))
                {
                    Log(LogSeverity.Debug, "dalrotia.managed.sdk", "FunctionLoader", "Dll from path: " + fullPath + " does not exist");
                    continue;
                }

                IntPtr library = NativeMethods.LoadLibrary(fullPath);
                if (library != IntPtr.Zero)
                {
                    Log(LogSeverity.Debug, "dalrotia.managed.sdk", "FunctionLoader", "Use dll from path: " + fullPath);
                    return library;
                }

                int err = Marshal.GetLastWin32Error();
                // Skipping to the next path here lets a DLL built for the wrong bitness in the
                // assembly folder fall through to the matching subfolder.
                if (err == 193)
                {
                    Log(LogSeverity.Debug, "dalrotia.managed.sdk", "FunctionLoader", "Use other dll path as the file in current folder does not match the expected exe format. Search path: " + fullPath);
                    continue;
                }

                Log(LogSeverity.Debug, "dalrotia.managed.sdk", "FunctionLoader", $"Cannot load dll {fullPath}. Error: {err}");
                // Leaves the loop so the exception below is thrown without trying the remaining
                // paths.
                break;
            }

            throw new Exception("Can't load dll: " + dllName);
        }

        /// <summary>
        /// T must be a delegate type matching the native signature, and callers cast the returned
        /// Delegate to it. For example, two calls naming the same DLL load it once and reuse the
        /// cached handle. A missing export throws but leaves the library cached.
        /// </summary>
        public Delegate LoadFunction<T>(string dllName, string functionName)
        {
            IntPtr lib;

            if (libs.ContainsKey(dllName))
            {
                lib = libs[dllName].Handle;
            }
            else
            {
                lib = LoadCorrectLibrary(dllName);
                // Reached only after a successful load, because LoadCorrectLibrary throws
                // otherwise.
                libs.Add(dllName, new Library(lib));
            }

            IntPtr functionAddress = NativeMethods.GetProcAddress(lib, functionName);
            if (functionAddress != IntPtr.Zero)
            {
                return Marshal.GetDelegateForFunctionPointer(functionAddress, typeof(T));
            }

            throw new Exception($"Cannot find function {functionName} in dll {dllName}. Error: {Marshal.GetLastWin32Error()}");
        }

        #region IDisposable Support

        /// <summary>
        /// Null check makes repeated calls and the finalizer's call after an explicit Dispose do
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            if (libs == null)
            {
                return;
            }

            foreach (KeyValuePair<string, Library> library in libs)
            {
                library.Value.Dispose();
            }

            libs = null;
        }

        #endregion
    }

    /// <summary>
    /// Owns one native module handle and frees it once; zeroing Handle turns later Dispose calls
    /// into no-ops.
    /// </summary>
    class Library : IDisposable
    {
        internal IntPtr Handle { get; set; }

        internal Library(IntPtr handle)
        {
            Handle = handle;
        }

        ~Library()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (Handle == IntPtr.Zero)
            {
                return;
            }

            NativeMethods.FreeLibrary(Handle);
            Handle = IntPtr.Zero;
        }
    }
}
