using System;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace CalveTix.Launcher.Tests
{
    public class AbsturzTests : Umgebung
    {
        const string Log =
            "[   1000] [b3258_GTAProcess]  MainThrd/ Loading session\n" +
            "[   2000] [b3258_GTAProcess]  MainThrd/ Process crash captured. Crash dialog content:\n" +
            "[   2000] [b3258_GTAProcess]  MainThrd/ GTA5_b3258.exe+1691021\n" +
            "[   2000] [b3258_GTAProcess]  MainThrd/ Legacy crash hash: nine-ocean-tango\n";

        [Fact]
        public void TestZip_legt_Bericht_Logauszug_und_Dump_in_den_ZIP()
        {
            DateTime zeit = DateTime.Now.AddMinutes(-5);
            string dump = Datei(Path.Combine(Pruefung.FiveMApp, "crashes", "abc.dmp"), "MDMP-Inhalt", zeit);
            Datei(Path.Combine(Pruefung.FiveMApp, "logs", "CitizenFX_log_2026-12-13T120000.log"), Log, zeit.AddSeconds(30));
            string ziel = Ordner("zip");

            Absturz.TestZip(dump, ziel);

            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(ziel, "absturz-abc.zip")))
            {
                string bericht = Lesen(zip, "bericht.txt");
                Assert.Contains("Crash-Code: GTA5_b3258.exe+1691021", bericht);
                Assert.Contains("Legacy-Hash: nine-ocean-tango", bericht);
                Assert.Contains("Process crash captured", Lesen(zip, "log-auszug.txt"));
                Assert.Equal("MDMP-Inhalt", Lesen(zip, "abc.dmp"));
            }
        }

        internal static string Lesen(ZipArchive zip, string name)
        {
            using (var r = new StreamReader(zip.GetEntry(name).Open())) return r.ReadToEnd();
        }
    }
}
