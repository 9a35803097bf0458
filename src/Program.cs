/*
 * Console entry point with two commands. "update" reads a JSON manifest, has DiffUpdaterModel scan
 * the install folder and pick the files to fetch, and downloads them. It asks on the console
 * whether to retry each failed download, and applies the update only if no retry was declined.
 * "plugins" reports whether Photoshop and Photoshop Elements are registered and lists their
 * plug-in folders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Installer.DataModels;
using Installer.Helpers;
using Installer.Models;
using Installer.Plugins;

namespace Installer
{
    internal static class Program
    {
        internal static int Main(string[] args)
        {
            // Argument counts must match exactly; "update" with any other count falls through to
            // the usage text and exit code 1.
            if (args.Length == 4 && args[0] == "update")
            {
                return Update(args[1], args[2], args[3]);
            }

            if (args.Length == 2 && args[0] == "plugins")
            {
                ReportPlugins("Photoshop", new PhotoshopPluginModel(args[1]));
                ReportPlugins("Photoshop Elements", new PsElementsPluginModel(args[1]));
                return 0;
            }

            Console.Error.WriteLine("Usage: Installer.exe update <installFolder> <manifestUrl> <updateFilesUrl>");
            Console.Error.WriteLine("       Installer.exe plugins <appName>");
            return 1;
        }

        private static int Update(string installFolder, string manifestUrl, string updateFilesUrl)
        {
            string json;
            using (WebClient client = new WebClient())
            {
                json = client.DownloadString(manifestUrl);
            }

            DiffUpdaterModel updater = new DiffUpdaterModel(installFolder, json, ApplicationHelper.Data.UpdateFilesFolderPath);
            // The \r returns to the start of the line so each percentage overwrites the last one;
            // the WriteLine after Init ends that line.
            updater.ConfigsGenerationProgressChanged += percent => Console.Write("\rScanning install folder: " + percent + "%");
            updater.Init();
            Console.WriteLine();

            List<DownloadFileConfig> files = updater.GetFilesToDownload(updateFilesUrl);
            // Summed once before downloading, so every progress line shows the same total.
            long totalSize = files.Sum(file => file.Size);
            bool completed = false;
            bool declined = false;

            UpdateFilesDownloaderModel downloader = new UpdateFilesDownloaderModel(files);
            downloader.DownloadingFilesProgressChanged += bytes => Console.Write("\rDownloaded " + bytes + " of " + totalSize + " bytes");
            downloader.DownloadingFilesCompleted += () =>
            {
                // A declined retry must keep updater.Update from running, which leaves the install
                // folder as it was.
                if (!declined)
                {
                    updater.Update();
                    completed = true;
                    Console.WriteLine(Environment.NewLine + "Update completed.");
                }
            };
            downloader.DownloadingFilesError += (url, exception, retry) =>
            {
                Console.WriteLine(Environment.NewLine + "Failed to download " + url + ": " + exception.Message);
                Console.Write("Retry? (y/n) ");
                string answer = Console.ReadLine();
                // End of input (null) counts as no; any answer whose trimmed text starts with y or
                // Y, such as "yes", retries.
                if (answer != null && answer.Trim().StartsWith("y", StringComparison.OrdinalIgnoreCase))
                {
                    retry().GetAwaiter().GetResult();
                }
                else
                {
                    declined = true;
                }
            };

            downloader.DownloadAsync().GetAwaiter().GetResult();
            // completed is set only by the completion handler when no retry was declined, so a
            // decline or a missing completion gives exit code 1.
            return completed ? 0 : 1;
        }

        private static void ReportPlugins(string hostName, PhotoshopPluginModel model)
        {
            Console.WriteLine(hostName + (model.IsHostAppRegistered() ? ": registered" : ": not registered"));
            foreach (string path in model.GetPathesToInstallPlugins())
            {
                Console.WriteLine("  plug-in folder: " + path);
            }
        }
    }
}
