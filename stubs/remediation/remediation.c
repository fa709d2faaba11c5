/*
 * Stand-in for remediation.dll, the remediation engine, on machines that lack it. It is no engine:
 * it reads remediation.rdf beside the licence file for the definitions' version and the remediable
 * malware names, validates no licence and grants none. Every remediation is therefore refused with
 * LicenseInvalid after it is logged, sent as an event and reported through telemetry; no file is
 * touched. It leaves out all remediation itself and never calls the quarantine, exclusion list, ACL,
 * hosts file, x64 handler or driver callbacks, whose tables it only keeps.
 */
#include <string.h>
#include "../sdk.h"

enum
{
    RemediationNoError = 0,
    RdfNotFoundError = 2,
    CorruptedRdfFileError = 3,
    LicenseInvalid = 7,
    EmptyMalwareNameError = 12,
    IncompatibleInterfaceVersion = 20,
    MandatoryParametersAreNotAllSet = 21
};
enum { LicenseStatusInvalid = 5 };

static const SdkVersion StandInVersion = { 1, 0, 0, 0 };
static const char *const Module = "Remediation";

typedef struct { const char *licenseFilePath; } MandatoryInitializeParameters;

typedef struct
{
    bool enableEnhancedGenericRoutines;
    const ProxySettingsNative *proxySettings;
} OptionalInitializeParameters;

typedef struct
{
    void *exclusionListCallbacks;
    void *hostFileProtectionCallbacks;
    void *nonPersistentAccessControlListCallbacks;
    const LogCallbacks *logCallbacks;
    const EventTrackerCallbacks *eventTrackerCallbacks;
    void *x64BitHandlerCallbacks;
    void *quarantineCallbacks;
    void *protectionDriverRemediationCallbacks;
    const TelemetryCallbacks *telemetryCallbacks;
} CallbacksInitializeParameters;

typedef struct
{
    const char *quarantineGroupId;
    const char *engineVersion;
    const char *vdfVersion;
    const AdditionalTelemetryInformationPropertyNative *additionalTelemetryInformationProperties;
    size_t additionalTelemetryInformationPropertiesSize;
} GenericInformation;

typedef struct
{
    const char *malwareName;
    void *infectedFileHandle;
    const char *quarantineGroupId;
    const char *engineVersion;
    const char *vdfVersion;
    bool quarantineInfectedFileBeforeDeletion;
    bool deleteInfectedFile;
    bool performSystemCleanup;
    const AdditionalTelemetryInformationPropertyNative *additionalTelemetryInformationProperties;
    size_t additionalTelemetryInformationPropertiesSize;
} MalwareInformation;

typedef struct
{
    uint32_t result;
    bool isRebootNeeded;
    bool isRescueMediumNeeded;
    bool changedConfiguration;
    bool wasInMalwareTable;
    bool isRestartOfRemediationAfterRebootNeeded;
} RemediationResult;

typedef struct
{
    CallbacksInitializeParameters callbacks;
    SdkVersion rdfVersion;
    char **malwareNames;
    size_t malwareNameCount;
} Remediation;

typedef void (*StringDeleter)(char **string);
typedef void (*StringListDeleter)(char ***list, size_t count);

/* First line: major.minor.revision.build; every further non-empty line: a malware name. */
static uint32_t read_definitions(Remediation *remediation, const char *licenseFilePath)
{
    const char *slash = strrchr(licenseFilePath, '/');
    int folderLength = slash ? (int)(slash - licenseFilePath) : 1;
    char path[4096], *line = NULL;
    size_t capacity = 0;
    ssize_t length;
    int end = 0;

    snprintf(path, sizeof path, "%.*s/remediation.rdf", folderLength, slash ? licenseFilePath : ".");
    FILE *file = fopen(path, "r");
    if (!file)
        return RdfNotFoundError;
    SdkVersion *version = &remediation->rdfVersion;
    if (getline(&line, &capacity, file) < 0 ||
        sscanf(line, "%d.%d.%d.%d%n", &version->major, &version->minor, &version->build, &version->revision, &end) != 4 ||
        strspn(line + end, "\r\n") != strlen(line + end))
    {
        free(line);
        fclose(file);
        return CorruptedRdfFileError;
    }
    while ((length = getline(&line, &capacity, file)) >= 0)
    {
        line[strcspn(line, "\r\n")] = '\0';
        if (!*line)
            continue;
        remediation->malwareNames = realloc(remediation->malwareNames, (remediation->malwareNameCount + 1) * sizeof(char *));
        remediation->malwareNames[remediation->malwareNameCount++] = strdup(line);
    }
    free(line);
    fclose(file);
    return RemediationNoError;
}

