/*
 * One file to fetch: its source URL, local destination path and size in bytes.
 */
namespace Installer.DataModels
{
    public class DownloadFileConfig
    {
        public string Url { get; set; }

        public string DestinationPath { get; set; }

        public long Size { get; set; }
    }
}
