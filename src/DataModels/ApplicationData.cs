/*
 * Names a fixed InstallerUpdateFiles folder under the system temp path, rebuilt on each read.
 */
using System.IO;

namespace Installer.DataModels
{
    internal class ApplicationData
    {
        public string UpdateFilesFolderPath
        {
            get { return Path.Combine(Path.GetTempPath(), "InstallerUpdateFiles"); }
        }
    }
}
