/*
 * Stand-in for update.dll, the updater, on machines that lack it. Its server is a folder on this
 * machine: a module's files for a platform lie in <server>/<module>/<platform>/, its offered version
 * in <server>/<module>/version. Files whose 64-bit FNV-1a hash differs from the copy in the source
 * folder are copied through the download and extraction folders into the destination folder. It
 * leaves out the network, the proxy and the timeouts (logged only), archives, and all signature and
 * blacklist checks: the pre-exchange callback gets null for those files and keys.
 */
#include <dirent.h>
#include <errno.h>
#include <string.h>
#include <sys/stat.h>
#include "../sdk.h"

enum
{
    Success = 0,
    InternalError = 1,
    IncompatibleInterfaceVersion = 2,
    MandatoryParametersAreNotAllSet = 3,
    ServerNotReachable = 4,
    ModuleNotFound = 5,
    AbortedByCallback = 6
};
enum { DecisionBoolean, DecisionInt64, DecisionUint64, DecisionString };
enum { UpdateControlContinue, UpdateControlAbort };

static const SdkVersion StandInVersion = { .major = 1, .minor = 0, .build = 2, .revision = 5 };
static const char *const Module = "Update";

typedef struct { uint32_t major, minor, revision, build; } InterfaceVersion;

typedef struct
{
    const char *server;
    const char *downloadDirectory;
    const char *extractionDirectory;
    const char *destinationDirectory;
    const char *sourceDirectory;
} MandatoryInitializeParameters;

typedef struct
{
    const ProxySettingsNative *proxySettings;
    uint32_t downloadTimeout;
    uint32_t connectTimeout;
} OptionalInitializeParameters;

/* Four pointer-wide slots a file, as Update.ConvertToFileUpdateInformation reads them. */
typedef struct
{
    char *name;
    char *localHash;
    char *serverHash;
    uintptr_t exists;
} FileEntry;

typedef void (*FilesWhichWillBeUpdatedFunc)(void *clientData, const char *moduleName, const char *currentModuleVersion,
                                            const char *platform, const char *updateVersion,
                                            const char *sourceDirectory, const char *destinationDirectory,
                                            const FileEntry *filesWhichWillBeUpdated, size_t filesWhichWillBeUpdatedCount,
                                            const FileEntry *filesWhichAreUpToDate, size_t filesWhichAreUpToDateCount);
typedef int32_t (*PreExchangeFilesFunc)(void *clientData, const char *moduleName, const char *currentModuleVersion,
                                        const char *platform, const char *updateVersion, const char *sourceDirectory,
                                        const char *extractionDirectory, const char *destinationDirectory,
                                        const FileEntry *filesWhichWillBeUpdated, size_t filesWhichWillBeUpdatedCount,
                                        const FileEntry *filesWhichAreUpToDate, size_t filesWhichAreUpToDateCount,
                                        const char *signatureFile, const char *blackListFile, const char *blackListKey,
                                        const char *signatureFileKey);

typedef struct
{
    const struct { void *clientData; FilesWhichWillBeUpdatedFunc callback; } *filesWhichWillBeUpdatedCallback;
    const struct { void *clientData; PreExchangeFilesFunc callback; } *preExchangeFilesCallback;
} UpdateCallbacks;

typedef struct
{
    const LogCallbacks *logCallbacks;
    const TelemetryCallbacks *telemetryCallbacks;
    const UpdateCallbacks *updateCallbacks;
} CallbacksInitializeParametersV5;

typedef struct
{
    const char *name;
    int32_t type;
    int64_t value;
} DecisionParam;

typedef struct
{
    InterfaceVersion version;
    const DecisionParam *decisionParams;
    size_t decisionParamsCount;
} UpdateContext;

typedef struct
{
    char *server;
    char *downloadDirectory;
    char *extractionDirectory;
    char *destinationDirectory;
    char *sourceDirectory;
    CallbacksInitializeParametersV5 callbacks;
    char **lastUpdatedFiles;
    size_t lastUpdatedFilesCount;
} Update;

typedef struct
{
    FileEntry *entries;
    size_t count;
} FileList;

typedef void (*StringListDeleter)(char ***list, size_t count);

static bool is_set(const char *text)
{
    return text && *text;
}

