/*
 * Stand-in header, not part of any engine: the Sdk's native structs (Dalrotia.Managed.Sdk's
 * Callbacks.Native and Types) as the remediation and update stand-ins receive them, and their
 * log, telemetry and string list helpers. Only the tables those stand-ins call are spelled out.
 */
#ifndef STUBS_SDK_H
#define STUBS_SDK_H

#include <stdarg.h>
#include <stdbool.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define TEXT(s) ((s) ? (s) : "")

enum { SeverityDebug, SeverityInformation, SeverityWarning, SeverityError };
enum { SdkNameIdRemediation = 4, SdkNameIdUpdate = 8 };

typedef struct { int32_t major, minor, revision, build; } SdkVersion;

typedef struct
{
    const char *server;
    uint32_t port;
    const char *userName;
    const char *password;
} ProxySettingsNative;

typedef struct { const char *name; const char *value; } AdditionalTelemetryInformationPropertyNative;

typedef void (*LogMessageCallback)(void *clientData, uint32_t severity, const char *module,
                                   const char *category, const char *message);
typedef int32_t (*ShouldMessageBeLoggedCallback)(void *clientData, uint32_t severity, const char *module,
                                                 const char *category);
typedef struct
{
    struct { void *clientData; LogMessageCallback callback; } logMessage;
    struct { void *clientData; ShouldMessageBeLoggedCallback callback; } shouldMessageBeLogged;
} LogCallbacks;

typedef void (*SendEventCallback)(void *clientData, const char *eventName, const char *const *properties,
                                  size_t propertyCount);
typedef struct
{
    struct { void *clientData; SendEventCallback callback; } sendEvent;
} EventTrackerCallbacks;

typedef void (*ReportError)(void *clientData, uint32_t sdkNameId, SdkVersion sdkVersion, const char *errorText,
                            const char *const *telemetryExtraData, size_t telemetryExtraDataCount);
typedef struct { void *clientData; ReportError callback; } ReportErrorCallback;
typedef struct
{
    const ReportErrorCallback *reportErrorCallback;
    const ReportErrorCallback *reportErrorNoLogsCallback;
} TelemetryCallbacks;

/* Category "Engine"; sent only where the host's filter is missing or agrees. */
static inline void sdk_log(const LogCallbacks *log, const char *module, uint32_t severity, const char *format, ...)
{
    char message[4096];
    va_list arguments;

    if (!log || !log->logMessage.callback)
        return;
    if (log->shouldMessageBeLogged.callback &&
        !log->shouldMessageBeLogged.callback(log->shouldMessageBeLogged.clientData, severity, module, "Engine"))
        return;
    va_start(arguments, format);
    vsnprintf(message, sizeof message, format, arguments);
    va_end(arguments);
    log->logMessage.callback(log->logMessage.clientData, severity, module, "Engine", message);
}

/* Handed on where a request has no properties: the host reads its array even when it is empty. */
static const char *const NoProperties[1];

/* properties: count key/value pairs laid out key, value, key, value. */
static inline void sdk_report_error(const TelemetryCallbacks *telemetry, uint32_t sdkNameId, SdkVersion version,
                                    const char *text, const char *const *properties, size_t count)
{
    if (telemetry && telemetry->reportErrorCallback && telemetry->reportErrorCallback->callback)
        telemetry->reportErrorCallback->callback(telemetry->reportErrorCallback->clientData, sdkNameId, version,
                                                 text, properties ? properties : NoProperties, count);
}

static inline void sdk_free_strings(char **strings, size_t count)
{
    for (size_t i = 0; strings && i < count; i++)
        free(strings[i]);
    free(strings);
}

/* The deleter that both stand-ins hand back with a list of strings. */
static inline void sdk_delete_string_list(char ***list, size_t count)
{
    sdk_free_strings(*list, count);
    *list = NULL;
}

#endif
