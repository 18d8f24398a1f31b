/*
 * Builds a TeamSpeak 3 settings.db fixture through SqliteDb for the setup tests. Anlegen creates
 * the tables and default rows. Lesezeichen encodes a bookmark with ProtobufCodec, and Eintragen
 * stores it next to its SHA-1 checksum row. Blobs reads the bookmarks back so tests can see
 * whether Einrichten changed them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace CalveTix.Launcher.Tests
{
    /// <summary>Eine settings.db des TeamSpeak-3-Clients, wie sie nach dem ersten Start aussieht.</summary>
    internal static class Ts3Db
    {
        /// <summary>Die drei Tabellen, Ton an, SaltyChat bekannt, aber aus; keine Lesezeichen.</summary>
        public static string Anlegen(string pfad)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(pfad));
            // Writing an empty array truncates any existing file, so every fixture starts from an
            // empty database.
            File.WriteAllBytes(pfad, new byte[0]);
            using (var d = new SqliteDb(pfad, true))
            {
                foreach (string t in new[] { "Notifications", "Addons", "ProtobufItems" })
                    d.Ausfuehren("CREATE TABLE " + t + " (timestamp integer unsigned NOT NULL, key varchar NOT NULL UNIQUE, value varchar)");
                d.Ausfuehren("INSERT INTO Notifications (timestamp, key, value) VALUES (?, ?, ?)", 1, "SoundPack", "default");
                d.Ausfuehren("INSERT INTO Addons (timestamp, key, value) VALUES (?, ?, ?)", 1, "saltychat_win64", "type=PLUGIN\ninfo=SaltyChat\nenabled=false");
            }
            return pfad;
        }

        /// <summary>Ein Lesezeichen-Blob mit Element (Feld 16): Adresse, Nickname, Beim Start verbinden.</summary>
        public static byte[] Lesezeichen(string adresse, bool autoVerbinden, string nickname)
        {
            // Field 14 is written as a varint that is 1 or 0. The element is then nested as raw
            // bytes in field 16 of the outer message.
            var element = new List<PbFeld> { PbFeld.StringField(1, "Alt"), PbFeld.StringField(2, adresse),
                PbFeld.StringField(4, nickname), PbFeld.VarintField(14, autoVerbinden ? 1 : 0) };
            // A fresh GUID in field 2 makes each generated blob different, even for identical
            // arguments.
            return ProtobufCodec.Schreiben(new List<PbFeld> { PbFeld.StringField(2, Guid.NewGuid().ToString()),
                PbFeld.VarintField(4, 0), PbFeld.BytesField(16, ProtobufCodec.Schreiben(element)) });
        }

        /// <summary>Den Blob als einzigen Eintrag (Schlüssel 1) speichern, mit passender oder falscher SHA-1-Prüfsumme.</summary>
        public static void Eintragen(string pfad, byte[] wert, bool pruefsummeStimmt)
        {
            byte[] summe;
            // The checksum covers exactly the stored blob bytes.
            using (var sha = SHA1.Create()) summe = sha.ComputeHash(wert);
            // Flipping one byte is enough to turn the correct hash into a mismatch.
            if (!pruefsummeStimmt) summe[0] ^= 0xFF;
            using (var d = new SqliteDb(pfad, true))
            {
                // Because of the UNIQUE key, Eintragen can run only once per database; a second
                // call would insert key 1 and Checksum again.
                d.Ausfuehren("INSERT INTO ProtobufItems (timestamp, key, value) VALUES (?, ?, ?)", 1, 1, wert);
                d.Ausfuehren("INSERT INTO ProtobufItems (timestamp, key, value) VALUES (?, ?, ?)", 1, "Checksum", summe);
            }
        }

        /// <summary>Die Lesezeichen-Blobs, ohne Prüfsumme.</summary>
        public static List<byte[]> Blobs(string pfad)
        {
            var blobs = new List<byte[]>();
            using (var d = new SqliteDb(pfad, false))
                foreach (var r in d.Abfrage("SELECT value FROM ProtobufItems WHERE key <> ?", "Checksum")) blobs.Add((byte[])r["value"]);
            return blobs;
        }
    }
}
