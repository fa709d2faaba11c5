/*
 * Wraps a native update library behind a managed, disposable object. The constructor resolves the
 * native entry points through a FunctionLoader and marshals the directory strings, proxy settings
 * and managed callbacks into unmanaged buffers. It then asks the library for an updater handle,
 * which later calls pass back. UpdateModule lays decision parameters out by hand in one unmanaged
 * block, while the obsolete V4 and V3 paths marshal a managed array of native structs. Callbacks
 * from the library are turned into managed delegate calls by decoding UTF-8 pointers and packed
 * file lists. Dispose destroys the handle, frees the callback memory and releases the loader last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using Dalrotia.Managed.Sdk;
using Dalrotia.Managed.Sdk.Callbacks;
using Dalrotia.Managed.Sdk.Callbacks.Logging;
using Dalrotia.Managed.Sdk.Loader;
using Dalrotia.Managed.Sdk.Types;
using Dalrotia.Managed.Update.Callbacks;
using Dalrotia.Managed.Update.Loader;
using Dalrotia.Managed.Update.Native;
using Dalrotia.Managed.Update.Native.Callbacks;
using Version = Dalrotia.Managed.Sdk.Types.Version;

namespace Dalrotia.Managed.Update
{
    /// <summary>
    /// Holds one native updater handle together with every unmanaged buffer whose pointer the
    /// library was given at creation. Call Dispose explicitly; the finalizer also calls it.
    /// </summary>
    public class Update : IDisposable
    {
        /// <summary>
        /// Native updater handle. It is filled by the create call and reset to zero by Dispose. It
        /// is passed to every entry point except the version query.
        /// </summary>
        private IntPtr updater = IntPtr.Zero;
        /// <summary>
        /// Source of all native delegates below. Dispose releases it last, because destroyFunc
        /// comes from it and is still needed to tear down the handle.
        /// </summary>
        private FunctionLoader loader;

        //functions from dll
        private UpdateFunctionLoader.UpdateCreateV6Delegate createFunc;
        /// <summary>
        /// Several module-update versions are resolved. UpdateModule calls only V5; the obsolete
        /// wrappers use V4, V3 and V2.
        /// </summary>
        private UpdateFunctionLoader.UpdateModuleV5Delegate updateModuleV5Func;
        private UpdateFunctionLoader.UpdateModuleV4Delegate updateModuleV4Func;
        private UpdateFunctionLoader.UpdateModuleV3Delegate updateModuleV3Func;
        private UpdateFunctionLoader.UpdateModuleV2Delegate updateModuleV2Func;
        private UpdateFunctionLoader.UpdateGetUpdateVersionDelegate getUpdateVersionFunc;
        private UpdateFunctionLoader.UpdateDestroyV2Delegate destroyFunc;
        private UpdateFunctionLoader.UpdateGetLastUpdatedFilesDelegate getLastUpdatedFilesFunc;
        /// <summary>
        /// Value passed to the create call. Its pointers belong to the logCallbacks,
        /// telemetryCallbacks and updateCallbacks wrappers, which are freed only in Dispose, after
        /// the handle is destroyed.
        /// </summary>
        private readonly CallbacksInitializeParametersV5 callbacksNative;
        /// <summary>
        /// Resolves every entry point before any native call is made; the constructor runs it
        /// immediately after creating the loader.
        /// </summary>
        private void LoadFunctions()
        {
            createFunc = UpdateFunctionLoader.UpdateCreateV6Func(loader);
            destroyFunc = UpdateFunctionLoader.UpdateDestroyV2Func(loader);
            updateModuleV5Func = UpdateFunctionLoader.UpdateModuleV5Func(loader);
            updateModuleV4Func = UpdateFunctionLoader.UpdateModuleV4Func(loader);
            updateModuleV3Func = UpdateFunctionLoader.UpdateModuleV3Func(loader);
            updateModuleV2Func = UpdateFunctionLoader.UpdateModuleV2Func(loader);
            getUpdateVersionFunc = UpdateFunctionLoader.GetUpdateVersionFunc(loader);
            getLastUpdatedFilesFunc = UpdateFunctionLoader.UpdateGetLastUpdatedFilesFunc(loader);
        }
        /// <summary>
        /// Builds the native log and telemetry callback structs from the managed delegates. Dispose
        /// disposes it and sets it to null.
        /// </summary>
        private NativeCallbacksCreator callbackCreator;
        private readonly HGlobalStruct<Sdk.Callbacks.Native.Logging.LogCallbacks> logCallbacks;
        private readonly HGlobalStruct<Sdk.Callbacks.Native.TelemetryCallbacks.TelemetryCallbacks> telemetryCallbacks;
        /// <summary>
        /// Each of these fields stays null when the matching managed callback was not supplied;
        /// GetUpdateCallbacks assigns them.
        /// </summary>
        private HGlobalStruct<FilesWhichWillBeUpdatedCallback> filesWhichWillBeUpdatedCallback;
        private HGlobalStruct<PreExchangeFilesCallback> preExchangeFilesCallback;
        private HGlobalStruct<UpdateCallbacks> updateCallbacks;
        /// <summary>
        /// Creates the native updater or throws UpdateErrorCodeException. The converted strings and
        /// proxy buffers exist only for the length of the create call, because the using
        /// declarations and the finally block free them once the constructor leaves.
        /// </summary>
        public Update(MandatoryInitializeParameters mandatory, OptionalInitializeParameters optional, CallbacksInitializeParameters callbacks)
        {
            // The callbacks argument may be null. Every access to it is null-conditional, so
            // passing no callbacks gives null delegates to the loader and to the callback creator.
            loader = new FunctionLoader(callbacks?.LogCallbacks);
            LoadFunctions();

            using Utf8StringConverter server = new Utf8StringConverter(mandatory.Server);
            using Utf8StringConverter downloadDirectory = new Utf8StringConverter(mandatory.DownloadDirectory);
            using Utf8StringConverter extractionDirectory = new Utf8StringConverter(mandatory.ExtractionDirectory);
            using Utf8StringConverter destinationDirectory = new Utf8StringConverter(mandatory.DestinationDirectory);
            using Utf8StringConverter sourceDirectory = new Utf8StringConverter(mandatory.SourceDirectory);

            // Passes only the log delegates; the telemetry delegates are supplied separately when
            // the telemetry struct is built below.
            callbackCreator = new NativeCallbacksCreator(callbacks?.LogCallbacks?.Log, callbacks?.LogCallbacks?.ShouldMessageBeLogged);

            // The struct is wrapped so that it has an unmanaged Pointer. The wrapper is kept in a
            // field so that the pointer stays valid for the life of the native instance.
            logCallbacks = new HGlobalStruct<Sdk.Callbacks.Native.Logging.LogCallbacks>(callbackCreator.GetLogCallbacks());
            telemetryCallbacks = new HGlobalStruct<Sdk.Callbacks.Native.TelemetryCallbacks.TelemetryCallbacks>(callbackCreator.GetTelemetryCallbacks(callbacks?.TelemetryCallbacks?.ReportError, callbacks?.TelemetryCallbacks?.ReportErrorNoLogs));
            // Must run before callbacksNative is built, because it assigns the updateCallbacks
            // field read on the next statement.
            GetUpdateCallbacks(callbacks?.UpdateCallbacks?.FilesWhichWillBeUpdatedCallback, callbacks?.UpdateCallbacks?.PreExchangeFilesCallback);

            // Groups the three callback pointers into the struct expected by the V6 create entry
            // point.
            callbacksNative = new CallbacksInitializeParametersV5
            {
                logCallbacks = logCallbacks.Pointer,
                telemetryCallbacks = telemetryCallbacks.Pointer,
                updateCallbacks = updateCallbacks.Pointer
            };

            // Declared outside the try so the finally block can free whichever proxy buffers were
            // allocated before any failure.
            HGlobalStruct<ProxySettingsNative> proxySettings = null;
            Utf8StringConverter proxyUserName = null;
            Utf8StringConverter proxyPassword = null;
            Utf8StringConverter proxyServer = null;
            try
            {
                // Without proxy settings nothing is allocated, and the optional parameters carry
                // IntPtr.Zero for the proxy.
                if (optional.ProxySettings != null)
                {
                    // All three strings must stay alive until the ProxySettingsNative struct built
                    // from their pointers has been passed to the create call.
                    proxyServer = new Utf8StringConverter(optional.ProxySettings.Server);
                    proxyUserName = new Utf8StringConverter(optional.ProxySettings.UserName);
                    proxyPassword = new Utf8StringConverter(optional.ProxySettings.Password);
                    proxySettings = new HGlobalStruct<ProxySettingsNative>(new ProxySettingsNative
                    {
                        password = proxyPassword.Pointer,
                        server = proxyServer.Pointer,
                        userName = proxyUserName.Pointer,
                        port = optional.ProxySettings.Port
                    });
                }

                // The leading Version struct is fixed at 1.0.0.0. On success the out parameter
                // stores the handle straight into the updater field.
                UpdateErrorCodes result = (UpdateErrorCodes) createFunc(new Native.Version
                {
                    major = 1,
                    minor = 0,
                    build = 0,
                    revision = 0
                }, new Native.MandatoryInitializeParameters
                {
                    server = server.Pointer,
                    downloadDirectory = downloadDirectory.Pointer,
                    extractionDirectory = extractionDirectory.Pointer,
                    destinationDirectory = destinationDirectory.Pointer,
                    sourceDirectory = sourceDirectory.Pointer
                }, new Native.OptionalInitializeParameters
                {
                    proxySettings = proxySettings?.Pointer ?? IntPtr.Zero,
                    downloadTimeout = optional.DownloadTimeout,
                    connectTimeout = optional.ConnectTimeout
                }, callbacksNative, out updater);
                // Any non-success code aborts construction with an exception. The finally block
                // and the using declarations still free the proxy and directory buffers.
                if (result != UpdateErrorCodes.Success)
                {
                    throw new UpdateErrorCodeException(result, "Can't create Update instance");
                }
            }
            finally
            {
                // Runs whether creation succeeded or threw; each buffer is null when it was never
                // allocated.
                proxySettings?.Dispose();
                proxyUserName?.Dispose();
                proxyPassword?.Dispose();
                proxyServer?.Dispose();
            }
        }
        /// <summary>
        /// Calls Dispose from the finalizer so the native handle is destroyed even when the caller
        /// never disposes the object.
        /// </summary>
        ~Update()
        {
            Dispose();
        }
        /// <summary>
        /// Calls the V5 entry point. The decision parameters are encoded into one unmanaged array
        /// referenced by a context struct, and the UTF-8 buffers for names and string values are
        /// kept until the call returns.
        /// </summary>
        public UpdateErrorCodes UpdateModule(string moduleName, string currentModuleVersion, string platform, UpdateContext updateContext, out bool needReloadOfModule, UpdateFlags updateFlags = UpdateFlags.None)
        {
            var nativeStrings = new NativeStringList();
            HGlobalStruct<Native.UpdateContext> updateContextPtr = null;
            HGlobalRaii nativeDecisionParams = null;
            try
            {
                // Write the decision param structures
                int decisionParamCount = updateContext.DecisionParams?.Count() ?? 0;
                // One block of count × sizeof(DecisionParam) bytes. With no parameters, or a null
                // collection, the count is 0 and the block has zero size.
                nativeDecisionParams = new HGlobalRaii(Marshal.SizeOf(typeof(Native.DecisionParam)) * decisionParamCount);
                for (int i = 0; i < decisionParamCount; ++i)
                {
                    // ElementAt is used because DecisionParams is an IEnumerable with no indexer.
                    DecisionParamBase decisionParam = updateContext.DecisionParams?.ElementAt(i);
                    // A null entry is skipped. Its slot is not written, but decisionParamsCount
                    // below still includes it.
                    if (decisionParam == null)
                    {
                        continue;
                    }
                    
                    // Added to nativeStrings so the name buffer is freed only in the finally
                    // block, after the native call.
                    var convertedName = new Utf8StringConverter(decisionParam.Name);
                    nativeStrings.List.Add(convertedName);

                    // Each entry has the pointer-sized name at offset 0, the type one pointer
                    // later and the value two pointers later. For example, with pointer size 8 and
                    // struct size S, entry 2 has its name at 2S, its type at 2S+8 and its value at
                    // 2S+16.
                    int offsetName = Marshal.SizeOf(typeof(Native.DecisionParam)) * i;
                    int offsetType = offsetName + Marshal.SizeOf(typeof(IntPtr));
                    int offsetValue = offsetType + Marshal.SizeOf(typeof(IntPtr));

                    Marshal.WriteIntPtr(nativeDecisionParams.Pointer, offsetName, convertedName.Pointer);
                    long value;
                    Native.DecisionParam.Type paramType;
                    switch (decisionParam)
                    {
                        // A boolean is stored as 1 for true and 0 for false in the 64-bit value
                        // slot.
                        case DecisionParam<bool> typedValue:
                            paramType = Native.DecisionParam.Type.Boolean;
                            value = typedValue.Value ? 1 : 0;
                            break;
                        case DecisionParam<long> typedValue:
                            paramType = Native.DecisionParam.Type.Int64;
                            value = typedValue.Value;
                            break;
                        // The cast keeps the bit pattern, so values above long.MaxValue become
                        // negative. For example, ulong.MaxValue is written as -1.
                        case DecisionParam<ulong> typedValue:
                            paramType = Native.DecisionParam.Type.Uint64;
                            value = (long) typedValue.Value;
                            break;
                        // A string is passed by reference: the value slot holds the address of its
                        // UTF-8 buffer. That buffer is tracked in nativeStrings so it outlives the
                        // native call.
                        case DecisionParam<string> typedValue:
                            paramType = Native.DecisionParam.Type.String;
                            var convertedValue = new Utf8StringConverter(typedValue.Value);
                            nativeStrings.List.Add(convertedValue);
                            value = (long) convertedValue.Pointer;
                            break;
                        default:
                            // Any other DecisionParamBase subtype aborts the call; the finally
                            // block still frees what was allocated.
                            throw new ArgumentOutOfRangeException();
                    }

                    // The type is written as a 32-bit integer in its slot, while the name and the
                    // value use pointer and 64-bit writes.
                    Marshal.WriteInt32(nativeDecisionParams.Pointer, offsetType, (int)paramType);
                    // Value
                    Marshal.WriteInt64(nativeDecisionParams.Pointer, offsetValue, value);
                }
                
                updateContextPtr = new HGlobalStruct<Native.UpdateContext>(new Native.UpdateContext
                {
                    version = new Native.Version
                    {
                        major = 1,
                        minor = 0,
                        revision = 0,
                        build = 0
                    },
                    decisionParams = nativeDecisionParams.Pointer,
                    decisionParamsCount = (UIntPtr) decisionParamCount
                });

                // The native result is cast to UpdateErrorCodes, and needReloadOfModule is set
                // directly by the native call.
                return (UpdateErrorCodes) updateModuleV5Func(updater, moduleName, currentModuleVersion, platform, updateContextPtr.Pointer, out needReloadOfModule, (uint) updateFlags);
            }
            finally
            {
                // Freed only after the native call has returned, because the context and the
                // strings are referenced by pointer during that call.
                updateContextPtr?.Dispose();

                nativeDecisionParams.Dispose();
                nativeStrings.Dispose();
            }
        }

        /// <summary>
        /// Wraps the raw parameter sequence in an UpdateContext so it can share
        /// UpdateModuleWithDecision with V3.
        /// </summary>
        [Obsolete("This UpdateModuleV4 function is deprecated use UpdateModule instead")]
        public UpdateErrorCodes UpdateModuleV4(string moduleName, string currentModuleVersion, string platform, IEnumerable<DecisionParamBase> decisionParams, out bool needReloadOfModule, UpdateFlags updateFlags = UpdateFlags.None)
        {
            var updateContext = new UpdateContext
            {
                DecisionParams = decisionParams
            };
            // The native call receives the managed array and its length. A null array gives a
            // length of 0; the flags are passed as uint.
            return UpdateModuleWithDecision(updateContext, out needReloadOfModule, (Native.DecisionParam[] nativeDecisionParams, out bool needReloadOfModuleTmp) => (UpdateErrorCodes) updateModuleV4Func(updater, moduleName, currentModuleVersion, platform, nativeDecisionParams, (UIntPtr) (nativeDecisionParams?.Length ?? 0), out needReloadOfModuleTmp, (uint) updateFlags));
        }

        /// <summary>
        /// Same as V4, but the V3 entry point takes no update flags.
        /// </summary>
        [Obsolete("This UpdateModuleV3 function is deprecated use UpdateModule instead")]
        protected UpdateErrorCodes UpdateModuleV3(string moduleName, string currentModuleVersion, string platform, IEnumerable<DecisionParamBase> decisionParams, out bool needReloadOfModule)
        {
            var updateContext = new UpdateContext
            {
                DecisionParams = decisionParams
            };
            // The out result of the native call is relayed through the lambda's own out parameter
            // into needReloadOfModule.
            return UpdateModuleWithDecision(updateContext, out needReloadOfModule, (Native.DecisionParam[] nativeDecisionParams, out bool needReloadOfModuleTmp) => (UpdateErrorCodes) updateModuleV3Func(updater, moduleName, currentModuleVersion, platform, nativeDecisionParams, (UIntPtr) (nativeDecisionParams?.Length ?? 0), out needReloadOfModuleTmp));
        }

        /// <summary>
        /// Forwards only the module name and platform; no version or decision parameters are sent.
        /// </summary>
        [Obsolete("This UpdateModule function is deprecated use UpdateModule instead")]
        protected UpdateErrorCodes UpdateModuleV2(string moduleName, string platform, out bool needReloadOfModule)
        {
            return (UpdateErrorCodes) updateModuleV2Func(updater, moduleName, platform, out needReloadOfModule);
        }

        /// <summary>
        /// Reads the list of files changed by the last update. The native side returns an array of
        /// UTF-8 pointers, a count and a deleter, which is invoked once the strings have been
        /// copied.
        /// </summary>
        public UpdateErrorCodes UpdateGetLastUpdatedFiles(out IEnumerable<string> updatedFilesList)
        {
            UpdateErrorCodes result =
                (UpdateErrorCodes) getLastUpdatedFilesFunc(updater, out var lastUpdatedFiles, out UIntPtr lastUpdatedFilesCount, out UpdateFunctionLoader.UpdateStringListDeleterDelegate deleterFunc);

            // On failure the list is null and the deleter is not called.
            if (result != UpdateErrorCodes.Success)
            {
                updatedFilesList = null;
                return result;
            }

            try
            {
                // A zero count gives an empty list instead of copying from the returned pointer.
                if (lastUpdatedFilesCount == UIntPtr.Zero) //empty list
                {
                    updatedFilesList = new List<string>();
                    return result;
                }

                // Marshal.Copy needs an int argument, it cannot marshal IntPtr or UIntPtr, so we convert it here
                IntPtr[] filenames = new IntPtr[(uint) lastUpdatedFilesCount];
                // Copies the count pointer values out of the native array; each is then decoded
                // separately.
                Marshal.Copy(lastUpdatedFiles, filenames, 0, (int) lastUpdatedFilesCount);

                var local = new List<string>();
                for (int i = 0; i < (int) lastUpdatedFilesCount; i++)
                {
                    // Each decoded string is a managed copy, so the list stays usable after the
                    // deleter frees the native array.
                    local.Add(Utf8StringConverter.FromUtf8IntPtr(filenames[i]));
                }

                updatedFilesList = local;
            }
            finally
            {
                // Runs even when decoding throws, and is skipped when the library returned no
                // deleter.
                deleterFunc?.Invoke(out lastUpdatedFiles, lastUpdatedFilesCount);
            }

            return result;
        }

        /// <summary>
        /// Queries the library's own version. It uses no updater handle, so it does not depend on
        /// the handle created by the constructor.
        /// </summary>
        public UpdateErrorCodes GetUpdateVersion(out System.Version version)
        {
            UpdateErrorCodes result = (UpdateErrorCodes) getUpdateVersionFunc(out Version nativeVersion);
            // The native fields map in the order major, minor, build, revision. On failure the
            // version is 0.0.0.0.
            version = result == UpdateErrorCodes.Success
                ? new System.Version(nativeVersion.major, nativeVersion.minor, nativeVersion.build, nativeVersion.revision)
                : new System.Version(0, 0, 0, 0);
            return result;
        }
        
        /// <summary>
        /// Destroys the native instance first, then frees the callback memory it referenced, and
        /// releases the loader last because destroyFunc comes from it.
        /// </summary>
        public void Dispose()
        {
            if (updater != IntPtr.Zero)
            {
                // The zero check and the reset mean repeated calls, including the one from the
                // finalizer, destroy the handle once.
                destroyFunc(out updater);
                updater = IntPtr.Zero;
            }
            
            // Callback structs are freed only after the handle is destroyed, so the library no
            // longer holds their pointers.
            callbackCreator?.Dispose();
            callbackCreator = null;
            telemetryCallbacks?.Dispose();
            logCallbacks?.Dispose();
            updateCallbacks?.Dispose();
            preExchangeFilesCallback?.Dispose();
            filesWhichWillBeUpdatedCallback?.Dispose();
            
            // A null loader means an earlier Dispose already released it.
            if (loader == null)
            {
                return;
            }
            loader.Dispose();
            loader = null;
        }

        /// <summary>
        /// Builds native callback structs for whichever managed callbacks were supplied, then the
        /// UpdateCallbacks struct holding their pointers. An absent callback leaves IntPtr.Zero in
        /// its slot.
        /// </summary>
        private void GetUpdateCallbacks(Action<string, string, string, string, string, string, List<FileUpdateInformation>, List<FileUpdateInformation>> filesWhichWillBeUpdatedCallbackFunc, Func<string, string, string, string, string, string, string, List<FileUpdateInformation>, List<FileUpdateInformation>, string, string, string, string, UpdateControl> preExchangeFilesCallbackFunc)
        {
            if (filesWhichWillBeUpdatedCallbackFunc != null)
            {
                var filesWhichWillBeUpdatedCallbackNative = new FilesWhichWillBeUpdatedCallback
                {
                    clientData = IntPtr.Zero,
                    callback = null
                };
                // The adapter ignores clientData. It decodes each UTF-8 argument into a string and
                // each pointer/count pair into a FileUpdateInformation list before calling the
                // managed delegate.
                filesWhichWillBeUpdatedCallbackNative.callback = (IntPtr clientData, IntPtr moduleName, IntPtr currentModuleVersion, IntPtr platform, IntPtr updateVersion, IntPtr sourceDirectory, IntPtr destinationDirectory, IntPtr filesWhichWillBeUpdated, UIntPtr filesWhichWillBeUpdatedCount, IntPtr filesWhichAreUpToDate, UIntPtr filesWhichAreUpToDateCount) =>
                {
                    filesWhichWillBeUpdatedCallbackFunc(Utf8StringConverter.FromUtf8IntPtr(moduleName), Utf8StringConverter.FromUtf8IntPtr(currentModuleVersion),
                        Utf8StringConverter.FromUtf8IntPtr(platform), Utf8StringConverter.FromUtf8IntPtr(updateVersion), Utf8StringConverter.FromUtf8IntPtr(sourceDirectory),
                        Utf8StringConverter.FromUtf8IntPtr(destinationDirectory), ConvertToFileUpdateInformation(filesWhichWillBeUpdated, filesWhichWillBeUpdatedCount), ConvertToFileUpdateInformation(filesWhichAreUpToDate, filesWhichAreUpToDateCount));
                };
                // Any earlier wrapper is disposed before being replaced, so reassigning does not
                // leave its memory behind.
                filesWhichWillBeUpdatedCallback?.Dispose();
                filesWhichWillBeUpdatedCallback = new HGlobalStruct<FilesWhichWillBeUpdatedCallback>(filesWhichWillBeUpdatedCallbackNative);
            }
            else
            {
                // No managed callback: the field stays or becomes disposed, and the pointer read
                // below relies on a null field to produce IntPtr.Zero.
                filesWhichWillBeUpdatedCallback?.Dispose();
            }

            if (preExchangeFilesCallbackFunc != null)
            {
                var preExchangeFilesCallbackNative = new PreExchangeFilesCallback
                {
                    clientData = IntPtr.Zero,
                    callback = null
                };
                // Like the adapter above, but it also passes the extraction directory and the four
                // signature and blacklist strings. It returns the managed UpdateControl to the
                // library.
                preExchangeFilesCallbackNative.callback = (IntPtr clientData, IntPtr moduleName, IntPtr currentModuleVersion, IntPtr platform, IntPtr updateVersion, IntPtr sourceDirectory, IntPtr extractionDirectory, IntPtr destinationDirectory, IntPtr filesWhichWillBeUpdated, UIntPtr filesWhichWillBeUpdatedCount, IntPtr filesWhichAreUpToDate, UIntPtr filesWhichAreUpToDateCount, IntPtr signatureFile, IntPtr blackListFile, IntPtr blackListKey, IntPtr signatureFileKey) =>
                {
                    return preExchangeFilesCallbackFunc(Utf8StringConverter.FromUtf8IntPtr(moduleName), Utf8StringConverter.FromUtf8IntPtr(currentModuleVersion),
                        Utf8StringConverter.FromUtf8IntPtr(platform), Utf8StringConverter.FromUtf8IntPtr(updateVersion), Utf8StringConverter.FromUtf8IntPtr(sourceDirectory),
                        Utf8StringConverter.FromUtf8IntPtr(extractionDirectory),Utf8StringConverter.FromUtf8IntPtr(destinationDirectory), 
                        ConvertToFileUpdateInformation(filesWhichWillBeUpdated, filesWhichWillBeUpdatedCount), ConvertToFileUpdateInformation(filesWhichAreUpToDate, filesWhichAreUpToDateCount),  Utf8StringConverter.FromUtf8IntPtr(signatureFile),
                        Utf8StringConverter.FromUtf8IntPtr(blackListFile), Utf8StringConverter.FromUtf8IntPtr(blackListKey), Utf8StringConverter.FromUtf8IntPtr(signatureFileKey));
                };
                preExchangeFilesCallback?.Dispose();
                preExchangeFilesCallback = new HGlobalStruct<PreExchangeFilesCallback>(preExchangeFilesCallbackNative);
            }
            else
            {
                preExchangeFilesCallback?.Dispose();
            }

            // Rebuilt last, because it copies the pointers of the two wrappers assigned above.
            updateCallbacks?.Dispose();
            updateCallbacks = new HGlobalStruct<UpdateCallbacks>(new UpdateCallbacks
            {
                filesWhichWillBeUpdatedCallback = filesWhichWillBeUpdatedCallback?.Pointer ?? IntPtr.Zero,
                preExchangeFilesCallback = preExchangeFilesCallback?.Pointer ?? IntPtr.Zero
            });
        }

        /// <summary>
        /// Shared by the obsolete V4 and V3 paths. It converts the parameters, runs the supplied
        /// native call, and frees every converted string only after that call returns.
        /// </summary>
        private static UpdateErrorCodes UpdateModuleWithDecision(UpdateContext updateContext, out bool needReloadOfModule, UpdateModuleDelegate updateModule)
        {
            var nativeStrings = new NativeStringList();
            try
            {
                // A null parameter sequence gives a null array, which the V4 and V3 lambdas pass
                // as length 0.
                var nativeDecisionParams = GetNativeDecisionParams(updateContext.DecisionParams, ref nativeStrings)?.ToArray();

                return updateModule(nativeDecisionParams, out needReloadOfModule);
            }
            finally
            {
                nativeStrings.Dispose();
            }
        }

        
        /// <summary>
        /// Encodes each parameter as a Native.DecisionParam, using the same value rules as
        /// UpdateModule. The UTF-8 buffers are added to the caller's nativeStrings so the caller
        /// decides when they are freed.
        /// </summary>
        private static IEnumerable<Native.DecisionParam> GetNativeDecisionParams(IEnumerable<DecisionParamBase> decisionParams, ref NativeStringList nativeStrings)
        {
            if (decisionParams == null)
            {
                return null;
            }
            var managedNativeDecisionParams = new List<Native.DecisionParam>();

            foreach (var decisionParam in decisionParams)
            {
                // The name buffer must survive until the native call, so ownership passes to
                // nativeStrings.
                var convertedName = new Utf8StringConverter(decisionParam.Name);
                nativeStrings.List.Add(convertedName);
                var newItem = new Native.DecisionParam {name = convertedName.Pointer};
                switch (decisionParam)
                {
                    case DecisionParam<bool> typedValue:
                        newItem.type = Native.DecisionParam.Type.Boolean;
                        newItem.value = typedValue.Value ? 1 : 0;
                        break;
                    case DecisionParam<long> typedValue:
                        newItem.type = Native.DecisionParam.Type.Int64;
                        newItem.value = typedValue.Value;
                        break;
                    case DecisionParam<ulong> typedValue:
                        newItem.type = Native.DecisionParam.Type.Uint64;
                        // Unsigned values keep their bit pattern in the signed slot, the same as
                        // in UpdateModule.
                        newItem.value = (long)typedValue.Value;
                        break;
                    case DecisionParam<string> typedValue:
                        newItem.type = Native.DecisionParam.Type.String;
                        var convertedValue = new Utf8StringConverter(typedValue.Value);
                        nativeStrings.List.Add(convertedValue);
                        newItem.value = (long) convertedValue.Pointer;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
                managedNativeDecisionParams.Add(newItem);
            }

            return managedNativeDecisionParams;
        }

        /// <summary>
        /// Decodes a native array of four pointer-sized slots per file: name, local hash, server
        /// hash and an existence flag. For example, 2 files give 8 slots; slots 0 to 3 make the
        /// first record and slots 4 to 7 the second.
        /// </summary>
        internal static List<FileUpdateInformation> ConvertToFileUpdateInformation(IntPtr listPointer, UIntPtr size)
        {
            var numFiles = size.ToUInt32();
            if (numFiles == 0)
            {
                return new List<FileUpdateInformation>();
            }
            
            //Allocate an array to be able to marshal the data
            var slots = new IntPtr[numFiles * 4];

            // The slot count is numFiles × 4, computed as uint and then cast to int for
            // Marshal.Copy.
            Marshal.Copy(listPointer, slots, 0, (int)(numFiles * 4));

            List<FileUpdateInformation> converted = new List<FileUpdateInformation>();

            int j = 0;
            FileUpdateInformation fileUpdateInformation = new FileUpdateInformation();
            foreach (IntPtr slot in slots)
            {
                // j % 4 selects the field. Slot 0 starts a new record, and it is added to the list
                // only when its flag slot has been read.
                switch (j % 4)
                {
                    case 0:
                        fileUpdateInformation = new FileUpdateInformation() {FileName = Utf8StringConverter.FromUtf8IntPtr(slot)};
                        break;
                    case 1:
                        fileUpdateInformation.LocalHash = Utf8StringConverter.FromUtf8IntPtr(slot);
                        break;
                    case 2:
                        fileUpdateInformation.ServerHash = Utf8StringConverter.FromUtf8IntPtr(slot);
                        break;
                    case 3:
                        // The flag slot is read as an integer, and any nonzero value means the
                        // file exists.
                        fileUpdateInformation.FileExist = slot.ToInt32() != 0;
                        converted.Add(fileUpdateInformation);
                        break;
                }

                j++;
            }

            return converted;
        }

        /// <summary>
        /// Lets the V4 and V3 wrappers supply different native calls to UpdateModuleWithDecision
        /// while sharing its marshaling and cleanup.
        /// </summary>
        private delegate UpdateErrorCodes UpdateModuleDelegate(Native.DecisionParam[] decisionParams, out bool needReloadOfModule);
    }
}
