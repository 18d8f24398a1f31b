using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using CalveTix.Ersatz;
using Xunit;

namespace CalveTix.Launcher.Tests
{
    /// <summary>FiveM-Absturzberichte: bauen, an den Ersatzserver senden, gesendete merken.</summary>
    public class AbsturzTests : Umgebung
    {
        static readonly string Standardziel = Absturz.ZielAdresse;

        /// <summary>
        /// ZipBauen searches from "Process crash captured" onward, so its regex finds
        /// GTA5_b3258.exe+1691021 on the next line; the legacy hash is the trimmed text after the
        /// colon, nine-ocean-tango.
        /// </summary>
        const string Log =
            "[   1000] [b3258_GTAProcess]  MainThrd/ Loading session\n" +
            "[   2000] [b3258_GTAProcess]  MainThrd/ Process crash captured. Crash dialog content:\n" +
            "[   2000] [b3258_GTAProcess]  MainThrd/ GTA5_b3258.exe+1691021\n" +
            "[   2000] [b3258_GTAProcess]  MainThrd/ Legacy crash hash: nine-ocean-tango\n";

        /// <summary>
        /// A dump 5 minutes old is newer than this and gets sent; one 2 days old fails
        /// OffeneSenden's write-time filter.
        /// </summary>
        static DateTime Ab { get { return DateTime.Now.AddHours(-24); } }

        string Dump(string name, DateTime zeit)
        {
            // Dating the log 30 seconds after the dump makes LogZumDump, which picks the earliest
            // log at or after the dump time, pair them.
            Datei(Path.Combine(Pruefung.FiveMApp, "logs", "CitizenFX_log_" + name + ".log"), Log, zeit.AddSeconds(30));
            return Datei(Path.Combine(Pruefung.FiveMApp, "crashes", name + ".dmp"), "MDMP " + name, zeit);
        }

        string[] Empfangen() { return Directory.GetFiles(Path.Combine(Wurzel, "empfangen")); }

        public override void Dispose()
        {
            Absturz.ZielAdresse = Standardziel;
            base.Dispose();
        }

        [Fact]
        public void TestZip_legt_Bericht_Logauszug_und_Dump_in_den_ZIP()
        {
            string dump = Dump("abc", DateTime.Now.AddMinutes(-5));
            string ziel = Ordner("zip");

            Absturz.TestZip(dump, ziel);

            // ZipBauen names the archive absturz- plus the dump name without extension, so abc
            // gives absturz-abc.zip.
            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(ziel, "absturz-abc.zip")))
            {
                string bericht = Lesen(zip, "bericht.txt");
                Assert.Contains("Crash-Code: GTA5_b3258.exe+1691021", bericht);
                Assert.Contains("Legacy-Hash: nine-ocean-tango", bericht);
                Assert.Contains("Process crash captured", Lesen(zip, "log-auszug.txt"));
                Assert.Equal("MDMP abc", Lesen(zip, "abc.dmp"));
            }
        }

        [Fact]
        public void OffeneSenden_schickt_einen_neuen_Dump_genau_einmal_und_keinen_alten()
        {
            Absturz.ZielAdresse = Server() + Ersatzserver.AbsturzPfad;
            Dump("neu", DateTime.Now.AddMinutes(-5));
            Dump("alt", DateTime.Now.AddDays(-2));

            List<AbsturzBericht> gesendet = Absturz.OffeneSenden(Ab);

            Assert.Single(gesendet);
            Assert.Equal("nine-ocean-tango", gesendet[0].Legacy);
            string[] empfangen = Empfangen();
            Assert.Single(empfangen);
            using (ZipArchive zip = ZipFile.OpenRead(empfangen[0]))
            {
                Assert.Contains("Crash-Code: GTA5_b3258.exe+1691021", Lesen(zip, "bericht.txt"));
                Assert.Contains("Legacy crash hash", Lesen(zip, "log-auszug.txt"));
                Assert.Equal("MDMP neu", Lesen(zip, "neu.dmp"));
            }
            // neu is now listed in absturz-gesendet.txt and alt is still too old, so nothing more
            // is sent.
            Assert.Empty(Absturz.OffeneSenden(Ab));
            Assert.Single(Empfangen());
        }

        [Fact]
        public void Ein_gescheitertes_Senden_bleibt_offen()
        {
            Dump("neu", DateTime.Now.AddMinutes(-5));
            // Nothing answers on this port, so Senden returns 0 and the dump is not recorded; the
            // next call with a working target sends it.
            Absturz.ZielAdresse = "http://127.0.0.1:" + FreierPort() + Ersatzserver.AbsturzPfad;
            Assert.Empty(Absturz.OffeneSenden(Ab));

            Absturz.ZielAdresse = Server() + Ersatzserver.AbsturzPfad;
            Assert.Single(Absturz.OffeneSenden(Ab));
        }

        [Fact]
        public void TestSenden_gibt_den_Status_des_Empfaengers()
        {
            Absturz.TestZip(Dump("abc", DateTime.Now), Ordner("zip"));
            string zip = Path.Combine(Wurzel, "zip", "absturz-abc.zip");
            string keinZip = Datei(Path.Combine(Wurzel, "kein.zip"), "kein ZIP", DateTime.Now);
            Absturz.ZielAdresse = Server() + Ersatzserver.AbsturzPfad;

            Assert.Equal(200, Absturz.TestSenden(zip));
            Assert.Equal(400, Absturz.TestSenden(keinZip));
            Absturz.ZielAdresse = "http://127.0.0.1:" + FreierPort() + Ersatzserver.AbsturzPfad;
            Assert.Equal(0, Absturz.TestSenden(zip));
        }

        static string Lesen(ZipArchive zip, string name)
        {
            using (var r = new StreamReader(zip.GetEntry(name).Open())) return r.ReadToEnd();
        }
    }
}
