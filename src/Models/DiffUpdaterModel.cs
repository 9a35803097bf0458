using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Installer.DataModels;
using Installer.Helpers;
using System.Web;

namespace Installer.Models
{
    internal class DiffUpdaterModel
    {
        private string _luminarPath;
        private string _updateFilesPath;
        private List<FileConfig> _remoteFileConfigs;
        private List<FileConfig> _localFileConfigs;
        private IEnumerable<FileConfig> _downloadConfigs;

        public event Action<int> ConfigsGenerationProgressChanged;

        public DiffUpdaterModel(string luminarPath, string jsonData, string updateFilesPath)
        {
            _luminarPath = luminarPath;
            _updateFilesPath = updateFilesPath;

            _remoteFileConfigs = JsonConvert
                .DeserializeObject<List<FileConfig>>(jsonData);
        }

        public void Init()
        {
            _localFileConfigs = GenerateLocalFileConfigs();

            _downloadConfigs = _remoteFileConfigs
                .Where(x => !_localFileConfigs.Any(y => y.MD5Hash == x.MD5Hash
                    && y.RelativePath.EndsWith(x.RelativePath)));
        }

        private List<FileConfig> GenerateLocalFileConfigs()
        {

            int currentFileIndex = 0;
            int totalAmountOfFiles = Directory
                .EnumerateFiles(_luminarPath, "*", SearchOption.AllDirectories).Count();

            List<FileConfig> fileConfigs = 
                new List<FileConfig>();

            foreach (string file in Directory
                .EnumerateFiles(_luminarPath, "*", SearchOption.AllDirectories))
            {
                fileConfigs.Add(new FileConfig
                {
                    MD5Hash = FileSystemHelper.GetMD5FromFile(file),
                    RelativePath = file
                });

                currentFileIndex++;
                int processPercentage = (int)(((double)currentFileIndex / totalAmountOfFiles) * 100);
                ConfigsGenerationProgressChanged(processPercentage);
            }

            return fileConfigs;
        }

        public List<DownloadFileConfig> GetFilesToDownload(string updateFilesUrl)
        {
            List<DownloadFileConfig> downloadFilesUrls = 
                new List<DownloadFileConfig>();

            foreach (FileConfig config in _downloadConfigs)
            {
                string fileName = GetDownloadFileName(config.RelativePath);

                string downloadFileUrl = Path.Combine(
                        updateFilesUrl,
                        config.MD5Hash, 
                        HttpUtility.UrlEncode(fileName))
                    .Replace("\\", "/");

                string destinationFilePath = Path.Combine(_updateFilesPath, config.MD5Hash, fileName);
                if (!IsInsideFolder(_updateFilesPath, destinationFilePath))
                {
                    LogHelper.Error("Skipping file outside of the update folder: " + destinationFilePath, null);
                    continue;
                }

                downloadFilesUrls.Add(new DownloadFileConfig
                {
                    Url = downloadFileUrl,
                    Size = config.Size,
                    DestinationPath = destinationFilePath
                });
            }

            return downloadFilesUrls
                .Distinct()
                .ToList();
        }

        public void Update()
        {
            IEnumerable<FileConfig> filesToDelete = _localFileConfigs
                .Where(x => !_remoteFileConfigs.Any(y =>
                    x.RelativePath.EndsWith(y.RelativePath)));

            foreach (FileConfig file in _downloadConfigs)
            {
                string downloadedFile = Path.Combine(
                    _updateFilesPath,
                    file.MD5Hash,
                    GetDownloadFileName(file.RelativePath));
                string installedFile = Path.Combine(_luminarPath, file.RelativePath.TrimStart('\\'));

                if (!IsInsideFolder(_updateFilesPath, downloadedFile) || !IsInsideFolder(_luminarPath, installedFile))
                {
                    LogHelper.Error("Skipping file outside of the target folder: " + file.RelativePath, null);
                    continue;
                }

                string directory = Path.GetDirectoryName(installedFile);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                try
                {
                    File.Copy(downloadedFile, installedFile, true);
                }
                catch (Exception ex)
                {
                    LogHelper.Error(ex.Message, null);

                    throw;
                }
            }
            
            foreach (FileConfig file in filesToDelete)
            {
                try
                {
                    File.Delete(file.RelativePath);
                }
                catch (Exception ex)
                {
                    LogHelper.Error(ex.Message, null);
                }
            }
        }

        private static string GetDownloadFileName(string relativePath)
        {
            string fileName = Path.GetFileName(relativePath);
            if (fileName[0] == ' ')
            {
                fileName = fileName.Remove(0, 1);
            }

            return fileName;
        }

        private static bool IsInsideFolder(string folder, string path)
        {
            string baseFolder = string.IsNullOrEmpty(folder) ? Directory.GetCurrentDirectory() : folder;
            string root = Path.GetFullPath(baseFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(string.IsNullOrEmpty(folder) ? Path.Combine(baseFolder, path) : path);
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        
    }
}