uint32_t UpdateCreateV6(InterfaceVersion interfaceVersion, MandatoryInitializeParameters mandatory,
                        OptionalInitializeParameters optional, CallbacksInitializeParametersV5 callbacks,
                        Update **instance)
{
    const ProxySettingsNative *proxy = optional.proxySettings;
    char proxyText[1024] = "none";

    *instance = NULL;
    if (interfaceVersion.major != 1)
    {
        sdk_log(callbacks.logCallbacks, Module, SeverityError, "Can't create updater: interface version %u", interfaceVersion.major);
        return IncompatibleInterfaceVersion;
    }
    if (!is_set(mandatory.server) || !is_set(mandatory.downloadDirectory) || !is_set(mandatory.extractionDirectory) ||
        !is_set(mandatory.destinationDirectory) || !is_set(mandatory.sourceDirectory))
    {
        sdk_log(callbacks.logCallbacks, Module, SeverityError, "Can't create updater: a mandatory folder is not set");
        return MandatoryParametersAreNotAllSet;
    }
    Update *update = calloc(1, sizeof *update);
    update->server = strdup(mandatory.server);
    update->downloadDirectory = strdup(mandatory.downloadDirectory);
    update->extractionDirectory = strdup(mandatory.extractionDirectory);
    update->destinationDirectory = strdup(mandatory.destinationDirectory);
    update->sourceDirectory = strdup(mandatory.sourceDirectory);
    update->callbacks = callbacks;
    if (proxy)
        snprintf(proxyText, sizeof proxyText, "%s:%u", TEXT(proxy->server), proxy->port);
    sdk_log(callbacks.logCallbacks, Module, SeverityInformation,
            "Created updater for server %s, proxy %s, download timeout %u, connect timeout %u",
            update->server, proxyText, optional.downloadTimeout, optional.connectTimeout);
    *instance = update;
    return Success;
}

void UpdateDestroyV2(Update **instance)
{
    Update *update = *instance;

    if (!update)
        return;
    free(update->server);
    free(update->downloadDirectory);
    free(update->extractionDirectory);
    free(update->destinationDirectory);
    free(update->sourceDirectory);
    sdk_free_strings(update->lastUpdatedFiles, update->lastUpdatedFilesCount);
    free(update);
    *instance = NULL;
}

static bool is_directory(const char *path)
{
    struct stat status;
    return stat(path, &status) == 0 && S_ISDIR(status.st_mode);
}

/* 64-bit FNV-1a of the file as 16 hex digits; false when there is no such file. */
static bool hash_file(const char *path, char hash[17])
{
    uint64_t value = 0xcbf29ce484222325ULL;
    int c;
    FILE *file = fopen(path, "rb");

    hash[0] = '\0';
    if (!file)
        return false;
    while ((c = fgetc(file)) != EOF)
        value = (value ^ (uint8_t)c) * 0x100000001b3ULL;
    fclose(file);
    snprintf(hash, 17, "%016llx", (unsigned long long)value);
    return true;
}

static int make_directories(const char *path)
{
    char folder[4096];

    snprintf(folder, sizeof folder, "%s", path);
    for (char *slash = strchr(folder + 1, '/'); slash; slash = strchr(slash + 1, '/'))
    {
        *slash = '\0';
        if (mkdir(folder, 0755) != 0 && errno != EEXIST)
            return -1;
        *slash = '/';
    }
    return mkdir(folder, 0755) != 0 && errno != EEXIST ? -1 : 0;
}

static bool copy_file(const char *fromFolder, const char *toFolder, const char *name)
{
    char from[4096], to[4096], buffer[65536];
    size_t read;
    bool copied = true;

    snprintf(from, sizeof from, "%s/%s", fromFolder, name);
    snprintf(to, sizeof to, "%s/%s", toFolder, name);
    if (make_directories(toFolder) != 0)
        return false;
    FILE *source = fopen(from, "rb");
    if (!source)
        return false;
    FILE *destination = fopen(to, "wb");
    if (!destination)
    {
        fclose(source);
        return false;
    }
    while ((read = fread(buffer, 1, sizeof buffer, source)) > 0)
        if (fwrite(buffer, 1, read, destination) != read)
            copied = false;
    fclose(source);
    return fclose(destination) == 0 && copied;
}

static void add_file(FileList *list, const char *name, const char *localHash, const char *serverHash, bool exists)
{
    list->entries = realloc(list->entries, (list->count + 1) * sizeof(FileEntry));
    list->entries[list->count++] = (FileEntry){ strdup(name), strdup(localHash), strdup(serverHash), exists };
}

static void free_files(FileList *list)
{
    for (size_t i = 0; i < list->count; i++)
    {
        free(list->entries[i].name);
        free(list->entries[i].localHash);
        free(list->entries[i].serverHash);
    }
    free(list->entries);
}

static int compare_names(const void *left, const void *right)
{
    return strcmp(*(char *const *)left, *(char *const *)right);
}

