/*
 * Checks start-up plumbing. SecretStore must keep the device key out of the saved connection text,
 * read it back whole, and turn an unreadable file into null plus a log line. A second process
 * given quit must make the running tray instance exit and remove its heartbeat file. The Word menu
 * must install and uninstall once a Word registry key exists.
 */
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using PriviLin.Core;
using Xunit;

namespace PriviLin.Tests
{
    public class StartTests : Isolated
    {
        [Fact]
        public void SecretStoreKeepsTheConnectionProtectedAndDropsAnUnreadableOne()
        {
            var c = new Connection { Env = "DEV", RelayUrl = Relay.Url, DeviceKey = "sv_1_ABCDEFGHIJKLMNOPQRSTUVWX", Clinic = "Clinique des Tilleuls", Device = "Accueil" };
            SecretStore.Save(c);
            // The key's prefix must not appear in the file, so the key is not saved as plain text.
            Assert.DoesNotContain("sv_1_", File.ReadAllText(Paths.ConnectionFile));
            var back = SecretStore.Load();
            Assert.Equal(c.DeviceKey, back.DeviceKey);
            Assert.Equal("Accueil", back.Device);

            File.WriteAllText(Paths.ConnectionFile, "pas une connexion");
            Assert.Null(SecretStore.Load());
            Assert.Contains("Connexion illisible", File.ReadAllText(Paths.LogFile));
            SecretStore.Delete();
            Assert.False(File.Exists(Paths.ConnectionFile));
        }

        [Fact]
        public async Task SecondLaunchHandsItsCommandToTheRunningInstance()
        {
            SecretStore.Save(await Activate("Accueil"));
            Json.Save(Paths.SettingsFile, Settings(Vet("12345")));
            string exe = "\"" + Path.Combine(Paths.ExeDir, "PriviLin.exe") + "\" ";
            using (var first = Process.Start(new ProcessStartInfo("mono", exe + "--tray") { UseShellExecute = false }))
            {
                try
                {
                    // The heartbeat file appearing shows the first instance is running; a larger
                    // limit of 40 is passed to Ui.Until for this start.
                    await Ui.Until(() => File.Exists(Paths.HeartbeatFile), "le premier lancement tourne", 40);
                    // The second launch must exit on its own within 20 seconds after passing its
                    // command on.
                    using (var second = Process.Start(new ProcessStartInfo("mono", exe + "quit") { UseShellExecute = false }))
                        Assert.True(second.WaitForExit(20000), "le second lancement s'arrête après avoir passé la main");
                    Assert.True(first.WaitForExit(20000), "la commande quit a arrêté l'instance qui tournait");
                    Assert.False(File.Exists(Paths.HeartbeatFile));
                }
                finally { if (!first.HasExited) first.Kill(); }
            }
        }

        [Fact]
        public void WordMenuIsInstalledThenRemoved()
        {
            // An empty Word 16.0 key under the current user is enough for Word to count as
            // installed.
            using (Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Office\16.0\Word")) { }
            Assert.True(Integration.WordInstalled && Integration.WordMenuAvailable);
            // Install and remove both return null on success.
            Assert.Null(Integration.InstallWordMenu(null));
            Assert.True(Integration.WordMenuInstalled && Integration.WordMenuUpToDate);
            Assert.Null(Integration.RemoveWordMenu(null));
            Assert.False(Integration.WordMenuInstalled);
        }
    }
}
