/*
 * Checks where a support report is written and that it masks the device key: with no desktop
 * folder it goes to the documents folder, and once the desktop exists it goes there.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using PriviLin.Core;
using Xunit;

namespace PriviLin.Tests
{
    public class SupportReportTests : Isolated
    {
        [Fact]
        public async Task ReportGoesToTheDesktopOrElseDocumentsWithTheKeyMasked()
        {
            var c = await Activate("Accueil");
            SecretStore.Save(c);
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // Removing the desktop folder makes the next call take the documents fallback.
            if (Directory.Exists(desktop)) Directory.Delete(desktop, true);

            string path = SupportReport.Create("Essai", "Refusé pour la clé " + c.DeviceKey);
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), SupportReport.FileName), path);
            string text = File.ReadAllText(path);
            Assert.Contains("Connexion         : Clinique des Tilleuls, poste « Accueil », Test (préproduction)", text);
            Assert.Contains("Refusé pour la clé [clé masquée]", text);
            Assert.DoesNotContain(c.DeviceKey, text);

            // With the desktop folder back, the report lands there, and a null detail text is
            // accepted.
            Directory.CreateDirectory(desktop);
            Assert.Equal(Path.Combine(desktop, SupportReport.FileName), SupportReport.Create("Essai", null));
        }
    }
}