static void log_decision_params(const LogCallbacks *log, const DecisionParam *params, size_t count, uint32_t flags)
{
    for (size_t i = 0; params && i < count; i++)
    {
        const DecisionParam *param = &params[i];
        if (!param->name)
            continue;
        switch (param->type)
        {
        case DecisionBoolean:
            sdk_log(log, Module, SeverityInformation, "Decision parameter %s = %s", param->name, param->value ? "true" : "false");
            break;
        case DecisionInt64:
            sdk_log(log, Module, SeverityInformation, "Decision parameter %s = %lld", param->name, (long long)param->value);
            break;
        case DecisionUint64:
            sdk_log(log, Module, SeverityInformation, "Decision parameter %s = %llu", param->name, (unsigned long long)param->value);
            break;
        case DecisionString:
            sdk_log(log, Module, SeverityInformation, "Decision parameter %s = %s", param->name, TEXT((const char *)(intptr_t)param->value));
            break;
        }
    }
    sdk_log(log, Module, SeverityInformation, "Update flags 0x%x", flags);
}

static uint32_t fail(Update *update, uint32_t code, const char *text, const char *moduleName, const char *platform)
{
    const char *properties[] = { "module", TEXT(moduleName), "platform", TEXT(platform) };

    sdk_log(update->callbacks.logCallbacks, Module, SeverityError, "%s: module %s, platform %s", text, TEXT(moduleName), TEXT(platform));
    sdk_report_error(update->callbacks.telemetryCallbacks, SdkNameIdUpdate, StandInVersion, text, properties, 2);
    return code;
}

static uint32_t update_module(Update *update, const char *moduleName, const char *currentModuleVersion,
                              const char *platform, const DecisionParam *params, size_t count, bool *needReload,
                              uint32_t flags)
{
    const UpdateCallbacks *callbacks = update->callbacks.updateCallbacks;
    char platformFolder[4096], path[4096], version[256] = "", localHash[17], serverHash[17];
    char **names = NULL;
    size_t nameCount = 0;
    FileList toUpdate = { 0 }, upToDate = { 0 };
    struct dirent *entry;
    uint32_t result = Success;

    *needReload = false;
    log_decision_params(update->callbacks.logCallbacks, params, count, flags);
    if (!is_directory(update->server))
        return fail(update, ServerNotReachable, "Server folder not reachable", moduleName, platform);
    snprintf(platformFolder, sizeof platformFolder, "%s/%s/%s", update->server, TEXT(moduleName), TEXT(platform));
    DIR *folder = is_directory(platformFolder) ? opendir(platformFolder) : NULL;
    if (!folder)
        return fail(update, ModuleNotFound, "Module not found on the server", moduleName, platform);
    while ((entry = readdir(folder)))
    {
        snprintf(path, sizeof path, "%s/%s", platformFolder, entry->d_name);
        struct stat status;
        if (stat(path, &status) != 0 || !S_ISREG(status.st_mode))
            continue;
        names = realloc(names, (nameCount + 1) * sizeof(char *));
        names[nameCount++] = strdup(entry->d_name);
    }
    closedir(folder);
    qsort(names, nameCount, sizeof(char *), compare_names);

    snprintf(path, sizeof path, "%s/%s/version", update->server, TEXT(moduleName));
    FILE *versionFile = fopen(path, "r");
    if (versionFile)
    {
        if (!fgets(version, sizeof version, versionFile))
            version[0] = '\0';
        version[strcspn(version, "\r\n")] = '\0';
        fclose(versionFile);
    }

    for (size_t i = 0; i < nameCount; i++)
    {
        snprintf(path, sizeof path, "%s/%s", platformFolder, names[i]);
        hash_file(path, serverHash);
        snprintf(path, sizeof path, "%s/%s", update->sourceDirectory, names[i]);
        bool exists = hash_file(path, localHash);
        add_file(strcmp(localHash, serverHash) == 0 ? &upToDate : &toUpdate, names[i], localHash, serverHash, exists);
    }
    sdk_free_strings(names, nameCount);
    sdk_log(update->callbacks.logCallbacks, Module, SeverityInformation,
            "Module %s %s for %s: %zu files to update, %zu up to date", TEXT(moduleName), version, TEXT(platform),
            toUpdate.count, upToDate.count);

    if (callbacks && callbacks->filesWhichWillBeUpdatedCallback && callbacks->filesWhichWillBeUpdatedCallback->callback)
        callbacks->filesWhichWillBeUpdatedCallback->callback(
            callbacks->filesWhichWillBeUpdatedCallback->clientData, moduleName, currentModuleVersion, platform, version,
            update->sourceDirectory, update->destinationDirectory, toUpdate.entries, toUpdate.count, upToDate.entries,
            upToDate.count);

    if (toUpdate.count == 0)
    {
        sdk_free_strings(update->lastUpdatedFiles, update->lastUpdatedFilesCount);
        update->lastUpdatedFiles = NULL;
        update->lastUpdatedFilesCount = 0;
        goto done;
    }

    for (size_t i = 0; i < toUpdate.count; i++)
        if (!copy_file(platformFolder, update->downloadDirectory, toUpdate.entries[i].name) ||
            !copy_file(update->downloadDirectory, update->extractionDirectory, toUpdate.entries[i].name))
        {
            result = fail(update, InternalError, "Can't download the module's files", moduleName, platform);
            goto done;
        }

    if (callbacks && callbacks->preExchangeFilesCallback && callbacks->preExchangeFilesCallback->callback &&
        callbacks->preExchangeFilesCallback->callback(
            callbacks->preExchangeFilesCallback->clientData, moduleName, currentModuleVersion, platform, version,
            update->sourceDirectory, update->extractionDirectory, update->destinationDirectory, toUpdate.entries,
            toUpdate.count, upToDate.entries, upToDate.count, NULL, NULL, NULL, NULL) == UpdateControlAbort)
    {
        sdk_log(update->callbacks.logCallbacks, Module, SeverityInformation, "Update of %s aborted by the host", TEXT(moduleName));
        result = AbortedByCallback;
        goto done;
    }

    sdk_free_strings(update->lastUpdatedFiles, update->lastUpdatedFilesCount);
    update->lastUpdatedFiles = calloc(toUpdate.count, sizeof(char *));
    update->lastUpdatedFilesCount = 0;
    for (size_t i = 0; i < toUpdate.count; i++)
    {
        if (!copy_file(update->extractionDirectory, update->destinationDirectory, toUpdate.entries[i].name))
        {
            result = fail(update, InternalError, "Can't exchange the module's files", moduleName, platform);
            goto done;
        }
        snprintf(path, sizeof path, "%s/%s", update->destinationDirectory, toUpdate.entries[i].name);
        update->lastUpdatedFiles[update->lastUpdatedFilesCount++] = strdup(path);
    }
    sdk_log(update->callbacks.logCallbacks, Module, SeverityInformation, "Updated %zu files of %s", toUpdate.count, TEXT(moduleName));
    *needReload = true;

done:
    free_files(&toUpdate);
    free_files(&upToDate);
    return result;
}

