/*
 * Covers the settings editor's checks and how the default vet is kept by ordinal across reordering
 * and removal. Also covered: the vet choice and default checkbox of the send form for one, three
 * and six vets, a Word request picked up from the inbox by the tray, and the legacy settings
 * import. The last tests cover the first sharing of the vet list and the twelve-month history
 * pruning. TryRead loads settings into a SettingsEditor and returns its error text, or null when
 * accepted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PriviLin.Core;
using PriviLin.UI;
using Xunit;

namespace PriviLin.Tests
{
    /// <summary>Settings, default vet, send form, legacy settings, migration of the vet list, history.</summary>
    public class SettingsTests : Isolated
    {
        /// <summary>
        /// With clearFolder, the reception-folder box, found by matching its text to the settings,
        /// is set to a single space so the folder check fails.
        /// </summary>
        static string TryRead(AppSettings s, out AppSettings result, bool clearFolder = false)
        {
            using (var editor = new SettingsEditor())
            {
                editor.LoadFrom(s);
                if (clearFolder) Ui.All(editor).OfType<TextBox>().Single(t => t.Text == s.ReceptionFolder).Text = " ";
                return editor.TryRead(out result);
            }
        }

        [Fact]
        public void SettingsEditorRefusesBadInputAndReadsTheDefaultVetByOrdinal() => Ui.Run(() =>
        {
            var good = Settings(Vet("11111"), Vet("22222"));
            good.DefaultVetOrdinal = "22222";
            good.DefaultVetMigrated = true;
            var none = Settings(Vet("11111"));
            none.ClinicName = "";
            Assert.Contains("nom de la clinique", TryRead(none, out _));
            // A folder made only of a space is refused like an empty one.
            Assert.Contains("dossier", TryRead(good, out _, clearFolder: true));
            // Rows 1, 3, 4 and 5 each break one rule and all errors come back in one text with
            // their row numbers; row 3 repeats row 2's ordinal and row 4 has no first name.
            var bad = Settings(Vet("0123"), Vet("11111"), Vet("11111"), new Vet { LastName = "Roy", Ordinal = "33333", Email = "v@c.fr" }, Vet("44444"));
            bad.Vets[4].Email = "pas-un-email";
            string error = TryRead(bad, out _);
            Assert.Contains("Ligne 1 : n° ordinal : 3 à 8 chiffres", error);
            Assert.Contains("Ligne 3 : n° ordinal déjà saisi ligne 2", error);
            Assert.Contains("Ligne 4 : prénom manquant", error);
            Assert.Contains("Ligne 5 : e-mail au format", error);

            Assert.Null(TryRead(good, out var read));
            Assert.Equal("22222", read.DefaultVetOrdinal);
            // DefaultVet is the index derived from the ordinal: 22222 sits at index 1.
            Assert.Equal(1, read.DefaultVet);
        });

        [Fact]
        public void DefaultVetFollowsItsVetAndGoesWithIt()
        {
            var s = Settings(Vet("11111"), Vet("22222"), Vet("33333"));
            // Normalize turns the index into an ordinal, so the default stays with the vet itself
            // when the list moves.
            s.DefaultVet = 1;
            s.Normalize();
            Assert.Equal("22222", s.DefaultVetOrdinal);
            // After reordering to 33333, 11111, 22222, Normalize finds 22222 at index 2.
            s.Vets = new List<Vet> { s.Vets[2], s.Vets[0], s.Vets[1] };
            s.Normalize();
            Assert.Equal(2, s.DefaultVet);
            Assert.Equal("22222", s.DefaultVetOrNull.Ordinal);
            s.Vets.RemoveAt(2);
            // With the default vet removed, FixDefault clears the ordinal and falls back to index
            // 0.
            s.FixDefault();
            Assert.Null(s.DefaultVetOrdinal);
            Assert.Null(s.DefaultVetOrNull);
            Assert.Equal(0, s.DefaultVet);
        }

        [Fact]
        public void SendFormPicksTheVetAndTellsWhetherTheDefaultChanges() => Ui.Run(() =>
        {
            var files = new[] { "Ordonnance.pdf" };
            var service = new Connection { Env = "DEV" };
            // A single vet is selected outright, with no radio buttons and no default decision.
            using (var one = new SendForm(files, Settings(Vet("11111")), service))
            {
                Assert.Equal("11111", one.SelectedVet.Ordinal);
                Assert.Null(one.DefaultDecision);
                Assert.Empty(Ui.All(one).OfType<RadioButton>());
            }

            // Three vets appear as radio buttons with the default preselected and its box checked.
            // Picking another vet unchecks the box and leaves the decision null. Checking the box
            // then gives true, and unchecking it on the current default gives false.
            var three = Settings(Vet("11111"), Vet("22222"), Vet("33333"));
            three.DefaultVetOrdinal = "22222";
            using (var radios = new SendForm(files, three, service))
            {
                var box = Ui.All(radios).OfType<CheckBox>().Single(c => c.Text == "Par défaut sur ce poste");
                var choices = Ui.All(radios).OfType<RadioButton>().ToList();
                Assert.Equal("22222", radios.SelectedVet.Ordinal);
                Assert.True(box.Checked);
                Assert.Null(radios.DefaultDecision);
                choices[2].Checked = true;
                Assert.Equal("33333", radios.SelectedVet.Ordinal);
                Assert.False(box.Checked);
                box.Checked = true;
                Assert.True(radios.DefaultDecision);
                choices[1].Checked = true;
                box.Checked = false;
                Assert.False(radios.DefaultDecision);
            }

            // With six vets the form shows a combo box with nothing selected, so SelectedVet is
            // null until one is picked; ordinals run 11111 to 61111, and index 4 is 51111.
            var six = Settings(Enumerable.Range(1, 6).Select(i => Vet(i + "1111")).ToArray());
            using (var list = new SendForm(files, six, service))
            {
                var combo = Ui.All(list).OfType<ComboBox>().Single();
                Assert.Null(list.SelectedVet);
                combo.SelectedIndex = 4;
                Assert.Equal("51111", list.SelectedVet.Ordinal);
                Ui.All(list).OfType<CheckBox>().Single(c => c.Text == "Par défaut sur ce poste").Checked = true;
                Assert.True(list.DefaultDecision);
            }
        });

        [Fact]
        public void AWordRequestInTheInboxIsReadDeletedAndSent()
        {
            var service = Activate("Accueil").Result;
            var settings = Settings(Vet("12345"));
            Assert.Null(VetList.ApplyChanges(service, settings, settings.Vets.ToList(), new List<string>()).Result.Error);
            string outbox = Path.Combine(Paths.OutboxDir, "demande-1");
            Directory.CreateDirectory(outbox);
            string pdf = Path.Combine(outbox, "Compte rendu.pdf");
            File.WriteAllText(pdf, "%PDF-1.4\n");
            string request = Path.Combine(Paths.InboxDir, "demande-1.req");
            Directory.CreateDirectory(Paths.InboxDir);
            // The .req file holds the command sendword and the PDF path, each on its own
            // CRLF-ended line.
            File.WriteAllText(request, "sendword\r\n" + pdf + "\r\n");
            Ui.Run(async () =>
            {
                // Every SendForm that opens is accepted at once, as if its accept button had been
                // clicked.
                using (Ui.Answer<SendForm>(f => f.AcceptButton.PerformClick()))
                {
                    var tray = new TrayContext(service, settings);
                    try
                    {
                        // Creating the tray already consumed the request file, before any await.
                        Assert.False(File.Exists(request));
                        // The send finishes in the background; the outbox folder disappearing
                        // marks its end.
                        await Ui.Until(() => !Directory.Exists(outbox), "le PDF est envoyé, puis son dossier d'envoi supprimé");
                        var sent = Assert.Single(tray.Engine.HistorySnapshot());
                        Assert.Equal("Word", sent.Source);
                        Assert.Equal(Status.Sent, sent.Status);
                    }
                    finally { tray.Handle(new[] { "quit" }); }
                }
            });
        }

        [Fact]
        public void LegacySettingsBringVetsAndFolderButNotDeletionNorWordMenu()
        {
            // With no legacy file yet, nothing is imported.
            Assert.Null(Integration.LegacySettings());
            var old = Settings(Vet("12345"));
            old.ReceptionFolder = Path.Combine(Paths.LocalDir, "ancien dossier");
            old.DeleteAfterDownload = true;
            old.WordMenu = true;
            Json.Save(Paths.LegacySettingsFile, old);
            var s = Integration.LegacySettings();
            Assert.Equal("12345", s.Vets.Single().Ordinal);
            Assert.Equal(old.ReceptionFolder, s.ReceptionFolder);
            // Deletion after download and the Word menu choice are not carried over: the first
            // becomes false, the second stays unset.
            Assert.False(s.DeleteAfterDownload);
            Assert.Null(s.WordMenu);
        }

        [Fact]
        public async Task FirstSharedListReportsTheVetsKnownOnlyOnThisDevice()
        {
            var mine = await Activate("Accueil");
            // Another device publishes a list holding only 11111, so this device's 22222 is the
            // one the clinic does not know.
            await VetList.ApplyChanges(await Activate("Consultation"), Settings(), new List<Vet> { Vet("11111") }, new List<string>());
            var local = Settings(Vet("11111"), Vet("22222"));
            // Sync leaves the local list and VetsShared as they were until ResolveMigration
            // settles what happens to LocalOnly.
            var res = await VetList.Sync(mine, local);
            Assert.Equal("22222", Assert.Single(res.LocalOnly).Ordinal);
            Assert.False(local.VetsShared);
            Assert.Equal(2, local.Vets.Count);
            // Declined: the clinic's list replaces this device's.
            await VetList.ResolveMigration(mine, local, res.LocalOnly, false);
            Assert.Equal(new[] { "11111" }, local.Vets.Select(v => v.Ordinal));
            Assert.True(local.VetsShared);
        }

        [Fact]
        public async Task HistoryKeepsTwelveMonthsButNeverDropsAPendingRequest()
        {
            // Thirteen months back is outside the twelve months kept.
            string old = DateTime.Now.AddMonths(-13).ToString("yyyy-MM-ddTHH:mm:ss");
            Json.Save(Paths.HistoryFile, new List<HistoryEntry>
            {
                new HistoryEntry { Tx = "ancien-signe", Status = Status.Signed, SentAt = old },
                new HistoryEntry { Tx = "ancien-en-attente", Status = Status.Sent, SentAt = old },
                new HistoryEntry { Tx = "recent", Status = Status.Signed, SentAt = HistoryEntry.Now() },
            });
            var engine = new Engine(await Activate("Accueil"), Settings(Vet("12345")));
            // Pruning is checked after a send rewrites the history file: the old signed entry
            // goes, the old Sent one stays because it is still pending, and three of four remain.
            await engine.SendFiles(new[] { Pdf("Nouveau.pdf") }, engine.Settings.Vets[0], "Explorateur", null);
            var kept = Json.Load<List<HistoryEntry>>(Paths.HistoryFile).Select(h => h.Tx).ToList();
            Assert.Equal(3, kept.Count);
            Assert.DoesNotContain("ancien-signe", kept);
            Assert.Contains("ancien-en-attente", kept);
            Assert.Contains("recent", kept);
        }
    }
}
