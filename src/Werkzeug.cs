/*
 * Helpers for the launcher's outside actions: opening links, files and folders through the shell
 * or explorer, polling the server status, downloading into a shared temp folder, running an
 * installer until it exits, waiting on the game client's bootstrapper and clearing the game
 * client's cache folders. Most helpers swallow exceptions and report failure through a return
 * value or a default object; Laden lets download errors propagate. Network helpers first adjust
 * the process-wide TLS settings through Tls, and blocking work runs in Task.Run so UI code can
 * await it.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace CalveTix.Launcher
{
    internal enum Ampel { Pruefe, Gruen, Orange, Rot }

    /// <summary>
    /// Result of StatusHolen; a default instance, with Online false and zero counts, also stands
    /// for any failed request.
    /// </summary>
    internal class ServerStatus { public bool Online; public int Spieler; public int Max; }

    /// <summary>
    /// Filled in by InhaltLoeschen: deleted files, their summed bytes, and files that could not be
    /// deleted.
    /// </summary>
    internal class CacheBericht { public int Geloescht; public long Bytes; public int Gesperrt; }

    internal static class Werkzeug
    {
        // Startleiste / Browser
        public static void Oeffnen(string ziel)
        {
            try { Process.Start(new ProcessStartInfo(ziel) { UseShellExecute = true }); }
            catch (Exception) { }
        }

        // Läuft TeamSpeak noch nicht und verbindet das Lesezeichen beim Start, reicht der
        // Start des Programms — sonst geht der ts3server-Link an TeamSpeak.
        // Meldet zurück, wie die Verbindung zustande kommt.
        public static string TeamSpeakOeffnen(string nickname)
        {
            try
            {
                // Plain program start is used only when the voice client is not running and its
                // stored bookmark exists and auto-connects; otherwise, or on any exception while
                // reading that state, control falls through to the link.
                if (!Pruefung.LaeuftTeamSpeak())
                {
                    Ts3Stand stand = Ts3Einrichtung.Lesen(Ts3Einrichtung.DbPfad());
                    string exe = Pruefung.Ts3Exe();
                    if (exe != null && stand.Lesezeichen && stand.AutoVerbinden)
                    {
                        UeberExplorer(exe);
                        return "TeamSpeak gestartet (Lesezeichen verbindet)";
                    }
                }
            }
            catch (Exception) { }
            // EscapeDataString keeps spaces or ampersands in the nickname from breaking the query;
            // a null or empty nickname adds no query.
            UeberExplorer("ts3server://ts.calvetix.example"
                + (string.IsNullOrEmpty(nickname) ? "" : "?nickname=" + Uri.EscapeDataString(nickname)));
            return "ts3server-Link geöffnet";
        }

        // Startet über den Explorer. Gibt zurück, ob der Start ging.
        public static bool UeberExplorer(string ziel)
        {
            try
            {
                // Quoting keeps a path with spaces as one argument; true only means explorer.exe
                // started, not that the target opened.
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + ziel + "\"") { UseShellExecute = false });
                return true;
            }
            catch (Exception) { return false; }
        }

        // „Im Explorer öffnen": markiert die Datei
        public static void OrdnerZeigen(string pfad)
        {
            try
            {
                if (File.Exists(pfad)) Process.Start("explorer.exe", "/select,\"" + pfad + "\"");
                else if (Directory.Exists(pfad)) Process.Start("explorer.exe", "\"" + pfad + "\"");
            }
            catch (Exception) { }
        }

        // ---------------------------------------------------------------------
        // Server-Status für den Startknopf — offline wird einmal wiederholt.
        // "static", nicht "const": lässt sich zur Laufzeit umstellen.
        public static string StatusAdresse = "https://shop.calvetix.example/shop/api/status";

        /// <summary>
        /// A first offline result is retried once after 1.5 seconds, so one transient failure does
        /// not show the server as down.
        /// </summary>
        public static Task<ServerStatus> StatusHolen()
        {
            return Task.Run<ServerStatus>(delegate
            {
                ServerStatus s = StatusEinmal();
                if (!s.Online) { System.Threading.Thread.Sleep(1500); s = StatusEinmal(); }
                return s;
            });
        }

        static ServerStatus StatusEinmal()
        {
            try
            {
                Tls();
                HttpWebRequest wr = (HttpWebRequest) WebRequest.Create(StatusAdresse);
                wr.Timeout = 8000; wr.ReadWriteTimeout = 8000;
                wr.UserAgent = "CalveTix-Launcher/" + Programm.Version;
                using (HttpWebResponse resp = (HttpWebResponse) wr.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                {
                    string t = sr.ReadToEnd();
                    // Online depends only on finding an online count: a reply like
                    // {"online":12,"max":64} gives Online true, 12 players and max 64, a missing
                    // max leaves Max at 0, and a number too large for int makes int.Parse throw,
                    // which the catch turns into an offline result.
                    Match mo = Regex.Match(t, "\"online\"\\s*:\\s*(\\d+)");
                    Match mm = Regex.Match(t, "\"max\"\\s*:\\s*(\\d+)");
                    return new ServerStatus {
                        Online = mo.Success,
                        Spieler = mo.Success ? int.Parse(mo.Groups[1].Value) : 0,
                        Max = mm.Success ? int.Parse(mm.Groups[1].Value) : 0
                    };
                }
            }
            catch (Exception) { return new ServerStatus(); }
        }

        // ---------------------------------------------------------------------
        // Arbeitsordner für Downloads im Temp-Verzeichnis
        public static string TempOrdner
        {
            get { return Path.Combine(Path.GetTempPath(), "CalveTix Launcher"); }
        }

        // ---------------------------------------------------------------------
        internal static void Tls()
        {
            // s. Update.Tls — TLS 1.2 dazu, SSL 3 raus
            ServicePointManager.SecurityProtocol =
                (ServicePointManager.SecurityProtocol & ~SecurityProtocolType.Ssl3)
                | SecurityProtocolType.Tls12;
        }

        // fortschritt: 0…1 bei bekannter Gesamtgröße, sonst -1 (unbestimmt)
        public static async Task<string> Laden(string url, string dateiname, Action<double> fortschritt)
        {
            Tls();
            Directory.CreateDirectory(TempOrdner);
            string ziel = Path.Combine(TempOrdner, dateiname);
            // Downloading into the .teil file means ziel only appears complete; the final rename
            // replaces an older file of the same name, and a failed download leaves at most the
            // partial file.
            string teil = ziel + ".teil";

            using (WebClient w = new WebClient())
            {
                w.Headers[HttpRequestHeader.UserAgent] = "CalveTix-Launcher/" + Programm.Version;
                w.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs e)
                {
                    if (fortschritt == null) return;
                    // Without a known total size the callback gets -1 for an indeterminate
                    // display; otherwise, e.g. 5 of 20 MB gives 0.25.
                    if (e.TotalBytesToReceive > 0)
                        fortschritt(e.BytesReceived / (double) e.TotalBytesToReceive);
                    else
                        fortschritt(-1);
                };
                await w.DownloadFileTaskAsync(new Uri(url), teil);
            }
            if (File.Exists(ziel)) File.Delete(ziel);
            File.Move(teil, ziel);
            return ziel;
        }

        // ---------------------------------------------------------------------
        // Startet und wartet bis der Installer fertig ist — Rückgabe: false = kein Start möglich
        public static Task<bool> StartenUndWarten(string datei, string argumente)
        {
            return Task.Run<bool>(delegate
            {
                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo(datei) { UseShellExecute = true };
                    if (!string.IsNullOrEmpty(argumente)) psi.Arguments = argumente;
                    psi.WorkingDirectory = Path.GetDirectoryName(datei);
                    // Process.Start can return null when the shell starts no new process, and then
                    // there is nothing to wait for and the result is still true; a Win32Exception,
                    // such as a refused elevation prompt, gives false.
                    using (Process p = Process.Start(psi)) { if (p != null) p.WaitForExit(); }
                    return true;
                }
                catch (Win32Exception)
                {
                    return false;
                }
                catch (Exception) { return false; }
            });
        }

        // ---------------------------------------------------------------------
        // FiveM: Bootstrapper starten, dann warten bis FiveM.exe da ist.
        public static Task<bool> FiveMInstallieren(string bootstrapper)
        {
            return Task.Run<bool>(delegate
            {
                if (!UeberExplorer(bootstrapper)) return false;
                // A hard 30-minute limit plus an inactivity limit with a 30-second head start:
                // with no game client process ever seen, the wait gives up about 90 seconds after
                // the bootstrapper started.
                DateTime endeZeit = DateTime.Now.AddMinutes(30);
                DateTime letzteAktivitaet = DateTime.Now.AddSeconds(30);
                while (DateTime.Now < endeZeit)
                {
                    if (File.Exists(Pruefung.FiveMExe)) return true;
                    // Each second the exe is checked first; any running game client process resets
                    // the inactivity clock, and after over 60 seconds without one the result is
                    // simply whether the exe exists.
                    if (Pruefung.FiveMProzesse().Count > 0) letzteAktivitaet = DateTime.Now;
                    else if ((DateTime.Now - letzteAktivitaet).TotalSeconds > 60) return File.Exists(Pruefung.FiveMExe);
                    System.Threading.Thread.Sleep(1000);
                }
                return File.Exists(Pruefung.FiveMExe);
            });
        }

        // ---------------------------------------------------------------------
        // Cache leeren
        public static Task<CacheBericht> CacheLeeren(bool gruendlich)
        {
            return Task.Run<CacheBericht>(delegate
            {
                CacheBericht b = new CacheBericht();
                string app = Pruefung.FiveMApp;
                // Crash dumps and logs are always cleared; gruendlich decides between emptying the
                // whole data folder and only the three cache subfolders, which are then removed if
                // empty.
                InhaltLoeschen(Path.Combine(app, "crashes"), b);
                InhaltLoeschen(Path.Combine(app, "logs"), b);
                string data = Path.Combine(app, "data");
                if (gruendlich)
                {
                    InhaltLoeschen(data, b);
                }
                else
                {
                    foreach (string o in new string[] { "cache", "server-cache", "server-cache-priv" })
                    {
                        string pfad = Path.Combine(data, o);
                        InhaltLoeschen(pfad, b);
                        try { if (Directory.Exists(pfad) && Directory.GetFileSystemEntries(pfad).Length == 0) Directory.Delete(pfad); }
                        catch (Exception) { }
                    }
                }
                return b;
            });
        }

        // Inhalt eines Ordners weg, gezählt — der Ordner selbst bleibt
        static void InhaltLoeschen(string ordner, CacheBericht b)
        {
            // A missing folder adds nothing to the report; if the recursive listing fails
            // anywhere, e.g. on one locked subfolder, SicherAuflisten still collects the reachable
            // files.
            if (!Directory.Exists(ordner)) return;
            string[] dateien;
            try { dateien = Directory.GetFiles(ordner, "*", SearchOption.AllDirectories); }
            catch (Exception) { dateien = SicherAuflisten(ordner); }
            foreach (string d in dateien)
            {
                try
                {
                    FileInfo fi = new FileInfo(d); long len = fi.Length;
                    // The length is read before deleting, and a read-only attribute is cleared so
                    // the delete can succeed; any failure counts the file as locked.
                    if ((fi.Attributes & FileAttributes.ReadOnly) != 0) fi.Attributes = FileAttributes.Normal;
                    fi.Delete(); b.Geloescht++; b.Bytes += len;
                }
                catch (Exception) { b.Gesperrt++; }
            }
            // leere Unterordner hinterher (tief zuerst)
            try
            {
                List<string> ord = new List<string>(Directory.GetDirectories(ordner, "*", SearchOption.AllDirectories));
                // Longest paths first put each child before its parent, e.g. a\b\c before a\b, so
                // a folder emptied by removing its subfolders is removed in the same pass.
                ord.Sort((x, y) => y.Length.CompareTo(x.Length));
                foreach (string o in ord)
                {
                    try { if (Directory.GetFileSystemEntries(o).Length == 0) Directory.Delete(o); }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
        }

        // Auflisten trotz gesperrter Unterordner: Fehlschläge einzeln überspringen
        static string[] SicherAuflisten(string ordner)
        {
            List<string> ergebnis = new List<string>();
            // The explicit stack walks the tree; a folder whose files or subfolders cannot be
            // listed just contributes nothing instead of ending the walk.
            Stack<string> offen = new Stack<string>();
            offen.Push(ordner);
            while (offen.Count > 0)
            {
                string o = offen.Pop();
                try { ergebnis.AddRange(Directory.GetFiles(o)); } catch (Exception) { }
                try { foreach (string u in Directory.GetDirectories(o)) offen.Push(u); } catch (Exception) { }
            }
            return ergebnis.ToArray();
        }

        // deutsche Größenanzeige
        public static string Groesse(long bytes)
        {
            // 1048576 bytes make one MB; from 1024 MB up one decimal of GB, below 10 MB one
            // decimal, otherwise whole MB, all with German commas, e.g. 5242880 gives 5,0 MB and
            // 1610612736 gives 1,5 GB.
            double mb = bytes / 1048576.0;
            if (mb >= 1024) return (mb / 1024.0).ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo("de-DE")) + " GB";
            return mb.ToString(mb < 10 ? "0.0" : "0", System.Globalization.CultureInfo.GetCultureInfo("de-DE")) + " MB";
        }
    }
}
