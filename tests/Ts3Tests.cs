/*
 * Tests Ts3Einrichtung.Einrichten on fixture databases and reads the result back through Lesen as
 * a Ts3Stand. The tests check that a second run changes nothing and that an existing bookmark is
 * adjusted instead of duplicated. They also cover a bad checksum, which leaves the bookmarks
 * alone, and a broken blob, which rolls back everything. The last test checks how
 * Werkzeug.TeamSpeakOeffnen depends on the bookmark's auto-connect flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace CalveTix.Launcher.Tests
{
    /// <summary>TeamSpeak 3 für CALVETIX einrichten, und „Jetzt spielen“ öffnet es.</summary>
    public class Ts3Tests : Umgebung
    {
        /// <summary>
        /// The database lives under the test root instead of DbPfad, because these tests call
        /// Einrichten directly.
        /// </summary>
        string Db() { return Ts3Db.Anlegen(Path.Combine(Wurzel, "TS3Client", "settings.db")); }

        [Fact]
        public void Einrichten_macht_TeamSpeak_fertig_und_ein_zweiter_Lauf_aendert_nichts()
        {
            string db = Db();
            Ts3Einrichtung.Einrichten(db, Ts3Einrichtung.Adresse, "AV | Nachtfalke");

            Ts3Stand stand = Ts3Einrichtung.Lesen(db);
            // If the assertion fails, Offen() supplies the list of open points as the failure
            // message.
            Assert.True(stand.Fertig, stand.Offen());
            Assert.Equal("AV | Nachtfalke", stand.Nickname);
            // Einrichten keeps a copy of the original database next to it.
            Assert.True(File.Exists(db + ".vor-calvetix"));
            // The returned list holds the changes made, so an empty list shows the second run was
            // a no-op.
            Assert.Empty(Ts3Einrichtung.Einrichten(db, Ts3Einrichtung.Adresse, "AV | Nachtfalke"));
        }

        [Fact]
        public void Vorhandenes_Lesezeichen_auf_die_Adresse_wird_angepasst()
        {
            string db = Db();
            // The same address with port 9987 counts as a match, so this bookmark must be updated
            // rather than a second one added.
            Ts3Db.Eintragen(db, Ts3Db.Lesezeichen(Ts3Einrichtung.Adresse + ":9987", false, "Alt"), true);

            Ts3Einrichtung.Einrichten(db, Ts3Einrichtung.Adresse, "Neu");

            Ts3Stand stand = Ts3Einrichtung.Lesen(db);
            Assert.True(stand.AutoVerbinden);
            Assert.Equal("Neu", stand.Nickname);
            Assert.Single(Ts3Db.Blobs(db));
            // The new checksum fits, so a second run finds the bookmark and changes nothing.
            Assert.Empty(Ts3Einrichtung.Einrichten(db, Ts3Einrichtung.Adresse, "Neu"));
        }

        [Fact]
        public void Falsche_Pruefsumme_laesst_die_Lesezeichen_unberuehrt()
        {
            string db = Db();
            byte[] alt = Ts3Db.Lesezeichen("anderer.server.example", false, "");
            Ts3Db.Eintragen(db, alt, false);

            // The overload without a nickname is used here.
            List<string> log = Ts3Einrichtung.Einrichten(db, Ts3Einrichtung.Adresse);

            Assert.Contains(log, z => z.StartsWith("Checksumme passt nicht"));
            // The checksum mismatch protects the bookmark rows, but the sound setting is still
            // changed, as the next lines show.
            Assert.Equal(new[] { alt }, Ts3Db.Blobs(db));
            Ts3Stand stand = Ts3Einrichtung.Lesen(db);
            Assert.True(stand.TonAus);
            Assert.False(stand.Lesezeichen);
        }

        [Fact]
        public void Kaputtes_Lesezeichen_rollt_die_ganze_Einrichtung_zurueck()
        {
            string db = Db();
            // A one-byte blob that cannot be parsed, stored with a correct checksum so that
            // Einrichten actually tries to parse it.
            Ts3Db.Eintragen(db, new byte[] { 0x82 }, true);

            Assert.ThrowsAny<FormatException>(() => Ts3Einrichtung.Einrichten(db, Ts3Einrichtung.Adresse));

            // Sound and SaltyChat are still in their original state, so the changes made before
            // the parse error did not persist.
            Ts3Stand stand = Ts3Einrichtung.Lesen(db);
            Assert.False(stand.TonAus);
            Assert.False(stand.SaltyAktiv);
        }

        [Fact]
        public void TeamSpeakOeffnen_nimmt_das_Lesezeichen_nur_wenn_es_beim_Start_verbindet()
        {
            Ts3Installieren();
            string db = Ts3Db.Anlegen(Ts3Einrichtung.DbPfad());
            Ts3Db.Eintragen(db, Ts3Db.Lesezeichen(Ts3Einrichtung.Adresse, false, ""), true);
            // The bookmark does not connect on start, so TeamSpeak is opened through a ts3server
            // link instead.
            Assert.Equal("ts3server-Link geöffnet", Werkzeug.TeamSpeakOeffnen("AV | Nachtfalke"));

            Ts3Einrichtung.Einrichten(db, Ts3Einrichtung.Adresse);
            // Einrichten turns on connect-on-start, and from then on starting TeamSpeak is enough.
            Assert.Equal("TeamSpeak gestartet (Lesezeichen verbindet)", Werkzeug.TeamSpeakOeffnen("AV | Nachtfalke"));
        }
    }
}
