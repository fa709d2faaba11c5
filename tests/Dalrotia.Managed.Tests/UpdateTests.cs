/*
 * Runs the Update wrapper against a server laid out as folders in a per-test temp folder:
 * server/scanner holds a version file offering 2.1.0 and a linux-x64 folder with two files. Create
 * points the download, extraction, source and destination folders into that temp folder. It wires
 * up the host's log and telemetry callbacks plus two update callbacks that record what the updater
 * reports. The pre-exchange callback also answers with preExchangeAnswer, so a test can abort just
 * before files are moved into place. Decision parameters are checked through the "Decision
 * parameter" lines logged under module "Update".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dalrotia.Managed.Sdk.Types;
using Dalrotia.Managed.Update;
using Dalrotia.Managed.Update.Callbacks;
using Xunit;

namespace Dalrotia.Managed.Tests
{
    public class UpdateTests : IDisposable
    {
        private readonly TempFolder folder = new();
        private readonly Host host = new();
        /// <summary>
        /// One entry for each file-list callback, in call order, so Last() is the most recent
        /// update run.
        /// </summary>
        private readonly List<(string Module, string Version, string Platform, string Offered, string Source, string Destination, List<FileUpdateInformation> ToUpdate, List<FileUpdateInformation> UpToDate)> fileLists = new();
        /// <summary>
        /// Signature joins the four key and file arguments, so a single comparison with "" shows
        /// that all of them were empty.
        /// </summary>
        private readonly List<(string Extraction, string[] ToUpdate, string Signature)> preExchanges = new();
        /// <summary>
        /// The callback reads this field when it is called, so a test sets it before the update
        /// runs.
        /// </summary>
        private UpdateControl preExchangeAnswer = UpdateControl.Continue;

        public UpdateTests()
        {
            // The trailing newline is dropped: the offered version is reported as "2.1.0".
            folder.Write("server/scanner/version", "2.1.0\n");
            folder.Write("server/scanner/linux-x64/a.txt", "alpha");
            folder.Write("server/scanner/linux-x64/b.txt", "beta");
        }

        public void Dispose() => folder.Dispose();

        private string In(string name) => Path.Combine(folder.Path, name);

        /// <summary>
        /// Source and destination are the same folder, so files are updated in place and existing
        /// local files are compared against the server's.
        /// </summary>
        private MandatoryInitializeParameters Folders() => new()
        {
            Server = In("server"),
            DownloadDirectory = In("download"),
            ExtractionDirectory = In("extraction"),
            DestinationDirectory = In("install"),
            SourceDirectory = In("install")
        };

        private CallbacksInitializeParameters Callbacks() => new()
        {
            LogCallbacks = host.LogCallbacks,
            TelemetryCallbacks = host.TelemetryCallbacks,
            UpdateCallbacks = new ModuleUpdateCallbacks
            {
                FilesWhichWillBeUpdatedCallback = (module, version, platform, offered, source, destination, toUpdate, upToDate) =>
                    fileLists.Add((module, version, platform, offered, source, destination, toUpdate, upToDate)),
                PreExchangeFilesCallback = (module, version, platform, offered, source, extraction, destination, toUpdate, upToDate, signatureFile, blackListFile, blackListKey, signatureFileKey) =>
                {
                    preExchanges.Add((extraction, toUpdate.Select(file => file.FileName).ToArray(), signatureFile + blackListFile + blackListKey + signatureFileKey));
                    return preExchangeAnswer;
                }
            }
        };

        private Update.Update Create() =>
            new(Folders(), new OptionalInitializeParameters
            {
                ProxySettings = new ProxySettings { Server = "proxy.test", Port = 3128 },
                DownloadTimeout = 30,
                ConnectTimeout = 10
            }, Callbacks());

        /// <summary>
        /// Decision parameters travel in the context; a null entry is allowed and skipped.
        /// </summary>
        private static UpdateContext Context(params DecisionParamBase[] decisionParams) => new() { DecisionParams = decisionParams };

        /// <summary>
        /// Asks for scanner at 2.0.0, below the offered 2.1.0, so an update is due.
        /// </summary>
        private UpdateErrorCodes UpdateScanner(Update.Update update, out bool needReload) =>
            update.UpdateModule("scanner", "2.0.0", "linux-x64", Context(), out needReload);

        private IEnumerable<string> DecisionLogs() =>
            host.Messages("Update").Where(message => message.StartsWith("Decision parameter"));

        private class LegacyUpdate : Update.Update
        {
            internal LegacyUpdate(MandatoryInitializeParameters mandatory, CallbacksInitializeParameters callbacks)
                : base(mandatory, new OptionalInitializeParameters(), callbacks)
            {
            }

#pragma warning disable CS0618
            internal UpdateErrorCodes V3(IEnumerable<DecisionParamBase> decisionParams, out bool needReload) =>
                UpdateModuleV3("scanner", "2.0.0", "linux-x64", decisionParams, out needReload);

            /// <summary>
            /// V2 takes no current version, and the file-list callback then reports it as an empty
            /// string.
            /// </summary>
            internal UpdateErrorCodes V2(out bool needReload) => UpdateModuleV2("scanner", "linux-x64", out needReload);
#pragma warning restore CS0618
        }

        [Fact]
        public void CreateHandsServerProxyAndTimeoutsToTheUpdater()
        {
            using var update = Create();

            Assert.Contains($"Created updater for server {In("server")}, proxy proxy.test:3128, download timeout 30, connect timeout 10",
                host.Messages("Update"));
        }

        [Fact]
        public void AnEmptyMandatoryFolderFailsCreation()
        {
            var folders = Folders();
            // An empty string counts as unset just like null.
            folders.ExtractionDirectory = "";

            Assert.Equal(UpdateErrorCodes.MandatoryParametersAreNotAllSet,
                Assert.Throws<UpdateErrorCodeException>(() => new Update.Update(folders, new OptionalInitializeParameters(), Callbacks())).ErrorCode);
        }

        [Fact]
        public void UpdateModuleHandsEveryDecisionParameterTypeThroughTheContextAndTheLegacyArray()
        {
            using var update = Create();
            var decisionParams = new DecisionParamBase[]
            {
                new DecisionParam<bool> { Name = "beta", Value = true },
                new DecisionParam<long> { Name = "offset", Value = -3 },
                new DecisionParam<ulong> { Name = "quota", Value = ulong.MaxValue },
                new DecisionParam<string> { Name = "channel", Value = "stäble" }
            };
            // Shows the formatting per type: bool in lower case, long with its sign,
            // ulong.MaxValue as all 20 digits, and the non-ASCII string round-tripped through
            // UTF-8.
            string[] expected =
            {
                "Decision parameter beta = true", "Decision parameter offset = -3",
                "Decision parameter quota = 18446744073709551615", "Decision parameter channel = stäble"
            };

            // A null is inserted after the first two parameters, yet only four lines are logged,
            // so null entries are skipped.
            Assert.Equal(UpdateErrorCodes.Success, update.UpdateModule("scanner", "2.0.0", "linux-x64",
                Context(decisionParams.Take(2).Append(null).Concat(decisionParams.Skip(2)).ToArray()), out bool needReload));
            // Files were written, so a reload is needed, and b.txt now holds the server's content.
            Assert.True(needReload);
            Assert.Equal("beta", File.ReadAllText(In("install/b.txt")));
            Assert.Equal(expected, DecisionLogs());
#pragma warning disable CS0618
            // The array-based V4 call logs the same four lines again; logs accumulate, so the
            // expected lines appear twice.
            Assert.Equal(UpdateErrorCodes.Success, update.UpdateModuleV4("scanner", "2.0.0", "linux-x64", decisionParams, out _));
#pragma warning restore CS0618
            Assert.Equal(expected.Concat(expected), DecisionLogs());
        }

        [Fact]
        public void SubclassesUpdateThroughTheV3AndV2Calls()
        {
            using var update = new LegacyUpdate(Folders(), Callbacks());

            Assert.Equal(UpdateErrorCodes.Success, update.V3(new[] { new DecisionParam<long> { Name = "offset", Value = 5 } }, out bool needReload));
            Assert.True(needReload);
            Assert.Equal(new[] { "Decision parameter offset = 5" }, DecisionLogs());
            Assert.Equal(UpdateErrorCodes.Success, update.V2(out needReload));
            // The V3 run already installed both files, so the V2 run changes nothing and needs no
            // reload.
            Assert.False(needReload);
            Assert.Equal("", fileLists.Last().Version);
        }

        [Fact]
        public void AnUnsupportedDecisionParameterTypeThrows()
        {
            using var update = Create();
            var unsupported = new DecisionParam<int> { Name = "count", Value = 1 };

            Assert.Throws<ArgumentOutOfRangeException>(() => update.UpdateModule("scanner", "2.0.0", "linux-x64", Context(unsupported), out _));
#pragma warning disable CS0618
            Assert.Throws<ArgumentOutOfRangeException>(() => update.UpdateModuleV4("scanner", "2.0.0", "linux-x64", new[] { unsupported }, out _));
#pragma warning restore CS0618
        }

        [Fact]
        public void TheHostHearsWhichFilesWillBeUpdatedAndIsAskedBeforeTheExchange()
        {
            // A local a.txt matching the server's, so only b.txt needs an update.
            folder.Write("install/a.txt", "alpha");
            using var update = Create();

            UpdateScanner(update, out _);

            var files = Assert.Single(fileLists);
            Assert.Equal(("scanner", "2.0.0", "linux-x64", "2.1.0", In("install"), In("install")),
                (files.Module, files.Version, files.Platform, files.Offered, files.Source, files.Destination));
            var toUpdate = Assert.Single(files.ToUpdate);
            // A missing local file has an empty LocalHash and FileExist false.
            Assert.Equal(("b.txt", "", false), (toUpdate.FileName, toUpdate.LocalHash, toUpdate.FileExist));
            // Server hashes are 16 lower-case hex characters, and different content gives
            // different hashes.
            Assert.Matches("^[0-9a-f]{16}$", toUpdate.ServerHash);
            var upToDate = Assert.Single(files.UpToDate);
            Assert.Equal(("a.txt", true), (upToDate.FileName, upToDate.FileExist));
            // A file counts as up to date when its local hash equals the server hash.
            Assert.Equal(upToDate.ServerHash, upToDate.LocalHash);
            Assert.NotEqual(toUpdate.ServerHash, upToDate.ServerHash);
            var preExchange = Assert.Single(preExchanges);
            // The pre-exchange callback gets the extraction folder and only the files to update,
            // with empty signature and blacklist values.
            Assert.Equal((In("extraction"), "b.txt", ""), (preExchange.Extraction, Assert.Single(preExchange.ToUpdate), preExchange.Signature));
        }

        [Fact]
        public void AbortAtPreExchangeLeavesTheDestinationUntouched()
        {
            // Set before the run so the pre-exchange callback answers Abort.
            preExchangeAnswer = UpdateControl.Abort;
            using var update = Create();

            Assert.Equal(UpdateErrorCodes.AbortedByCallback, UpdateScanner(update, out bool needReload));
            Assert.False(needReload);
            // The destination folder is never created, so nothing is written to it before the
            // pre-exchange answer.
            Assert.False(Directory.Exists(In("install")));
        }

        [Fact]
        public void AMissingModuleIsReportedThroughTelemetry()
        {
            using var update = Create();

            // No server folder exists for viewer, so the run fails and sends one telemetry report
            // under SdkNameIds.Update, carrying the module and platform.
            Assert.Equal(UpdateErrorCodes.ModuleNotFound, update.UpdateModule("viewer", "1.0", "linux-x64", Context(), out _));
            var report = Assert.Single(host.Reports);
            Assert.Equal(SdkNameIds.Update, report.Id);
            Assert.Equal(new Dictionary<string, string> { ["module"] = "viewer", ["platform"] = "linux-x64" }, report.Properties);
        }

        [Fact]
        public void LastUpdatedFilesAreThoseOfTheLastRunAndASecondRunFindsEveryFileUpToDate()
        {
            using var update = Create();

            UpdateScanner(update, out _);
            Assert.Equal(UpdateErrorCodes.Success, update.UpdateGetLastUpdatedFiles(out var lastUpdated));
            // Lists full destination paths of both files installed by the first run.
            Assert.Equal(new[] { In("install/a.txt"), In("install/b.txt") }, lastUpdated);

            Assert.Equal(UpdateErrorCodes.Success, UpdateScanner(update, out bool needReload));
            Assert.False(needReload);
            // The second run finds both files matching, so nothing is updated, no reload is needed
            // and the last-updated list is empty, since it covers the last run only.
            Assert.Empty(fileLists.Last().ToUpdate);
            Assert.Equal(2, fileLists.Last().UpToDate.Count);
            update.UpdateGetLastUpdatedFiles(out lastUpdated);
            Assert.Empty(lastUpdated);
        }

        [Fact]
        public void GetUpdateVersionGivesTheUpdatersVersion()
        {
            using var update = Create();

            Assert.Equal(UpdateErrorCodes.Success, update.GetUpdateVersion(out var version));
            // The updater reports a fixed version of its own, independent of any module.
            Assert.Equal(new System.Version(1, 0, 2, 5), version);
        }

        [Fact]
        public void DisposeDestroysTheUpdaterThenReleasesItsCallbacks()
        {
            var update = Create();

            update.Dispose();
            update.Dispose();

            // Across both Dispose calls, exactly two "calling dispose" lines are logged under
            // module ManagedSdk.
            Assert.Equal(2, host.Messages("ManagedSdk").Count(message => message == "calling dispose"));
        }
    }
}
