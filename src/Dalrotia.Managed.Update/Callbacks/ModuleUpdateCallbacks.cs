using System;
using System.Collections.Generic;

namespace Dalrotia.Managed.Update.Callbacks
{
    /// <summary>
    /// Both receive module, current version, platform, offered version and the folders, then the
    /// files to update and the files already up to date; the pre-exchange one also gets the
    /// extraction folder and the signature file, blacklist file and keys, and may abort.
    /// </summary>
    public class ModuleUpdateCallbacks
    {
        public Action<string, string, string, string, string, string, List<FileUpdateInformation>, List<FileUpdateInformation>> FilesWhichWillBeUpdatedCallback { get; set; }
        public Func<string, string, string, string, string, string, string, List<FileUpdateInformation>, List<FileUpdateInformation>, string, string, string, string, UpdateControl> PreExchangeFilesCallback { get; set; }
    }
}
