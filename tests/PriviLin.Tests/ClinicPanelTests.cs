/*
 * Drives the clinic panel against two activated devices. After a reload it must label this device
 * "(ce poste)" and also list the other one. Clicking this device's own disconnect button must
 * raise SelfDisconnectRequested. Disconnecting the other device must drop it from the reloaded
 * list and make the relay answer that device's key with 401. Every message box raised during the
 * test is answered Yes, so confirmations don't block.
 */
using System.Linq;
using System.Windows.Forms;
using PriviLin.Core;
using PriviLin.UI;
using Xunit;

namespace PriviLin.Tests
{
    public class ClinicPanelTests : Isolated
    {
        [Fact]
        public void ListsTheClinicsDevicesAndDisconnectsAnotherOne()
        {
            // Both activations are awaited with .Result outside Ui.Run, so both devices exist on
            // the relay before the panel first loads.
            Connection mine = Activate("Accueil").Result, other = Activate("Consultation 1").Result;
            Ui.Run(async () =>
            {
                using (var form = new Form())
                using (Ui.Answer<Form>(f => { if (f.GetType().Name == "MessageBoxForm") f.DialogResult = DialogResult.Yes; }))
                {
                    var panel = new ClinicPanel(mine, 600);
                    bool self = false;
                    panel.SelfDisconnectRequested += () => self = true;
                    form.Controls.Add(panel);
                    form.Show();
                    await panel.Reload();
                    var names = Ui.All(panel).OfType<Label>().Select(l => l.Text).ToList();
                    Assert.Contains("Accueil (ce poste)", names);
                    Assert.Contains("Consultation 1", names);

                    Ui.All(panel).OfType<Button>().Single(b => b.Text == "Déconnecter ce poste").PerformClick();
                    Assert.True(self);
                    Ui.All(panel).OfType<Button>().Single(b => b.Text == "Déconnecter").PerformClick();
                    // The list is reread after the click rather than at once, so the test polls
                    // until the other device's label is gone.
                    await Ui.Until(() => !Ui.All(panel).OfType<Label>().Any(l => l.Text == "Consultation 1"), "la liste est relue sans l'autre poste");
                    // A 401 from Me shows the relay revoked the other device's key, not just that
                    // the panel hid it.
                    using (var api = new RelayClient(other))
                        Assert.Equal(401, (await Assert.ThrowsAsync<ApiException>(() => api.Me())).HttpStatus);
                }
            });
        }
    }
}
