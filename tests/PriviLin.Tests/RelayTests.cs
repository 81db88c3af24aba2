/*
 * Exercises the relay's jobs end to end: refused activations, a PDF sent through Engine and
 * followed to signed, refused, cancelled or failed, the 401 path that raises Disconnected, the
 * stale-version replay in VetList.ApplyChanges, and requests signed on another device. Most tests
 * start from SendOne, which returns the engine and its single history entry. PlayVet then acts as
 * the vet on that entry's Tx, and CheckPending returns the events that moved the entry.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PriviLin.Core;
using Xunit;

namespace PriviLin.Tests
{
    /// <summary>The relay's jobs, through Engine and VetList against the relay stand-in.</summary>
    public class RelayTests : Isolated
    {
        /// <summary>
        /// Fails at once with the relay's error as message if the send is not Ok, so later asserts
        /// never run against a missing entry.
        /// </summary>
        async Task<(Engine, HistoryEntry)> SendOne(AppSettings settings = null)
        {
            var engine = new Engine(await Activate("Accueil"), settings ?? Settings(Vet("12345")));
            var sent = await engine.SendFiles(new[] { Pdf("Ordonnance Rex.pdf") }, engine.Settings.Vets[0], "Explorateur", null);
            Assert.True(sent[0].Ok, sent[0].Error);
            return (engine, engine.HistorySnapshot().Single());
        }

        [Fact]
        public async Task ActivationIsRefusedForAnUnknownOrMalformedCodeOrAnUnreachableRelay()
        {
            var unknown = await Assert.ThrowsAsync<ApiException>(() => RelayClient.Activate("DEV", "ZZZZ-ZZZZ-ZZZZ", "Accueil"));
            Assert.Equal("CODE_INCONNU", unknown.Code);
            var malformed = await Assert.ThrowsAsync<ApiException>(() => RelayClient.Activate("DEV", "ABCD", "Accueil"));
            Assert.Equal(400, malformed.HttpStatus);
            // With the relay disposed nothing answers, which must surface as a network
            // ApiException with HttpStatus 0 instead of an HTTP code.
            Relay.Dispose();
            var down = await Assert.ThrowsAsync<ApiException>(() => RelayClient.Activate("DEV", Code, "Accueil"));
            Assert.True(down.Network && down.HttpStatus == 0);
        }

        [Fact]
        public async Task SignedPdfLandsInTheReceptionFolderUnderItsOutName()
        {
            var settings = Settings(Vet("12345"));
            // With DeleteAfterDownload set, the download is followed by removal from the relay,
            // which the entry's Detail reports.
            settings.DeleteAfterDownload = true;
            var (engine, entry) = await SendOne(settings);
            PlayVet(entry.Tx, "signer");
            Assert.Equal("Signed", (await engine.CheckPending()).Single().Kind);
            Assert.Equal(Status.Signed, entry.Status);
            // The signed copy takes the original name with " - signé" before the extension and
            // lands in the default reception folder.
            Assert.Equal(Path.Combine(Paths.DefaultReceptionFolder, "Ordonnance Rex - signé.pdf"), entry.SignedPath);
            Assert.StartsWith("%PDF", File.ReadAllText(entry.SignedPath));
            Assert.Contains("Supprimé des serveurs", entry.Detail);
        }

        [Fact]
        public async Task RefusedRequestBecomesRefused()
        {
            var (engine, entry) = await SendOne();
            PlayVet(entry.Tx, "refuser");
            Assert.Equal("Refused", (await engine.CheckPending()).Single().Kind);
            Assert.Equal(Status.Refused, entry.Status);
        }

        [Fact]
        public async Task AFileThatIsNoPdfIsRecordedAsFailedWithTheRelaysReason()
        {
            var engine = new Engine(await Activate("Accueil"), Settings(Vet("12345")));
            // The file's text is not a PDF, so the relay's PDF_NON_CONFORME code must reach the
            // send result, and the history entry must be Failed rather than absent.
            var sent = await engine.SendFiles(new[] { Pdf("Faux.pdf", "pas un PDF") }, engine.Settings.Vets[0], "Imprimante", null);
            Assert.Contains("PDF_NON_CONFORME", sent[0].Error);
            Assert.Equal(Status.Failed, engine.HistorySnapshot().Single().Status);
        }

        [Fact]
        public async Task CancelAndRemindAPendingRequest()
        {
            var (engine, entry) = await SendOne();
            // Remind and Cancel return null on success and a non-null value when the relay
            // refuses.
            Assert.Null(await engine.Remind(entry));
            Assert.Null(await engine.Cancel(entry));
            Assert.Equal(Status.Cancelled, entry.Status);
            // Once it is over, the relay neither reminds nor cancels it.
            Assert.NotNull(await engine.Remind(entry));
            Assert.NotNull(await engine.Cancel(entry));
        }

        [Fact]
        public async Task A401RaisesDisconnected()
        {
            var (engine, entry) = await SendOne();
            string said = null;
            engine.Disconnected += m => said = m;
            // The device flagged Moi is this engine's own, so its key is revoked and the next
            // relay call answers 401.
            using (var api = new RelayClient(engine.Service))
                await api.DisconnectDevice((await api.Devices()).Single(d => d.Moi).Id);
            // The 401 comes back as a single Error event and raises Disconnected, while the entry
            // stays Sent so the request is not lost.
            var events = await engine.CheckPending();
            Assert.Equal("Error", events.Single().Kind);
            Assert.NotNull(said);
            Assert.Equal(Status.Sent, entry.Status);
        }

        [Fact]
        public async Task ApplyChangesReplaysOnceAfterAStaleVersion()
        {
            var mine = await Activate("Accueil");
            var other = await Activate("Consultation");
            // interfere counts how many of this device's POSTs meet a concurrent change; added
            // numbers the other device's vets, giving ordinals 22221, 22222.
            int interfere = 1, added = 0;
            // Another device changes the list just before each of this device's changes arrives.
            Relay.Receiving += req =>
            {
                // Only POSTs bearing this device's key are interfered with, and only while the
                // counter is above zero.
                if (req.HttpMethod != "POST" || req.Headers["Authorization"] != "Bearer " + mine.DeviceKey || interfere-- <= 0) return;
                using (var api = new RelayClient(other)) { api.GetVets().Wait(); api.AddVet(Vet("2222" + ++added, "Blanc")).Wait(); }
            };
            var settings = Settings();
            var res = await VetList.ApplyChanges(mine, settings, new List<Vet> { Vet("11111") }, new List<string>());
            Assert.Null(res.Error);
            // One interference: the first POST is stale, the list is reread with 22221, and the
            // single replay succeeds, so the other device's vet comes first and 11111 follows.
            Assert.Equal(new[] { "22221", "11111" }, settings.Vets.Select(v => v.Ordinal));

            interfere = 2;
            // Two interferences make the replay stale too; ApplyChanges then returns an Error
            // instead of trying again, and 33333 never reaches the local list.
            res = await VetList.ApplyChanges(mine, settings, new List<Vet> { Vet("33333") }, new List<string>());
            Assert.NotNull(res.Error);
            Assert.DoesNotContain(settings.Vets, v => v.Ordinal == "33333");
        }

        /// <summary>
        /// The request is sent from a second device with source "word" and signed, and optionally
        /// acknowledged with deletion. The engine under test runs on the first device with
        /// automatic Office download switched on.
        /// </summary>
        async Task<(Engine, string)> SignedOnAnotherDevice(bool deleted)
        {
            var settings = Settings(Vet("12345"));
            settings.SetAutoDownloadOffice(true);
            var engine = new Engine(await Activate("Accueil"), settings);
            using (var word = new RelayClient(await Activate("Consultation")))
            {
                string reference = await word.SendPdf(Pdf("Compte rendu.pdf"), "Compte rendu", Vet("12345"), "Compte rendu - signé.pdf", "word");
                PlayVet(reference, "signer");
                if (deleted) await word.Acknowledge(reference, true);
                return (engine, reference);
            }
        }

        [Fact]
        public async Task OfficeAutoDownloadFetchesASignedWordRequestOfAnotherDeviceOnce()
        {
            var (engine, reference) = await SignedOnAnotherDevice(false);
            var got = Assert.Single((await engine.OfficeAutoDownload()).Downloaded);
            Assert.Equal(reference, got.Ref);
            Assert.Equal(Path.Combine(Paths.DefaultReceptionFolder, "Compte rendu - signé.pdf"), got.LocalPath);
            // A second run downloads nothing, so a request already fetched is not fetched again.
            Assert.Empty((await engine.OfficeAutoDownload()).Downloaded);
        }

        [Fact]
        public async Task DownloadOtherSaysWhenThePdfIsAlreadyDeleted()
        {
            var (engine, _) = await SignedOnAnotherDevice(true);
            var other = Assert.Single(await engine.OtherDevicesDemandes());
            // The message also names the sending device between French quotes.
            var gone = await Assert.ThrowsAsync<ApiException>(() => engine.DownloadOther(other));
            Assert.Contains("n'est plus disponible", gone.Message);
            Assert.Contains("« Consultation »", gone.Message);
        }
    }
}