uint32_t RemediationCreateV4(SdkVersion interfaceVersion, MandatoryInitializeParameters mandatory,
                             OptionalInitializeParameters optional, CallbacksInitializeParameters callbacks,
                             Remediation **instance)
{
    const LogCallbacks *log = callbacks.logCallbacks;
    const ProxySettingsNative *proxy = optional.proxySettings;
    char proxyText[1024] = "none";
    uint32_t result;

    *instance = NULL;
    if (interfaceVersion.major != 5)
        result = IncompatibleInterfaceVersion;
    else if (!mandatory.licenseFilePath || !*mandatory.licenseFilePath)
        result = MandatoryParametersAreNotAllSet;
    else
    {
        FILE *licence = fopen(mandatory.licenseFilePath, "r");
        if (!licence)
            result = LicenseInvalid;
        else
        {
            fclose(licence);
            Remediation *remediation = calloc(1, sizeof *remediation);
            result = read_definitions(remediation, mandatory.licenseFilePath);
            if (result == RemediationNoError)
            {
                remediation->callbacks = callbacks;
                *instance = remediation;
            }
            else
            {
                sdk_free_strings(remediation->malwareNames, remediation->malwareNameCount);
                free(remediation);
            }
        }
    }
    if (result != RemediationNoError)
    {
        sdk_log(log, Module, SeverityError, "Can't create remediation with licence %s: error %u",
                TEXT(mandatory.licenseFilePath), result);
        return result;
    }
    if (proxy)
        snprintf(proxyText, sizeof proxyText, "%s:%u user %s", TEXT(proxy->server), proxy->port, TEXT(proxy->userName));
    sdk_log(log, Module, SeverityInformation,
            "Created remediation with licence %s, enhanced generic routines %s, proxy %s",
            mandatory.licenseFilePath, optional.enableEnhancedGenericRoutines ? "on" : "off", proxyText);
    return RemediationNoError;
}

void RemediationDestroyV2(Remediation **instance)
{
    if (!*instance)
        return;
    sdk_free_strings((*instance)->malwareNames, (*instance)->malwareNameCount);
    free(*instance);
    *instance = NULL;
}

int32_t RemediationGetRemediationVersion(Remediation *remediation, SdkVersion *version)
{
    *version = StandInVersion;
    return true;
}

int32_t RemediationGetRdfVersion(Remediation *remediation, SdkVersion *version)
{
    *version = remediation->rdfVersion;
    return true;
}

uint32_t RemediationGetLicenseState(Remediation *remediation)
{
    return LicenseStatusInvalid;
}

static void delete_string(char **string)
{
    free(*string);
    *string = NULL;
}

/* No licence, no date. */
char *RemediationGetLicenseExpirationDateV2(Remediation *remediation, StringDeleter *deleter)
{
    *deleter = delete_string;
    return NULL;
}

char **RemediationGetRemediableMalwareNamesV2(Remediation *remediation, size_t *count, StringListDeleter *deleter)
{
    char **names = malloc((remediation->malwareNameCount + 1) * sizeof(char *));

    for (size_t i = 0; i < remediation->malwareNameCount; i++)
        names[i] = strdup(remediation->malwareNames[i]);
    *count = remediation->malwareNameCount;
    *deleter = sdk_delete_string_list;
    return names;
}