uint32_t UpdateModuleV5(Update *update, const char *moduleName, const char *currentModuleVersion, const char *platform,
                        const UpdateContext *context, bool *needReloadOfModule, uint32_t updateFlags)
{
    return update_module(update, moduleName, currentModuleVersion, platform, context ? context->decisionParams : NULL,
                         context ? context->decisionParamsCount : 0, needReloadOfModule, updateFlags);
}

uint32_t UpdateModuleV4(Update *update, const char *moduleName, const char *currentModuleVersion, const char *platform,
                        const DecisionParam *decisionParams, size_t decisionParamsCount, bool *needReloadOfModule,
                        uint32_t updateFlags)
{
    return update_module(update, moduleName, currentModuleVersion, platform, decisionParams, decisionParamsCount,
                         needReloadOfModule, updateFlags);
}

uint32_t UpdateModuleV3(Update *update, const char *moduleName, const char *currentModuleVersion, const char *platform,
                        const DecisionParam *decisionParams, size_t decisionParamsCount, bool *needReloadOfModule)
{
    return update_module(update, moduleName, currentModuleVersion, platform, decisionParams, decisionParamsCount,
                         needReloadOfModule, 0);
}

uint32_t UpdateModuleV2(Update *update, const char *moduleName, const char *platform, bool *needReloadOfModule)
{
    return update_module(update, moduleName, NULL, platform, NULL, 0, needReloadOfModule, 0);
}

uint32_t UpdateGetLastUpdatedFiles(Update *update, char ***list, size_t *count, StringListDeleter *deleter)
{
    *list = calloc(update->lastUpdatedFilesCount + 1, sizeof(char *));
    for (size_t i = 0; i < update->lastUpdatedFilesCount; i++)
        (*list)[i] = strdup(update->lastUpdatedFiles[i]);
    *count = update->lastUpdatedFilesCount;
    *deleter = sdk_delete_string_list;
    return Success;
}

uint32_t UpdateGetUpdateVersion(SdkVersion *version)
{
    *version = StandInVersion;
    return Success;
}
