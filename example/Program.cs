/*
 * Parses six command-line arguments, hands the first two to a remediation run and the last four to
 * an update run, and returns 2 for a wrong argument count, 1 when either library throws its
 * error-code exception and 0 otherwise. Main builds one LogCallbacks and one TelemetryCallbacks
 * object and passes both to each run, so both libraries log and report through the same console
 * printers. Remediation runs first, inside the same try as the update, so a failure there means
 * the updater is never created. Each run creates its library object with a using declaration, so
 * the object is disposed when its method returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dalrotia.Managed.Remediation;
using Dalrotia.Managed.Sdk.Callbacks.EventTracking;
using Dalrotia.Managed.Sdk.Callbacks.Logging;
using Dalrotia.Managed.Sdk.Callbacks.TelemetryCallbacks;
using Dalrotia.Managed.Sdk.Types;
using Dalrotia.Managed.Update;
using Dalrotia.Managed.Update.Callbacks;

namespace Dalrotia.Managed.Example
{
    /// <summary>
    /// Drives both libraries once: the remediation engine for one malware name, then the updater
    /// for one module. Every callback prints what reaches it.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Exactly six arguments are accepted; any other count prints the usage line and
            // returns 2 before either library is created.
            if (args.Length != 6)
            {
                Console.Error.WriteLine("Usage: example <licence file> <malware name> <update server folder> <module> <platform> <install folder>");
                return 2;
            }

            // The filter lets only severities that compare at or above Information reach Log; a
            // lower severity is answered false and never printed.
            var logCallbacks = new LogCallbacks
            {
                Log = (severity, module, category, message) => Console.WriteLine($"[log {severity}] {module}/{category}: {message}"),
                ShouldMessageBeLogged = (severity, module, category) => severity >= LogSeverity.Information
            };
            // Only ReportError is set here; each report prints the SDK id, the four version parts
            // and the properties joined by Format, such as "host=..., trigger=example".
            var telemetryCallbacks = new TelemetryCallbacks
            {
                ReportError = (sdk, version, text, properties) =>
                    Console.WriteLine($"[telemetry] {sdk} {version.major}.{version.minor}.{version.build}.{version.revision}: {text} {Format(properties)}")
            };

            try
            {
                // Both runs receive the same callback objects, so the log filter and the printers
                // apply identically to both libraries.
                RunRemediation(args[0], args[1], logCallbacks, telemetryCallbacks);
                RunUpdate(args[2], args[3], args[4], args[5], logCallbacks, telemetryCallbacks);
            }
            catch (Exception ex) when (ex is RemediationErrorCodeException || ex is UpdateErrorCodeException)
            {
                // Only the two libraries' error-code exceptions are caught, and their message
                // already carries the error code; any other exception leaves Main unhandled.
                Console.Error.WriteLine(ex.Message);
                return 1;
            }

            return 0;
        }

        private static void RunRemediation(string licenseFilePath, string malwareName, LogCallbacks logCallbacks,
            TelemetryCallbacks telemetryCallbacks)
        {
            // The remediation object lives until RunRemediation returns, so it covers both
            // remediate calls below.
            using var remediation = new Remediation.Remediation(
                new Remediation.MandatoryInitializeParameters { LicenseFilePath = licenseFilePath },
                new Remediation.OptionalInitializeParameters(),
                new Remediation.CallbacksInitializeParameters
                {
                    logCallbacks = logCallbacks,
                    telemetryCallbacks = telemetryCallbacks,
                    eventTrackerCallbacks = new EventTrackerCallbacks
                    {
                        SendEvent = (name, properties) => Console.WriteLine($"[event] {name} {Format(properties)}")
                    }
                });

            Console.WriteLine($"Remediation version: {remediation.GetRemediationVersion()}");
            Console.WriteLine($"RDF version: {remediation.GetRdfVersion()}");
            Console.WriteLine($"License status: {remediation.GetLicenseStatus()}");
            // Any exception from the expiration-date query is caught and its message printed in
            // place of the date, so the remaining queries and remediations still run.
            try
            {
                Console.WriteLine($"License expiration date: {remediation.GetLicenseExpirationDate()}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"License expiration date: {ex.Message}");
            }
            Console.WriteLine($"Remediable malware names: {string.Join(", ", remediation.GetRemediableMalwareNames())}");

            // The malware is quarantined before deletion, and the host and trigger properties
            // travel with the request as extra telemetry.
            Print("RemediateMalware", remediation.RemediateMalware(new MalwareInformation
            {
                MalwareName = malwareName,
                QuarantineInfectedFileBeforeDeletion = true,
                AdditionalTelemetryInformation = new[]
                {
                    new AdditionalTelemetryInformationProperty { Name = "host", Value = Environment.MachineName },
                    new AdditionalTelemetryInformationProperty { Name = "trigger", Value = "example" }
                }
            }));
            // A default GenericInformation asks for generic remediation with every field left at
            // its default.
            Print("RemediateGeneric", remediation.RemediateGeneric(new GenericInformation()));
        }

        private static void RunUpdate(string server, string module, string platform, string installFolder,
            LogCallbacks logCallbacks, TelemetryCallbacks telemetryCallbacks)
        {
            // The download and extraction folders sit under one temp folder, while the install
            // folder serves as both source and destination, so the updater reads and writes the
            // same folder.
            string workFolder = Path.Combine(Path.GetTempPath(), "dalrotia-example");
            using var update = new Update.Update(
                new Update.MandatoryInitializeParameters
                {
                    Server = server,
                    DownloadDirectory = Path.Combine(workFolder, "download"),
                    ExtractionDirectory = Path.Combine(workFolder, "extraction"),
                    SourceDirectory = installFolder,
                    DestinationDirectory = installFolder
                },
                new Update.OptionalInitializeParameters { DownloadTimeout = 30, ConnectTimeout = 10 },
                new Update.CallbacksInitializeParameters
                {
                    LogCallbacks = logCallbacks,
                    TelemetryCallbacks = telemetryCallbacks,
                    UpdateCallbacks = new ModuleUpdateCallbacks
                    {
                        FilesWhichWillBeUpdatedCallback = (moduleName, currentVersion, modulePlatform, updateVersion, source, destination, toUpdate, upToDate) =>
                        {
                            Console.WriteLine($"[files] {moduleName} {currentVersion} -> {updateVersion} ({modulePlatform})");
                            Console.WriteLine($"  to update: {Format(toUpdate)}");
                            Console.WriteLine($"  up to date: {Format(upToDate)}");
                        },
                        PreExchangeFilesCallback = (moduleName, currentVersion, modulePlatform, updateVersion, source, extraction, destination, toUpdate, upToDate, signatureFile, blackListFile, blackListKey, signatureFileKey) =>
                        {
                            // Returning Continue lets the exchange go ahead; this callback is the
                            // only one that can answer Abort instead.
                            Console.WriteLine($"[pre-exchange] {toUpdate.Count} files from {extraction} to {destination}: continue");
                            return UpdateControl.Continue;
                        }
                    }
                });

            // The three parameters cover three of the accepted value types: bool, long and string.
            var context = new UpdateContext
            {
                DecisionParams = new DecisionParamBase[]
                {
                    new DecisionParam<bool> { Name = "beta", Value = false },
                    new DecisionParam<long> { Name = "days since last update", Value = 3 },
                    new DecisionParam<string> { Name = "channel", Value = "stable" }
                }
            };
            // The current module version is fixed at "1.0.0"; the returned code and the reload
            // flag are only printed, not checked.
            UpdateErrorCodes result = update.UpdateModule(module, "1.0.0", platform, context, out bool needReload);
            Console.WriteLine($"UpdateModule: {result}, reload needed: {needReload}");
            update.UpdateGetLastUpdatedFiles(out IEnumerable<string> lastUpdatedFiles);
            // A null list and an empty list both print "none", because for a null list the ?. test
            // yields null, which is not equal to true.
            Console.WriteLine($"Last updated files: {(lastUpdatedFiles?.Any() == true ? string.Join(", ", lastUpdatedFiles) : "none")}");
            update.GetUpdateVersion(out System.Version version);
            Console.WriteLine($"Update version: {version}");
        }

        private static void Print(string call, RemediationResult result)
        {
            Console.WriteLine($"{call}: {result.Result}, in malware table: {result.WasInMalwareTable}, reboot: {result.IsRebootNeeded}, " +
                              $"rescue medium: {result.IsRescueMediumNeeded}, changed configuration: {result.ChangedConfiguration}, " +
                              $"restart after reboot: {result.IsRestartOfRemediationAfterRebootNeeded}");
        }

        /// <summary>
        /// Pairs print as key=value joined by commas, so {a=1, b=2} gives "a=1, b=2", and an empty
        /// dictionary gives an empty string.
        /// </summary>
        private static string Format(IDictionary<string, string> properties) =>
            string.Join(", ", properties.Select(property => $"{property.Key}={property.Value}"));

        /// <summary>
        /// An empty list prints "none"; a file whose FileExist is false shows "missing" in place of
        /// its local hash, so a new file x with server hash h prints "x (local missing, server h)".
        /// </summary>
        private static string Format(List<FileUpdateInformation> files) =>
            files.Count == 0 ? "none" : string.Join(", ", files.Select(file => $"{file.FileName} (local {(file.FileExist ? file.LocalHash : "missing")}, server {file.ServerHash})"));
    }
}
