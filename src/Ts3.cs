/*
 * Reads and changes a voice client's SQLite settings file: it turns notification sounds off,
 * enables one plugin add-on, and makes a bookmark to the server address connect on start. Lesen
 * works on a temporary copy and fills a Ts3Stand. Einrichten edits the live file inside a single
 * IMMEDIATE transaction, makes a one-time backup first, and returns a log of what changed.
 * Bookmarks are protobuf blobs in ProtobufItems, which ProtobufCodec decodes into ordered PbFeld
 * lists so that unknown fields survive a rewrite. Changing any blob means recomputing a SHA-1 over
 * all non-Checksum blobs in key-number order, and bookmarks are left untouched when the stored
 * checksum does not match that recomputation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace CalveTix.Launcher
{
    /// <summary>
    /// Richtet den TeamSpeak-3-Client ein: Benachrichtigungstöne aus, SaltyChat an und ein
    /// Lesezeichen auf den Server mit „Beim Start verbinden“.
    ///
    /// Die Einstellungen stehen in settings.db (eine SQLite-Datenbank).
    ///   Notifications  key='SoundPack'  value='nosounds' schaltet den Ton ab.
    ///   Addons         value ist ein mehrzeiliger key=value-Block.
    ///   ProtobufItems  Lesezeichen als Protobuf, Feld 16 = Element, darin Feld 14 = Beim Start verbinden.
    ///                  Über alle Blobs zusammen steht unter key='Checksum' eine SHA-1-Prüfsumme.
    /// </summary>
    internal static class Ts3Einrichtung
    {
        /// <summary>
        /// Compared by IstAvenue after Host strips the port and trailing dots, ignoring case; Name
        /// becomes field 1 (the label) of a newly created bookmark.
        /// </summary>
        public const string Adresse = "ts.calvetix.example";
        public const string Name = "BLAUHAFEN";

        /// <summary>
        /// Written as field 5 of every item that Lesezeichen creates.
        /// </summary>
        const string Leer = "ffffffff-ffff-ffff-ffff-ffffffffffff";

        /// <summary>Wo die Einstellungsdatenbank des TeamSpeak-Clients liegt.</summary>
        public static string DbPfad()
        {
            // Fetched once before the loop; it is only used when a registry entry has
            // ConfigLocation equal to "1".
            string ordner = Pruefung.Ts3Ordner();
            // Tries current user before local machine and the 64-bit view before the 32-bit one;
            // the first hit with ConfigLocation "1" and a known folder returns
            // <folder>\config\settings.db.
            foreach (RegistryHive bereich in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            foreach (RegistryView ansicht in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                // A hive or view that cannot be opened (for example access denied) is skipped and
                // the next combination is tried.
                try
                {
                    using (RegistryKey basis = RegistryKey.OpenBaseKey(bereich, ansicht))
                    using (RegistryKey ts = basis.OpenSubKey(@"SOFTWARE\TeamSpeak 3 Client"))
                    {
                        object art = ts?.GetValue("ConfigLocation");
                        if (art != null && art.ToString() == "1" && ordner != null)
                            return Path.Combine(ordner, "config", "settings.db");
                    }
                }
                catch (Exception) { }
            }
            // Fallback when no registry entry selects folder mode: the per-user roaming
            // application data folder.
            return Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), "TS3Client", "settings.db");
        }

        // === Bestandsaufnahme ===

        public static Ts3Stand Lesen(string db)
        {
            // For a missing file the state returns with DbDa false and every other field at its
            // default.
            var s = new Ts3Stand { Db = db, DbDa = File.Exists(db) };
            if (!s.DbDa) return s;

            // Arbeitskopie: die Datenbank des Clients selbst bleibt unberührt.
            string kopie = Path.Combine(Path.GetTempPath(), "BLAUHAFEN Launcher", "ts3-pruefung.db");
            // Any failure while copying or reading is stored in s.Fehler instead of being thrown,
            // so the returned state may be only partly filled.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(kopie));
                // The temp file has a fixed name and is overwritten on each call; the finally
                // block deletes it even when evaluation throws.
                File.Copy(db, kopie, true);
                using (var kopieDb = new SqliteDb(kopie, false)) Auswerten(kopieDb, s);
            }
            catch (Exception e) { s.Fehler = e.Message; }
            finally { try { File.Delete(kopie); } catch (Exception) { } }
            return s;
        }

        static void Auswerten(SqliteDb d, Ts3Stand s)
        {
            // If several SoundPack rows exist, the last row read decides TonAus.
            foreach (var r in d.Abfrage("SELECT value FROM Notifications WHERE key = 'SoundPack'"))
                s.TonAus = Text(r["value"]) == "nosounds";

            foreach (var r in d.Abfrage("SELECT value FROM Addons"))
            {
                string zeilen = Text(r["value"]);
                // Only a literal "false" counts as disabled, so a block without an enabled line
                // reads as active; the last matching add-on row wins.
                if (IstSalty(zeilen)) { s.SaltyBekannt = true; s.SaltyAktiv = Zeile(zeilen, "enabled") != "false"; }
            }

            // Without this table both bookmark flags stay false.
            if (!TabelleDa(d, "ProtobufItems")) return;
            foreach (var r in d.Abfrage("SELECT key, value FROM ProtobufItems WHERE key <> 'Checksum'"))
            {
                byte[] wert = Bytes(r["value"]);
                if (wert == null) continue;
                List<PbFeld> oben;
                // A blob that cannot be decoded is skipped on its own rather than failing the
                // whole read.
                try { oben = ProtobufCodec.Lesen(wert); } catch (Exception) { continue; }
                PbFeld eintrag = ProtobufCodec.Erstes(oben, 16);                       // Element-Blob
                if (eintrag == null) continue;
                List<PbFeld> element;
                try { element = ProtobufCodec.Lesen(eintrag.Daten); } catch (Exception) { continue; }
                // Host matching means "address:9987" and "address." both count.
                if (!IstAvenue(ProtobufCodec.Text(element, 2))) continue;              // Feld 2 = Adresse
                s.Lesezeichen = true;
                if (ProtobufCodec.Zahl(element, 14) == 1) s.AutoVerbinden = true;
                // With several matching bookmarks, Lesezeichen and AutoVerbinden are set if any
                // one matches, while Nickname comes from the last match read.
                s.Nickname = ProtobufCodec.Text(element, 4);                           // Feld 4 = Nickname
            }
        }

        // === Einrichten ===

        /// <summary>Aktion des Ersteinrichters. Gibt die Änderungen als Liste zurück.</summary>
        public static List<string> Einrichten(string db, string adresse) => Einrichten(db, adresse, null);

        /// <summary>
        /// The file must exist or a FileNotFoundException is thrown before anything is touched.
        /// </summary>
        public static List<string> Einrichten(string db, string adresse, string nickname)
        {
            var log = new List<string>();
            if (!File.Exists(db)) throw new FileNotFoundException("settings.db fehlt", db);
            string sicherung = db + ".vor-calvetix";
            // The backup is made only when none exists yet, so repeated runs keep the state from
            // before the first run.
            if (!File.Exists(sicherung)) { File.Copy(db, sicherung, false); log.Add("Sicherung angelegt: " + Path.GetFileName(sicherung)); }

            // Unix seconds, used as the timestamp of every row written in this run and as field 9
            // of changed bookmark items.
            long jetzt = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            string soundAlt = null;

            using (var d = new SqliteDb(db, true))
            {
                // Taking the write lock up front keeps the reads below consistent with the writes
                // that replace them; any exception rolls back and rethrows, and no log is
                // returned.
                d.Ausfuehren("BEGIN IMMEDIATE");
                try
                {
                    // Ton aus
                    foreach (var r in d.Abfrage("SELECT value FROM Notifications WHERE key = 'SoundPack'"))
                        soundAlt = Text(r["value"]);
                    // An absent row (soundAlt null) also counts as needing the change and is
                    // logged as "(leer)".
                    if (soundAlt != "nosounds")
                    {
                        d.Ausfuehren("INSERT OR REPLACE INTO Notifications (timestamp, key, value) VALUES (?, 'SoundPack', 'nosounds')", jetzt);
                        log.Add("Notifications.SoundPack: " + (soundAlt ?? "(leer)") + " → nosounds");
                    }

                    // SaltyChat an
                    foreach (var r in d.Abfrage("SELECT key, value FROM Addons"))
                    {
                        string zeilen = Text(r["value"]);
                        // Only matching plugin rows whose enabled line is not exactly "true" are
                        // rewritten; a missing enabled line is appended by ZeileSetzen.
                        if (!IstSalty(zeilen) || Zeile(zeilen, "enabled") == "true") continue;
                        string neu = ZeileSetzen(zeilen, "enabled", "true");
                        d.Ausfuehren("UPDATE Addons SET value = ?, timestamp = ? WHERE key = ?", neu, jetzt, Text(r["key"]));
                        log.Add("Addons " + Text(r["key"]) + " (SaltyChat): enabled=true");
                    }

                    // Lesezeichen: einlesen, eine Stelle behandeln, alles zurückschreiben.
                    if (TabelleDa(d, "ProtobufItems")) Lesezeichen(d, adresse, nickname, jetzt, log);
                    else log.Add("Keine Tabelle ProtobufItems – Lesezeichen übersprungen");

                    // Committed only after sound, add-on and bookmark steps all finished without
                    // throwing.
                    d.Ausfuehren("COMMIT");
                }
                catch (Exception)
                {
                    // Rollback errors are swallowed so that the original exception is the one that
                    // propagates.
                    try { d.Ausfuehren("ROLLBACK"); } catch (Exception) { }
                    throw;
                }
            }
            return log;
        }

        /// <summary>
        /// Reads every row, checks the stored checksum, decodes the blobs, then edits the first
        /// bookmark pointing at adresse or appends a new item, and finally hands everything to
        /// Speichern.
        /// </summary>
        static void Lesezeichen(SqliteDb d, string adresse, string nickname, long jetzt, List<string> log)
        {
            var items = new List<Item>();
            byte[] checksumAlt = null;
            foreach (var r in d.Abfrage("SELECT key, value FROM ProtobufItems"))
            {
                string schluessel = Text(r["key"]);
                // The checksum row is held apart and is neither part of the item list nor of the
                // hash.
                if (schluessel == "Checksum") { checksumAlt = Bytes(r["value"]); continue; }
                long nr;
                // A single non-numeric key stops bookmark handling without any write, because the
                // hash order could not be rebuilt.
                if (!long.TryParse(schluessel, out nr)) { log.Add("Unbekannter Schlüssel in ProtobufItems – Lesezeichen übersprungen"); return; }
                // KeyIstZahl records whether SQLite returned the key as an integer, so Speichern
                // can address it in the same type; a null value becomes an empty array so hashing
                // stays defined.
                items.Add(new Item { Key = schluessel, Nr = nr, KeyIstZahl = r["key"] is long, Wert = Bytes(r["value"]) ?? new byte[0] });
            }
            // Numeric order, not text order: keys "10", "2", "1" are hashed as 1, 2, 10.
            items.Sort((a, b) => a.Nr.CompareTo(b.Nr));

            // Nur wer die Folge vollständig nachrechnen kann, kann sie auch wieder richtig herstellen.
            if (items.Count > 0 || checksumAlt != null)
            {
                // An empty table without a Checksum row skips the check; items without a stored
                // checksum fail Gleich and stop here.
                if (!Gleich(Sha1(items), checksumAlt))
                {
                    log.Add("Checksumme passt nicht zum bekannten Format – Lesezeichen nicht verändert");
                    return;
                }
            }

            // Decoded only after the checksum passed; a FormatException here propagates and rolls
            // back the whole transaction.
            foreach (var i in items) i.Felder = ProtobufCodec.Lesen(i.Wert);

            // Ein Lesezeichen auf die Adresse anpassen, sonst ein neues anlegen.
            for (int i = 0; i < items.Count; i++)
            {
                // Items without field 16 carry no bookmark element and are skipped.
                var e = ProtobufCodec.Erstes(items[i].Felder, 16);
                if (e == null) continue;
                var element = ProtobufCodec.Lesen(e.Daten);
                // Compares against the adresse argument rather than the Adresse constant; only the
                // first match is handled, then the method returns.
                if (string.Equals(Host(ProtobufCodec.Text(element, 2)), Host(adresse), StringComparison.OrdinalIgnoreCase))
                {
                    bool geaendert = false;
                    if (ProtobufCodec.Zahl(element, 14) != 1) { ProtobufCodec.ZahlSetzen(element, 14, 1); geaendert = true;
                        log.Add("ProtobufItems " + items[i].Key + " (Lesezeichen „" + ProtobufCodec.Text(element, 1) + "“): Beim Start verbinden = an"); }
                    // A null or empty nickname leaves the stored nickname alone.
                    if (!string.IsNullOrEmpty(nickname) && ProtobufCodec.Text(element, 4) != nickname)
                    {
                        log.Add("ProtobufItems " + items[i].Key + " (Lesezeichen „" + ProtobufCodec.Text(element, 1) + "“): Nickname „"
                            + ProtobufCodec.Text(element, 4) + "“ → „" + nickname + "“");
                        ProtobufCodec.TextSetzen(element, 4, nickname);
                        geaendert = true;
                    }
                    if (geaendert)
                    {
                        // The re-encoded element replaces the field 16 payload in place, so the
                        // item's other fields keep their order.
                        e.Daten = ProtobufCodec.Schreiben(element);
                        var austausch = ProtobufCodec.Erstes(items[i].Felder, 3);
                        // Only when the item has field 3 and field 4 equals 3 is field 4 set to 1;
                        // any other value is left.
                        if (austausch != null && ProtobufCodec.Zahl(items[i].Felder, 4) == 3)
                            ProtobufCodec.ZahlSetzen(items[i].Felder, 4, 1);
                        // ZahlSetzen inserts field 9 in field-number order if the item lacks it.
                        ProtobufCodec.ZahlSetzen(items[i].Felder, 9, jetzt);            // Zeitstempel
                        items[i].Geaendert = true;
                    }
                    // Also called when nothing changed; Speichern then writes nothing and leaves
                    // the checksum as it was.
                    Speichern(d, items, null, jetzt, log);
                    return;
                }
            }

            // Neues Element: Verkettung vom bisherigen Eintrag, Ordner 0, Adresse;
            // Zeitstempel jetzt; Beim Start verbinden an.
            {
                // The same GUID string becomes the new item's field 2 and the link written into an
                // existing item's field 8.
                string naechste = Guid.NewGuid().ToString();
                // Links at most one item, the first with an element, no field 3 and empty fields 7
                // and 8; since Text returns "" for absent fields, missing 7 or 8 count as empty.
                // If none qualifies, the new item is added unlinked.
                foreach (var i in items)
                    if (ProtobufCodec.Erstes(i.Felder, 16) != null && ProtobufCodec.Erstes(i.Felder, 3) == null
                        && ProtobufCodec.Text(i.Felder, 7) == "" && ProtobufCodec.Text(i.Felder, 8) == "")
                    { ProtobufCodec.TextSetzen(i.Felder, 8, naechste); i.Geaendert = true;
                        log.Add("ProtobufItems " + i.Key + ": Verkettung (Feld 8) → neues Lesezeichen"); break; }

                // Fields ascend from 1 to 22, skipping 16, 20 and 21; field 3 carries port 9987
                // and field 14 is 1, and a null nickname becomes "".
                var element = new List<PbFeld>
                {
                    PbFeld.StringField(1, Name), PbFeld.StringField(2, adresse), PbFeld.VarintField(3, 9987), PbFeld.StringField(4, nickname ?? ""),
                    PbFeld.StringField(5, ""), PbFeld.StringField(6, ""), PbFeld.StringField(7, ""), PbFeld.StringField(8, ""),
                    PbFeld.StringField(9, ""), PbFeld.VarintField(10, 0), PbFeld.StringField(11, ""), PbFeld.StringField(12, ""),
                    PbFeld.StringField(13, ""), PbFeld.VarintField(14, 1), PbFeld.StringField(15, ""), PbFeld.StringField(17, ""),
                    PbFeld.VarintField(18, 0), PbFeld.VarintField(19, 0), PbFeld.VarintField(22, 1)
                };
                // The list is sorted, so Nr is one past the highest key (items 1 to 5 give 6, an
                // empty table gives 1); KeyIstZahl follows the first existing item.
                var neu = new Item
                {
                    Nr = items.Count == 0 ? 1 : items[items.Count - 1].Nr + 1,
                    KeyIstZahl = items.Count > 0 && items[0].KeyIstZahl,
                    Felder = new List<PbFeld>
                    {
                        PbFeld.StringField(2, naechste),
                        PbFeld.VarintField(4, 0),                      // Ordner 0
                        PbFeld.StringField(5, Leer), PbFeld.VarintField(6, 0),
                        PbFeld.StringField(7, ""), PbFeld.StringField(8, ""),
                        PbFeld.VarintField(9, jetzt),                  // Zeitstempel jetzt
                        PbFeld.BytesField(16, ProtobufCodec.Schreiben(element))  // Element
                    },
                    Geaendert = true
                };
                // The key text is derived from Nr, so "6" for Nr 6.
                neu.Key = neu.Nr.ToString();
                items.Add(neu);
                log.Add("ProtobufItems " + neu.Key + ": neues Lesezeichen „" + Name + "“ → " + adresse + ":9987, Beim Start verbinden = an");
                // Passing neu makes Speichern INSERT this item instead of issuing an UPDATE.
                Speichern(d, items, neu, jetzt, log);
            }
        }

        /// <summary>Geänderte Blobs und die Prüfsumme zurückschreiben.</summary>
        static void Speichern(SqliteDb d, List<Item> items, Item neu, long jetzt, List<string> log)
        {
            // The checksum is rewritten only if at least one blob was written.
            bool irgendwas = false;
            foreach (var i in items)
            {
                if (!i.Geaendert) continue;
                irgendwas = true;
                // Wert is refreshed from Felder so the hash below covers the new bytes.
                i.Wert = ProtobufCodec.Schreiben(i.Felder);
                object k = i.KeyIstZahl ? (object)i.Nr : i.Key;   // den Schlüssel im selben Typ ansprechen, in dem er gespeichert ist.
                if (i == neu) d.Ausfuehren("INSERT INTO ProtobufItems (timestamp, key, value) VALUES (?, ?, ?)", jetzt, k, i.Wert);
                else d.Ausfuehren("UPDATE ProtobufItems SET value = ?, timestamp = ? WHERE key = ?", i.Wert, jetzt, k);
            }
            if (!irgendwas) return;
            // Sorting again by Nr makes the hash cover the blobs in the same order the check in
            // Lesezeichen used.
            items.Sort((a, b) => a.Nr.CompareTo(b.Nr));
            byte[] sum = Sha1(items);
            d.Ausfuehren("INSERT OR REPLACE INTO ProtobufItems (timestamp, key, value) VALUES (?, 'Checksum', ?)", jetzt, sum);
            log.Add("ProtobufItems Checksum neu berechnet");
        }

        /// <summary>
        /// Hashes the concatenation of every Wert in list order with no separators, so callers sort
        /// by Nr first; an empty list hashes zero bytes.
        /// </summary>
        static byte[] Sha1(List<Item> items)
        {
            using (var ms = new MemoryStream())
            {
                foreach (var i in items) ms.Write(i.Wert, 0, i.Wert.Length);
                using (var sha = SHA1.Create()) return sha.ComputeHash(ms.ToArray());
            }
        }

        static bool Gleich(byte[] a, byte[] b)
        {
            // Null on either side counts as unequal, so a missing stored checksum never matches.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// One ProtobufItems row during Lesezeichen: Wert is the raw blob, Felder its decoding
        /// after the checksum check, and Geaendert marks the rows Speichern writes.
        /// </summary>
        class Item
        {
            public string Key;
            public long Nr;
            public bool KeyIstZahl;
            public byte[] Wert;
            public List<PbFeld> Felder;
            public bool Geaendert;
        }

        // === einzelne Werte ===

        static bool TabelleDa(SqliteDb d, string name) =>
            d.Abfrage("SELECT name FROM sqlite_master WHERE type = 'table' AND name = ?", name).Count > 0;

        /// <summary>
        /// BLOB values are decoded as UTF-8 and other non-null values go through ToString; null
        /// stays null.
        /// </summary>
        static string Text(object o) => o == null ? null : (o is byte[] b ? Encoding.UTF8.GetString(b) : o.ToString());
        /// <summary>
        /// Byte arrays pass through unchanged; any other value is UTF-8 encoded from its ToString
        /// text.
        /// </summary>
        static byte[] Bytes(object o) => o == null ? null : (o as byte[] ?? Encoding.UTF8.GetBytes(o.ToString()));

        /// <summary>
        /// Needs a line type=PLUGIN matched exactly and an info line equal to the plugin name
        /// ignoring case; a missing info line counts as empty.
        /// </summary>
        static bool IstSalty(string addon) => addon != null && Zeile(addon, "type") == "PLUGIN"
                                              && (Zeile(addon, "info") ?? "").Equals("SaltyChat", StringComparison.OrdinalIgnoreCase);

        static bool IstAvenue(string adresse) =>
            string.Equals(Host(adresse), Adresse, StringComparison.OrdinalIgnoreCase);

        /// <summary>Host ohne Port, ohne Punkt am Ende: "ts.calvetix.example:9987" und "ts.calvetix.example" zählen beide.</summary>
        static string Host(string adresse)
        {
            // Null yields "", which never equals a real host.
            if (adresse == null) return "";
            string a = adresse.Trim();
            // The port is stripped only when there is exactly one colon not at position 0, so
            // "ts.calvetix.example.:9987" becomes "ts.calvetix.example".
            int kl = a.LastIndexOf(':');
            // Two or more colons, as in "fe80::1", leave the text whole, and so does a single
            // colon at position 0.
            if (kl > 0 && a.IndexOf(':') == kl) a = a.Substring(0, kl);
            return a.TrimEnd('.');
        }

        // Addons-Werte sind mehrzeilige key=value-Blöcke.

        /// <summary>Zeilenwert in einem Block, oder null.</summary>
        static string Zeile(string wert, string schluessel)
        {
            // The first line whose text before its first '=' equals the key exactly
            // (case-sensitive) wins; the value is everything after that '=' minus a trailing CR,
            // so "enabled=true\r" gives "true".
            foreach (string z in wert.Split('\n'))
            {
                int k = z.IndexOf('=');
                if (k > 0 && z.Substring(0, k) == schluessel) return z.Substring(k + 1).TrimEnd('\r');
            }
            return null;
        }

        /// <summary>Den Zeilenwert setzen; fehlt die Zeile, wird sie angehängt.</summary>
        static string ZeileSetzen(string wert, string schluessel, string neu)
        {
            // The matched line is rebuilt without any trailing CR it had, while all other lines
            // stay byte-for-byte as they were.
            var z = wert.Split('\n');
            for (int i = 0; i < z.Length; i++)
            {
                int k = z[i].IndexOf('=');
                if (k > 0 && z[i].Substring(0, k) == schluessel)
                {
                    z[i] = schluessel + "=" + neu;
                    return string.Join("\n", z);
                }
            }
            // With no match, trailing newlines are trimmed and the line appended: "type=PLUGIN\n"
            // becomes "type=PLUGIN\nenabled=true".
            return wert.TrimEnd('\n') + "\n" + schluessel + "=" + neu;
        }
    }

    /// <summary>Ein Feld einer protobuf-Nachricht.</summary>
    internal class PbFeld
    {
        public int FieldNumber;
        public int WireType;            // 0 = Varint, 2 = Bytefolge
        public ulong VarintValue;
        /// <summary>
        /// Holds the payload for wire types 1, 2 and 5 (types 1 and 5 as raw 8 or 4 bytes);
        /// VarintValue is used only for type 0.
        /// </summary>
        public byte[] Daten;

        /// <summary>
        /// A negative long keeps its two's-complement bits, so -1 becomes 0xFFFFFFFFFFFFFFFF and is
        /// written as ten bytes.
        /// </summary>
        public static PbFeld VarintField(int nr, long wert) => new PbFeld { FieldNumber = nr, WireType = 0, VarintValue = (ulong)wert };
        public static PbFeld StringField(int nr, string wert) => new PbFeld { FieldNumber = nr, WireType = 2, Daten = Encoding.UTF8.GetBytes(wert) };
        public static PbFeld BytesField(int nr, byte[] wert) => new PbFeld { FieldNumber = nr, WireType = 2, Daten = wert };
    }

    /// <summary>Protobuf, nur soweit es hier gebraucht wird: Felder in der Folge lesen und zurückschreiben, unbekannte Felder unverändert lassen.</summary>
    internal static class ProtobufCodec
    {
        /// <summary>Die Felder einer Nachricht in der Reihenfolge, in der sie stehen. Wiederholungen bleiben einzeln, keine Felder werden zusammengelegt.</summary>
        public static List<PbFeld> Lesen(byte[] b)
        {
            var felder = new List<PbFeld>();
            int p = 0;
            while (p < b.Length)
            {
                // The key varint packs field number and wire type: bytes 0x82 0x01 give 130, so
                // field 16 (130 >> 3) with wire type 2 (130 & 7).
                ulong schluessel = Var(b, ref p);
                var f = new PbFeld { FieldNumber = (int)(schluessel >> 3), WireType = (int)(schluessel & 7) };
                if (f.FieldNumber <= 0) throw new FormatException("Protobuf: Feldnummer 0");
                switch (f.WireType)
                {
                    case 0: f.VarintValue = Var(b, ref p); break;
                    case 1: f.Daten = Teil(b, ref p, 8); break;
                    case 5: f.Daten = Teil(b, ref p, 4); break;
                    case 2:
                        ulong n = Var(b, ref p);
                        // The length is checked against the remaining bytes before the int cast,
                        // so an oversized length becomes a FormatException instead of an overflow.
                        if (n > (ulong)(b.Length - p)) throw new FormatException("Protobuf: Länge");
                        f.Daten = Teil(b, ref p, (int)n); break;
                    // Group wire types 3 and 4 and the values 6 and 7 are rejected.
                    default: throw new FormatException("Protobuf: Art " + f.WireType);
                }
                felder.Add(f);
            }
            return felder;
        }

        /// <summary>
        /// Writes fields in list order, length-prefixing only type 2; decoded input comes back
        /// byte-identical when its varints were minimally encoded.
        /// </summary>
        public static byte[] Schreiben(List<PbFeld> felder)
        {
            using (var ms = new MemoryStream())
            {
                foreach (var f in felder)
                {
                    VarSchreiben(ms, ((ulong)(uint)f.FieldNumber << 3) | (uint)f.WireType);
                    if (f.WireType == 0) VarSchreiben(ms, f.VarintValue);
                    else
                    {
                        if (f.WireType == 2) VarSchreiben(ms, (ulong)f.Daten.Length);
                        ms.Write(f.Daten, 0, f.Daten.Length);
                    }
                }
                return ms.ToArray();
            }
        }

        public static PbFeld Erstes(List<PbFeld> l, int nr)
        {
            // Only the first occurrence is returned, so Text, Zahl and the setters ignore repeats
            // of a field.
            foreach (var f in l) if (f.FieldNumber == nr) return f;
            return null;
        }

        public static string Text(List<PbFeld> l, int nr)
        {
            var f = Erstes(l, nr);
            // An absent field, or one of another wire type, reads as "", the same as an empty
            // string.
            return f != null && f.WireType == 2 ? Encoding.UTF8.GetString(f.Daten) : "";
        }

        public static long Zahl(List<PbFeld> l, int nr)
        {
            var f = Erstes(l, nr);
            // Likewise an absent or non-varint field reads as 0.
            return f != null && f.WireType == 0 ? (long)f.VarintValue : 0;
        }

        /// <summary>Den Wert setzen; gibt es das Feld nicht, wird es nach Feldnummer eingeordnet angelegt.</summary>
        public static void ZahlSetzen(List<PbFeld> l, int nr, long wert)
        {
            var f = Erstes(l, nr);
            // A field with the same number but another wire type stays, and a second field is
            // inserted beside it.
            if (f != null && f.WireType == 0) f.VarintValue = (ulong)wert;
            else Einfuegen(l, PbFeld.VarintField(nr, wert));
        }

        public static void TextSetzen(List<PbFeld> l, int nr, string wert)
        {
            var f = Erstes(l, nr);
            if (f != null && f.WireType == 2) f.Daten = Encoding.UTF8.GetBytes(wert);
            else Einfuegen(l, PbFeld.StringField(nr, wert));
        }

        static void Einfuegen(List<PbFeld> l, PbFeld neu)
        {
            // Inserts before the first field whose number is not smaller: fields [2, 4, 8] plus 5
            // go to index 2.
            int i = 0;
            while (i < l.Count && l[i].FieldNumber < neu.FieldNumber) i++;
            l.Insert(i, neu);
        }

        static ulong Var(byte[] b, ref int p)
        {
            ulong w = 0;
            // Little-endian 7-bit groups with the high bit meaning "more": 0xAC 0x02 gives 44 + (2
            // << 7) = 300. Running past the end or needing an eleventh byte (shift above 63)
            // throws.
            for (int shift = 0; ; shift += 7)
            {
                if (p >= b.Length || shift > 63) throw new FormatException("Protobuf: Varint");
                byte x = b[p++];
                w |= (ulong)(x & 0x7f) << shift;
                if ((x & 0x80) == 0) return w;
            }
        }

        static void VarSchreiben(Stream s, ulong v)
        {
            // The reverse of Var: 300 is written as 0xAC 0x02.
            while (v >= 0x80) { s.WriteByte((byte)(v | 0x80)); v >>= 7; }
            s.WriteByte((byte)v);
        }

        static byte[] Teil(byte[] b, ref int p, int n)
        {
            // A field that would run past the buffer end throws instead of copying.
            if (p + n > b.Length) throw new FormatException("Protobuf: Ende");
            var r = new byte[n];
            Buffer.BlockCopy(b, p, r, 0, n);
            p += n;
            return r;
        }
    }
}
