/*
 * Writes a message to standard error, with any non-null exception's text on the next line.
 */
using System;

namespace Installer.Helpers
{
    internal static class LogHelper
    {
        public static void Error(string message, Exception exception)
        {
            Console.Error.WriteLine(exception == null ? message : message + Environment.NewLine + exception);
        }
    }
}
