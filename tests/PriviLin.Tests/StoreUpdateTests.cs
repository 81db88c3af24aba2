/*
 * Runs the store update install bound to a shown window and expects the no-update message as its
 * result.
 */
using System.Windows.Forms;
using PriviLin.Core;
using Xunit;

namespace PriviLin.Tests
{
    public class StoreUpdateTests : Isolated
    {
        [Fact]
        public void InstallBoundToAWindowReportsThatNoUpdateIsAvailable() => Ui.Run(async () =>
        {
            using (var host = new Form())
            {
                host.Show();
                Assert.Equal("Aucune mise à jour disponible.", await StoreUpdates.Install(host.Handle));
            }
        });
    }
}
