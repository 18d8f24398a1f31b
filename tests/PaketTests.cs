/*
 * Checks the diagnostic report that Paket produces when the test process runs outside any MSIX
 * package.
 */
using Xunit;

namespace CalveTix.Launcher.Tests
{
    /// <summary>--paket-diagnose außerhalb eines MSIX-Pakets.</summary>
    public class PaketTests
    {
        [Fact]
        public void Diagnose_meldet_kein_Paket_und_zeigt_den_StartupTask_Fehler()
        {
            string bericht = Paket.Diagnose();

            Assert.StartsWith("Paket aktiv: False", bericht);
            Assert.Contains("Durch Autostart: False", bericht);
            // Only the label is checked, because the text of the StartupTask error that follows
            // depends on the machine.
            Assert.Contains("GetAsync: ", bericht);
        }
    }
}
