using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace CalveTix.Launcher
{
    // Launcher-Selbstupdate
    //
    // Ablauf: Download in %TEMP% → SHA-256 prüfen (was nicht passt, wird gelöscht)
    // → laufende Exe nach *.alt umbenennen → neue Exe an denselben Ort → neu
    // starten. Die .alt-Datei fliegt im nächsten Lauf weg (siehe AltAufraeumen).
    //
    // Warum gibt es die .alt überhaupt: Eine laufende Windows-Exe lässt sich nicht
    // überschreiben, wohl aber umbenennen.
    internal static class Update
    {
        /// <summary>
        /// Control file address; QuelleAdresse starts with this value and only differs when
        /// switched for tests.
        /// </summary>
        public const string Quelle = "https://calvetix.example/downloads/launcher-version.json";

        // nur fuer Tests: eine Adresse auf dem eigenen Rechner erlaubt. Ohne diesen
        // Schalter bleibt https die einzige Adresse.
        public static bool TestQuelle = false;

        public static readonly bool StillImHintergrund = true;

        // Prüfung im Hintergrund höchstens alle sechs Stunden (s. UpdateWache).
        public static readonly System.TimeSpan Abstand = System.TimeSpan.FromHours(6);

        // Adresse der Steuer-Datei; für Tests umstellbar (s. TestQuelle).
        public static string QuelleAdresse = Quelle;

        private static bool AdresseErlaubt(string url)
        {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
            if (u.Scheme == Uri.UriSchemeHttps) return true;
            return TestQuelle && u.Scheme == Uri.UriSchemeHttp
                && (u.Host == "127.0.0.1" || u.Host == "localhost");
        }

        // Ausdrücklich TLS 1.2 dazu, SSL 3 raus.
        private static void Tls()
        {
            // Keeps the protocols already enabled and only clears the Ssl3 bit and adds Tls12.
            // ServicePointManager is process-wide, so this affects every later request.
            ServicePointManager.SecurityProtocol =
                (ServicePointManager.SecurityProtocol & ~SecurityProtocolType.Ssl3)
                | SecurityProtocolType.Tls12;
        }

        // Prüft, ob es etwas Neues gibt. null = nein, oder die Quelle ist nicht erreichbar.
        public static Task<UpdateInfo> Pruefen()
        {
            // Runs off the calling thread. Every failure (network, timeout, bad content) ends as
            // null, so a caller cannot tell "nothing new" from "unreachable".
            return Task.Run<UpdateInfo>(delegate
            {
                try
                {
                    // The control address passes the same scheme rule before any request is made.
                    if (!AdresseErlaubt(QuelleAdresse)) return null;
                    Einstellungen.LetztePruefung = DateTime.UtcNow;
                    Tls();
                    // Appends the running version as a query parameter, with & when the address
                    // already carries a query.
                    HttpWebRequest wr = (HttpWebRequest) WebRequest.Create(
                        QuelleAdresse + (QuelleAdresse.Contains("?") ? "&" : "?") + "v=" + Programm.Version);
                    wr.Timeout = 15000;
                    wr.ReadWriteTimeout = 15000;
                    wr.UserAgent = "CalveTix-Launcher/" + Programm.Version;
                    // NoCacheNoStore keeps a cached older control file from being returned.
                    wr.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                    string json;
                    using (HttpWebResponse resp = (HttpWebResponse) wr.GetResponse())
                    using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        json = sr.ReadToEnd();

                    UpdateInfo info = new UpdateInfo();
                    info.Version = Feld(json, "version");
                    info.Url = Feld(json, "url");
                    // A missing hash becomes empty and then fails the 64-hex-digit check below, so
                    // the whole info is dropped.
                    info.Sha256 = (Feld(json, "sha256") ?? "").Trim().ToLowerInvariant();
                    info.Hinweis = Feld(json, "hinweis") ?? "";
                    if (info.Version == null || info.Url == null
                        || !Regex.IsMatch(info.Sha256, "^[0-9a-f]{64}$")) return null;
                    // The download address named in the file must also pass the scheme rule, not
                    // only the control address.
                    if (!AdresseErlaubt(info.Url)) return null;
                    // Only a strictly newer version is returned; an equal or older one gives null.
                    return Vergleich(info.Version, Programm.Version) > 0 ? info : null;
                }
                catch (Exception) { return null; }
            });
        }

        // Darf der Launcher sich selbst aktualisieren? Eine Kopie aus dem Paket aktualisiert Windows.
        public static Task<bool> DarfSichAktualisierenAsync()
        {
            return Task.FromResult(!Paket.Aktiv);
        }

        // sehr kleiner Leser für die flache Steuer-Datei (kein Bibliotheks-Stopfen)
        private static string Feld(string json, string name)
        {
            // Takes the first "name": "text" pair anywhere in the text and ignores nesting. Only
            // string values match, so a numeric value yields null. Escapes in the value are undone
            // with Regex.Unescape.
            Match m = Regex.Match(json, "\"" + name + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return m.Success ? Regex.Unescape(m.Groups[1].Value) : null;
        }

        /// <summary>
        /// Compares numeric parts from left to right, with missing parts counting as 0. So "1.3"
        /// equals "1.3.0", and "1.10" is greater than "1.9". Returns negative, zero or positive.
        /// </summary>
        public static int Vergleich(string a, string b)
        {
            int[] x = Teile(a), y = Teile(b);
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int p = i < x.Length ? x[i] : 0, q = i < y.Length ? y[i] : 0;
                if (p != q) return p.CompareTo(q);
            }
            return 0;
        }

        private static int[] Teile(string v)
        {
            // null counts as "0" and a leading v is stripped. For example, "v1.4.0-beta15" gives
            // 1, 4, 0. A non-numeric part counts as 0.
            string t = (v ?? "0").Trim().TrimStart('v', 'V');
            string kern = t.Split(new char[] { '-', '+' })[0];   // -beta15 zählt nicht mit
            System.Collections.Generic.List<int> ts = new System.Collections.Generic.List<int>();
            foreach (string s in kern.Split('.'))
            {
                int n; ts.Add(int.TryParse(s, out n) ? n : 0);
            }
            return ts.ToArray();
        }

        // Lädt die neue Exe. Gibt den Dateipfad zurück — bereits mit grüner SHA-256.
        public static async Task<string> Laden(UpdateInfo i, Action<double> fortschritt)
        {
            // auch die Download-Adresse selbst muss erlaubt sein — sonst könnte die Json
            // eine beliebige Adresse verlangen.
            if (!AdresseErlaubt(i.Url)) throw new InvalidOperationException("Download-Adresse nicht erlaubt");
            Tls();
            Directory.CreateDirectory(Werkzeug.TempOrdner);
            // The version is reduced to letters, digits and dots, so the file name stays inside
            // TempOrdner.
            string ziel = Path.Combine(Werkzeug.TempOrdner,
                "CalveTix-Launcher-" + Regex.Replace(i.Version, "[^0-9A-Za-z.]", "") + ".exe");
            // The download goes to .teil first; only a verified file gets the final name.
            string teil = ziel + ".teil";

            using (WebClient w = new WebClient())
            {
                w.Headers[HttpRequestHeader.UserAgent] = "CalveTix-Launcher/" + Programm.Version;
                w.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs e)
                {
                    // Progress is reported only when the server sends a size.
                    if (fortschritt != null && e.TotalBytesToReceive > 0)
                        fortschritt(e.BytesReceived / (double) e.TotalBytesToReceive);
                };
                await w.DownloadFileTaskAsync(new Uri(i.Url), teil);
            }

            string sha;
            // Lowercase hex without dashes, matching the lowercased Sha256 from Pruefen.
            using (SHA256 h = SHA256.Create())
            using (FileStream fs = File.OpenRead(teil))
                sha = BitConverter.ToString(h.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();

            if (sha != i.Sha256)
            {
                // The unverified file is removed before throwing. A failed delete is ignored so
                // the mismatch error still reaches the caller.
                try { File.Delete(teil); } catch (Exception) { }
                // Both values are 64 characters long here, so Substring(0, 12) always fits.
                throw new InvalidDataException("Prüfsumme passt nicht (erwartet " + i.Sha256.Substring(0, 12)
                    + "…, erhalten " + sha.Substring(0, 12) + "…)");
            }

            // File.Move throws if the target exists, so an earlier copy is deleted first.
            if (File.Exists(ziel)) File.Delete(ziel);
            File.Move(teil, ziel);
            return ziel;
        }

        // ------------------------------------------------------------------
        // Merkt sich die zuletzt eingesetzte Version.
        static string VersuchDatei { get { return Path.Combine(Programm.InstallOrdner, "update-versuch.txt"); } }

        // Hat der Rechner diese Version schon einmal eingesetzt? Dann nicht gleich wieder
        // laden — sonst versucht er nach jedem Fehlschlag auf's Neue.
        public static bool SchonVersucht(string version)
        {
            // Any read error counts as "not tried".
            try { return File.Exists(VersuchDatei) && File.ReadAllText(VersuchDatei).Trim() == version; }
            catch (Exception) { return false; }
        }

        // Tauscht die laufende Exe gegen die frisch geladene aus und startet neu.
        // Wirft beim Fehlschlag — das Original wird dann wieder eingesetzt.
        public static void Ersetzen(string neueExe, string version, bool hintergrund)
        {
            string ziel = Programm.EigenePfad;
            string alt = ziel + ".alt";

            // merken, dass diese Version schon versucht ist — sonst lädt der Hintergrund sie
            // nach jedem gescheiterten Versuch wieder herunter
            try
            {
                // Written before the swap, so a failed replace still marks the version as tried.
                Directory.CreateDirectory(Path.GetDirectoryName(VersuchDatei));
                File.WriteAllText(VersuchDatei, version);
            }
            catch (Exception) { }

            // Argumente des Besuchs mitgeben — nur die technischen Schalter nicht
            System.Collections.Generic.List<string> args = new System.Collections.Generic.List<string>();
            foreach (string a in Programm.Argumente)
            {
                string l = a.ToLowerInvariant();
                // These switches are dropped, and --hintergrund is added back only on request, so
                // it appears at most once.
                if (l == "--hintergrund" || l == "--update-test") continue;
                // Arguments containing spaces are quoted again for the new command line.
                args.Add(a.Contains(" ") ? "\"" + a + "\"" : a);
            }
            if (hintergrund) args.Add("--hintergrund");

            // alte Datei wegtreten lassen (ist noch geöffnet, darf aber umbenannt werden)
            try { if (File.Exists(alt)) File.Delete(alt); }
            catch (Exception) { alt = ziel + "." + DateTime.Now.Ticks + ".alt"; }
            // A running exe can be renamed but not overwritten; this frees its name for the new
            // file. If an old .alt is still locked, a name with a tick stamp is used instead.
            File.Move(ziel, alt);

            try
            {
                // If this fails, the original goes back only when nothing else took its name.
                File.Move(neueExe, ziel);
            }
            catch (Exception)
            {
                try { if (!File.Exists(ziel)) File.Move(alt, ziel); } catch (Exception) { }
                throw;
            }

            Programm.TestLog("Ersetzen: " + Path.GetFileName(ziel) + " → .alt, neue Version eingesetzt, Neustart-Argumente: "
                + string.Join(" ", args));

            // Einzelinstanz freigeben, BEVOR die neue Instanz startet — sonst wartet die
            // neue auf die alte.
            Instanz.Freigeben();
            string argText = string.Join(" ", args);

            // Scheitert der Start der neuen Fassung, kommt die alte zurück.
            Task start = Task.Run(delegate
            {
                // Started on a separate task so a slow start can be bounded by the 10-second wait
                // below.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ziel, argText) {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(ziel)
                });
            });
            bool liefAn = false;
            // Wait returns false after 10000 ms. An exception from Wait counts as finished so that
            // IsFaulted is checked.
            try { liefAn = start.Wait(10000); } catch (Exception) { liefAn = true; }
            // Only a finished, faulted start rolls back. A start still pending after 10 s is
            // treated as success.
            if (liefAn && start.IsFaulted)
            {
                // scheitert die neue Version: die alte wird wieder eingesetzt, und beim
                // nächsten Start entsteht die Instanz neu
                try { File.Move(ziel, neueExe + ".abgelehnt"); File.Move(alt, ziel); }
                catch (Exception) { }
                // The single instance was released before the start, so it is taken again while
                // the old version keeps running.
                Instanz.Erste();
                // Rethrows the start's own exception rather than the AggregateException wrapper.
                throw start.Exception.InnerException ?? start.Exception;
            }
            Programm.TestLog("Ersetzen: neue Version gestartet" + (liefAn ? "" : " (Start dauert, Virenscanner prüft vermutlich)"));
        }

        // Räumt liegen gebliebene *.alt-Dateien im Installationsordner weg. Bei gesperrter
        // Datei wird nach einer Weile erneut versucht — spätestens beim nächsten Start.
        public static void AltAufraeumen()
        {
            string ordner;
            try { ordner = Path.GetDirectoryName(Programm.EigenePfad); }
            catch (Exception) { return; }

            Task.Run(delegate
            {
                // Up to 12 rounds, 5 s apart (about one minute), then gives up; leftovers are
                // tried again at a later start.
                for (int runde = 0; runde < 12; runde++)
                {
                    bool geblockt = false;
                    try
                    {
                        foreach (string datei in Directory.GetFiles(ordner, "*.alt"))
                        {
                            try { File.Delete(datei); Programm.TestLog("Aufräumen: " + Path.GetFileName(datei) + " gelöscht"); }
                            catch (Exception) { geblockt = true; }
                        }
                    }
                    catch (Exception) { return; }
                    // Stops after the first round with no locked file. A listing error ends the
                    // loop at once.
                    if (!geblockt) return;
                    System.Threading.Thread.Sleep(5000);
                }
            });
        }
    }
}
