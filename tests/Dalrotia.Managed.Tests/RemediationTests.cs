/*
 * Drives the Remediation wrapper through the native engine. Each test works in its own temp folder
 * holding a licence file and a definitions file, and a Host records what reaches the log, event
 * and telemetry callbacks. The engine logs what it received under module "Remediation", so tests
 * check that parameters crossed the native boundary intact. One test skips the wrapper and calls
 * the callback table built by CallbackCreator directly, to check that native pointers come back as
 * managed strings, handles, enum values and versions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dalrotia.Managed.Remediation;
using Dalrotia.Managed.Remediation.Callbacks;
using Dalrotia.Managed.Remediation.Types;
using Dalrotia.Managed.Sdk;
using Dalrotia.Managed.Sdk.Types;
using Xunit;

namespace Dalrotia.Managed.Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test and disposes it afterwards, so each test gets its
    /// own temp folder, which is then deleted.
    /// </summary>
    public class RemediationTests : IDisposable
    {
        private readonly TempFolder folder = new();
        private readonly Host host = new();
        private readonly string licence;

        public RemediationTests()
        {
            // Only the path reaches the engine; for this file it reports LicenseStatus.Invalid and
            // every remediation returns LicenseInvalid.
            licence = folder.Write("licence.txt", "placeholder, no key");
            // The first line is the definitions version read back by GetRdfVersion, and the
            // remaining non-empty lines are the remediable names; the blank line is skipped,
            // leaving two names.
            folder.Write("remediation.rdf", "3.1.4.1\nEICAR-Test-File\n\nTrojan.Example\n");
        }

        public void Dispose() => folder.Dispose();

        /// <summary>
        /// The engine looks for remediation.rdf beside the licence file: a licence in a subfolder
        /// with no definitions fails with RdfNotFoundError.
        /// </summary>
        private Remediation.Remediation Create(OptionalInitializeParameters optional = null) =>
            new(new MandatoryInitializeParameters { LicenseFilePath = licence }, optional ?? new OptionalInitializeParameters(),
                new CallbacksInitializeParameters
                {
                    logCallbacks = host.LogCallbacks,
                    eventTrackerCallbacks = host.EventTrackerCallbacks,
                    telemetryCallbacks = host.TelemetryCallbacks
                });

        [Fact]
        public void CreateHandsLicenceProxyAndRoutinesToTheEngine()
        {
            using var remediation = Create(new OptionalInitializeParameters
            {
                EnableEnhancedGenericRoutines = false,
                ProxySettings = new ProxySettings { Server = "proxy.test", Port = 3128, UserName = "operator" }
            });

            Assert.Contains($"Created remediation with licence {licence}, enhanced generic routines off, proxy proxy.test:3128 user operator",
                host.Messages("Remediation"));
        }

        [Fact]
        public void CreationFailuresThrowTheEngineCode()
        {
            // Creates with empty callbacks and returns the error code carried by the exception, so
            // each failing path can be checked in one line.
            RemediationErrorCodes CreationError(string path) =>
                Assert.Throws<RemediationErrorCodeException>(() => new Remediation.Remediation(
                    new MandatoryInitializeParameters { LicenseFilePath = path }, new OptionalInitializeParameters(),
                    new CallbacksInitializeParameters())).ErrorCode;

            // A null licence path is rejected before any file is touched, while a path to a file
            // that does not exist gives LicenseInvalid instead.
            Assert.Equal(RemediationErrorCodes.MandatoryParametersAreNotAllSet, CreationError(null));
            Assert.Equal(RemediationErrorCodes.LicenseInvalid, CreationError(Path.Combine(folder.Path, "missing.txt")));
            Assert.Equal(RemediationErrorCodes.RdfNotFoundError, CreationError(folder.Write("alone/licence.txt", "")));
            // Overwrites the shared definitions file with a version line that is not numeric, so
            // any later Create in this test would also fail.
            folder.Write("remediation.rdf", "version one\nEICAR-Test-File\n");
            Assert.Equal(RemediationErrorCodes.CorruptedRdfFileError, CreationError(licence));
        }

        [Fact]
        public void VersionsComeFromTheEngineAndItsDefinitions()
        {
            using var remediation = Create();

            // The engine's own version is fixed, while the definitions version comes from the
            // first line of remediation.rdf, 3.1.4.1.
            Assert.Equal(new System.Version(1, 0, 0, 0), remediation.GetRemediationVersion());
            Assert.Equal(new System.Version(3, 1, 4, 1), remediation.GetRdfVersion());
        }

        [Fact]
        public void TheStandInGrantsNoLicence()
        {
            using var remediation = Create();

            Assert.Equal(LicenseStatus.Invalid, remediation.GetLicenseStatus());
            // With no valid licence there is no expiration date, and the wrapper turns that into a
            // plain Exception with this message.
            Assert.Equal("Can't get license expiration date", Assert.Throws<Exception>(() => remediation.GetLicenseExpirationDate()).Message);
        }

        [Fact]
        public void RemediableMalwareNamesAreTheDefinitions()
        {
            using var remediation = Create();

            Assert.Equal(new[] { "EICAR-Test-File", "Trojan.Example" }, remediation.GetRemediableMalwareNames());
        }

        [Fact]
        public void RemediateGenericHandsTheRequestOnAndGivesTheResult()
        {
            using var remediation = Create();

            var result = remediation.RemediateGeneric(new GenericInformation
            {
                QuarantineGroupId = "group-7",
                EngineVersion = new System.Version(8, 1, 2, 3),
                VdfVersion = new System.Version(9, 0, 0, 1)
            });

            // The request is echoed in the log but refused for the licence, and a generic request
            // never counts as found in the malware table.
            Assert.Equal(RemediationErrorCodes.LicenseInvalid, result.Result);
            Assert.False(result.WasInMalwareTable);
            // Versions are logged as dotted four-part strings, for example new Version(8, 1, 2, 3)
            // as 8.1.2.3.
            Assert.Contains("RemediateGeneric: quarantine group group-7, engine 8.1.2.3, VDF 9.0.0.1", host.Messages("Remediation"));
        }

        [Fact]
        public void RemediateMalwareHandsTheNameAndEveryActionFlagOn()
        {
            using var remediation = Create();

            var result = remediation.RemediateMalware(new MalwareInformation
            {
                MalwareName = "Trojan.Example",
                QuarantineGroupId = "group-8",
                DeleteInfectedFile = true,
                PerformSystemCleanup = true
            });

            Assert.Equal(RemediationErrorCodes.LicenseInvalid, result.Result);
            // Trojan.Example is one of the names in remediation.rdf, so it is reported as found
            // even though the licence blocks the action.
            Assert.True(result.WasInMalwareTable);
            Assert.Contains("RemediateMalware: malware Trojan.Example, quarantine group group-8, engine 0.0.0.0, VDF 0.0.0.0, file handle no, " +
                            "quarantine before deletion false, delete infected file true, perform system cleanup true",
                host.Messages("Remediation"));
        }

        [Fact]
        public void AnEmptyMalwareNameIsRefused()
        {
            using var remediation = Create();

            // A default MalwareInformation has no name, which is refused before any table lookup,
            // so WasInMalwareTable stays false.
            var result = remediation.RemediateMalware(new MalwareInformation());

            Assert.Equal(RemediationErrorCodes.EmptyMalwareNameError, result.Result);
            Assert.False(result.WasInMalwareTable);
        }

        [Fact]
        public unsafe void TheEngineCopiesToQuarantineByPathAndByHandle()
        {
            // Records the arguments as the managed callbacks receive them, after conversion from
            // native pointers.
            var calls = new List<object[]>();
            var callbacks = new CallbacksInitializeParameters
            {
                quarantineCallbacks = new QuarantineCallbacks
                {
                    copyToQuarantineUsingPath = (group, file, malware, type, engine, vdf) =>
                    {
                        calls.Add(new object[] { group, file, malware, type, engine, vdf });
                        return 0;
                    },
                    copyToQuarantineUsingHandle = (group, handle, malware, type, engine, vdf) =>
                    {
                        calls.Add(new object[] { group, handle.DangerousGetHandle(), malware, type, engine, vdf });
                        // Returns a different value from the by-path callback so the native caller
                        // can be seen to get each callback's own result.
                        return 32;
                    }
                }
            };
            using var creator = new CallbackCreator(callbacks);
            // Table.Function reads slot 2 * index + 1, skipping each client data pointer: index 0
            // is copy by path, and index 1 is at offset 3 * IntPtr.Size, copy by handle.
            IntPtr table = creator.GetNativeCallbacks().quarantineCallbacks;
            // Parameters are client data, group, file path or handle, malware, quarantine type,
            // engine version and VDF version, returning a uint status.
            var byPath = (delegate* unmanaged[Cdecl]<IntPtr, IntPtr, IntPtr, IntPtr, QuaType, IntPtr, IntPtr, uint>)Table.Function(table, 0);
            var byHandle = (delegate* unmanaged[Cdecl]<IntPtr, IntPtr, IntPtr, IntPtr, QuaType, IntPtr, IntPtr, uint>)Table.Function(table, 1);
            // Each converter owns a UTF-8 buffer that stays valid until the end of the method,
            // past both native calls.
            using var group = new Utf8StringConverter("group-1");
            using var file = new Utf8StringConverter("/home/user/infected.exe");
            using var malware = new Utf8StringConverter("EICAR-Test-File");
            using var engine = new Utf8StringConverter("8.1.0.2");
            using var vdf = new Utf8StringConverter("9.0.0.7");

            Assert.Equal(0u, byPath(IntPtr.Zero, group.Pointer, file.Pointer, malware.Pointer, QuaType.File, engine.Pointer, vdf.Pointer));
            // The raw value 42 is passed as the handle, and a zero engine pointer stands for no
            // engine version.
            Assert.Equal(32u, byHandle(IntPtr.Zero, group.Pointer, (IntPtr)42, malware.Pointer, QuaType.Email, IntPtr.Zero, vdf.Pointer));

            Assert.Equal(new object[] { "group-1", "/home/user/infected.exe", "EICAR-Test-File", QuaType.File, new System.Version(8, 1, 0, 2), new System.Version(9, 0, 0, 7) }, calls[0]);
            // The handle reaches the callback wrapped, so DangerousGetHandle gives back 42, and
            // the zero engine pointer becomes an empty System.Version.
            Assert.Equal(new object[] { "group-1", (IntPtr)42, "EICAR-Test-File", QuaType.Email, new System.Version(), new System.Version(9, 0, 0, 7) }, calls[1]);
        }

        [Fact]
        public void DisposeDestroysTheEngineThenReleasesItsCallbacks()
        {
            var remediation = Create();

            remediation.Dispose();
            // A second Dispose must not throw.
            remediation.Dispose();

            // After disposal, calls into the engine throw ArgumentException instead of reaching a
            // destroyed handle.
            Assert.Throws<ArgumentException>(() => remediation.GetLicenseStatus());
            // Across both Dispose calls, exactly two "calling dispose" lines are logged under
            // module ManagedSdk.
            Assert.Equal(2, host.Messages("ManagedSdk").Count(message => message == "calling dispose"));
        }
    }
}
