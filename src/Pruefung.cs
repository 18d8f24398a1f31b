/*
 * Finds out whether the game, the voice client, its voice plugin and the launcher are installed,
 * and where. It searches registry keys in both the 64-bit and 32-bit views, store manifest files
 * and well-known folders. Each check returns an Ergebnis with Ampel.Gruen, Orange or Rot, a text
 * and a path. Gta() uses SteamBibliotheken, Hinzu and JsonText. TeamSpeak() and SaltyChat() both
 * start from Ts3Ordner(). Almost every probe is wrapped in an empty catch, so an unreadable key or
 * file skips only that candidate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Security.Cryptography;

namespace CalveTix.Launcher
{
    /// <summary>Was auf dem Rechner installiert ist — und wo.</summary>
    internal static class Pruefung
    {
        // SaltyChat 4.1.0 — die Version, die CALVETIX nutzt
        private const string SaltyChat410Md5 = "3844ee0fe64efd7df351e9173397d554";

        /// <summary>
        /// Computed on each access, not cached; same for Roaming.
        /// </summary>
        private static string Lokal { get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } }
        private static string Roaming { get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); } }

        /// <summary>
        /// FiveM() tests only this fixed per-user path; other install locations are not searched.
        /// </summary>
        public static string FiveMExe { get { return Path.Combine(Lokal, "FiveM", "FiveM.exe"); } }
        public static string FiveMApp { get { return Path.Combine(Lokal, "FiveM", "FiveM.app"); } }

        // ========================================================== GTA V ==

        public static Ergebnis Gta()
        {
            // Pairs of source label and folder, in discovery order: registry values first, then
            // library manifests, then store manifests. The first folder that holds GTA5.exe wins,
            // so this order is the priority.
            var funde = new List<KeyValuePair<string, string>>(); // Herkunft, Ordner

            // Rockstar/Steam/Epic-Legacy
            string[] registry = {
                @"SOFTWARE\WOW6432Node\Rockstar Games\Grand Theft Auto V",
                @"SOFTWARE\Rockstar Games\Grand Theft Auto V",
                @"SOFTWARE\WOW6432Node\Rockstar Games\GTAV"
            };
            // The same installation can appear under several keys and views and then be added more
            // than once; that is harmless because the first hit returns.
            foreach (var pfad in registry)
            {
                // Both views are read because a 32-bit or 64-bit writer may have stored the key in
                // either place.
                foreach (var ansicht in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    try
                    {
                        // Each attempt opens its own base key, so a failure in one view does not
                        // stop the other.
                        using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, ansicht))
                        using (var key = hklm.OpenSubKey(pfad))
                        {
                            // Continues the view loop; the using blocks still dispose both keys.
                            if (key == null) continue;
                            foreach (var name in key.GetValueNames())
                            {
                                // Any value whose name begins with InstallFolder counts, so one
                                // key can give several folders.
                                if (!name.StartsWith("InstallFolder", StringComparison.OrdinalIgnoreCase)) continue;
                                // Non-string values give null through as and are skipped with
                                // empty strings.
                                string wert = key.GetValue(name) as string;
                                if (string.IsNullOrEmpty(wert)) continue;
                                // The label is chosen by a case-insensitive substring of the value
                                // name, tested in order, with the third label as default; a name
                                // ending in Epic gets the second label.
                                string herkunft = name.IndexOf("Steam", StringComparison.OrdinalIgnoreCase) >= 0 ? "Steam"
                                                : name.IndexOf("Epic", StringComparison.OrdinalIgnoreCase) >= 0 ? "Epic Games"
                                                : "Rockstar Launcher";
                                funde.Add(new KeyValuePair<string, string>(herkunft, wert));
                            }
                        }
                    }
                    catch { }
                }
            }

            // Steam-Bibliotheken durchsuchen (appid 271590)
            foreach (var bibliothek in SteamBibliotheken())
            {
                // A broken manifest in one library does not stop the search in the others.
                try
                {
                    // This manifest exists only in the library where the app is installed.
                    string manifest = Path.Combine(bibliothek, "steamapps", "appmanifest_271590.acf");
                    if (!File.Exists(manifest)) continue;
                    // Takes the quoted value after "installdir". For a line "installdir"  "Foo",
                    // the folder becomes <library>\steamapps\common\Foo. Without a match, the
                    // default folder name is used.
                    var m = Regex.Match(File.ReadAllText(manifest), "\"installdir\"\\s+\"([^\"]+)\"", RegexOptions.IgnoreCase);
                    string ordner = Path.Combine(bibliothek, "steamapps", "common",
                        m.Success ? m.Groups[1].Value : "Grand Theft Auto V");
                    funde.Add(new KeyValuePair<string, string>("Steam", ordner));
                }
                catch { }
            }

            // Epic-Manifeste, Enhanced wird übersprungen
            try
            {
                // Machine-wide program data, where the store keeps one JSON .item file per
                // installed title.
                string manifests = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Epic", "EpicGamesLauncher", "Data", "Manifests");
                if (Directory.Exists(manifests))
                {
                    foreach (var datei in Directory.GetFiles(manifests, "*.item"))
                    {
                        try
                        {
                            string json = File.ReadAllText(datei);
                            string name = JsonText(json, "DisplayName");
                            // A missing DisplayName also skips the file.
                            if (name == null || name.IndexOf("Grand Theft Auto V", StringComparison.OrdinalIgnoreCase) < 0) continue;
                            if (name.IndexOf("Enhanced", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                            string ordner = JsonText(json, "InstallLocation");
                            if (!string.IsNullOrEmpty(ordner)) funde.Add(new KeyValuePair<string, string>("Epic Games", ordner));
                        }
                        catch { }
                    }
                }
            }
            catch { }

            // The first folder that exists but lacks the exe, kept only as the fallback for the
            // orange result.
            string ordnerOhneExe = null;
            foreach (var f in funde)
            {
                try
                {
                    if (File.Exists(Path.Combine(f.Value, "GTA5.exe")))
                        return new Ergebnis(Ampel.Gruen, "Gefunden über " + f.Key + " · Legacy-Version", f.Value.TrimEnd('\\'), f.Value);
                    if (ordnerOhneExe == null && Directory.Exists(f.Value)) ordnerOhneExe = f.Value;
                }
                catch { }
            }
            // Reached only when no candidate had GTA5.exe but at least one folder existed.
            if (ordnerOhneExe != null)
                return new Ergebnis(Ampel.Orange, "Ordner gefunden, aber keine GTA5.exe",
                    "FiveM braucht die Legacy-Version, nicht Enhanced. Im Launcher fertig installieren.", ordnerOhneExe);
            return new Ergebnis(Ampel.Rot, "Nicht gefunden", "Kaufen oder installieren. FiveM braucht die Legacy-Version, nicht Enhanced.", null);
        }

        /// <summary>
        /// Collects library roots: the per-user SteamPath, then InstallPath from both machine
        /// views. It then adds every "path" entry from libraryfolders.vdf under each root. The
        /// result has no duplicates, compared case-insensitively and without trailing slashes.
        /// </summary>
        private static IEnumerable<string> SteamBibliotheken()
        {
            var roh = new List<string>();
            try
            {
                // The per-user value may use forward slashes, so they are turned into backslashes
                // before use as a path.
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                    if (key != null && key.GetValue("SteamPath") is string) roh.Add(((string)key.GetValue("SteamPath")).Replace('/', '\\'));
            }
            catch { }
            foreach (var ansicht in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, ansicht))
                    using (var key = hklm.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam") ?? hklm.OpenSubKey(@"SOFTWARE\Valve\Steam"))
                        if (key != null && key.GetValue("InstallPath") is string) roh.Add((string)key.GetValue("InstallPath"));
                }
                catch { }
            }

            var ergebnis = new List<string>();
            foreach (var ordner in roh)
            {
                // The root itself is also a library, even if no vdf lists it.
                Hinzu(ergebnis, ordner);
                // The vdf file is looked for in two places; both are read when both exist, and
                // Hinzu drops repeats.
                foreach (var vdf in new[] { Path.Combine(ordner, "steamapps", "libraryfolders.vdf"),
                    Path.Combine(ordner, "config", "libraryfolders.vdf") })
                {
                    try
                    {
                        if (!File.Exists(vdf)) continue;
                        // The file stores backslashes doubled, so the text "D:\\Lib" becomes
                        // D:\Lib.
                        foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\"", RegexOptions.IgnoreCase))
                            Hinzu(ergebnis, m.Groups[1].Value.Replace("\\\\", "\\"));
                    }
                    catch { }
                }
            }
            return ergebnis;
        }

        /// <summary>
        /// Adds a path once. Trailing separators are removed and the comparison ignores case, so
        /// "D:\Lib\" and "d:\lib" give one entry. Null or empty input is ignored.
        /// </summary>
        private static void Hinzu(List<string> liste, string pfad)
        {
            if (string.IsNullOrEmpty(pfad)) return;
            string p = pfad.TrimEnd('\\', '/');
            foreach (var vorhanden in liste) if (string.Equals(vorhanden, p, StringComparison.OrdinalIgnoreCase)) return;
            liste.Add(p);
        }

        /// <summary>Sehr kleiner JSON-Leser für einzelne Felder (Epic-Manifeste).</summary>
        private static string JsonText(string json, string feld)
        {
            // Finds the first "feld": "..." string anywhere in the text, whatever its nesting, and
            // allows escaped characters inside it. The field name goes into the pattern as is, so
            // it must be a plain name without regex metacharacters.
            var m = Regex.Match(json, "\"" + feld + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            if (!m.Success) return null;
            // Turns escapes into characters, so "C:\\Games" in the file becomes C:\Games.
            return Regex.Unescape(m.Groups[1].Value);
        }

        // ============================================================= TS3 ==

        /// <summary>Der Ordner, in dem TS3 liegt — aus der Registry oder den üblichen Ordnern.</summary>
        public static string Ts3Ordner()
        {
            // Candidates in priority order: the key's default value from the machine hive, then
            // the user hive, each in both views, then the fixed folders below.
            var kandidaten = new List<string>();
            var suchen = new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser };
            foreach (var hive in suchen)
            {
                foreach (var ansicht in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    try
                    {
                        using (var basis = RegistryKey.OpenBaseKey(hive, ansicht))
                        using (var key = basis.OpenSubKey(@"SOFTWARE\TeamSpeak 3 Client"))
                            if (key != null && key.GetValue("") is string) kandidaten.Add((string)key.GetValue(""));
                    }
                    catch { }
                }
            }
            kandidaten.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TeamSpeak 3 Client"));
            // ProgramW6432 gives the 64-bit Program Files folder even to a 32-bit process; if it
            // is unset, the literal path is used.
            kandidaten.Add(Path.Combine(Environment.GetEnvironmentVariable("ProgramW6432") ?? @"C:\Program Files", "TeamSpeak 3 Client"));
            kandidaten.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "TeamSpeak 3 Client"));
            kandidaten.Add(Path.Combine(Lokal, "TeamSpeak 3 Client"));
            kandidaten.Add(Path.Combine(Lokal, "Programs", "TeamSpeak 3 Client"));

            foreach (var k in kandidaten)
            {
                try
                {
                    // Skips candidates that are empty, for example an unset folder path.
                    if (string.IsNullOrEmpty(k)) continue;
                    // A folder counts only if it holds one of the two client executables, so a
                    // leftover empty folder is passed over.
                    if (File.Exists(Path.Combine(k, "ts3client_win64.exe")) || File.Exists(Path.Combine(k, "ts3client_win32.exe")))
                        return k;
                }
                catch { }
            }
            return null;
        }

        /// <summary>Welche TS3-Haupt-EXE gemeint ist.</summary>
        public static string Ts3Exe()
        {
            // Ts3Ordner only returns folders that hold one of the two executables, so when the
            // 64-bit one is missing, the 32-bit path below is the one that exists.
            string ordner = Ts3Ordner();
            if (ordner == null) return null;
            string exe = Path.Combine(ordner, "ts3client_win64.exe");
            return File.Exists(exe) ? exe : Path.Combine(ordner, "ts3client_win32.exe");
        }

        public static Ergebnis TeamSpeak()
        {
            // A null exe means Ts3Ordner found no folder.
            string exe = Ts3Exe();
            if (exe == null) return new Ergebnis(Ampel.Rot, "Nicht gefunden", "Nur TeamSpeak 3 funktioniert, nicht TeamSpeak 5 oder 6.", null);

            string version = "";
            try
            {
                var info = FileVersionInfo.GetVersionInfo(exe);
                string roh = (info.ProductVersion ?? info.FileVersion ?? "").Trim();
                if (roh.Length > 0 && roh != "0.0.0.0") version = " · Version " + roh.Replace(", ", ".").Split(' ')[0];
            }
            catch { }

            var ts3 = Ts3Einrichtung.Lesen(Ts3Einrichtung.DbPfad());
            // Set before Fertig and Offen() are read below.
            ts3.SollNickname = Konto.SollName;
            Ergebnis e;
            // Checked in order: settings database present, then read error, then complete setup.
            if (!ts3.DbDa)
                e = new Ergebnis(Ampel.Orange, "Installiert, noch nie gestartet" + version,
                    "TeamSpeak einmal öffnen und schließen, dann „TeamSpeak einrichten“.", exe);
            else if (ts3.Fehler != null)
                e = new Ergebnis(Ampel.Orange, "Installiert, Einstellungen nicht lesbar" + version, ts3.Fehler, exe);
            else if (ts3.Fertig)
                e = new Ergebnis(Ampel.Gruen, "Eingerichtet für CALVETIX" + version,
                    "Töne aus · Lesezeichen CALVETIX · Beim Start verbinden", exe);
            else
                e = new Ergebnis(Ampel.Orange, "Installiert, noch nicht für CALVETIX eingerichtet",
                    "Offen: " + ts3.Offen(), exe);
            // Attached in each of the four cases, so callers can use the settings state whatever
            // the Ampel value.
            e.Ts3 = ts3;
            return e;
        }

        /// <summary>
        /// Plugin folders in search order: roaming app data first, then the client's config\plugins
        /// and plugins folders if the client was found.
        /// </summary>
        public static Ergebnis SaltyChat()
        {
            string ordner = Ts3Ordner();
            var pluginOrdner = new List<string>();
            pluginOrdner.Add(Path.Combine(Roaming, "TS3Client", "plugins"));
            if (ordner != null)
            {
                pluginOrdner.Add(Path.Combine(ordner, "config", "plugins"));
                pluginOrdner.Add(Path.Combine(ordner, "plugins"));
            }
            string dll = null;
            foreach (var o in pluginOrdner)
            {
                try
                {
                    if (!Directory.Exists(o)) continue;
                    // Bevorzugt SaltyChat_win64.dll, sonst jede DLL mit „salty“ im Namen
                    string bevorzugt = Path.Combine(o, "SaltyChat_win64.dll");
                    // The preferred file name ends the search at once; otherwise the first DLL
                    // whose name contains "salty", case-insensitively, is taken in the order
                    // GetFiles returns.
                    if (File.Exists(bevorzugt)) { dll = bevorzugt; break; }
                    foreach (var datei in Directory.GetFiles(o, "*.dll"))
                        if (Path.GetFileName(datei).IndexOf("salty", StringComparison.OrdinalIgnoreCase) >= 0) { dll = datei; break; }
                    // Leaves the folder loop once the inner loop found a DLL.
                    if (dll != null) break;
                }
                catch { }
            }
            if (dll == null)
            {
                // With no client folder, only the roaming folder was searched, so the advice names
                // the client first.
                if (ordner == null) return new Ergebnis(Ampel.Rot, "Fehlt", "Zuerst TeamSpeak 3 installieren, dann SaltyChat 4.1.0.", null);
                return new Ergebnis(Ampel.Rot, "Plugin fehlt", "SaltyChat 4.1.0 ist die Stimme im Spiel. Wird in TeamSpeak 3 installiert.", null);
            }

            // MD5 der Plugin-DLL mit dem der 4.1.0 vergleichen
            string md5 = null;
            // Lowercase hex without dashes, the same form as the constant; bytes 3A 0F give
            // "3a0f". If the file cannot be read, md5 stays null and the result below is orange.
            try { using (var h = MD5.Create()) using (var fs = File.OpenRead(dll)) md5 = BitConverter.ToString(h.ComputeHash(fs)).Replace("-", "").ToLowerInvariant(); }
            catch { }
            return md5 == SaltyChat410Md5
                ? new Ergebnis(Ampel.Gruen, "Version 4.1.0 installiert", Path.GetDirectoryName(dll), dll)
                : new Ergebnis(Ampel.Orange, "Andere Version installiert", "CALVETIX nutzt SaltyChat 4.1.0. Bitte neu installieren.", dll);
        }

        /// <summary>
        /// Only the executable's presence decides installed or not. With no target name from Konto
        /// the result is green. An ordinal, case-sensitive match is also green. Any other name,
        /// including none read, gives orange with NameFalsch set.
        /// </summary>
        public static Ergebnis FiveM()
        {
            if (File.Exists(FiveMExe))
            {
                string aktuell = FiveMName.Aktuell(FiveMName.LevelDbOrdner);
                string soll = Konto.SollName;
                if (string.IsNullOrEmpty(soll))
                    return new Ergebnis(Ampel.Gruen, "FiveM installiert",
                        aktuell != null ? "Name: " + aktuell + " · mit Discord verbinden, um ihn zu prüfen" : Path.GetDirectoryName(FiveMExe), FiveMExe);
                if (aktuell == soll)
                    return new Ergebnis(Ampel.Gruen, "FiveM installiert · Name passt", "Name: " + soll, FiveMExe);
                // An empty or missing current name is shown as "?".
                var e = new Ergebnis(Ampel.Orange, "Name „" + (string.IsNullOrEmpty(aktuell) ? "?" : aktuell) + "“ statt „" + soll + "“",
                    "„Namen setzen“ trägt ihn in den FiveM-Einstellungen ein (gilt auch mit Steam).", FiveMExe);
                e.NameFalsch = true;
                return e;
            }
            return new Ergebnis(Ampel.Rot, "Nicht installiert", "Über FiveM verbindest du dich mit CALVETIX.", null);
        }

        // ============================================================ Laufen ==

        public static List<Process> FiveMProzesse()
        {
            // ProcessName has no extension, and the prefix match also catches processes whose
            // names only begin with FiveM.
            var liste = new List<Process>();
            foreach (var p in Process.GetProcesses())
            {
                // Reading ProcessName of a process that has already exited throws, so each process
                // has its own catch.
                try { if (p.ProcessName.StartsWith("FiveM", StringComparison.OrdinalIgnoreCase)) liste.Add(p); }
                catch { }
            }
            return liste;
        }

        public static bool LaeuftTeamSpeak()
        {
            // Names are given without .exe; either build running counts.
            return Process.GetProcessesByName("ts3client_win64").Length > 0
                || Process.GetProcessesByName("ts3client_win32").Length > 0;
        }
    }
}
