/*
 * Tests three Werkzeug helpers. CacheLeeren deletes FiveM cache folders in a quick mode and a
 * thorough mode and reports counts and bytes. Laden downloads to TempOrdner through a .teil file
 * while reporting progress. StatusHolen reads the player count from a status URL and reports
 * offline when no one answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using CalveTix.Ersatz;
using Xunit;

namespace CalveTix.Launcher.Tests
{
    /// <summary>FiveMs Cache leeren, der Download, den die Installieren-Knöpfe nutzen, und der Server-Status.</summary>
    public class WerkzeugTests : Umgebung
    {
        /// <summary>
        /// Creates six files of 5, 3, 1, 2, 1 and 11 bytes. Only the 11-byte nui-storage file holds
        /// settings.
        /// </summary>
        string FiveMAnlegen()
        {
            string app = Pruefung.FiveMApp;
            Datei(Path.Combine(app, "crashes", "a.dmp"), "12345", DateTime.Now);
            Datei(Path.Combine(app, "logs", "CitizenFX_log_1.log"), "123", DateTime.Now);
            Datei(Path.Combine(app, "data", "cache", "priv", "c.bin"), "1", DateTime.Now);
            Datei(Path.Combine(app, "data", "server-cache", "d.bin"), "12", DateTime.Now);
            Datei(Path.Combine(app, "data", "server-cache-priv", "e.bin"), "1", DateTime.Now);
            Datei(Path.Combine(app, "data", "nui-storage", "f.ldb"), "Einstellung", DateTime.Now);
            return app;
        }

        [Fact]
        public async Task CacheLeeren_schnell_laesst_die_Einstellungen_in_data_stehen()
        {
            string app = FiveMAnlegen();

            CacheBericht b = await Werkzeug.CacheLeeren(false);

            // Quick mode deletes five files: crashes, logs, cache, server-cache and
            // server-cache-priv, totalling 5 + 3 + 1 + 2 + 1 = 12 bytes.
            Assert.Equal(5, b.Geloescht);
            Assert.Equal(12, b.Bytes);
            Assert.Equal(0, b.Gesperrt);
            Assert.True(File.Exists(Path.Combine(app, "data", "nui-storage", "f.ldb")));
            Assert.False(Directory.Exists(Path.Combine(app, "data", "cache")));
            // The crashes folder is emptied but kept, while data/cache is removed entirely.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(app, "crashes")));
        }

        [Fact]
        public async Task CacheLeeren_gruendlich_leert_den_ganzen_data_Ordner()
        {
            string app = FiveMAnlegen();

            CacheBericht b = await Werkzeug.CacheLeeren(true);

            // Thorough mode also takes nui-storage: six files and 12 + 11 = 23 bytes, leaving data
            // empty but present.
            Assert.Equal(6, b.Geloescht);
            Assert.Equal(23, b.Bytes);
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(app, "data")));
        }

        [Fact]
        public async Task Laden_holt_die_Datei_mit_Fortschritt()
        {
            string quelle = Datei(Path.Combine(Wurzel, "quelle.exe"), new string('x', 300000), DateTime.Now);
            string basis = Server(quelle, "1.4.0");
            var fortschritt = new List<double>();

            // The lock is there because the progress callback may run on a different thread from
            // the test.
            string datei = await Werkzeug.Laden(basis + Ersatzserver.ExePfad, "TeamSpeak3-Client.exe", p => { lock (fortschritt) fortschritt.Add(p); });

            Assert.Equal(Path.Combine(Werkzeug.TempOrdner, "TeamSpeak3-Client.exe"), datei);
            Assert.Equal(File.ReadAllBytes(quelle), File.ReadAllBytes(datei));
            // The download goes through a .teil file, which must be gone once the final name
            // exists.
            Assert.False(File.Exists(datei + ".teil"));
            // The final report of 1.0 shows that progress reached completion.
            lock (fortschritt) Assert.Contains(1.0, fortschritt);
        }

        [Fact]
        public async Task Laden_wirft_wenn_die_Datei_fehlt_und_legt_keine_an()
        {
            string basis = Server();

            // A missing remote file surfaces as a WebException, and no target file may be left
            // behind.
            await Assert.ThrowsAsync<WebException>(() => Werkzeug.Laden(basis + "/downloads/fehlt.exe", "fehlt.exe", null));

            Assert.False(File.Exists(Path.Combine(Werkzeug.TempOrdner, "fehlt.exe")));
        }

        [Fact]
        public async Task StatusHolen_meldet_die_Spieler_und_offline_wenn_niemand_antwortet()
        {
            // StatusAdresse is static, so the finally block restores the default for other tests.
            string standard = Werkzeug.StatusAdresse;
            try
            {
                Werkzeug.StatusAdresse = Server(spieler: 20, max: 128) + Ersatzserver.StatusPfad;
                ServerStatus s = await Werkzeug.StatusHolen();
                Assert.True(s.Online);
                Assert.Equal(20, s.Spieler);
                Assert.Equal(128, s.Max);

                // FreierPort returns a port with no listener, so the request fails. StatusHolen
                // reports this as offline rather than throwing.
                Werkzeug.StatusAdresse = "http://127.0.0.1:" + FreierPort() + Ersatzserver.StatusPfad;
                s = await Werkzeug.StatusHolen();
                Assert.False(s.Online);
            }
            finally { Werkzeug.StatusAdresse = standard; }
        }
    }
}
