/*
 * Reads and writes the FiveM display name by working directly on the LevelDB write-ahead log
 * format of FiveM's NUI storage. To read, Aktuell picks the highest-numbered .log file and reads a
 * temp copy of it. It decodes that copy in two passes: Saetze splits it into 32 KiB blocks,
 * reassembles fragments and checks CRC32C, and LogEintraege splits each batch into key/value
 * entries. The last entry for the nickname key wins, and if none is found the CitizenFX text logs
 * are scanned instead. Setzen checks the LOCK file, picks a sequence number above those in the log
 * and MANIFEST, encodes one Put batch and appends it as physical records cut at block boundaries.
 * PruefsummenFehler is a shared static counter that grows with every checksum failure in any
 * parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace CalveTix.Launcher
{
    // FiveM-Anzeigename.
    //
    // Setzen: Der Wert liegt im Local Storage der FiveM-NUI (LevelDB, Schluessel
    // "_https://nui-game-internal" + nickOverride). Der Launcher haengt einen Put-Record
    // an das juengste Log der LevelDB an. FiveM muss dafuer geschlossen sein.
    // Lesen: zuerst aus der LevelDB (ueber eine Kopie des Logs), sonst aus dem juengsten
    // CitizenFX_log_*.log ("Loaded nickname: ...").
    internal static class FiveMName
    {
        /// <summary>
        /// Block size in bytes. Every physical record has a 7-byte header (4 bytes CRC, 2 bytes
        /// length, 1 byte type) and never crosses a block boundary.
        /// </summary>
        private const int Block = 32768;
        // "_https://nui-game-internal" + 0x00 0x01 + "nickOverride"
        private static readonly byte[] Schluessel = Verbinden(
            Encoding.ASCII.GetBytes("_https://nui-game-internal"), new byte[] { 0, 1 },
            Encoding.ASCII.GetBytes("nickOverride"));

        // Pruefsummenfehler beim Lesen (summiert)
        public static int PruefsummenFehler = 0;
        public static string LevelDbOrdner
        {
            get { return Path.Combine(Pruefung.FiveMApp, @"data\nui-storage\Default\Local Storage\leveldb"); }
        }

        /// <summary>
        /// Concatenates the parts in argument order.
        /// </summary>
        private static byte[] Verbinden(params byte[][] teile)
        {
            MemoryStream ms = new MemoryStream();
            foreach (byte[] t in teile) ms.Write(t, 0, t.Length);
            return ms.ToArray();
        }

        // Aktueller FiveM-Anzeigename (null falls nicht zu ermitteln). Zuerst die LevelDB
        // (letzter Eintrag zum Schluessel gewinnt, ein Loeschen ergibt ""), sonst das
        // juengste CitizenFX-Log.
        public static string Aktuell(string ordner)
        {
            try
            {
                string log = NeuestesLog(ordner);
                if (log != null)
                {
                    string wert = null;
                    // Only the newest log file is read. If it holds no entry for the key, wert
                    // stays null and the text-log fallback runs; the maximum sequence number is
                    // discarded here.
                    foreach (var e in LogEintraege(File.ReadAllBytes(KopieLesen(log)), out _))
                        if (e.Key != null && Gleich(e.Key, Schluessel)) wert = e.Value == null ? "" : Text(e.Value);
                    if (wert != null) return wert;
                }
            }
            catch (Exception) { }
            // Fallback: "Loaded nickname: ..." aus den CitizenFX-Logs, juengstes zuerst
            try
            {
                string logs = Path.Combine(Pruefung.FiveMApp, "logs");
                if (Directory.Exists(logs))
                {
                    var dateien = new List<string>(Directory.GetFiles(logs, "CitizenFX_log_*.log"));
                    // Sorts by last write time, newest first; the loop returns the name from the
                    // first file that has any match.
                    dateien.Sort((a, b) => File.GetLastWriteTime(b).CompareTo(File.GetLastWriteTime(a)));
                    foreach (string log in dateien)
                    {
                        string wert = null;
                        // FiveM schreibt eventuell noch in die Datei - daher FileShare.ReadWrite
                        using (FileStream fs = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        using (StreamReader r = new StreamReader(fs, Encoding.UTF8))
                        {
                            string z;
                            while ((z = r.ReadLine()) != null)
                            {
                                Match m = Regex.Match(z, @"Loaded nickname: (.*)$");
                                // Every matching line overwrites wert, so the last "Loaded
                                // nickname" line in a file wins.
                                if (m.Success) wert = m.Groups[1].Value.Trim();
                            }
                        }
                        if (wert != null) return wert;
                    }
                }
            }
            catch (Exception) { }
            return null;
        }

        // Kopie des Logs in ein TEMP-Verzeichnis, damit eine Sperre durch FiveM nicht stoert
        private static string KopieLesen(string datei)
        {
            // A fixed temp path that is overwritten on every call; reading the copy avoids
            // conflicts with FiveM still writing the original.
            string tmp = Path.Combine(Path.GetTempPath(), "CALVETIX Launcher", "fivem-name-lesen.log");
            Directory.CreateDirectory(Path.GetDirectoryName(tmp));
            using (FileStream lese = new FileStream(datei, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (FileStream schreibe = File.Create(tmp))
                lese.CopyTo(schreibe);
            return tmp;
        }

        // Wert-Kodierung: Praefix 1 = Latin1, Praefix 0 = UTF-16LE, sonst rohes UTF-8
        private static string Text(byte[] wert)
        {
            if (wert.Length == 0) return "";
            // Code page 28591 is ISO-8859-1. The prefix byte is skipped, so [1, 0xC4] decodes to
            // "Ä".
            if (wert[0] == 1) return Encoding.GetEncoding(28591).GetString(wert, 1, wert.Length - 1);
            if (wert[0] == 0) return Encoding.Unicode.GetString(wert, 1, wert.Length - 1);
            return Encoding.UTF8.GetString(wert);
        }

        // [0x01][Latin1-Bytes, falls der Name nur Latin1-Zeichen hat]
        // [0x00][UTF-16LE, sonst]
        private static byte[] Wert(string name)
        {
            bool latin1 = true;
            // Any char above 255 forces UTF-16LE for the whole name. "Zoë" becomes [1, 'Z', 'o',
            // 0xEB], while "名" (U+540D) becomes [0, 0x0D, 0x54].
            foreach (char c in name) if (c > 255) { latin1 = false; break; }
            byte[] daten = latin1 ? Encoding.GetEncoding(28591).GetBytes(name) : Encoding.Unicode.GetBytes(name);
            return Verbinden(new byte[] { (byte)(latin1 ? 1 : 0) }, daten);
        }

        // Neuestes Log in einem LevelDB-Ordner (Dateinamen = Seriennummern, hoechste gewinnt)
        private static string NeuestesLog(string ordner)
        {
            if (!Directory.Exists(ordner)) return null;
            string neu = null;
            long best = -1;
            foreach (string f in Directory.GetFiles(ordner, "*.log"))
            {
                long nr;
                // Files whose names are not numbers are ignored; 000012.log wins over 000009.log.
                if (long.TryParse(Path.GetFileNameWithoutExtension(f), out nr) && nr > best) { best = nr; neu = f; }
            }
            return neu;
        }

        // Anzeigename setzen (FiveM muss geschlossen sein)
        public static void Setzen(string ordner, string name)
        {
            if (!Directory.Exists(ordner))
                throw new DirectoryNotFoundException("FiveM-Einstellungen nicht gefunden – FiveM einmal starten und wieder schließen.");
            string log = NeuestesLog(ordner);
            if (log == null) throw new FileNotFoundException("Kein LevelDB-Log in den FiveM-Einstellungen gefunden.");

            // FiveM laeuft? (LevelDB hat die LOCK-Sperre) - im Zweifel nicht anfassen
            string sperre = Path.Combine(ordner, "LOCK");
            if (File.Exists(sperre))
            {
                // An exclusive open fails with IOException while another process holds the file,
                // and that is reported as FiveM still running; other exception types are not
                // caught here.
                try { using (new FileStream(sperre, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } }
                catch (IOException) { throw new IOException("FiveM läuft noch – bitte FiveM schließen."); }
            }

            // Sequenznummer: hoechste aus Log und MANIFEST + 1
            ulong altSeq;
            byte[] bestehend = File.ReadAllBytes(log);
            LogEintraege(bestehend, out altSeq);
            ulong manSeq = ManifestSequenz(ordner);
            // The new batch must be numbered above every existing sequence. For example, a log
            // maximum of 57 and a MANIFEST value of 60 give 61.
            ulong seq = Math.Max(altSeq, manSeq) + 1; // hoechste Seq + 1

            byte[] wert = Wert(name);
            MemoryStream batch = new MemoryStream();
            // Batch header: an 8-byte sequence number and a 4-byte operation count, written in
            // BitConverter's machine byte order, which is little-endian on x86/x64 Windows.
            batch.Write(BitConverter.GetBytes(seq), 0, 8);
            batch.Write(BitConverter.GetBytes(1u), 0, 4); // 1 Operation
            batch.WriteByte(1);                            // Typ = Put
            // The key and the value each get a varint length prefix.
            VarSchreiben(batch, (ulong)Schluessel.Length); batch.Write(Schluessel, 0, Schluessel.Length);
            VarSchreiben(batch, (ulong)wert.Length);       batch.Write(wert, 0, wert.Length);
            byte[] batchDaten = batch.ToArray();

            using (FileStream fs = new FileStream(log, FileMode.Append, FileAccess.Write, FileShare.Read))
            {
                long start = fs.Length;
                // rest is the number of bytes left in the current block. With a file length of
                // 32760, rest is 8, so the first record can carry only 1 byte of payload.
                int rest = Block - (int)(start % Block);
                int uebrig = batchDaten.Length;
                int off = 0;
                bool erster = true;
                do
                {
                    // Tailpad < 7 Byte → Nullen bis Blockgrenze
                    if (rest < 7) { if (rest > 0) fs.Write(new byte[rest], 0, rest); rest = Block; }
                    int passt = rest - 7;
                    int stueck = Math.Min(passt, uebrig);
                    bool letzter = (stueck == uebrig);
                    // Record types are 1 FULL, 2 FIRST, 3 MIDDLE and 4 LAST. For example, a
                    // 100-byte batch with rest 50 writes a FIRST record of 43 bytes, which leaves
                    // rest at 0; the loop then moves to a new block and writes a LAST record of 57
                    // bytes.
                    byte typ = erster && letzter ? (byte)1 : erster ? (byte)2 : letzter ? (byte)4 : (byte)3;
                    SatzSchreiben(fs, typ, batchDaten, off, stueck);
                    off += stueck; uebrig -= stueck; rest -= 7 + stueck;
                    erster = false;
                } while (uebrig > 0);
                // Flush(true) also flushes the OS buffers to disk before the stream is closed.
                fs.Flush(true);
            }
        }

        // --- LevelDB-Log-Format (append-only) ---

        // Ein physischer Satz: maskierte CRC32C ueber Typ+Daten, Laenge (16 Bit), Typ, Daten
        private static void SatzSchreiben(Stream s, byte typ, byte[] daten, int off, int len)
        {
            byte[] typUndDaten = new byte[len + 1];
            typUndDaten[0] = typ;
            Buffer.BlockCopy(daten, off, typUndDaten, 1, len);
            // The CRC covers the type byte plus the payload, not the length field.
            uint crc = Maskieren(Crc32c(typUndDaten, 0, typUndDaten.Length));
            s.Write(BitConverter.GetBytes(crc), 0, 4);
            s.WriteByte((byte)(len & 0xFF));
            s.WriteByte((byte)((len >> 8) & 0xFF));
            s.WriteByte(typ);
            s.Write(daten, off, len);
        }

        // Alle Datensaetze eines Logs in File-Reihenfolge
        public static IEnumerable<KeyValuePair<byte[], byte[]>> LogEintraege(byte[] d, out ulong maxSeq)
        {
            var erg = new List<KeyValuePair<byte[], byte[]>>();
            maxSeq = 0;
            foreach (byte[] satz in Saetze(d))
            {
                // Records shorter than the 12-byte batch header are skipped.
                if (satz.Length < 12) continue;
                ulong seq = BitConverter.ToUInt64(satz, 0);
                uint anz = BitConverter.ToUInt32(satz, 8);
                // Each operation uses one sequence number, so a batch with seq 40 and 3 operations
                // raises maxSeq to 42.
                if (anz > 0 && seq + anz - 1 > maxSeq) maxSeq = seq + anz - 1;
                int i = 12;
                // The loop also stops at the end of the record. A truncated key or value makes
                // Teil throw FormatException, which aborts the whole call.
                for (uint j = 0; j < anz && i < satz.Length; j++)
                {
                    byte typ = satz[i++];
                    byte[] key = Teil(satz, ref i);
                    // Only type 1 (Put) carries a value; entries of any other type keep just the
                    // key, with a null value.
                    byte[] wert = (typ == 1) ? Teil(satz, ref i) : null;
                    erg.Add(new KeyValuePair<byte[], byte[]>(key, wert));
                }
            }
            return erg;
        }

        // Satzlevel-Leser: FULL/FIRST/MIDDLE/LAST verkettet, Bloecke zu 32 KiB gepadded.
        // Saetze mit falscher Pruefsumme werden uebersprungen und verwerfen ein offenes Fragment.
        private static List<byte[]> Saetze(byte[] d)
        {
            var saetze = new List<byte[]>();
            MemoryStream akku = null;
            int off = 0;
            while (off + 7 <= d.Length)
            {
                int blockRest = Block - (off % Block);
                // Bytes left at the end of a block that are too few for a header are padding and
                // are skipped.
                if (blockRest < 7) { off += blockRest; continue; } // Tailpad, ignorieren
                uint crc = BitConverter.ToUInt32(d, off);
                int len = d[off + 4] | (d[off + 5] << 8);
                byte typ = d[off + 6];
                // A zero header is treated as padding, and reading continues at the next block.
                if (typ == 0 && len == 0) { off += blockRest; continue; } // Nullen-Tailpad? Block weiter
                // A record running past the end of the file stops parsing, but complete records
                // read before it are still returned.
                if (off + 7 + len > d.Length) break; // unvollstaendig (nach Absturz)
                // The CRC is checked over the type byte at off+6 plus the payload, as
                // SatzSchreiben computed it.
                if (Maskieren(Crc32c(d, off + 6, len + 1)) != crc)
                {
                    PruefsummenFehler++;
                    off += 7 + len;
                    // A corrupt record also drops any half-assembled fragment, so its LAST record
                    // is ignored later.
                    akku = null;
                    continue;
                }
                if (typ == 1) saetze.Add(Ausschnitt(d, off + 7, len));
                else if (typ == 2) { akku = new MemoryStream(); akku.Write(d, off + 7, len); }
                else if (typ == 3 || typ == 4) { if (akku != null) { akku.Write(d, off + 7, len); if (typ == 4) { saetze.Add(akku.ToArray()); akku = null; } } }
                off += 7 + len;
            }
            return saetze;
        }

        // Hoechste LastSequence aus der MANIFEST-Datei, auf die CURRENT zeigt.
        // VersionEdit-Tags: 1 Comparator, 2 LogNumber, 3 NextFileNumber, 4 LastSequence,
        // 5 CompactPointer, 6 DeletedFile, 7 NewFile, 9 PrevLogNumber.
        private static ulong ManifestSequenz(string ordner)
        {
            ulong max = 0;
            try
            {
                // CURRENT holds the file name of the active MANIFEST; Trim removes the trailing
                // newline.
                string current = File.ReadAllText(Path.Combine(ordner, "CURRENT")).Trim(); // "MANIFEST-000010\n"
                string manifest = Path.Combine(ordner, current);
                if (!File.Exists(manifest)) return 0;
                foreach (byte[] satz in Saetze(File.ReadAllBytes(manifest)))
                {
                    int p = 0;
                    while (p < satz.Length)
                    {
                        ulong tag = Var(satz, ref p);
                        switch (tag)
                        {
                            case 1: Teil(satz, ref p); break;      // Comparator
                            case 2:                              // LogNumber
                            case 3:                              // NextFileNumber
                            case 9: Var(satz, ref p); break;       // PrevLogNumber
                            case 4:                              // LastSequence
                                ulong s = Var(satz, ref p);
                                if (s > max) max = s;
                                break;
                            case 5: Var(satz, ref p); Teil(satz, ref p); break; // CompactPointer
                            case 6: Var(satz, ref p); Var(satz, ref p); break;  // DeletedFile
                            case 7: Var(satz, ref p); Var(satz, ref p); Var(satz, ref p); Teil(satz, ref p); Teil(satz, ref p); break; // NewFile
                            // A tag not listed above ends parsing of this record, because the
                            // length of its fields is unknown.
                            default: p = satz.Length; break;  // unbekannter Tag: Rest des Satzes verwerfen
                        }
                    }
                }
            }
            catch (Exception) { }
            // Any read or format error returns the largest value found so far, or 0 if none was
            // found.
            return max;
        }

        private static byte[] Ausschnitt(byte[] d, int off, int len)
        {
            byte[] erg = new byte[len];
            Buffer.BlockCopy(d, off, erg, 0, len);
            return erg;
        }
        private static byte[] Teil(byte[] d, ref int p)
        {
            int len = (int)Var(d, ref p);
            // len becomes negative when the varint is larger than int's range and wraps on the
            // cast.
            if (len < 0 || p + len > d.Length) throw new FormatException("LevelDB: Länge");
            byte[] erg = Ausschnitt(d, p, len);
            p += len;
            return erg;
        }

        // Varint32/64 (LSB-7-first)
        private static ulong Var(byte[] d, ref int p)
        {
            ulong erg = 0;
            // Uses 7 bits per byte, low bits first. The bytes 0xAC 0x02 give 0x2C + (2 << 7) =
            // 300. It throws when the data ends mid-varint or after 10 bytes.
            for (int shift = 0; p < d.Length && shift < 64; shift += 7)
            {
                byte b = d[p++];
                erg |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) return erg;
            }
            throw new FormatException("LevelDB: Varint");
        }
        private static void VarSchreiben(Stream s, ulong v)
        {
            // The inverse of Var: 300 is written as 0xAC 0x02.
            while (v >= 0x80) { s.WriteByte((byte)(v | 0x80)); v >>= 7; }
            s.WriteByte((byte)v);
        }

        private static bool Gleich(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        // --- CRC32C (Castagnoli, wie LevelDB/Chromium) ---
        private static readonly uint[] Tabelle = CrcTabelle();
        private static uint[] CrcTabelle()
        {
            var t = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                // Table-driven CRC32C, using 0x82F63B78, the reflected Castagnoli polynomial.
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? (c >> 1) ^ 0x82F63B78u : (c >> 1);
                t[i] = c;
            }
            return t;
        }
        private static uint Crc32c(byte[] d, int off, int len)
        {
            uint c = 0xFFFFFFFFu;
            for (int i = off; i < off + len; i++) c = Tabelle[(c ^ d[i]) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }
        /// <summary>
        /// LevelDB's CRC mask: rotate right by 15 bits, then add a constant. It is applied both
        /// when writing and when checking.
        /// </summary>
        private static uint Maskieren(uint crc) { return ((crc >> 15) | (crc << 17)) + 0xA282EAD8u; }
    }
}
