using Installer.DataModels;
using Installer.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Timers;
using System.Threading.Tasks;

namespace Installer.Models
{
    public class UpdateFilesDownloaderModel
    {
        private const int _timeoutMs = 30 * 1000;
        private long _totalLengthDownloaded;
        private string _fileUrl;
        private readonly List<DownloadFileConfig> _downloadFileConfigs;
        private readonly List<DownloadFileConfig> _allDownloadFileConfigs;

        public UpdateFilesDownloaderModel(List<DownloadFileConfig> downloadFileConfigs)
        {
            _downloadFileConfigs = downloadFileConfigs;
            _allDownloadFileConfigs = new List<DownloadFileConfig>(downloadFileConfigs);
            Init();
        }

        public event Action DownloadingFilesCompleted;
        public event Action<long> DownloadingFilesProgressChanged;
        public event Action<string, Exception, Func<Task>> DownloadingFilesError;

        public async Task DownloadAsync()
        {
            var configsCopy = new List<DownloadFileConfig>(_downloadFileConfigs);

            try
            {
                foreach (var config in configsCopy)
                {
                    await DownloadFileAsync(config);
                    _downloadFileConfigs.Remove(config);
                }

                await EnsureFilesDownloadedAsync();

                DownloadingFilesCompleted();
            }
            catch (Exception ex)
            {
                DownloadingFilesError(_fileUrl, ex, DownloadAsync);
            }
        }

        private async Task EnsureFilesDownloadedAsync()
        {
            var ignoreFile = "Installer.exe";
            var notDownloadedFiles = _allDownloadFileConfigs
                .Where(file => !file.DestinationPath.EndsWith(ignoreFile)
                    && (!File.Exists(file.DestinationPath)
                    || new FileInfo(file.DestinationPath).Length != file.Size))
                .ToList();

            if (notDownloadedFiles.Any())
            {
                foreach (var config in notDownloadedFiles)
                {
                    try
                    {
                        await DownloadFileAsync(config, false);
                    }
                    catch (Exception ex)
                    {
                        DownloadingFilesError(_fileUrl, ex, EnsureFilesDownloadedAsync);
                    }
                }
            }
        }

        private async Task DownloadFileAsync(DownloadFileConfig config, bool updateProgress = true)
        {
            string dir = Path.GetDirectoryName(config.DestinationPath);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            await DownloadFileAsync(config.Url, config.DestinationPath, config.Size, updateProgress);
        }

        private async Task DownloadFileAsync(string url, string destinationPath, long fileSize, bool updateProgress = true)
        {
            using (var client = new WebClient())
            {
                using (Timer timer = new Timer(_timeoutMs))
                {
                    timer.AutoReset = false;
                    timer.Elapsed += (sender, e) =>
                    {
                        if (client.IsBusy)
                        {
                            client.CancelAsync();
                        }
                    };

                    try
                    {
                        client.DownloadProgressChanged += (sender, e) =>
                        {
                            try
                            {
                                timer.Stop();
                                timer.Start();
                            }
                            catch (ObjectDisposedException)
                            {
                                // A late progress event after the download finished: nothing left to time.
                            }
                        };

                        await client.DownloadFileTaskAsync(url, destinationPath);

                        if (updateProgress)
                        {
                            _totalLengthDownloaded += fileSize;
                            DownloadingFilesProgressChanged(_totalLengthDownloaded);
                        }
                    }
                    catch (Exception ex)
                    {
                        _fileUrl = url;
                        LogHelper.Error("Error occured while downloading file " + url + "." + ex.Message, null);

                        throw;
                    }
                }
            }
        }

        private void Init()
        {
            _totalLengthDownloaded = 0;

            if (Directory.Exists(ApplicationHelper.Data.UpdateFilesFolderPath))
            {
                Directory.Delete(ApplicationHelper.Data.UpdateFilesFolderPath, true);
            }
        }
    }
}
