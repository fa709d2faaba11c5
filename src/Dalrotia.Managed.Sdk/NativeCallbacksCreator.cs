/*
 * Builds the callback structures that unmanaged code calls back into, each one wrapping a managed
 * delegate supplied by the caller. Most Get methods start from a structure with a zero clientData
 * and a null callback. They fill in a lambda only when the managed delegate is given. Apart from
 * the two static remediation builders, they store the result in a field so its delegates stay
 * reachable. The lambdas turn native pointers into managed strings, arrays and dictionaries. Some
 * also hand unmanaged memory back together with a deleter delegate that frees it. Telemetry blocks
 * and per-call exclusion lists are owned here and released by Dispose, which the finalizer also
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Dalrotia.Managed.Sdk.Callbacks.Native;
using Dalrotia.Managed.Sdk.Callbacks.Native.Configuration;
using Dalrotia.Managed.Sdk.Callbacks.Native.EventTracking;
using Dalrotia.Managed.Sdk.Callbacks.Native.Logging;
using Dalrotia.Managed.Sdk.Callbacks.Native.ProtectionDriverRemediation;
using Dalrotia.Managed.Sdk.Callbacks.Native.Remediation;
using Dalrotia.Managed.Sdk.Callbacks.Native.TelemetryCallbacks;
using Dalrotia.Managed.Sdk.Callbacks.Native.X64BitHandler;
using Dalrotia.Managed.Sdk.Types;
using Dalrotia.Managed.Sdk.Wrapper;
using Version = Dalrotia.Managed.Sdk.Types.Version;

namespace Dalrotia.Managed.Sdk
{
    /// <summary>
    /// Holds the managed delegates, the logger and each callback structure it has built. The
    /// telemetry blocks and exclusion lists it owns are freed by Dispose, so native use of them has
    /// to end before then.
    /// </summary>
    public class NativeCallbacksCreator : IDisposable
    {
        /// <summary>
        /// log is optional; with null, GetLogCallbacks returns both log callbacks unset.
        /// shouldBeLogged defaults to a filter that accepts every severity, module and category.
        /// </summary>
        public NativeCallbacksCreator(Action<LogSeverity, string, string, string> log,
            Func<LogSeverity, string, string, bool> shouldBeLogged = null)
        {
            this.log = log;
            this.shouldBeLogged = shouldBeLogged ?? ((severity, module, category) => true);
            // The Logger receives the same two delegates that the native log callbacks forward to.
            logger = new Logger(this.log, this.shouldBeLogged);
        }

        /// <summary>
        /// Runs Dispose, so the cleanup below can execute twice for one object: once when called
        /// explicitly and once here.
        /// </summary>
        ~NativeCallbacksCreator()
        {
            Dispose();
        }

        public void Dispose()
        {
            logger?.Log(LogSeverity.Debug, LogCategory, "calling dispose");
            if(exclusionListsHolder != null)
            {
                // Locking the set serialises this with CreateExclusionList and
                // DisposeExclusionList, which lock the same object.
                lock (exclusionListsHolder)
                {
                    // A copy is iterated so entries can be disposed while the set itself changes.
                    // If an entry's Dispose reaches DisposeExclusionList on this thread, the
                    // Monitor lock is re-entered and Remove on the cleared set finds nothing.
                    var exclusionList = exclusionListsHolder.ToArray();
                    exclusionListsHolder.Clear();
                    foreach (ExclusionList el in exclusionList)
                    {
                        el.Dispose();
                    }
                }
                // Nulling the holder makes a second Dispose skip this whole block.
                exclusionListsHolder = null;
            }
            // FreeHGlobal ignores IntPtr.Zero, so pointers never set by GetTelemetryCallbacks, or
            // already zeroed by an earlier Dispose, pass through harmlessly.
            Marshal.FreeHGlobal(reportErrorCallbackPtr);
            Marshal.FreeHGlobal(reportErrorNoLogsCallbackPtr);
            // Zeroing after freeing keeps a repeated Dispose from freeing the same blocks twice.
            reportErrorCallbackPtr = IntPtr.Zero;
            reportErrorNoLogsCallbackPtr = IntPtr.Zero;
            logger?.Log(LogSeverity.Debug, LogCategory, "calling dispose");
            // shouldBeLogged answers false from here on. The callbacks made by GetLogCallbacks
            // read this field at call time, so their filter then rejects every message.
            logger = null;
            shouldBeLogged = (severity, module, category) => false;
            log = null;
        }

        /// <summary>
        /// Each native log call has its module, category and message pointers read through
        /// FromUtf8IntPtr before the managed delegate runs. The lambdas use the fields log and
        /// shouldBeLogged when invoked, not copies taken here.
        /// </summary>
        public LogCallbacks GetLogCallbacks()
        {
            var logMessage = new LogMessage()
            {
                clientData = IntPtr.Zero,
                callback = null,
            };

            var shouldMessageBeLogged = new ShouldMessageBeLogged()
            {
                clientData = IntPtr.Zero,
                callback = null,
            };
            // shouldBeLogged always has a value, yet its callback is wired only together with log.
            // A creator built without log therefore gives native code neither callback.
            if (log != null)
            {
                logMessage.callback = (clientData, severity, module, category, message) =>
                {
                    log(severity, Utf8StringConverter.FromUtf8IntPtr(module),
                        Utf8StringConverter.FromUtf8IntPtr(category), Utf8StringConverter.FromUtf8IntPtr(message));
                };
                shouldMessageBeLogged.callback = (clientData, severity, module, category) =>
                {
                    return shouldBeLogged(severity, Utf8StringConverter.FromUtf8IntPtr(module),
                        Utf8StringConverter.FromUtf8IntPtr(category));
                };
            }
            // Stored in a field so the delegates inside stay reachable for as long as this object
            // is.
            logCallback = new LogCallbacks()
            {
                logMessage = logMessage,
                shouldMessageBeLogged = shouldMessageBeLogged
            };
            return logCallback;
        }

        /// <summary>
        /// The native side passes a properties pointer to 2 × propertyCount string pointers laid
        /// out as key, value, key, value.
        /// </summary>
        public EventTrackerCallbacks GetEventTrackerCallbacks(Action<string, IDictionary<string, string>> sendEventCallback)
        {
            var sendEvent = new SendEvent()
            {
                clientData = IntPtr.Zero,
                callback = null
            };

            if (sendEventCallback != null)
            {
                sendEvent.callback = (clientData, eventName, properties, propertyCount) =>
                {
                    // For propertyCount 2 the array holds four pointers: k0, v0, k1, v1. Even
                    // positions set the current key and odd positions add the pair.
                    var count = propertyCount.ToUInt32();
                    var pointers = new IntPtr[count * 2];
                    Marshal.Copy(properties, pointers, 0, (int)count * 2);
                    var propertiesDictionary = new Dictionary<string, string>();

                    int position = 0;
                    var currentKey = string.Empty;
                    foreach (var current in pointers)
                    {
                        if (position % 2 == 0)
                        {
                            currentKey = Utf8StringConverter.FromUtf8IntPtr(current);
                        }
                        else
                        {
                            // A pair whose key reads as null or empty is dropped. A repeated key
                            // makes Dictionary.Add throw ArgumentException out of the callback.
                            if(!string.IsNullOrEmpty(currentKey))
                                propertiesDictionary.Add(currentKey, Utf8StringConverter.FromUtf8IntPtr(current));
                        }
                        position++;
                    }

                    // The event name goes through the same conversion, and each call builds a
                    // fresh dictionary.
                    sendEventCallback(Utf8StringConverter.FromUtf8IntPtr(eventName), propertiesDictionary);
                };
            }
            // Kept in a field for the same reachability reason as logCallback.
            eventTrackerCallbacks = new EventTrackerCallbacks()
            {
                sendEvent = sendEvent
            };
            return eventTrackerCallbacks;
        }

        /// <summary>
        /// Shared by both telemetry callbacks: it builds a ReportError lambda that decodes the
        /// native arguments and forwards them to action. Being static, the lambda captures only
        /// action.
        /// </summary>
        private static ReportError ReportTelemetryErrorCallbackFunction(
            Action<SdkNameIds, Version, string, IDictionary<string, string>> action)
        {
            return (clientData, sdkNameIds, sdkVersion, errorText, properties, propertyCount) =>
            {
                // Same key, value pointer layout as in GetEventTrackerCallbacks: count pairs
                // occupy count × 2 slots, empty keys are skipped and a repeated key throws.
                var count = propertyCount.ToUInt32();
                var pointers = new IntPtr[count * 2];
                Marshal.Copy(properties, pointers, 0, (int)count * 2);
                var propertiesDictionary = new Dictionary<string, string>();
                int position = 0;
                var currentKey = string.Empty;
                foreach (var current in pointers)
                {
                    if (position % 2 == 0)
                    {
                        currentKey = Utf8StringConverter.FromUtf8IntPtr(current);
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(currentKey))
                            propertiesDictionary.Add(currentKey, Utf8StringConverter.FromUtf8IntPtr(current));
                    }

                    position++;
                }

                // sdkNameIds arrives as a raw value and is cast to SdkNameIds without a range
                // check, so an undefined number still becomes an enum value.
                action((SdkNameIds)sdkNameIds, sdkVersion, Utf8StringConverter.FromUtf8IntPtr(errorText),
                    propertiesDictionary);
            };
        }

        /// <summary>
        /// Unlike the other builders, TelemetryCallbacks carries pointers, so this method owns two
        /// unmanaged blocks and replaces them on each call.
        /// </summary>
        public TelemetryCallbacks GetTelemetryCallbacks(
            Action<SdkNameIds, Version, string, IDictionary<string, string>> reportErrorCallbackAction,
            Action<SdkNameIds, Version, string, IDictionary<string, string>> reportErrorNoLogsCallbackAction)
        {
            // A second call replaces the blocks of the first, so those are freed here.
            Marshal.FreeHGlobal(reportErrorCallbackPtr);
            Marshal.FreeHGlobal(reportErrorNoLogsCallbackPtr);
            if (reportErrorCallbackAction != null)
            {
                // TelemetryCallbacks carries pointers to these structures rather than the
                // structures themselves. So each one is copied into unmanaged memory, and the
                // delegate becomes a function pointer during that copy.
                // This field keeps the delegate alive. The unmanaged copy at
                // reportErrorCallbackPtr holds only its function pointer.
                reportErrorCallback = new ReportErrorCallback()
                {
                    clientData = IntPtr.Zero,
                    callback = ReportTelemetryErrorCallbackFunction(reportErrorCallbackAction)
                };

                // The block is sized from the marshalled size of the structure. Passing false to
                // StructureToPtr skips releasing earlier contents, since the block is freshly
                // allocated.
                reportErrorCallbackPtr = Marshal.AllocHGlobal(Marshal.SizeOf(reportErrorCallback));
                Marshal.StructureToPtr(reportErrorCallback, reportErrorCallbackPtr, false);
            }
            else
            {
                // A null action leaves the matching pointer zero in the returned structure.
                reportErrorCallbackPtr = IntPtr.Zero;
            }

            if (reportErrorNoLogsCallbackAction != null)
            {
                // Same steps as above for the no-logs variant; its own field keeps this delegate
                // reachable.
                reportErrorNoLogsCallback = new ReportErrorCallback()
                {
                    clientData = IntPtr.Zero,
                    callback = ReportTelemetryErrorCallbackFunction(reportErrorNoLogsCallbackAction)
                };

                reportErrorNoLogsCallbackPtr = Marshal.AllocHGlobal(Marshal.SizeOf(reportErrorNoLogsCallback));
                Marshal.StructureToPtr(reportErrorNoLogsCallback, reportErrorNoLogsCallbackPtr, false);
            }
            else
            {
                reportErrorNoLogsCallbackPtr = IntPtr.Zero;
            }

            // The fields reportErrorCallback and reportErrorNoLogsCallback keep the delegates
            // alive; this structure only carries the two block pointers.
            telemetryCallbacks = new TelemetryCallbacks()
            {
                reportErrorCallback = reportErrorCallbackPtr,
                reportErrorNoLogsCallback = reportErrorNoLogsCallbackPtr,
            };
            return telemetryCallbacks;
        }

        /// <summary>
        /// Static: the returned structure is not stored here. The caller therefore has to keep it,
        /// and the delegate inside, reachable while native code can call it.
        /// </summary>
        public static RemediationFinishedCallback GetRemediationFinished(Action<RemediationFinishedResult, bool, bool, bool, bool, string, string, string> remediationFinished)
        {
            var remediationFinishedCallback = new RemediationFinishedCallback()
            {
                clientData = IntPtr.Zero,
                callback = null
            };
            if (remediationFinished != null)
            {
                // The three IntPtr arguments are read via FromUtf8IntPtr; result and the four
                // flags pass through unchanged.
                remediationFinishedCallback.callback = ((IntPtr clientData, RemediationFinishedResult result, bool isRebootNeeded, bool isRescueMediumNeeded, bool changedConfiguration, bool isGeneric, IntPtr scannedFileName, IntPtr virusName, IntPtr quarantineGroupId) =>
                {
                    remediationFinished(result, isRebootNeeded, isRescueMediumNeeded, changedConfiguration,
                        isGeneric,
                        Utf8StringConverter.FromUtf8IntPtr(scannedFileName),
                        Utf8StringConverter.FromUtf8IntPtr(virusName),
                        Utf8StringConverter.FromUtf8IntPtr(quarantineGroupId));
                });
            }

            return remediationFinishedCallback;
        }

        /// <summary>
        /// Same as GetRemediationFinished with one extra flag,
        /// isRestartOfRemediationAfterRebootNeeded. It sits between changedConfiguration and
        /// isGeneric in both the native and the managed signature, and is likewise static and
        /// unstored.
        /// </summary>
        public static RemediationFinishedCallbackV3 GetRemediationFinishedV3(Action<RemediationFinishedResult, bool, bool, bool, bool, bool, string, string, string> remediationFinished)
        {
            var remediationFinishedCallback = new RemediationFinishedCallbackV3()
            {
                clientData = IntPtr.Zero,
                callback = null
            };
            if (remediationFinished != null)
            {
                remediationFinishedCallback.callback = ((IntPtr clientData, RemediationFinishedResult result, bool isRebootNeeded, bool isRescueMediumNeeded, bool changedConfiguration, bool isRestartOfRemediationAfterRebootNeeded, bool isGeneric, IntPtr scannedFileName, IntPtr virusName, IntPtr quarantineGroupId) =>
                {
                    remediationFinished(result, isRebootNeeded, isRescueMediumNeeded, changedConfiguration,
                        isRestartOfRemediationAfterRebootNeeded, isGeneric,
                        Utf8StringConverter.FromUtf8IntPtr(scannedFileName),
                        Utf8StringConverter.FromUtf8IntPtr(virusName),
                        Utf8StringConverter.FromUtf8IntPtr(quarantineGroupId));
                });
            }

            return remediationFinishedCallback;
        }

        /// <summary>
        /// Either side can be left null, which leaves that callback unset while the other is still
        /// wired.
        /// </summary>
        public ExclusionListCallbacks GetExclusionListCallbacks(Func<ExclusionListType, IEnumerable<string>> getExclusionListCallback,
            Action<ExclusionListType, IEnumerable<string>> setExclusionListCallback)
        {
            var getExclusionList = new GetExclusionList()
            {
                clientData = IntPtr.Zero,
                callback = null
            };
            if (getExclusionListCallback != null)
            {
                // Each native get call creates a new ExclusionList, registers it in
                // exclusionListsHolder and lets it fill elements and the deleter. The object stays
                // in the set until DisposeExclusionList removes it or Dispose clears the set.
                getExclusionList.callback = (IntPtr data, ExclusionListType type, out UIntPtr elements, out ExclusionListPathDeleter deleter) =>
                {
                    ExclusionList exclusionList = CreateExclusionList(getExclusionListCallback);
                    return exclusionList.GetExclusionList(type, out elements, out deleter);
                };
            }

            var setExclusionList = new SetExclusionList()
            {
                clientData = IntPtr.Zero,
                callback = null
            };
            if (setExclusionListCallback != null)
            {
                // The native array holds numberOfElement string pointers, each converted in order.
                // Three pointers give the managed callback a list of three strings.
                setExclusionList.callback = ((IntPtr clientData, ExclusionListType exclusionListType,
                    IntPtr exclusionList, UIntPtr numberOfElement) =>
                {
                    var count = numberOfElement.ToUInt32();
                    var pointers = new IntPtr[count];
                    Marshal.Copy(exclusionList, pointers, 0, (int)count);
                    var exclList = pointers.Select(Utf8StringConverter.FromUtf8IntPtr).ToList();
                    setExclusionListCallback(exclusionListType, exclList);
                });
            }

            exclusionListCallbacks = new ExclusionListCallbacks()
            {
                get = getExclusionList,
                set = setExclusionList
            };
            return exclusionListCallbacks;
        }

        /// <summary>
        /// Each native driver call copies the driver data into a managed
        /// RemediateMaliciousDriverData before the managed callback decides the result.
        /// </summary>
        public ProtectionDriverRemediationCallbacks GetProtectionDriverRemediationCallbacks(
            Func<RemediateMaliciousDriverData, RemediateMaliciousDriverResult> remediateMaliciousDriverCallback,
            Func<string, DeleteProtectedResult> deleteProtectedCallback)
        {
            var remediateMaliciousDriverFunc = new RemediateMaliciousDriver()
            {
                clientData = IntPtr.Zero,
                callback = null
            };
            if (remediateMaliciousDriverCallback != null)
            {
                remediateMaliciousDriverFunc.callback = ((IntPtr data, IntPtr remediateMaliciousDriverDataNativePtr) =>
                {
                    // The native pointer is read as a RemediateMaliciousDriverDataNative. The type
                    // test guards the cast, and a mismatch throws out of the callback.
                    var untypedObject =
                        Marshal.PtrToStructure(remediateMaliciousDriverDataNativePtr,
                            typeof(RemediateMaliciousDriverDataNative));
                    RemediateMaliciousDriverDataNative nativeData;
                    if (untypedObject is RemediateMaliciousDriverDataNative)
                    {
                        nativeData = (RemediateMaliciousDriverDataNative)untypedObject;
                    }
                    else
                    {
                        throw new Exception("Invalid structure type for remediate malicious driver data");
                    }

                    var remediateMaliciousDriverData = new RemediateMaliciousDriverData();
                    // HashLength bytes are copied from the native Hash pointer: a length of 32
                    // yields a 32-byte managed array that no longer depends on native memory.
                    var count = nativeData.HashLength.ToUInt32();
                    var hash = new byte[count];
                    Marshal.Copy(nativeData.Hash, hash, 0, (int)count);
                    // RegistryPath is converted; HashType, Action and HashAlgorithm are copied as
                    // they are.
                    remediateMaliciousDriverData.RegistryPath =
                        Utf8StringConverter.FromUtf8IntPtr(nativeData.RegistryPath);
                    remediateMaliciousDriverData.Hash = hash;
                    remediateMaliciousDriverData.HashType = nativeData.HashType;
                    remediateMaliciousDriverData.Action = nativeData.Action;
                    remediateMaliciousDriverData.HashAlgorithm = nativeData.HashAlgorithm;
                    return remediateMaliciousDriverCallback(remediateMaliciousDriverData);
                });
            }

            var deleteProtected = new DeleteProtected()
            {
                clientData = IntPtr.Zero,
                callback = null
            };
            if (deleteProtectedCallback != null)
            {
                // The DeleteProtectedResult from the managed callback goes back to native code
                // unchanged.
                deleteProtected.callback = ((IntPtr clientData, IntPtr fileName) =>
                {
                    return deleteProtectedCallback(Utf8StringConverter.FromUtf8IntPtr(fileName));
                });
            }

            protectionDriverRemediationCallbacks = new ProtectionDriverRemediationCallbacks()
            {
                deleteProtected = deleteProtected,
                remediateMaliciousDriver = remediateMaliciousDriverFunc
            };
            return protectionDriverRemediationCallbacks;
        }

        /// <summary>
        /// Builds three independent callbacks; any delegate left null stays unset while the others
        /// are still wired.
        /// </summary>
        public NonPersistentAccessControlListCallbacks GetNonPersistentAclCallbacks(
            Action<string, NonPersistentAccessControlList> addRegistryKeyToNonPersistentAclCallback,
            Action<string, string, NonPersistentAccessControlList> addRegistryValueToNonPersistentAclCallback,
            Action<string, NonPersistentAccessControlList> addPathToNonPersistentAclCallback)
        {
            var addRegistryKeyToNonPersistentAcl = new AddRegistryKeyToNonPersistentAcl()
            {
                clientData = IntPtr.Zero,
                callback = null
            };
            if (addRegistryKeyToNonPersistentAclCallback != null)
            {
                // The registry key and path callbacks convert one string. The value callback
                // converts the key path and the value name. All three pass rights through
                // unchanged.
                addRegistryKeyToNonPersistentAcl.callback =
                    (IntPtr clientData, IntPtr fullNtRegistryPath, NonPersistentAccessControlList rights) =>
                    {
                        addRegistryKeyToNonPersistentAclCallback(Utf8StringConverter.FromUtf8IntPtr(fullNtRegistryPath),
                            rights);
                    };
            }

            var addRegistryValueToNonPersistentAcl = new AddRegistryValueToNonPersistentAcl()
            {
                clientData = IntPtr.Zero,
                callback = null
            };
            if (addRegistryValueToNonPersistentAclCallback != null)
            {
                addRegistryValueToNonPersistentAcl.callback =
                    (IntPtr clientData, IntPtr fullNtRegistryPath, IntPtr valueName,
                        NonPersistentAccessControlList rights) =>
                    {
                        addRegistryValueToNonPersistentAclCallback(
                            Utf8StringConverter.FromUtf8IntPtr(fullNtRegistryPath),
                            Utf8StringConverter.FromUtf8IntPtr(valueName),
                            rights);
                    };
            }

            var addPathToNonPersistentAcl = new AddPathToNonPersistentAcl()
            {
                clientData = IntPtr.Zero,
                callback = null
            };
            if (addPathToNonPersistentAclCallback != null)
            {
                addPathToNonPersistentAcl.callback =
                    ((IntPtr clientData, IntPtr path, NonPersistentAccessControlList rights) =>
                    {
                        addPathToNonPersistentAclCallback(Utf8StringConverter.FromUtf8IntPtr(path), rights);
                    });
            }

            nonPersistentAccessControlListCallbacks = new NonPersistentAccessControlListCallbacks()
            {
                addRegistryKey = addRegistryKeyToNonPersistentAcl,
                addRegistryValue = addRegistryValueToNonPersistentAcl,
                addPath = addPathToNonPersistentAcl
            };
            return nonPersistentAccessControlListCallbacks;
        }

        /// <summary>
        /// The process list and command line callbacks return memory that native code keeps until
        /// it invokes the deleter handed back with it.
        /// </summary>
        public X64BitHandlerCallbacks GetX64BitHandlerCallbacks(
            Action<string, bool> takeOwnershipOfRegistryKeyCallback,
            Func<uint, string> getProcessCommandLineCallback,
            Func<IEnumerable<ProcessInformation>> getProcessListCallback)
        {
            var getProcessList = new GetProcessList()
            {
                clientData = IntPtr.Zero,
                callback = null,
            };
            if (getProcessListCallback != null)
            {
                getProcessList.callback = (IntPtr clientData, out int listSize, out ProcessListDeleter deleter) =>
                {
                    // The out parameters are assigned first so every return path, including the
                    // empty case, leaves them defined.
                    listSize = 0;
                    deleter = null;
                    var processList = getProcessListCallback()?.ToList();
                    // A null or empty list returns IntPtr.Zero with listSize 0 and no deleter.
                    // Null is logged as a warning, empty only at Debug.
                    if (processList == null || processList.Count == 0)
                    {
                        listSize = 0;
                        deleter = null;
                        if (processList == null)
                        {
                            logger?.Log(LogSeverity.Warning, LogCategory,
                                "Can't get process list from x64 bit handler: Process list is null");
                        }
                        else
                        {
                            logger?.Log(LogSeverity.Debug, LogCategory,
                                "Can't get process list from x64 bit handler: Process list is empty");
                        }

                        return IntPtr.Zero;
                    }

                    // Everything allocated for this call is recorded in these two lists.
                    // FreeMemory releases exactly what they hold, either on failure below or when
                    // native code calls the deleter.
                    var toBeFreedHGlobal = new List<IntPtr>();
                    var toBeFreedUtf8Converted = new List<Utf8StringConverter>();
                    try
                    {
                        // For n processes the layout is: one converted path per process, one block
                        // per module holding its ModuleInformationNative, and one block per
                        // process holding its module pointers. It also has one block per process
                        // holding its ProcessInformationNative and a final block holding the n
                        // process pointers.
                        listSize = processList.Count;
                        var processListPtrs = new IntPtr[listSize];
                        for (var i = 0; i < processList.Count; i++)
                        {
                            var utf8Path = new Utf8StringConverter(processList[i].FullPath);
                            toBeFreedUtf8Converted.Add(utf8Path);

                            var modulesSize = 0;
                            ModuleInformation[] modules;

                            // A process with a null module list gets modulesSize 0, an empty array
                            // and a warning. Its modules field is still set to a zero-length
                            // AllocHGlobal block.
                            if (processList[i].Modules != null)
                            {
                                modulesSize = processList[i].Modules.Count();
                                modules = processList[i].Modules.ToArray();
                            }
                            else
                            {
                                modules = new ModuleInformation[0];
                                logger?.Log(LogSeverity.Warning, LogCategory,
                                    $"Can't get module list of process {processList[i].FullPath} with pid {processList[i].Pid} from x64 bit handler: Module list is null");
                            }

                            // fullPath points into the converter's memory, so that converter is
                            // released only by FreeMemory and never earlier in this method.
                            var proc = new ProcessInformationNative
                            {
                                fullPath = utf8Path.Pointer,
                                processId = processList[i].Pid,
                                parentProcessId = processList[i].ParentId,
                                modulesSize = modulesSize
                            };

                            var modulesPtrs = new IntPtr[modulesSize];
                            for (var j = 0; j < modules.Length; j++)
                            {
                                // Each module structure lives in its own block and records a
                                // pointer to its converted path; both are tracked for FreeMemory.
                                modulesPtrs[j] =
                                    Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ModuleInformationNative)));
                                var utf8ModulePath = new Utf8StringConverter(modules[j].ModulePath);
                                toBeFreedUtf8Converted.Add(utf8ModulePath);
                                ModuleInformationNative moduleNative = new ModuleInformationNative()
                                    { modulePath = utf8ModulePath.Pointer };
                                toBeFreedHGlobal.Add(modulesPtrs[j]);
                                Marshal.StructureToPtr(moduleNative, modulesPtrs[j], false);
                            }

                            // proc.modules receives the module pointers copied in order, so module
                            // j sits at slot j.
                            proc.modules =
                                Marshal.AllocHGlobal(
                                    Marshal.SizeOf(typeof(ModuleInformationNative)) * modulesPtrs.Length);
                            toBeFreedHGlobal.Add(proc.modules);
                            Marshal.Copy(modulesPtrs, 0, proc.modules, modulesPtrs.Length);
                            // The process structure is written only after proc.modules is set,
                            // because StructureToPtr copies the field values as they stand at that
                            // moment.
                            processListPtrs[i] =
                                Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ProcessInformationNative)));
                            toBeFreedHGlobal.Add(processListPtrs[i]);
                            Marshal.StructureToPtr(proc, processListPtrs[i], false);
                        }

                        // The final block holds the process pointers; listSize tells native code
                        // how many to read.
                        var result = Marshal.AllocHGlobal(
                            Marshal.SizeOf(typeof(ProcessInformationNative)) * processListPtrs.Length);
                        toBeFreedHGlobal.Add(result);
                        Marshal.Copy(processListPtrs, 0, result, processListPtrs.Length);
                        // The deleter ignores its arguments and frees everything tracked for this
                        // call through the captured lists, so one call to it releases the whole
                        // layout.
                        deleter = (ptr, size) =>
                        {
                            FreeMemory();
                        };
                        return result;
                    }
                    catch (Exception ex)
                    {
                        // Any exception while building the layout frees what has been tracked so
                        // far and reports an empty list with no deleter.
                        logger?.Log(LogSeverity.Warning, LogCategory,
                            $"Can't get process list from x64 bit handler: {ex}");
                        FreeMemory();
                        listSize = 0;
                        deleter = null;
                        return IntPtr.Zero;
                    }

                    // Local function capturing the two lists of this invocation. Each native call
                    // gets its own lists, so deleters from separate calls free separate memory.
                    void FreeMemory()
                    {
                        foreach (var utf8Converter in toBeFreedUtf8Converted)
                        {
                            utf8Converter.Dispose();
                        }

                        foreach (var hGlobalPtr in toBeFreedHGlobal)
                        {
                            Marshal.FreeHGlobal(hGlobalPtr);
                        }
                    }
                };
            }

            var getProcessCommandLine = new GetProcessCommandLine
            {
                clientData = IntPtr.Zero,
                callback = null
            };
            if (getProcessCommandLineCallback != null)
            {
                // On success commandLine points at the converted text, size is its UTF-8 byte
                // count and the deleter disposes the converter; the return value is 0.
                getProcessCommandLine.callback = (IntPtr clientData, uint pid, out IntPtr commandLine, out uint size,
                    out GetProcessCommandLineDeleter deleter) =>
                {
                    commandLine = IntPtr.Zero;
                    size = 0;
                    deleter = null;
                    try
                    {
                        var command = getProcessCommandLineCallback(pid);
                        Utf8StringConverter commandLineConvert = new Utf8StringConverter(command);
                        commandLine = commandLineConvert.Pointer;
                        // GetByteCount counts the encoded bytes of command itself: "a.exe -x"
                        // gives 8, and a non-ASCII character such as é counts as 2.
                        size = (uint)Encoding.UTF8.GetByteCount(command);
                        deleter = (ptr, sizeOfPtr) =>
                        {
                            commandLineConvert.Dispose();
                        };
                        return 0;
                    }
                    catch (SystemException ex)
                    {
                        // A SystemException is turned into a Win32 code through its HRESULT while
                        // the out values keep their zero and null defaults. Exceptions not derived
                        // from SystemException propagate.
                        return Win32FromHresult(Marshal.GetHRForException(ex));
                    }
                };
            }

            var takeOwnership = new TakeOwnerShip()
            {
                clientData = IntPtr.Zero,
                callback = null
            };
            
            if(takeOwnershipOfRegistryKeyCallback != null)
            {
                // Returns 0 after the managed call succeeds, otherwise a Win32 code mapped from
                // the exception's HRESULT, as in the command line callback.
                takeOwnership.callback = ((IntPtr clientData, IntPtr objectName, bool is64BitKey) =>
                {
                    try
                    {
                        takeOwnershipOfRegistryKeyCallback(Utf8StringConverter.FromUtf8IntPtr(objectName),
                            is64BitKey);
                        return 0;
                    }
                    catch (SystemException ex)
                    {
                        return Win32FromHresult(Marshal.GetHRForException(ex));
                    }
                });
            }
            
            // Stored for reachability like the other structures; the deleters handed out by the
            // lambdas are not kept here.
            x64BitHandlerCallbacks = new X64BitHandlerCallbacks()
            {
                takeOwnerShip = takeOwnership,
                getProcessCommandLine = getProcessCommandLine,
                getProcessList = getProcessList,
            };
            return x64BitHandlerCallbacks;
        }

        /// <summary>
        /// Thin pass-throughs: the HostFileProtectionState value travels to and from native code
        /// unchanged.
        /// </summary>
        public HostFileProtectionCallbacks GetHostFileProtectionCallbacks(
            Func<HostFileProtectionState> getHostFileProtectionStateCallback,
            Action<HostFileProtectionState> setHostFileProtectionStateCallback)
        {
            var setHostFileProtectionState = new SetHostFileProtectionState()
            {
                clientData = IntPtr.Zero,
                callback = null
            };
            if (setHostFileProtectionStateCallback != null)
            {
                setHostFileProtectionState.callback = (IntPtr clientData, HostFileProtectionState newState) => { setHostFileProtectionStateCallback(newState); };
            }

            var getHostFileProtectionState = new GetHostFileProtectionState()
            {
                clientData = IntPtr.Zero,
                callback = null
            };

            if (getHostFileProtectionStateCallback != null)
            {
                getHostFileProtectionState.callback = (IntPtr clientData) => { return getHostFileProtectionStateCallback(); };
            }

            hostFileProtectionCallbacks = new HostFileProtectionCallbacks()
                { set = setHostFileProtectionState, get = getHostFileProtectionState };
            return hostFileProtectionCallbacks;
        }

        public ProtectionCallbacks GetProtectionCallbacks(Func<string, bool> isPathProtected)
        {
            var isPathProtectedFunc = new PathProtection()
            {
                clientData = IntPtr.Zero,
                callback = null,
            };
            if (isPathProtected != null)
            {
                // pathToBeChecked is passed to isPathProtected as received, with no FromUtf8IntPtr
                // step.
                isPathProtectedFunc.callback = (clientData, pathToBeChecked) => { return isPathProtected(pathToBeChecked); };
            }

            protectionCallbacks = new ProtectionCallbacks()
            {
                protection = isPathProtectedFunc,
            };
            return protectionCallbacks;
        }

        /// <summary>
        /// Called by the native get-exclusion-list callback; the lock on the set serialises
        /// concurrent adds. Each ExclusionList is given DisposeExclusionList so it can be taken out
        /// of the set later.
        /// </summary>
        private ExclusionList CreateExclusionList(Func<ExclusionListType, IEnumerable<string>> getExclusionListCallback)
        {
            lock (exclusionListsHolder)
            {
                var exclusionList = new ExclusionList(logger, getExclusionListCallback, DisposeExclusionList);
                exclusionListsHolder.Add(exclusionList);
                return exclusionList;
            }
        }

        /// <summary>
        /// Removing an entry that is no longer in the set does nothing.
        /// </summary>
        internal void DisposeExclusionList(ExclusionList exclusionList)
        {
            lock (exclusionListsHolder)
            {
                exclusionListsHolder.Remove(exclusionList);
            }
        }


        /// <summary>
        /// Packs severity into bit 31, facility from bit 16 up and code into the low bits:
        /// MakeHresult(1, 7, 0) gives 0x80070000.
        /// </summary>
        private static uint MakeHresult(int sev, int fac, int code)
        {
            return (uint)(((long) sev << 31) | ((long) fac << 16) | (uint) code);
        }

        /// <summary>
        /// Keeps the low 16 bits: for hr 0x80070005 the result is 5.
        /// </summary>
        private static uint HresultCode(int hr)
        {
            return (uint)((long)hr & 0xFFFF);
        }

        /// <summary>
        /// Values whose upper 16 bits are 0x8007 give back their low 16 bits, zero gives 0, and any
        /// other value gives the fixed 1627.
        /// </summary>
        private static uint Win32FromHresult(int hResult)
        {
            int ERROR_SEVERITY_ERROR = 1;
            int FACILITY_WIN32 = 7;
            uint HRESULT_FROM_WIN32_ERROR_SEVERITY_ERROR = MakeHresult(ERROR_SEVERITY_ERROR, FACILITY_WIN32, 0);
            // hResult is widened to long with sign extension before the mask, so a negative int
            // such as 0x80070005 still masks to 0x80070000 and matches.
            if ((hResult & 0xFFFF0000) == HRESULT_FROM_WIN32_ERROR_SEVERITY_ERROR)
            {
                return HresultCode(hResult);
            }

            if (hResult != 0)
                return 1627; // Assume General Error if not S_OK or a specific mapping found

            // If hr has no "failed" value,
            // attempt to map it to a valid Win32 error code.
            return HresultCode(hResult);
        }

        /// <summary>
        /// Holds every ExclusionList created by a native get call, guarded by locking on the set
        /// itself. Dispose disposes the remaining entries and sets this to null.
        /// </summary>
        private HashSet<ExclusionList> exclusionListsHolder = new HashSet<ExclusionList>();

        /// <summary>
        /// These callback structures are stored so the delegates inside them stay reachable as long
        /// as this object is. A marshalled function pointer does not by itself keep its delegate
        /// alive.
        /// </summary>
        private LogCallbacks logCallback;
        private TelemetryCallbacks telemetryCallbacks;
        /// <summary>
        /// Point to unmanaged copies of the structures below. They are AllocHGlobal blocks owned by
        /// this object and freed by Dispose.
        /// </summary>
        private IntPtr reportErrorCallbackPtr = IntPtr.Zero;
        private IntPtr reportErrorNoLogsCallbackPtr = IntPtr.Zero;
        private ReportErrorCallback reportErrorCallback;
        private ReportErrorCallback reportErrorNoLogsCallback;
        private EventTrackerCallbacks eventTrackerCallbacks;
        
        private ProtectionDriverRemediationCallbacks protectionDriverRemediationCallbacks;

        private NonPersistentAccessControlListCallbacks nonPersistentAccessControlListCallbacks;

        private X64BitHandlerCallbacks x64BitHandlerCallbacks;

        private ExclusionListCallbacks exclusionListCallbacks;

        private HostFileProtectionCallbacks hostFileProtectionCallbacks;

        private ProtectionCallbacks protectionCallbacks;

        /// <summary>
        /// Read at call time by the log callback lambdas. Dispose sets log to null and replaces
        /// shouldBeLogged with a filter that rejects everything.
        /// </summary>
        Action<LogSeverity, string, string, string> log;
        Func<LogSeverity, string, string, bool> shouldBeLogged;
        private Logger logger;
        /// <summary>
        /// Category for this class's own messages written through logger.
        /// </summary>
        private const string LogCategory = "ManagedCallbackCreator";
    }
}
