/*
 * Fills the code-request form twice from inside its own dialog. First the e-mail has no dot after
 * the @, which must show the invalid-address label and send nothing to the relay. Then a full
 * address is given, which must send exactly one request with every field as typed and end on a
 * message box quoting the address. The dialog must then close with OK.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PriviLin.UI;
using Xunit;

namespace PriviLin.Tests
{
    public class RequestCodeTests : Isolated
    {
        [Fact]
        public void RequestReachesTheRelayOnlyWithAWellFormedEmail() => Ui.Run(() =>
        {
            var refused = new List<string>();
            string shown = null;
            using (Ui.Answer<RequestCodeForm>(f =>
            {
                var boxes = Ui.All(f).OfType<TextBox>().ToList();
                // Values fill the text boxes in on-screen order; the empty third one is the
                // ordinal, which the relay receives as an empty string.
                string[] values = { "Roy", "Ana", "", "Clinique des Tilleuls", "Nantes", "accueil@tilleuls" };
                for (int i = 0; i < values.Length; i++) boxes[i].Text = values[i];
                var send = Ui.All(f).OfType<Button>().Single(b => b.Text == "Envoyer la demande");
                send.PerformClick();
                refused.AddRange(Ui.All(f).OfType<Label>().Select(l => l.Text).Where(t => t.Contains("e-mail n'est pas valide")));
                // The relay's request count is taken between the two clicks, so the final check
                // proves the refused click sent nothing.
                refused.Add(Relay.CodeRequests.Count.ToString());
                boxes[5].Text = "accueil@tilleuls.fr";
                send.PerformClick();
            }))
            using (Ui.Answer<Form>(f =>
            {
                if (f.GetType().Name != "MessageBoxForm") return;
                // The box's text is read by reflection from the non-public msgbox_text field.
                shown = (string)f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f);
                f.DialogResult = DialogResult.OK;
            }))
            using (var owner = new Form())
            using (var form = new RequestCodeForm("DEV"))
            {
                owner.Show();
                Assert.Equal(DialogResult.OK, form.ShowDialog(owner));
            }
            Assert.Equal(new[] { "L'adresse e-mail n'est pas valide.", "0" }, refused);
            var request = Assert.Single(Relay.CodeRequests);
            Assert.Equal("Roy", request["nom"]);
            Assert.Equal("Ana", request["prenom"]);
            Assert.Equal("", request["ordinal"]);
            Assert.Equal("Clinique des Tilleuls", request["clinique"]);
            Assert.Equal("Nantes", request["ville"]);
            Assert.Equal("accueil@tilleuls.fr", request["email"]);
            Assert.Contains("accueil@tilleuls.fr", shown);
        });
    }
}
