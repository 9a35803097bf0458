/*
 * End-to-end tests of the update command and the downloader. Each test runs against UpdateServer,
 * started under mono as a child process that serves the release folder on a free loopback port.
 * Tests fill release and install folders under a fresh temp root, call Program.Main with the
 * console swapped, and compare folder snapshots. Parallel runs are turned off for the assembly
 * because these tests and the plug-in tests change process-wide console, environment and registry
 * state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Installer.DataModels;
using Installer.Helpers;
using Installer.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Installer.Tests
{
    public class UpdateCommandTests : IDisposable
    {
        private readonly string _root;
        private readonly string _release;
        private readonly string _install;
        private readonly string _serverUrl;
        private readonly Process _server;
        private string _output;

        public UpdateCommandTests()
        {
            _root = Path.Combine(Path.GetTempPath(), "InstallerTests" + Guid.NewGuid().ToString("N"));
            _release = Path.Combine(_root, "release");
            _install = Path.Combine(_root, "install");
            Directory.CreateDirectory(_release);
            Directory.CreateDirectory(_install);

            // Binding to port 0 lets the OS choose a free port; the probe is stopped so the server
            // can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _serverUrl = "http://127.0.0.1:" + port;

            string serverExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdateServer.exe");
            _server = Process.Start(new ProcessStartInfo("mono", "\"" + serverExe + "\" \"" + _release + "\" " + port)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // The server prints its Serving line only after listener.Start, so reading it waits
            // until requests will be accepted.
            Assert.StartsWith("Serving", _server.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            // Kill is needed because the server loops forever; WaitForExit makes sure the process
            // is gone before the temp root is deleted.
            _server.Kill();
            _server.WaitForExit();
            Directory.Delete(_root, true);
        }

        [Fact]
        public void Update_DownloadsChangedAndNewFiles_AndDeletesFilesTheReleaseLacks()
        {
            WriteFile(_install, "same.txt", "same");
            WriteFile(_install, "changed.txt", "old");
            WriteFile(_install, "extra.txt", "extra");
            WriteFile(_release, "same.txt", "same");
            WriteFile(_release, "changed.txt", "new");
            WriteFile(_release, Path.Combine("sub folder", "new file.txt"), "new file");
            WriteFile(_install, Path.Combine("old", "moved.txt"), "moved");
            WriteFile(_release, Path.Combine("new", "moved.txt"), "moved");
            // A leading space in the file name; the install folder must still end up with the name
            // intact.
            WriteFile(_release, " space first.txt", "space");

            Assert.Equal(0, RunUpdate(_serverUrl + "/files.json", new StringReader("")));

            // 21 is every downloaded byte: changed.txt "new" 3, new file.txt 8, moved.txt 5 and "
            // space first.txt" 5. same.txt matches and adds nothing, and extra.txt is only
            // deleted.
            Assert.Contains("Downloaded 21 of 21 bytes", _output);
            Assert.Equal(Snapshot(_release), Snapshot(_install));
        }

        [Fact]
        public void Update_FileMissingOnServer_LeavesInstallFolder_UntilRetrySucceeds()
        {
            WriteFile(_install, "app.txt", "old");
            string released = WriteFile(_release, "app.txt", "new");
            string manifest = Path.Combine(_root, "files.json");
            using (WebClient client = new WebClient())
            {
                client.DownloadFile(_serverUrl + "/files.json", manifest);
            }
            // The manifest was saved while app.txt was still served. Moving the release copy aside
            // makes its URL return 404 while the manifest still lists it.
            string held = Path.Combine(_root, "app.txt");
            File.Move(released, held);

            // Answering n declines the retry, giving exit code 1 and an unchanged install folder.
            Assert.Equal(1, RunUpdate(manifest, new StringReader("n")));
            Assert.Contains("Failed to download " + _serverUrl + "/" + FileSystemHelper.GetMD5FromFile(held) + "/app.txt", _output);
            Assert.Equal("app.txt=old", Snapshot(_install));

            // ReadLine first moves the file back, so the retry that follows the y answer finds it.
            Assert.Equal(0, RunUpdate(manifest, new AnswerReader(() => File.Move(held, released), "y")));
            Assert.Equal("app.txt=new", Snapshot(_install));
        }

        [Fact]
        public void Update_SkipsManifestEntryOutsideInstallFolder()
        {
            string released = WriteFile(_release, "outside.txt", "outside");
            // Hand-written manifest whose path climbs out of the install folder; Size 7 is the
            // length of "outside".
            string manifest = WriteFile(_root, "files.json", "[{\"MD5Hash\":\"" + FileSystemHelper.GetMD5FromFile(released)
                + "\",\"RelativePath\":\"../outside.txt\",\"Size\":7}]");

            Assert.Equal(0, RunUpdate(manifest, new StringReader("")));

            Assert.False(File.Exists(Path.Combine(_root, "outside.txt")));
            Assert.Equal(string.Empty, Snapshot(_install));
        }

        [Fact]
        public void Download_FetchesAgainAFileFoundShortAfterTheFirstPass()
        {
            string released = WriteFile(_release, "app.txt", "new");
            string destination = Path.Combine(_root, "downloaded", "app.txt");
            UpdateFilesDownloaderModel downloader = new UpdateFilesDownloaderModel(new List<DownloadFileConfig>
            {
                new DownloadFileConfig
                {
                    Url = _serverUrl + "/" + FileSystemHelper.GetMD5FromFile(released) + "/app.txt",
                    DestinationPath = destination,
                    Size = 3
                }
            });
            // Each progress event overwrites the destination with two of the three bytes. The file
            // is therefore short after the first pass and must be fetched again to end as "new".
            downloader.DownloadingFilesProgressChanged += bytes => File.WriteAllText(destination, "ne");
            downloader.DownloadingFilesCompleted += () => { };

            downloader.DownloadAsync().GetAwaiter().GetResult();

            Assert.Equal("new", File.ReadAllText(destination));
        }

        [Fact]
        public void WrongCommandLine_PrintsUsage_AndFails()
        {
            // "update" with two arguments instead of four gets the usage text.
            Assert.Equal(1, Program.Main(new[] { "update", _install }));
        }

        private int RunUpdate(string manifestUrl, TextReader input)
        {
            TextWriter oldOut = Console.Out;
            TextReader oldIn = Console.In;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            Console.SetIn(input);
            try
            {
                // manifestUrl is either a server URL or a local manifest file path; _serverUrl is
                // always the base for update files.
                return Program.Main(new[] { "update", _install, manifestUrl, _serverUrl });
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetIn(oldIn);
                _output = output.ToString();
            }
        }

        private static string WriteFile(string folder, string relativePath, string content)
        {
            string path = Path.Combine(folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        private static string Snapshot(string folder)
        {
            // Ordinal order makes both snapshots list files the same way regardless of enumeration
            // order or culture; each line is relative path=content.
            return string.Join(Environment.NewLine, Directory
                .EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .OrderBy(file => file, StringComparer.Ordinal)
                .Select(file => file.Substring(folder.Length + 1) + "=" + File.ReadAllText(file)));
        }
    }
}
