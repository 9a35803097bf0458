/*
 * One manifest entry: a file's MD5 hash, its path relative to the release folder, and its size in
 * bytes.
 */
namespace Installer.DataModels
{
    public class FileConfig
    {
        public string MD5Hash { get; set; }

        public string RelativePath { get; set; }

        public long Size { get; set; }
    }
}
