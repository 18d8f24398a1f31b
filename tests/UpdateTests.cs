using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace CalveTix.Launcher.Tests
{
    /// <summary>Das Selbstupdate gegen den Ersatzserver als Update-Quelle.</summary>
    public class UpdateTests : Umgebung
    {
        readonly string neueExe;

        public UpdateTests()
        {
            neueExe = Datei(Path.Combine(Wurzel, "neu.exe"), "die neue Fassung", DateTime.Now);
            Update.TestQuelle = true;
        }

        public override void Dispose()
        {
            Update.TestQuelle = false;
            Update.QuelleAdresse = Update.Quelle;
            base.Dispose();
        }

        string Quelle(string version) { return Server(neueExe, version) + "/launcher-version.json"; }

        [Fact]
        public async Task Pruefen_findet_die_neuere_Version_und_Laden_holt_sie_geprueft()
        {
            Update.QuelleAdresse = Quelle("1.4.0");

            UpdateInfo info = await Update.Pruefen();

            Assert.Equal("1.4.0", info.Version);
            Assert.Equal("Testupdate", info.Hinweis);
            // A successful check records its time in the settings as UTC.
            Assert.True(DateTime.UtcNow - Einstellungen.LetztePruefung < TimeSpan.FromMinutes(1));
            // The download is checked against the hash given in info, and the result must match
            // the served file byte for byte.
            string datei = await Update.Laden(info, null);
            Assert.Equal(File.ReadAllBytes(neueExe), File.ReadAllBytes(datei));
        }

        [Fact]
        public async Task Dieselbe_Version_ist_kein_Update()
        {
            Update.QuelleAdresse = Quelle("1.3.2");

            // 1.3.2 compares equal to the running launcher's version, so it counts as no update.
            Assert.Null(await Update.Pruefen());
        }

        [Fact]
        public async Task Http_ohne_Testschalter_wird_abgelehnt()
        {
            Update.QuelleAdresse = Quelle("1.4.0");
            UpdateInfo info = await Update.Pruefen();
            // Switching the flag off after a successful check shows that both Pruefen and Laden
            // test it again on every call.
            Update.TestQuelle = false;

            Assert.Null(await Update.Pruefen());
            await Assert.ThrowsAsync<InvalidOperationException>(() => Update.Laden(info, null));
        }

        [Fact]
        public async Task Falsche_Pruefsumme_wird_abgelehnt_und_die_Datei_geloescht()
        {
            Update.QuelleAdresse = Quelle("1.4.0");
            UpdateInfo info = await Update.Pruefen();
            // The expected hash is replaced by a different 64-digit value, so the downloaded file
            // cannot match it.
            info.Sha256 = new string('0', 64);

            await Assert.ThrowsAsync<InvalidDataException>(() => Update.Laden(info, null));

            // On failure, the partly or fully downloaded file is removed from the temp folder.
            Assert.Empty(Directory.GetFiles(Werkzeug.TempOrdner, "CalveTix-Launcher-*"));
        }

        [Theory]
        [InlineData("1.3", "1.3.0", 0)]            // fehlende Teile zählen als 0
        [InlineData("1.10", "1.9", 1)]             // Zahlen, nicht Text
        [InlineData("v1.4.0-beta15", "1.4.0", 0)]  // v davor und -beta dahinter zählen nicht
        [InlineData("1.3.1", "1.3.2", -1)]
        public void Vergleich_zaehlt_die_Teile_als_Zahlen(string a, string b, int erwartet)
        {
            // Only the sign counts, because Vergleich may return any positive or negative
            // magnitude.
            Assert.Equal(erwartet, Math.Sign(Update.Vergleich(a, b)));
        }
    }
}
