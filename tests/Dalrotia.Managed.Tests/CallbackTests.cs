/*
 * Checks that host callbacks reach managed code intact. Some tests create a Remediation over a
 * temp folder holding a licence file and an RDF, with the Host recording the logs, events and
 * reports it receives. The others take native callback tables from CallbackCreator or
 * NativeCallbacksCreator, pick function pointers out of them by slot with Table.Function, and call
 * them as unmanaged Cdecl pointers with UTF-8 strings from Utf8StringConverter, then read the
 * outputs back with Marshal. Raw function pointers and fixed blocks make the class unsafe, and
 * Dispose removes the temp folder after each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Dalrotia.Managed.Remediation;
using Dalrotia.Managed.Sdk;
using Dalrotia.Managed.Sdk.Callbacks.Configuration;
using Dalrotia.Managed.Sdk.Callbacks.ProtectionDriverRemediation;
using Dalrotia.Managed.Sdk.Callbacks.X64BitHandler;
using Dalrotia.Managed.Sdk.Types;
using Xunit;
using NativeLogCallbacks = Dalrotia.Managed.Sdk.Callbacks.Native.Logging.LogCallbacks;
using NativeTelemetryCallbacks = Dalrotia.Managed.Sdk.Callbacks.Native.TelemetryCallbacks.TelemetryCallbacks;
using NativeProtectionCallbacks = Dalrotia.Managed.Sdk.Callbacks.Native.Configuration.ProtectionCallbacks;
using Dalrotia.Managed.Sdk.Callbacks.Native.Remediation;
using RemediateMaliciousDriverDataNative = Dalrotia.Managed.Sdk.Callbacks.Native.ProtectionDriverRemediation.RemediateMaliciousDriverDataNative;

namespace Dalrotia.Managed.Tests
{
    /// <summary>
    /// The Sdk's callback tables: through what the remediation stand-in sends where it sends it,
    /// otherwise behind its licence check, calling the tables' function pointers as the engine would.
    /// </summary>
    public unsafe class CallbackTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder and its own
        /// Host records.
        /// </summary>
        private readonly TempFolder folder = new();
        private readonly Host host = new();

        public void Dispose() => folder.Dispose();

        private Remediation.Remediation CreateRemediation()
        {
            // The licence text is not a valid licence, so the engine refuses remediation; the RDF
            // lists EICAR-Test-File, the name RemediateEicar asks for.
            string licence = folder.Write("licence.txt", "placeholder, no key");
            folder.Write("remediation.rdf", "1.0.0.0\nEICAR-Test-File\n");
            return new Remediation.Remediation(new MandatoryInitializeParameters { LicenseFilePath = licence },
                new OptionalInitializeParameters(),
                new CallbacksInitializeParameters
                {
                    logCallbacks = host.LogCallbacks,
                    eventTrackerCallbacks = host.EventTrackerCallbacks,
                    telemetryCallbacks = host.TelemetryCallbacks
                });
        }

        /// <summary>
        /// One refused remediation of a listed name, which the stand-in logs, sends as an event and
        /// reports through telemetry with the request's properties.
        /// </summary>
        private void RemediateEicar(params string[] propertyPairs)
        {
            // Disposing at the end of this method means everything the host records comes from
            // this one call.
            using var remediation = CreateRemediation();
            remediation.RemediateMalware(new MalwareInformation
            {
                MalwareName = "EICAR-Test-File",
                AdditionalTelemetryInformation = Properties(propertyPairs)
            });
        }

        /// <summary>
        /// Pairs go name, value, name, value; integer division drops an odd trailing item, so ("a",
        /// "1", "b") yields one property, a=1.
        /// </summary>
        private static AdditionalTelemetryInformationProperty[] Properties(params string[] pairs) =>
            Enumerable.Range(0, pairs.Length / 2)
                .Select(i => new AdditionalTelemetryInformationProperty { Name = pairs[2 * i], Value = pairs[2 * i + 1] }).ToArray();

        [Fact]
        public void LogMessagesReachTheHostWhenItsFilterAgreesAndNoneAfterDispose()
        {
            // The filter admits only non-Error messages from module Remediation, category Engine,
            // so the Error assertion below shows that filtered messages never reach Log.
            host.Filter = (severity, module, category) => severity != LogSeverity.Error && module == "Remediation" && category == "Engine";
            using (var remediation = CreateRemediation())
                remediation.RemediateGeneric(new GenericInformation());

            Assert.Contains(host.Logs, log => log.Severity == LogSeverity.Information && log.Message.StartsWith("RemediateGeneric"));
            Assert.DoesNotContain(host.Logs, log => log.Severity == LogSeverity.Error);

            // The second half checks the native side directly: slot 1 of the log table is the
            // should-be-logged query, which answers nonzero before the creator is disposed and 0
            // afterwards.
            var creator = new NativeCallbacksCreator((severity, module, category, message) => { });
            using var table = new HGlobalStruct<NativeLogCallbacks>(creator.GetLogCallbacks());
            var shouldBeLogged = (delegate* unmanaged[Cdecl]<IntPtr, LogSeverity, IntPtr, IntPtr, int>)Table.Function(table.Pointer, 1);
            Assert.NotEqual(0, shouldBeLogged(IntPtr.Zero, LogSeverity.Error, IntPtr.Zero, IntPtr.Zero));
            creator.Dispose();
            Assert.Equal(0, shouldBeLogged(IntPtr.Zero, LogSeverity.Error, IntPtr.Zero, IntPtr.Zero));
        }

        [Fact]
        public void EventsReachTheHostWithTheirProperties()
        {
            // The non-ASCII value checks that property strings survive the UTF-8 round trip to the
            // event.
            RemediateEicar("trigger", "scan", "path", "/tmp/ä");

            // Exactly one event arrives, named after the engine call.
            var sent = Assert.Single(host.Events);
            Assert.Equal("RemediateMalware", sent.Name);
            Assert.Equal(new Dictionary<string, string> { ["trigger"] = "scan", ["path"] = "/tmp/ä" }, sent.Properties);
        }

        [Fact]
        public void TelemetryReportsReachTheHostWithSdkIdVersionTextAndProperties()
        {
            RemediateEicar("trigger", "scan");

            // Exactly one report arrives, carrying the engine's refusal text and only the
            // request's property.
            var report = Assert.Single(host.Reports);
            Assert.Equal(SdkNameIds.Remediation, report.Id);
            // The version tuple is compared in the struct's field order: major, minor, revision,
            // build.
            Assert.Equal((1, 0, 0, 0), (report.Version.major, report.Version.minor, report.Version.revision, report.Version.build));
            Assert.Equal("Can't remediate malware EICAR-Test-File: no valid licence", report.Text);
            Assert.Equal(new Dictionary<string, string> { ["trigger"] = "scan" }, report.Properties);

            var noLogs = new List<(SdkNameIds, int, string, IDictionary<string, string>)>();
            // This creator gets a null log action and GetTelemetryCallbacks a null first action,
            // so the table must leave reportErrorCallback zero while still filling the no-logs
            // slot.
            var creator = new NativeCallbacksCreator(null);
            using var table = new HGlobalStruct<NativeTelemetryCallbacks>(creator.GetTelemetryCallbacks(null,
                (id, version, text, properties) => noLogs.Add((id, version.build, text, properties))));
            Assert.Equal(IntPtr.Zero, table.Object.reportErrorCallback);
            // reportErrorNoLogsCallback points to a struct whose second pointer-sized slot, after
            // clientData, holds the function.
            var reportErrorNoLogs = (delegate* unmanaged[Cdecl]<IntPtr, uint, Sdk.Types.Version, IntPtr, IntPtr, UIntPtr, void>)
                Marshal.ReadIntPtr(table.Object.reportErrorNoLogsCallback, IntPtr.Size);
            using var text = new Utf8StringConverter("quiet");
            using var key = new Utf8StringConverter("k");
            using var value = new Utf8StringConverter("v");
            // Properties are passed as key and value pointers side by side, so a count of 1 means
            // one pair read from two pointers; fixed pins the array for the call.
            var pairs = new[] { key.Pointer, value.Pointer };
            fixed (IntPtr* properties = pairs)
                reportErrorNoLogs(IntPtr.Zero, (uint)SdkNameIds.Update, new Sdk.Types.Version { build = 9 }, text.Pointer, (IntPtr)properties, (UIntPtr)1);
            var (noLogsId, noLogsBuild, noLogsText, noLogsProperties) = Assert.Single(noLogs);
            Assert.Equal((SdkNameIds.Update, 9, "quiet"), (noLogsId, noLogsBuild, noLogsText));
            Assert.Equal(new Dictionary<string, string> { ["k"] = "v" }, noLogsProperties);
            // Keeps the creator, and the delegates behind the table's function pointers, reachable
            // until after the native call.
            GC.KeepAlive(creator);
        }

        [Fact]
        public void EventAndTelemetryPairsAfterAnEmptyKeyStillArrive()
        {
            // A pair whose key is empty is dropped on both the event and the telemetry path, while
            // the pair after it still arrives.
            RemediateEicar("", "dropped", "kept", "yes");

            var expected = new Dictionary<string, string> { ["kept"] = "yes" };
            Assert.Equal(expected, Assert.Single(host.Events).Properties);
            Assert.Equal(expected, Assert.Single(host.Reports).Properties);
        }

        [Fact]
        public void TheEngineReadsTheExclusionListFreesItWithItsDeleterAndSetsANewOne()
        {
            var set = new List<(ExclusionListType, List<string>)>();
            using var creator = new CallbackCreator(new CallbacksInitializeParameters
            {
                logCallbacks = host.LogCallbacks,
                exclusionListCallbacks = new ExclusionListCallbacks
                {
                    Get = type => type == ExclusionListType.Path ? new[] { "/opt/über", "/srv" } : new string[0],
                    Set = (type, list) => set.Add((type, list.ToList()))
                }
            });
            // Slot 1 of the exclusion table gets a list and slot 0 sets one; the getter returns
            // the list and reports the count and the deleter through pointers.
            IntPtr table = creator.GetNativeCallbacks().exclusionListCallbacks;
            var getList = (delegate* unmanaged[Cdecl]<IntPtr, ExclusionListType, UIntPtr*, IntPtr*, IntPtr>)Table.Function(table, 1);
            var setList = (delegate* unmanaged[Cdecl]<IntPtr, ExclusionListType, IntPtr, UIntPtr, void>)Table.Function(table, 0);

            UIntPtr count;
            IntPtr deleter;
            IntPtr list = getList(IntPtr.Zero, ExclusionListType.Path, &count, &deleter);
            // The count is 2, and "über" checks UTF-8 on the way out.
            Assert.Equal(new[] { "/opt/über", "/srv" }, Table.Strings(list, (int)count));
            var delete = (delegate* unmanaged[Cdecl]<IntPtr, UIntPtr, void>)deleter;
            // Calling the deleter twice is tolerated: the single matching log line shows that the
            // second call disposes nothing more.
            delete(list, count);
            delete(list, count);
            Assert.Single(host.Logs, log => log.Message == "Managed ExclusionList: disposing elements");

            using var first = new Utf8StringConverter("/usr/bin/tool");
            using var second = new Utf8StringConverter("/usr/bin/ßecond");
            var paths = new[] { first.Pointer, second.Pointer };
            // Both strings stay owned by their converters; setList receives them through a pinned
            // pointer array and a count of 2.
            fixed (IntPtr* array = paths)
                setList(IntPtr.Zero, ExclusionListType.Process, (IntPtr)array, (UIntPtr)2);
            var (setType, setPaths) = Assert.Single(set);
            Assert.Equal(ExclusionListType.Process, setType);
            Assert.Equal(new[] { "/usr/bin/tool", "/usr/bin/ßecond" }, setPaths);
        }

        [Fact]
        public void TheEngineAddsRegistryKeysValuesAndPathsToTheNonPersistentAcl()
        {
            var added = new List<string>();
            using var creator = new CallbackCreator(new CallbacksInitializeParameters
            {
                nonPersistentAccessControlListCallbacks = new NonPersistentAccessControlListCallbacks
                {
                    AddRegistryKey = (key, rights) => added.Add($"key {key} {rights.antiMalware} {rights.system} {rights.other}"),
                    AddRegistryValue = (key, value, rights) => added.Add($"value {key} {value} {rights.antiMalware} {rights.system} {rights.other}"),
                    AddPath = (path, rights) => added.Add($"path {path} {rights.antiMalware} {rights.system} {rights.other}")
                }
            });
            IntPtr table = creator.GetNativeCallbacks().nonPersistentAccessControlListCallbacks;
            using var key = new Utf8StringConverter(@"\Registry\Machine\Software\Guard");
            using var value = new Utf8StringConverter("Enabled");
            using var path = new Utf8StringConverter("/opt/guard");
            // The expected strings below show these rights arriving as the numbers 7, 1 and 0.
            var rights = new NonPersistentAccessControlList
            {
                antiMalware = (uint)NonPersistentAccessControlListRights.AccessTypeAll,
                system = (uint)NonPersistentAccessControlListRights.AccessTypeRead,
                other = (uint)NonPersistentAccessControlListRights.AccessTypeNone
            };

            ((delegate* unmanaged[Cdecl]<IntPtr, IntPtr, NonPersistentAccessControlList, void>)Table.Function(table, 0))(IntPtr.Zero, key.Pointer, rights);
            ((delegate* unmanaged[Cdecl]<IntPtr, IntPtr, IntPtr, NonPersistentAccessControlList, void>)Table.Function(table, 1))(IntPtr.Zero, key.Pointer, value.Pointer, rights);
            ((delegate* unmanaged[Cdecl]<IntPtr, IntPtr, NonPersistentAccessControlList, void>)Table.Function(table, 2))(IntPtr.Zero, path.Pointer, rights);

            // Slots 0, 1 and 2 are registry key, registry value and path, called in that order,
            // and each receives the rights by value.
            Assert.Equal(new[]
            {
                @"key \Registry\Machine\Software\Guard 7 1 0",
                @"value \Registry\Machine\Software\Guard Enabled 7 1 0",
                "path /opt/guard 7 1 0"
            }, added);
        }

        [Fact]
        public void TheEngineGetsAndSetsTheHostsFileProtectionState()
        {
            var states = new List<HostFileProtectionState>();
            using var creator = new CallbackCreator(new CallbacksInitializeParameters
            {
                hostFileProtectionCallbacks = new HostFileProtectionCallbacks
                {
                    Get = () => HostFileProtectionState.Enabled,
                    Set = states.Add
                }
            });
            // As with the exclusion list, slot 1 gets and slot 0 sets.
            IntPtr table = creator.GetNativeCallbacks().hostFileProtectionCallbacks;

            Assert.Equal(HostFileProtectionState.Enabled,
                ((delegate* unmanaged[Cdecl]<IntPtr, HostFileProtectionState>)Table.Function(table, 1))(IntPtr.Zero));
            ((delegate* unmanaged[Cdecl]<IntPtr, HostFileProtectionState, void>)Table.Function(table, 0))(IntPtr.Zero, HostFileProtectionState.Disabled);

            Assert.Equal(new[] { HostFileProtectionState.Disabled }, states);
        }

        /// <summary>
        /// Returns the creator rather than disposing it, so the caller's using keeps the table
        /// valid until the test ends.
        /// </summary>
        private static CallbackCreator X64Handler(X64BitHandlerCallbacks handler, out IntPtr table)
        {
            var creator = new CallbackCreator(new CallbacksInitializeParameters { x64BitHandlerCallbacks = handler });
            table = creator.GetNativeCallbacks().x64BitHandlerCallbacks;
            return creator;
        }

        [Fact]
        public void TheX64HandlerTakesOwnershipAndGivesCommandLinesAndProcessLists()
        {
            var owned = new List<(string, bool)>();
            using var creator = X64Handler(new X64BitHandlerCallbacks
            {
                TakeOwnership = (key, is64Bit) => owned.Add((key, is64Bit)),
                GetProcessCommandLine = pid => $"/usr/bin/worker --name Jürgen --id {pid}",
                GetProcessList = () => new[]
                {
                    new ProcessInformation
                    {
                        FullPath = "/usr/bin/worker", Pid = 41, ParentId = 1,
                        Modules = new[] { new ModuleInformation { ModulePath = "/lib/a.so" }, new ModuleInformation { ModulePath = "/lib/b.so" } }
                    }
                }
            }, out IntPtr table);
            using var key = new Utf8StringConverter(@"\Registry\Machine\Software\Locked");

            // Slot 0 takes a key and a byte flag; the 1 arrives as true, and 0 is the success
            // code.
            Assert.Equal(0u, ((delegate* unmanaged[Cdecl]<IntPtr, IntPtr, byte, uint>)Table.Function(table, 0))(IntPtr.Zero, key.Pointer, 1));
            Assert.Equal((@"\Registry\Machine\Software\Locked", true), Assert.Single(owned));

            IntPtr commandLine, commandLineDeleter;
            uint size;
            Assert.Equal(0u, ((delegate* unmanaged[Cdecl]<IntPtr, uint, IntPtr*, uint*, IntPtr*, uint>)Table.Function(table, 1))(
                IntPtr.Zero, 41, &commandLine, &size, &commandLineDeleter));
            Assert.Equal("/usr/bin/worker --name Jürgen --id 41", Marshal.PtrToStringUTF8(commandLine));
            // Size counts UTF-8 bytes without a terminator: the text has 37 characters, and ü
            // takes two bytes, giving 38.
            Assert.Equal(38u, size);
            ((delegate* unmanaged[Cdecl]<IntPtr, uint, void>)commandLineDeleter)(commandLine, size);

            int count;
            IntPtr listDeleter;
            // Slot 2 returns an array of process pointers and reports the count and the deleter
            // through pointers.
            IntPtr list = ((delegate* unmanaged[Cdecl]<IntPtr, int*, IntPtr*, IntPtr>)Table.Function(table, 2))(IntPtr.Zero, &count, &listDeleter);
            Assert.Equal(1, count);
            // Each process record reads as the path pointer at 0, Pid at IntPtr.Size, ParentId 4
            // bytes later, the module array at 2*IntPtr.Size and the module count at
            // 3*IntPtr.Size, that is at 0, 8, 12, 16 and 24 in a 64-bit process.
            IntPtr process = Marshal.ReadIntPtr(list);
            Assert.Equal("/usr/bin/worker", Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(process)));
            Assert.Equal(41, Marshal.ReadInt32(process, IntPtr.Size));
            Assert.Equal(1, Marshal.ReadInt32(process, IntPtr.Size + 4));
            Assert.Equal(2, Marshal.ReadInt32(process, 3 * IntPtr.Size));
            // Modules is an array of pointers to records whose first field is the module path.
            IntPtr modules = Marshal.ReadIntPtr(process, 2 * IntPtr.Size);
            Assert.Equal(new[] { "/lib/a.so", "/lib/b.so" },
                Enumerable.Range(0, 2).Select(i => Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(Marshal.ReadIntPtr(modules, i * IntPtr.Size)))));
            ((delegate* unmanaged[Cdecl]<IntPtr, uint, void>)listDeleter)(list, (uint)count);
        }

        [Fact]
        public void TheX64HandlerTurnsHostFailuresIntoWin32CodesAndEmptyAnswers()
        {
            bool nullList = true;
            using var creator = X64Handler(new X64BitHandlerCallbacks
            {
                TakeOwnership = (key, is64Bit) => throw new InvalidOperationException(),
                GetProcessCommandLine = pid => throw new FileNotFoundException(),
                GetProcessList = () => nullList ? null : new[] { new ProcessInformation { FullPath = "/usr/bin/idle", Pid = 7 } }
            }, out IntPtr table);

            // Host exceptions do not cross into native code; each exception type comes back as its
            // own code, here 1627 for InvalidOperationException and 2 for FileNotFoundException.
            Assert.Equal(1627u, ((delegate* unmanaged[Cdecl]<IntPtr, IntPtr, byte, uint>)Table.Function(table, 0))(IntPtr.Zero, IntPtr.Zero, 0));
            IntPtr commandLine, commandLineDeleter;
            uint size;
            Assert.Equal(2u, ((delegate* unmanaged[Cdecl]<IntPtr, uint, IntPtr*, uint*, IntPtr*, uint>)Table.Function(table, 1))(
                IntPtr.Zero, 7, &commandLine, &size, &commandLineDeleter));
            // A failed command-line call hands back no deleter, so the caller has nothing to free.
            Assert.Equal(IntPtr.Zero, commandLineDeleter);

            var getProcessList = (delegate* unmanaged[Cdecl]<IntPtr, int*, IntPtr*, IntPtr>)Table.Function(table, 2);
            int count;
            IntPtr listDeleter;
            // A null host list becomes a zero list pointer with count 0 and no deleter.
            Assert.Equal(IntPtr.Zero, getProcessList(IntPtr.Zero, &count, &listDeleter));
            Assert.Equal((0, IntPtr.Zero), (count, listDeleter));

            // Flipping the captured flag changes the next answer from the same table without
            // rebuilding it.
            nullList = false;
            IntPtr list = getProcessList(IntPtr.Zero, &count, &listDeleter);
            // The one process has no modules, so its module count at 3*IntPtr.Size reads 0.
            Assert.Equal(0, Marshal.ReadInt32(Marshal.ReadIntPtr(list), 3 * IntPtr.Size));
            ((delegate* unmanaged[Cdecl]<IntPtr, uint, void>)listDeleter)(list, (uint)count);
        }

        [Fact]
        public void TheEngineRemediatesAMaliciousDriverAndDeletesAProtectedFile()
        {
            RemediateMaliciousDriverData received = default;
            using var creator = new CallbackCreator(new CallbacksInitializeParameters
            {
                protectionDriverRemediationCallbacks = new ProtectionDriverRemediationCallbacks
                {
                    RemediateMaliciousDriver = data =>
                    {
                        received = data;
                        return RemediateMaliciousDriverResult.NeedReboot;
                    },
                    DeleteProtected = file => file == "/drivers/bad.ko" ? DeleteProtectedResult.Success : DeleteProtectedResult.Failed
                }
            });
            IntPtr table = creator.GetNativeCallbacks().protectionDriverRemediationCallbacks;
            using var registryPath = new Utf8StringConverter(@"\Registry\Machine\System\Services\Bad");
            using var file = new Utf8StringConverter("/drivers/bad.ko");
            // The 0xfe and 0xff bytes check that the hash is handed over byte for byte.
            byte[] hash = { 0x01, 0x02, 0xfe, 0xff };

            // Pinning keeps the hash address stored in the native struct valid, which is why the
            // call happens inside the fixed block.
            fixed (byte* hashBytes = hash)
            {
                using var data = new HGlobalStruct<RemediateMaliciousDriverDataNative>(new RemediateMaliciousDriverDataNative
                {
                    RegistryPath = registryPath.Pointer,
                    Hash = (IntPtr)hashBytes,
                    HashLength = (UIntPtr)hash.Length,
                    HashType = RemediateMaliciousDriverHashType.CertificateThumbprint,
                    HashAlgorithm = RemediateMaliciousDriverHashAlgorithm.SHA256,
                    Action = RemediateMaliciousDriverAction.Block | RemediateMaliciousDriverAction.Delete
                });
                // Slot 0 is the driver remediation, and it returns the host's result unchanged.
                Assert.Equal(RemediateMaliciousDriverResult.NeedReboot,
                    ((delegate* unmanaged[Cdecl]<IntPtr, IntPtr, RemediateMaliciousDriverResult>)Table.Function(table, 0))(IntPtr.Zero, data.Pointer));
            }
            // Slot 1 deletes a protected file; the path matches, so the host answers Success.
            Assert.Equal(DeleteProtectedResult.Success,
                ((delegate* unmanaged[Cdecl]<IntPtr, IntPtr, DeleteProtectedResult>)Table.Function(table, 1))(IntPtr.Zero, file.Pointer));

            // After the call the host holds managed data: the registry path as a string, the hash
            // as the same four bytes, and the enums unchanged.
            Assert.Equal(@"\Registry\Machine\System\Services\Bad", received.RegistryPath);
            Assert.Equal(hash, received.Hash);
            Assert.Equal(RemediateMaliciousDriverHashType.CertificateThumbprint, received.HashType);
            Assert.Equal(RemediateMaliciousDriverHashAlgorithm.SHA256, received.HashAlgorithm);
            Assert.Equal(RemediateMaliciousDriverAction.Block | RemediateMaliciousDriverAction.Delete, received.Action);
        }

        [Fact]
        public void RemediationFinishedAndPathProtectionReachTheHost()
        {
            var finished = new List<string>();
            // The static factories wrap host actions into finished-callback structs; the V3 form
            // adds a restart flag before the generic flag.
            var v2 = NativeCallbacksCreator.GetRemediationFinished((result, reboot, rescue, changed, generic, file, virus, group) =>
                finished.Add($"{result} {reboot} {rescue} {changed} {generic} {file} {virus} {group}"));
            var v3 = NativeCallbacksCreator.GetRemediationFinishedV3((result, reboot, rescue, changed, restart, generic, file, virus, group) =>
                finished.Add($"{result} {reboot} {rescue} {changed} {restart} {generic} {file} {virus} {group}"));
            // A creator with a null log action is enough to build the protection callbacks.
            var creator = new NativeCallbacksCreator(null);
            using var v2Table = new HGlobalStruct<RemediationFinishedCallback>(v2);
            using var v3Table = new HGlobalStruct<RemediationFinishedCallbackV3>(v3);
            using var protection = new HGlobalStruct<NativeProtectionCallbacks>(creator.GetProtectionCallbacks(path => path == "/etc/hosts"));
            using var file = new Utf8StringConverter("/tmp/eicar.com");
            using var virus = new Utf8StringConverter("EICAR-Test-File");
            using var group = new Utf8StringConverter("group-3");
            using var hosts = new Utf8StringConverter("/etc/hosts");

            ((delegate* unmanaged[Cdecl]<IntPtr, RemediationFinishedResult, int, int, int, int, IntPtr, IntPtr, IntPtr, void>)Table.Function(v2Table.Pointer, 0))(
                IntPtr.Zero, RemediationFinishedResult.Failed, 1, 0, 0, 1, file.Pointer, virus.Pointer, group.Pointer);
            ((delegate* unmanaged[Cdecl]<IntPtr, RemediationFinishedResult, int, int, int, int, int, IntPtr, IntPtr, IntPtr, void>)Table.Function(v3Table.Pointer, 0))(
                IntPtr.Zero, RemediationFinishedResult.Success, 0, 0, 0, 1, 0, file.Pointer, virus.Pointer, IntPtr.Zero);
            var isPathProtected = (delegate* unmanaged[Cdecl]<IntPtr, IntPtr, int>)Table.Function(protection.Pointer, 0);

            // The int flags arrive as bools: the V2 call's 1, 0, 0, 1 prints True False False
            // True, the V3 call's 0, 0, 0, 1, 0 puts True on restart, and a zero group pointer
            // prints as an empty string.
            Assert.Equal(new[]
            {
                "Failed True False False True /tmp/eicar.com EICAR-Test-File group-3",
                "Success False False False True False /tmp/eicar.com EICAR-Test-File "
            }, finished);
            // Slot 0 of the protection table answers nonzero for /etc/hosts, the path the
            // predicate accepts, and 0 for the other path.
            Assert.NotEqual(0, isPathProtected(IntPtr.Zero, hosts.Pointer));
            Assert.Equal(0, isPathProtected(IntPtr.Zero, file.Pointer));
            // Keeps the wrapped delegates and the creator reachable until every native call above
            // has returned.
            GC.KeepAlive(v2);
            GC.KeepAlive(v3);
            GC.KeepAlive(creator);
        }

        [Fact]
        public void TelemetryPropertiesGoToNativePairsAndBack()
        {
            // The empty value is kept here, unlike an empty key, which is dropped.
            var properties = Properties("engine", "8.1", "mode", "");
            var nativeStrings = new NativeStringList();
            // nativeStrings collects the UTF-8 strings that the native pairs point to, so it must
            // outlive every read of native.
            using var native = AdditionalTelemetryInformationPropertyConverter.GetNativeAdditionalTelemetryInformationProperties(properties, ref nativeStrings);

            // Two pairs give four pointers, read back as four strings.
            Assert.Equal(new[] { "engine", "8.1", "mode", "" }, Table.Strings(native.Pointer, 4));
            // Converting back takes the pair count, 2, not the pointer count.
            Assert.Equal(properties.Select(property => (property.Name, property.Value)),
                AdditionalTelemetryInformationPropertyConverter.GetManagedAdditionalTelemetryInformationProperties(native.Pointer, (UIntPtr)2)
                    .Select(property => (property.Name, property.Value)));
            // Freed only after both reads, since native's pointers lead into these strings.
            nativeStrings.Dispose();
        }

        [Fact]
        public void Utf8StringsRoundTripAndNullsGiveZeroAndEmpty()
        {
            // Characters of two and three UTF-8 bytes check the round trip beyond ASCII.
            using var text = new Utf8StringConverter("Zürich ✓ 東京");
            using var none = new Utf8StringConverter(null);

            Assert.Equal("Zürich ✓ 東京", Utf8StringConverter.FromUtf8IntPtr(text.Pointer));
            // A null string gives a zero pointer, and a zero pointer reads back as an empty
            // string, not as null.
            Assert.Equal(IntPtr.Zero, none.Pointer);
            Assert.Equal("", Utf8StringConverter.FromUtf8IntPtr(IntPtr.Zero));
        }
    }
}
