/*
 * Tests FunctionLoader, which finds a native library by file name and returns one of its exports
 * as a delegate, using the update.dll that sits next to the test assembly. Each test builds a
 * loader whose log callback appends only the message text to the logs list. The assertions can
 * then compare the exact lines the loader wrote while probing the assembly folder and its x64 and
 * win64 subfolders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Dalrotia.Managed.Sdk.Loader;
using Xunit;

namespace Dalrotia.Managed.Tests
{
    public class FunctionLoaderTests
    {
        /// <summary>
        /// Mirrors the native version export: Cdecl, fills the Version struct through the out
        /// parameter and returns a status code, which the tests expect to be 0.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint GetVersion(out Sdk.Types.Version version);

        private static readonly string AssemblyFolder = Path.GetDirectoryName(typeof(FunctionLoader).Assembly.Location);
        private readonly List<string> logs = new();

        /// <summary>
        /// Severity, module and category are dropped, so assertions compare plain message strings
        /// in the order they were logged.
        /// </summary>
        private FunctionLoader CreateLoader() => new((severity, module, category, message) => logs.Add(message));

        [Fact]
        public void LoadFunctionFindsTheDllBesideTheAssemblyAndLoadsItOnce()
        {
            using var loader = CreateLoader();

            var getVersion = (GetVersion)loader.LoadFunction<GetVersion>("update.dll", "UpdateGetUpdateVersion");
            // A second lookup in the same library adds no log line, since exactly one "Use dll
            // from path" entry is expected, so the loader reuses the library it already loaded
            // instead of probing again.
            loader.LoadFunction<GetVersion>("update.dll", "UpdateGetLastUpdatedFiles");

            Assert.Equal(0u, getVersion(out var version));
            Assert.Equal(1, version.major);
            Assert.Equal(new[] { "Use dll from path: " + Path.Combine(AssemblyFolder, "update.dll") }, logs);
        }

        [Fact]
        public void AFileThatIsNoLibraryMovesTheSearchToTheNextFolder()
        {
            // A fresh random name keeps this probe from matching any library the process already
            // loaded.
            string name = $"probe-{Guid.NewGuid():N}.dll";
            string x64 = Path.Combine(AssemblyFolder, "x64");
            // Recorded before the folder is created, so cleanup deletes x64 only when this test
            // made it.
            bool createdX64 = !Directory.Exists(x64);
            // A text file with the probed name in the assembly folder is found first but fails to
            // load, which must be logged and skipped.
            File.WriteAllText(Path.Combine(AssemblyFolder, name), "no library");
            Directory.CreateDirectory(x64);
            File.Copy(Path.Combine(AssemblyFolder, "update.dll"), Path.Combine(x64, name));
            try
            {
                using var loader = CreateLoader();

                var getVersion = (GetVersion)loader.LoadFunction<GetVersion>(name, "UpdateGetUpdateVersion");

                Assert.Equal(0u, getVersion(out _));
                Assert.Contains(logs, message => message.Contains("does not match the expected exe format"));
                // The last line names the copy in x64, so the search went on to the next folder
                // after the load failure.
                Assert.Equal("Use dll from path: " + Path.Combine(x64, name), logs.Last());
            }
            finally
            {
                File.Delete(Path.Combine(AssemblyFolder, name));
                File.Delete(Path.Combine(x64, name));
                if (createdX64)
                    Directory.Delete(x64);
            }
        }

        [Fact]
        public void AMissingDllOrExportThrowsAfterLoggingWhereItLooked()
        {
            using var loader = CreateLoader();

            Assert.Equal("Can't load dll: missing.dll",
                Assert.Throws<Exception>(() => loader.LoadFunction<GetVersion>("missing.dll", "UpdateGetUpdateVersion")).Message);
            // With no file anywhere, one "does not exist" line is logged per candidate folder, in
            // order: the assembly folder, then x64, then win64. Combining with an empty segment
            // gives the plain folder path.
            Assert.Equal(new[] { "", "x64", "win64" }.Select(sub => $"Dll from path: {Path.Combine(AssemblyFolder, sub, "missing.dll")} does not exist"), logs);
            // A present library with an absent export fails with a message carrying the export
            // name, the dll name and the native error code.
            Assert.Equal("Cannot find function Missing in dll update.dll. Error: 127",
                Assert.Throws<Exception>(() => loader.LoadFunction<GetVersion>("update.dll", "Missing")).Message);
        }
    }
}
