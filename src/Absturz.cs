using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace CalveTix.Launcher
{
    /// <summary>Ein gesendeter (oder zu sendender) Absturzbericht.</summary>
    internal class AbsturzBericht
    {
        /// <summary>Die Absturzstelle, die FiveM nach „Process crash captured“ ins Log schreibt, z. B. GTA5_b3258.exe+1691021.</summary>
        public string Code = "";
        /// <summary>Die Worte nach „Legacy crash hash:“.</summary>
        public string Legacy = "";
        public string Dump;
        public DateTime Zeit;
    }

    /// <summary>
    /// Absturzberichte von FiveM: pro Dump ein ZIP mit Crash-Code, Uhrzeit, FiveM- und
    /// Windows-Version, Grafikkarte, Arbeitsspeicher, einem Auszug aus dem FiveM-Log und dem Dump.
    /// Kein Discord-Name, keine Passwörter; ist das Konto verbunden, ordnet der Token den Bericht zu.
    /// </summary>
    internal static class Absturz
    {
        // "static", nicht "const": lässt sich zur Laufzeit umstellen (--absturz-ziel).
        public static string ZielAdresse = "https://calvetix.example/api/launcher/absturz";

        /// <summary>So viele Zeilen vom Ende des FiveM-Logs kommen in den Bericht.</summary>
        private const int LogZeilen = 400;

        // Namen der schon gesendeten Dumps, einer pro Zeile.
        private static string GesendetDatei
        {
            get { return Path.Combine(Paket.DatenOrdner, "absturz-gesendet.txt"); }
        }

        /// <summary>
        /// Sendet jeden Dump unter FiveM.app\crashes, der seit <paramref name="ab"/> geschrieben und
        /// noch nicht gesendet wurde. Was nicht angenommen wird, bleibt für den nächsten Aufruf offen.
        /// </summary>
        public static List<AbsturzBericht> OffeneSenden(DateTime ab)
        {
            var gesendet = new List<AbsturzBericht>();
            string ordner = Path.Combine(Pruefung.FiveMApp, "crashes");
            if (!Directory.Exists(ordner)) return gesendet;
            var schon = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(GesendetDatei)) schon.UnionWith(File.ReadAllLines(GesendetDatei));

            foreach (string dump in Directory.GetFiles(ordner, "*.dmp", SearchOption.AllDirectories))
            {
                string name = Path.GetFileName(dump);
                if (File.GetLastWriteTime(dump) < ab || schon.Contains(name)) continue;
                string zip = null;
                try
                {
                    AbsturzBericht bericht;
                    zip = ZipBauen(dump, Werkzeug.TempOrdner, out bericht);
                    int status = Senden(zip);
                    // Only a 2xx answer counts as received; anything else is tried again later.
                    if (status < 200 || status >= 300) continue;
                    Directory.CreateDirectory(Paket.DatenOrdner);
                    File.AppendAllText(GesendetDatei, name + Environment.NewLine);
                    gesendet.Add(bericht);
                }
                catch (Exception) { /* bleibt offen */ }
                finally { try { if (zip != null) File.Delete(zip); } catch (Exception) { } }
            }
            return gesendet;
        }

        /// <summary>Test: den Bericht zu einem Dump als ZIP in einen Ordner legen.</summary>
        public static void TestZip(string dump, string ordner)
        {
            AbsturzBericht bericht;
            ZipBauen(dump, ordner, out bericht);
        }

        /// <summary>Test: einen fertigen ZIP an das Ziel schicken; gibt den HTTP-Status zurück (0 = keine Antwort).</summary>
        public static int TestSenden(string zip)
        {
            return Senden(zip);
        }

        // ------------------------------------------------------------------ Bericht

        private static string ZipBauen(string dump, string ordner, out AbsturzBericht bericht)
        {
            bericht = new AbsturzBericht { Dump = dump, Zeit = File.GetLastWriteTime(dump) };
            string log = LogZumDump(bericht.Zeit);
            string auszug = "";
            if (log != null)
            {
                auszug = LogEnde(log);
                // The crash signature and the legacy hash are taken from the last crash in the log.
                int stelle = auszug.LastIndexOf("Process crash captured", StringComparison.Ordinal);
                if (stelle >= 0)
                {
                    Match m = Regex.Match(auszug.Substring(stelle), @"[A-Za-z0-9_.\-]+\.(?:exe|dll)\+[0-9A-Fa-f]+");
                    if (m.Success) bericht.Code = m.Value;
                }
                MatchCollection legacy = Regex.Matches(auszug, @"Legacy crash hash:[ \t]*([^\r\n]*)");
                if (legacy.Count > 0) bericht.Legacy = legacy[legacy.Count - 1].Groups[1].Value.Trim();
            }

            var text = new StringBuilder();
            text.AppendLine("Crash-Code: " + bericht.Code);
            text.AppendLine("Legacy-Hash: " + bericht.Legacy);
            text.AppendLine("Zeit: " + bericht.Zeit.ToString("yyyy-MM-dd HH:mm:ss zzz"));
            text.AppendLine("FiveM-Version: " + FiveMVersion());
            text.AppendLine("Windows-Version: " + Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " (64 Bit)" : ""));
            // A failing WMI query (or none at all) leaves "unbekannt" behind.
            string grafik, speicher;
            try { grafik = Grafikkarte(); } catch (Exception) { grafik = "unbekannt"; }
            try { speicher = Arbeitsspeicher(); } catch (Exception) { speicher = "unbekannt"; }
            text.AppendLine("Grafikkarte: " + grafik);
            text.AppendLine("Arbeitsspeicher: " + speicher);
            text.AppendLine("Dump: " + Path.GetFileName(dump));

            Directory.CreateDirectory(ordner);
            string zip = Path.Combine(ordner, "absturz-" + Path.GetFileNameWithoutExtension(dump) + ".zip");
            using (FileStream datei = File.Create(zip))
            using (var archiv = new ZipArchive(datei, ZipArchiveMode.Create))
            {
                Eintrag(archiv, "bericht.txt", Encoding.UTF8.GetBytes(text.ToString()));
                Eintrag(archiv, "log-auszug.txt", Encoding.UTF8.GetBytes(auszug));
                // FiveM may still hold the dump, so it is read with shared access.
                using (var quelle = new FileStream(dump, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (Stream ziel = archiv.CreateEntry(Path.GetFileName(dump)).Open())
                    quelle.CopyTo(ziel);
            }
            return zip;
        }

        private static void Eintrag(ZipArchive archiv, string name, byte[] inhalt)
        {
            using (Stream s = archiv.CreateEntry(name).Open()) s.Write(inhalt, 0, inhalt.Length);
        }

        /// <summary>
        /// Das CitizenFX-Log, das als erstes nach dem Dump fertig geschrieben wurde; gibt es keins,
        /// das neueste. null, wenn es gar keins gibt.
        /// </summary>
        private static string LogZumDump(DateTime dumpZeit)
        {
            string logs = Path.Combine(Pruefung.FiveMApp, "logs");
            if (!Directory.Exists(logs)) return null;
            string danach = null, neuestes = null;
            DateTime danachZeit = DateTime.MaxValue, neuesteZeit = DateTime.MinValue;
            foreach (string log in Directory.GetFiles(logs, "CitizenFX_log_*.log"))
            {
                DateTime zeit = File.GetLastWriteTime(log);
                if (zeit >= neuesteZeit) { neuestes = log; neuesteZeit = zeit; }
                if (zeit >= dumpZeit && zeit < danachZeit) { danach = log; danachZeit = zeit; }
            }
            return danach ?? neuestes;
        }

        private static string LogEnde(string log)
        {
            var zeilen = new List<string>();
            // FiveM may still be writing the log.
            using (var fs = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var r = new StreamReader(fs, Encoding.UTF8))
            {
                string z;
                while ((z = r.ReadLine()) != null)
                {
                    zeilen.Add(z);
                    if (zeilen.Count > LogZeilen) zeilen.RemoveAt(0);
                }
            }
            return string.Join("\n", zeilen);
        }

        private static string FiveMVersion()
        {
            try
            {
                string v = FileVersionInfo.GetVersionInfo(Pruefung.FiveMExe).FileVersion;
                return string.IsNullOrEmpty(v) ? "unbekannt" : v;
            }
            catch (Exception) { return "unbekannt"; }
        }

        private static string Grafikkarte()
        {
            var namen = new List<string>();
            using (var suche = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController"))
                foreach (ManagementBaseObject o in suche.Get()) namen.Add(Convert.ToString(o["Name"]));
            return namen.Count > 0 ? string.Join(", ", namen) : "unbekannt";
        }

        private static string Arbeitsspeicher()
        {
            using (var suche = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"))
                foreach (ManagementBaseObject o in suche.Get()) return Werkzeug.Groesse(Convert.ToInt64(o["TotalPhysicalMemory"]));
            return "unbekannt";
        }

        // ------------------------------------------------------------------ Senden

        private static int Senden(string zip)
        {
            try
            {
                Werkzeug.Tls();
                byte[] daten = File.ReadAllBytes(zip);
                var req = (HttpWebRequest)WebRequest.Create(ZielAdresse);
                req.Method = "POST";
                req.ContentType = "application/zip";
                req.UserAgent = "CALVETIX-Launcher/" + Programm.Version;
                req.Timeout = 30000;
                req.ReadWriteTimeout = 30000;
                req.AllowAutoRedirect = false;
                string token = null;
                // The token getter reads Programm's settings; where that cannot load, the report
                // goes out unlinked and is assigned by its time alone.
                try { token = Einstellungen.Token; } catch (Exception) { }
                if (!string.IsNullOrEmpty(token)) req.Headers["X-Launcher-Token"] = token;
                req.ContentLength = daten.Length;
                using (Stream s = req.GetRequestStream()) s.Write(daten, 0, daten.Length);
                using (var resp = (HttpWebResponse)req.GetResponse()) return (int)resp.StatusCode;
            }
            catch (WebException wex)
            {
                var resp = wex.Response as HttpWebResponse;
                // No response means a network failure, which is reported as status 0.
                return resp == null ? 0 : (int)resp.StatusCode;
            }
            catch (Exception) { return 0; }
        }
    }
}
