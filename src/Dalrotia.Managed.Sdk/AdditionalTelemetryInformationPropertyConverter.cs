using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Dalrotia.Managed.Sdk.Types;

namespace Dalrotia.Managed.Sdk {
    /// <summary>
    /// Provides functions for passing AdditionalTelemetryInformationProperties to and from native environments
    /// </summary>
    public static class AdditionalTelemetryInformationPropertyConverter {
        /// <summary>
        /// Converts AdditionalTelemetryInformationProperty objects to native AdditionalTelemetryInformationPropertyNative structs and stores them
        /// in HGlobal memory. It also adds the UTF8 converter objects to the nativeStrings list.
        /// </summary>
        /// <param name="additionalTelemetryInformation">The AdditionalTelemetryInformationProperty objects</param>
        /// <param name="nativeStrings">A list of UTF8 converter objects</param>
        /// <returns>A pointer to the beginning of the native structs in HGlobal memory</returns>
        public static HGlobalRaii GetNativeAdditionalTelemetryInformationProperties(
            IEnumerable<AdditionalTelemetryInformationProperty> additionalTelemetryInformation,
            ref NativeStringList nativeStrings) {
            // An array input is used as is; any other sequence is enumerated once here so the
            // length and the loop see the same items.
            AdditionalTelemetryInformationProperty[] properties =
                additionalTelemetryInformation as AdditionalTelemetryInformationProperty[]
                ?? additionalTelemetryInformation.ToArray();

            // One block sized for every slot, including null ones; a length of zero asks for a
            // zero-byte block.
            HGlobalRaii propertiesPointer = new HGlobalRaii(Marshal.SizeOf(typeof(AdditionalTelemetryInformationPropertyNative)) * properties.Length);

            for (int i = 0; i < properties.Length; ++i) {
                AdditionalTelemetryInformationProperty property = properties[i];
                // A null entry is skipped, so its slot keeps whatever the block held and is not
                // written here.
                if (property == null) {
                    continue;
                }

                Utf8StringConverter nativeName = new Utf8StringConverter(property.Name);
                // The converters go into nativeStrings so the caller keeps the UTF-8 buffers alive
                // while the native side reads these pointers.
                nativeStrings.List.Add(nativeName);
                int nameOffset = Marshal.SizeOf(typeof(AdditionalTelemetryInformationPropertyNative)) * i;
                // The value pointer follows the name pointer, so each struct is laid out as two
                // pointers, name then value.
                int valueOffset = nameOffset + Marshal.SizeOf(typeof(IntPtr));
                Marshal.WriteIntPtr(propertiesPointer.Pointer, nameOffset, nativeName.Pointer);

                Utf8StringConverter nativeValue = new Utf8StringConverter(property.Value);
                nativeStrings.List.Add(nativeValue);
                Marshal.WriteIntPtr(propertiesPointer.Pointer, valueOffset, nativeValue.Pointer);
            }

            return propertiesPointer;
        }

        /// <summary>
        /// Converts native AdditionalTelemetryInformationPropertyNative structs to AdditionalTelemetryInformationProperty objects
        /// </summary>
        /// <param name="properties">A pointer to the beginning of the array of structs</param>
        /// <param name="size">The number of structures in the array</param>
        /// <returns>An enumeration of AdditionalTelemetryInformationProperty objects</returns>
        public static IEnumerable<AdditionalTelemetryInformationProperty>
            GetManagedAdditionalTelemetryInformationProperties(IntPtr properties, UIntPtr size) {
            List<AdditionalTelemetryInformationProperty> retVal =
                new List<AdditionalTelemetryInformationProperty>();
            // The count is truncated to uint, so native counts above the uint range are not fully
            // read.
            for (int i = 0; i < (uint)size; ++i) {
                int offset = Marshal.SizeOf(typeof(AdditionalTelemetryInformationPropertyNative)) * i;
                // Each struct yields a new object whose strings are copied into managed memory.
                retVal.Add(new AdditionalTelemetryInformationProperty {
                    Name = Utf8StringConverter.FromUtf8IntPtr(Marshal.ReadIntPtr(properties, offset)),
                    Value = Utf8StringConverter.FromUtf8IntPtr(Marshal.ReadIntPtr(properties, offset + Marshal.SizeOf(typeof(IntPtr))))
                });
            }

            return retVal;
        }
    }
}
