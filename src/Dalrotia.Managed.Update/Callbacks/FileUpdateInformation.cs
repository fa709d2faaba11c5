/*
 * One entry of an updater file list: the file name, the local and server hashes, and whether the
 * file exists locally.
 */
namespace Dalrotia.Managed.Update.Callbacks
{
    public class FileUpdateInformation
    {
        public string FileName { get; set; }
        public string LocalHash { get; set; }
        public string ServerHash { get; set; }
        public bool FileExist { get; set; }
    }
}
