/*
 * Tests how FiveMName writes a display name into FiveM's LevelDB write-ahead log and reads it
 * back. Each test starts with the empty 000005.log that the constructor creates. It then calls
 * Setzen and inspects either the raw log bytes or the name that Aktuell returns. Together the
 * tests cover the encoding prefix, records split across the 32 KiB block boundary, records with a
 * bad checksum, the LOCK file and the fallback to CitizenFX logs.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CalveTix.Launcher.Tests
{
    /// <summary>Den Anzeigenamen in FiveMs LevelDB schreiben und wieder lesen.</summary>
    public class FiveMNameTests : Umgebung
    {
        readonly string ordner, log;

        public FiveMNameTests()
        {
            ordner = FiveMName.LevelDbOrdner;
            // The log starts empty with a current timestamp, and Setzen appends its records here,
            // which is why the tests can read the file back directly.
            log = Datei(Path.Combine(ordner, "000005.log"), "", DateTime.Now);
        }

        [Theory]
        [InlineData("AV | Nachtfalke", 1)]   // nur Latin-1: Präfix 1
        [InlineData("Łukasz Żółw", 0)]       // sonst UTF-16LE: Präfix 0
        public void Setzen_und_Aktuell_lesen_den_Namen_zurueck(string name, byte praefix)
        {
            FiveMName.Setzen(ordner, name);

            Assert.Equal(name, FiveMName.Aktuell(ordner));
            ulong seq;
            // LogEintraege parses the raw log bytes, and the last entry is the record just written
            // by Setzen; its first value byte is the encoding prefix.
            byte[] wert = FiveMName.LogEintraege(File.ReadAllBytes(log), out seq).Last().Value;
            Assert.Equal(praefix, wert[0]);
        }

        [Fact]
        public void Ein_Eintrag_ueber_die_32_KiB_Blockgrenze_wird_gelesen()
        {
            // 65 bytes of record around a name of n characters: the first one ends 10 bytes before
            // the block boundary, so the second one has to be split across it.
            FiveMName.Setzen(ordner, new string('A', 32768 - 10 - 65));
            // Trace: 'A' is Latin-1, so each character takes one byte, and 32693 characters plus
            // 65 bytes of overhead give 32758 bytes, exactly 10 short of 32768.
            Assert.Equal(32768 - 10, new FileInfo(log).Length);

            FiveMName.Setzen(ordner, "AV | Nachtfalke");

            byte[] d = File.ReadAllBytes(log);
            // A LevelDB record header is 7 bytes (4 checksum, 2 length, 1 type), so the type byte
            // sits at offset 6. The 10 remaining bytes hold that header plus 3 payload bytes.
            Assert.Equal(2, d[32768 - 10 + 6]);   // FIRST fills the rest of the first block,
            // The new block begins with its own 7-byte header, so its type byte sits at 32768 + 6.
            Assert.Equal(4, d[32768 + 6]);        // LAST opens the second one
            Assert.Equal("AV | Nachtfalke", FiveMName.Aktuell(ordner));
        }

        [Fact]
        public void Ein_Satz_mit_falscher_Pruefsumme_zaehlt_nicht()
        {
            FiveMName.Setzen(ordner, "Erster");
            FiveMName.Setzen(ordner, "Zweiter");
            byte[] d = File.ReadAllBytes(log);
            // Flipping the last byte corrupts the payload of the "Zweiter" record, so its checksum
            // no longer matches and Aktuell must skip it.
            d[d.Length - 1] ^= 0xFF;
            File.WriteAllBytes(log, d);

            Assert.Equal("Erster", FiveMName.Aktuell(ordner));
        }

        [Fact]
        public void Solange_FiveM_die_LOCK_Datei_haelt_wird_nichts_geschrieben()
        {
            string sperre = Datei(Path.Combine(ordner, "LOCK"), "", DateTime.Now);
            // FileShare.None holds the LOCK file exclusively, which is the state this test checks
            // for.
            using (new FileStream(sperre, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                IOException e = Assert.Throws<IOException>(() => FiveMName.Setzen(ordner, "AV | Nachtfalke"));
                Assert.Contains("FiveM läuft noch", e.Message);
            }
            // Not even part of a record may reach the log while the lock is held.
            Assert.Equal(0, new FileInfo(log).Length);
        }

        [Fact]
        public void Ohne_LevelDB_Eintrag_gilt_das_juengste_CitizenFX_Log()
        {
            string logs = Path.Combine(Pruefung.FiveMApp, "logs");
            // The LevelDB log is still empty, so Aktuell has to read the CitizenFX logs. The files
            // get timestamps two hours and one hour old, so the newer one wins.
            Datei(Path.Combine(logs, "CitizenFX_log_1.log"), "x\nLoaded nickname: Alt\n", DateTime.Now.AddHours(-2));
            Datei(Path.Combine(logs, "CitizenFX_log_2.log"), "Loaded nickname: Vorher\nLoaded nickname: Neu\n", DateTime.Now.AddHours(-1));

            // Within the newest log, the last "Loaded nickname" line counts, so "Neu" wins over
            // "Vorher".
            Assert.Equal("Neu", FiveMName.Aktuell(ordner));
        }
    }
}
