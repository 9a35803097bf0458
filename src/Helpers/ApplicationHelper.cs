/*
 * Holds one shared ApplicationData instance, created when the class is first used.
 */
using Installer.DataModels;

namespace Installer.Helpers
{
    internal static class ApplicationHelper
    {
        public static readonly ApplicationData Data = new ApplicationData();
    }
}
