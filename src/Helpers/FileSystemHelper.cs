/*
 * Hashes a file's contents with MD5 and returns the digest as lowercase hex with the dashes
 * removed, the form that manifest entries and download URLs compare by plain string equality.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Installer.Helpers
{
    internal static class FileSystemHelper
    {
        public static string GetMD5FromFile(string path)
        {
            using (MD5 md5 = MD5.Create())
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    return BitConverter.ToString(md5.ComputeHash(stream))
                        .Replace("-", string.Empty)
                        .ToLowerInvariant();
                }
            }
        }
    }
}