static void append_properties(char *text, size_t size, const AdditionalTelemetryInformationPropertyNative *properties,
                              size_t count)
{
    for (size_t i = 0; i < count; i++)
    {
        size_t used = strlen(text);
        snprintf(text + used, size - used, ", %s=%s", TEXT(properties[i].name), TEXT(properties[i].value));
    }
}

/* Every request ends here: sent as an event, then refused for want of a licence. */
static bool refuse(Remediation *remediation, const char *eventName, const char *malwareName,
                   const AdditionalTelemetryInformationPropertyNative *properties, size_t count,
                   RemediationResult *result)
{
    const EventTrackerCallbacks *events = remediation->callbacks.eventTrackerCallbacks;
    char text[1024];

    if (events && events->sendEvent.callback)
        events->sendEvent.callback(events->sendEvent.clientData, eventName,
                                   properties ? (const char *const *)properties : NoProperties, count);
    if (malwareName && !*malwareName)
    {
        result->result = EmptyMalwareNameError;
        sdk_log(remediation->callbacks.logCallbacks, Module, SeverityError, "%s: the malware name is empty", eventName);
        return false;
    }
    result->result = LicenseInvalid;
    if (malwareName)
        snprintf(text, sizeof text, "Can't remediate malware %s: no valid licence", malwareName);
    else
        snprintf(text, sizeof text, "Can't remediate generically: no valid licence");
    sdk_log(remediation->callbacks.logCallbacks, Module, SeverityError, "%s", text);
    sdk_report_error(remediation->callbacks.telemetryCallbacks, SdkNameIdRemediation, StandInVersion, text,
                     (const char *const *)properties, count);
    return false;
}

int32_t RemediationRemediateMalwareV6(Remediation *remediation, const MalwareInformation *information,
                                      RemediationResult *result)
{
    char text[4096];

    memset(result, 0, sizeof *result);
    snprintf(text, sizeof text,
             "RemediateMalware: malware %s, quarantine group %s, engine %s, VDF %s, file handle %s, "
             "quarantine before deletion %s, delete infected file %s, perform system cleanup %s",
             TEXT(information->malwareName), TEXT(information->quarantineGroupId), TEXT(information->engineVersion),
             TEXT(information->vdfVersion), information->infectedFileHandle ? "yes" : "no",
             information->quarantineInfectedFileBeforeDeletion ? "true" : "false",
             information->deleteInfectedFile ? "true" : "false", information->performSystemCleanup ? "true" : "false");
    append_properties(text, sizeof text, information->additionalTelemetryInformationProperties,
                      information->additionalTelemetryInformationPropertiesSize);
    sdk_log(remediation->callbacks.logCallbacks, Module, SeverityInformation, "%s", text);
    for (size_t i = 0; information->malwareName && i < remediation->malwareNameCount; i++)
        if (strcmp(remediation->malwareNames[i], information->malwareName) == 0)
            result->wasInMalwareTable = true;
    return refuse(remediation, "RemediateMalware", TEXT(information->malwareName),
                  information->additionalTelemetryInformationProperties,
                  information->additionalTelemetryInformationPropertiesSize, result);
}

int32_t RemediationRemediateGenericV3(Remediation *remediation, const GenericInformation *information,
                                      RemediationResult *result)
{
    char text[4096];

    memset(result, 0, sizeof *result);
    snprintf(text, sizeof text, "RemediateGeneric: quarantine group %s, engine %s, VDF %s",
             TEXT(information->quarantineGroupId), TEXT(information->engineVersion), TEXT(information->vdfVersion));
    append_properties(text, sizeof text, information->additionalTelemetryInformationProperties,
                      information->additionalTelemetryInformationPropertiesSize);
    sdk_log(remediation->callbacks.logCallbacks, Module, SeverityInformation, "%s", text);
    return refuse(remediation, "RemediateGeneric", NULL, information->additionalTelemetryInformationProperties,
                  information->additionalTelemetryInformationPropertiesSize, result);
}
