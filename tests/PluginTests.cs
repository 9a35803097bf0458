/*
 * xUnit tests for the plugins command and the Photoshop and Photoshop Elements plug-in models.
 * Each test writes PluginPath keys into the local-machine registry and creates plug-in folders
 * under a fresh temp folder. It then checks which folders the models or the command report.
 * ProgramW6432 is blanked for each test and restored afterwards, so the machine's own value never
 * enters the results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Installer.Plugins;
using Microsoft.Win32;
using Xunit;

namespace Installer.Tests
{
    // Writes the keys that a Photoshop install leaves in Mono's registry (HKLM: /etc/mono/registry as root)
    // and removes every Adobe key there afterwards.
    public class PluginTests : IDisposable
    {
        private readonly string _root;
        private readonly string _programW6432;

        public PluginTests()
        {
            _root = Path.Combine(Path.GetTempPath(), "InstallerTests" + Guid.NewGuid().ToString("N"));
            // Saved so Dispose can put back whatever value the process had.
            _programW6432 = Environment.GetEnvironmentVariable("ProgramW6432");
            // Setting null removes the variable; only the shared-folder test sets it, to _root.
            Environment.SetEnvironmentVariable("ProgramW6432", null);
            // Cleared at the start too, so keys left by an earlier run cannot change the results.
            DeleteAdobeKeys();
        }

        public void Dispose()
        {
            DeleteAdobeKeys();
            Environment.SetEnvironmentVariable("ProgramW6432", _programW6432);
            if (Directory.Exists(_root))
            {
                Directory.Delete(_root, true);
            }
        }

        [Fact]
        public void PluginsCommand_ReportsRegisteredPhotoshopFolders_AndSkipsVersionWhoseFolderIsGone()
        {
            // Only the 25.0 folder is created; 24.0 points at a folder that never exists, and the
            // expected output omits it.
            string pluginFolder = Directory.CreateDirectory(Path.Combine(_root, "Photoshop 2024", "Plug-ins")).FullName;
            Register(@"Software\Adobe", "Photoshop", "25.0", pluginFolder);
            Register(@"Software\Adobe", "Photoshop", "24.0", Path.Combine(_root, "Photoshop 2023", "Plug-ins"));

            TextWriter oldOut = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Assert.Equal(0, Program.Main(new[] { "plugins", "Luminar" }));
            }
            finally
            {
                // Restored in finally so a throwing Main cannot leave later output going into this
                // StringWriter.
                Console.SetOut(oldOut);
            }

            // The trailing empty entry matches the newline that ends the last WriteLine.
            string[] expected =
            {
                "Photoshop: registered",
                "  plug-in folder: " + pluginFolder,
                "Photoshop Elements: not registered",
                string.Empty
            };
            Assert.Equal(string.Join(Environment.NewLine, expected), output.ToString());
        }

        [Fact]
        public void PsElements_IsFoundUnderItsOwnName_AndNotUnderPhotoshops()
        {
            string pluginFolder = Directory.CreateDirectory(Path.Combine(_root, "Elements 2024", "Plug-ins")).FullName;
            // Registered only under the name Photoshop Elements, so PhotoshopPluginModel is
            // expected to find no Photoshop install at all.
            Register(@"Software\Adobe", "Photoshop Elements", "22.0", pluginFolder);

            PsElementsPluginModel elements = new PsElementsPluginModel("Luminar");
            PhotoshopPluginModel photoshop = new PhotoshopPluginModel("Luminar");

            Assert.True(elements.IsHostAppRegistered());
            Assert.Equal(new List<string> { pluginFolder }, elements.GetPathesToInstallPlugins());
            Assert.False(photoshop.IsHostAppRegistered());
            Assert.Empty(photoshop.GetPathesToInstallPlugins());
        }

        [Fact]
        public void Photoshop_IsFoundUnderPolicies_WhenSoftwareAdobeIsMissing()
        {
            string pluginFolder = Directory.CreateDirectory(Path.Combine(_root, "Plug-ins")).FullName;
            Register(@"Software\Policies\Adobe", "Photoshop", "25.0", pluginFolder);

            PhotoshopPluginModel photoshop = new PhotoshopPluginModel("Luminar");

            Assert.True(photoshop.IsHostAppRegistered());
            Assert.Equal(new List<string> { pluginFolder }, photoshop.GetPathesToInstallPlugins());
        }

        [Fact]
        public void SharedCreativeCloudFolders_AreGivenInsteadOfRegistryFolders()
        {
            string sharedFolder = Path.Combine(_root, "Common Files", "Adobe", "Plug-Ins");
            string ccFolder = Directory.CreateDirectory(Path.Combine(sharedFolder, "CC")).FullName;
            string elementsFolder = Directory.CreateDirectory(Path.Combine(sharedFolder, "Elements 2024")).FullName;
            Directory.CreateDirectory(Path.Combine(sharedFolder, "Other"));
            Register(@"Software\Adobe", "Photoshop", "25.0", Directory.CreateDirectory(Path.Combine(_root, "Plug-ins")).FullName);
            // The folders above sit under _root\Common Files\Adobe\Plug-Ins. With ProgramW6432 set
            // to _root, Photoshop is expected to get only CC and Elements only Elements 2024.
            // Neither Other nor the registered Plug-ins folder should appear.
            Environment.SetEnvironmentVariable("ProgramW6432", _root);

            Assert.Equal(new List<string> { ccFolder }, new PhotoshopPluginModel("Luminar").GetPathesToInstallPlugins());
            Assert.Equal(new List<string> { elementsFolder }, new PsElementsPluginModel("Luminar").GetPathesToInstallPlugins());
        }

        private static void Register(string adobeKey, string hostName, string version, string pluginFolder)
        {
            // CreateSubKey makes every missing key on the path, e.g.
            // Software\Adobe\Photoshop\25.0\PluginPath, and the plug-in folder is stored as that
            // key's default (unnamed) value.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(adobeKey + @"\" + hostName + @"\" + version + @"\PluginPath"))
            {
                key.SetValue(string.Empty, pluginFolder);
            }
        }

        private static void DeleteAdobeKeys()
        {
            // The false argument makes a missing tree a no-op rather than an error, so clearing an
            // already clean registry does not throw.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Adobe", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Policies\Adobe", false);
        }
    }
}
