/*
 * Runs the launcher's startup. Main parses the command line into static flags and handles test and
 * diagnostic switches that exit early, then picks one path among quick play, uninstall, preview,
 * self-install and normal operation. When it is unpackaged and started outside the install folder,
 * it copies itself there, creates shortcuts and the per-user uninstall registry entry, and
 * launches that copy. A normal run enforces a single instance, refreshes the registration, and
 * builds the main window, tray icon, crash watcher and, outside the package, the update watcher.
 * It then runs the WPF loop until Beenden shuts it down.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

namespace CalveTix.Launcher
{
    /// <summary>
    /// Einstieg des Launchers: Argumente, Installation, Registrierung, Verknüpfungen und Deinstallation.
    /// </summary>
    internal static class Programm
    {
        /// <summary>
        /// Written into the uninstall entry as DisplayVersion and into test log lines.
        /// </summary>
        public const string Version = "1.3.2";
        public const string ExeName = "CALVETIX Launcher.exe";
        public const string VerknuepfungName = "CALVETIX Launcher.lnk";
        /// <summary>
        /// Per-user key under HKEY_CURRENT_USER, so registering needs no administrator rights.
        /// Registrieren writes it and Deinstallieren deletes its whole tree.
        /// </summary>
        public const string UninstallSchluessel = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\CALVETIX-Launcher";

        /// <summary>
        /// Raw command line for other classes; it starts as an empty array rather than null.
        /// </summary>
        public static string[] Argumente = new string[0];
        public static string VorschauPfad;
        public static bool VorschauDemo;
        public static bool VorschauLeer;
        public static bool VorschauAutostart;
        public static bool KeineInstallation;
        public static bool Hintergrund;
        public static bool KeineBerichte;
        /// <summary>Prüfung gegen die Betaquelle.</summary>
        public static bool UpdateTest;
        /// <summary>Tests: anderer Installationsordner (statt AppData).</summary>
        public static string TestInstallOrdner;

        private static Tray tray;
        private static Hauptfenster hauptfenster;
        /// <summary>
        /// Set by the first Beenden call, so later shutdown requests do nothing.
        /// </summary>
        private static bool beendet;

        public static Tray TrayIcon { get { return tray; } }

        public static string InstallOrdner
        {
            get
            {
                // Test-Argument --installordner: eigener Testordner (nie LOCALAPPDATA).
                if (TestInstallOrdner != null) return TestInstallOrdner;
                // The default sits under the per-user local application data folder.
                // LaeuftAusInstallOrdner and Deinstallieren compare against this value.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "CALVETIX");
            }
        }

        public static string EigenePfad
        {
            // Path of the running launcher EXE itself. Installieren copies from it, and
            // Deinstallieren moves it away before deleting the folder.
            get { return Assembly.GetExecutingAssembly().Location; }
        }

        /// <summary>
        /// WPF requires the main thread to run in a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            bool deinstallieren = false;
            bool jetztSpielen = false;
            Argumente = args;
            // Arguments are matched case-insensitively. Options that take a value consume the next
            // argument with ++i; such an option given last, with nothing after it, matches no
            // branch and is ignored.
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i].ToLowerInvariant();
                if (a == "--deinstallieren") deinstallieren = true;
                else if (a == "--keine-installation") KeineInstallation = true;
                else if (a == "--vorschau-demo") VorschauDemo = true;
                else if (a == "--vorschau-autostart") VorschauAutostart = true;
                else if (a == "--vorschau-leer") VorschauLeer = true;
                else if (a == "--vorschau" && i + 1 < args.Length) VorschauPfad = args[++i];
                else if (a == "--hintergrund") Hintergrund = true;
                else if (a == "--spielen") jetztSpielen = true;
                else if (a == "--paket-diagnose" && i + 1 < args.Length)
                {
                    // Writes the package report to the given file and exits before any window or
                    // install step runs.
                    try { File.WriteAllText(args[i + 1], Paket.Diagnose()); }
                    catch (Exception) { /* Diagnose ist optional */ }
                    return 0;
                }
                else if (a == "--konto-quelle" && i + 1 < args.Length) Konto.BasisAdresse = args[++i];
                else if (a == "--status-quelle" && i + 1 < args.Length) Werkzeug.StatusAdresse = args[++i];
                else if (a == "--keine-berichte") KeineBerichte = true;
                else if (a == "--update-test") UpdateTest = true;
                else if (a == "--installordner" && i + 1 < args.Length) TestInstallOrdner = Path.GetFullPath(args[++i]);
                else if (a == "--update-quelle" && i + 1 < args.Length) { Update.QuelleAdresse = args[++i]; Update.TestQuelle = true; }
                else if (a == "--absturz-ziel" && i + 1 < args.Length) Absturz.ZielAdresse = args[++i];
                else if (a == "--absturz-senden" && i + 2 < args.Length)
                {
                    // Test: einen ZIP gegen das Ziel schicken, HTTP-Code in Ausgabedatei.
                    int code = Absturz.TestSenden(args[i + 1]);
                    try { File.WriteAllText(args[i + 2], code.ToString()); }
                    catch (Exception) { }
                    // Exit code 0 only for a 2xx HTTP status: 201 gives 0, while 404 or a failed
                    // send gives 1.
                    return code >= 200 && code < 300 ? 0 : 1;
                }
                else if (a == "--absturz-test" && i + 2 < args.Length)
                {
                    // Test-Modus: einen Absturzbericht erzeugen ohne Start (Verify-Pipeline).
                    try { Absturz.TestZip(args[i + 1], args[i + 2]); return 0; }
                    catch (Exception fehler)
                    {
                        // On failure the full exception text is written to fehler.txt inside the
                        // folder passed as the second value.
                        try { File.WriteAllText(Path.Combine(args[i + 2], "fehler.txt"), fehler.ToString()); }
                        catch (Exception) { }
                        return 1;
                    }
                }
            }

            // Autostart aus dem Paket braucht kein eigenes Argument.
            if (!Hintergrund && Paket.DurchAutostart()) Hintergrund = true;

            // TestLog writes only when a test install folder was given, so this line is silent in
            // normal use.
            TestLog("Main " + Version + " aus " + EigenePfad + " · im Installordner: " + LaeuftAusInstallOrdner());

            // Quick-play path: it calls Werkzeug.TeamSpeakOeffnen, waits four seconds, then hands
            // the connect link to the shell. No window, instance check or install happens on this
            // path.
            if (jetztSpielen)
            {
                Werkzeug.TeamSpeakOeffnen(null);
                Thread.Sleep(4000);
                Werkzeug.UeberExplorer("fivem://connect/calvetix.example");
                return 0;
            }

            Application app = new Application();
            // With explicit shutdown the process stays alive while the main window is hidden; only
            // Application.Shutdown, called in Beenden, ends the loop.
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            app.Resources = Stil.Ressourcen();

            // Uninstall runs after the Application exists, so Dialog can show its windows, but it
            // exits before the single-instance check.
            if (deinstallieren)
            {
                // Start aus %TEMP%, damit der CALVETIX-Ordner wirklich weg kann.
                try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "CALVETIX-Launcher-deinstallieren.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + Version + " Start aus " + Environment.CurrentDirectory + Environment.NewLine); }
                catch (Exception) { }
                try { Environment.CurrentDirectory = Path.GetTempPath(); } catch (Exception) { }
                // In the package the manual removal is skipped entirely and the process simply
                // exits.
                if (!Paket.Aktiv) Deinstallieren();
                return 0;
            }

            // Preview shows only the main window and ends when it closes, without install,
            // instance check or background watchers.
            bool vorschau = !string.IsNullOrEmpty(VorschauPfad);
            if (vorschau)
            {
                Hauptfenster vorschauFenster = new Hauptfenster();
                app.ShutdownMode = ShutdownMode.OnMainWindowClose;
                app.MainWindow = vorschauFenster;
                app.Run(vorschauFenster);
                return 0;
            }

            // Start aus %TEMP% oder Download (per Mail/Web geklickt): einmalig
            // sauber installieren und die installierte Kopie starten.
            string istNach;
            // Self-install happens only when unpackaged, not disabled by --keine-installation, and
            // running from somewhere else. Instanz.AnderesBeenden(6000) runs first because
            // Installieren overwrites the EXE in the install folder.
            if (!Paket.Aktiv && !KeineInstallation && !LaeuftAusInstallOrdner())
            {
                Instanz.AnderesBeenden(6000);
                if (Installieren(out istNach))
                {
                    try
                    {
                        // Starts the installed copy through the shell with the install folder as
                        // working directory, and this process exits with 0. If the start throws,
                        // execution falls through and this copy keeps running itself.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(istNach) { UseShellExecute = true, WorkingDirectory = InstallOrdner });
                        return 0;
                    }
                    catch (Exception) { /* bleibt direkt starten */ }
                }
            }

            TestLog("Start " + Version + " Argumente: " + string.Join(" ", args));
            // Update.AltAufraeumen runs only outside the package, matching the update watcher
            // further down.
            if (!Paket.Aktiv) Update.AltAufraeumen();
            // A second instance exits at once; unless it was started in the background, it first
            // calls Instanz.AnderesZeigen.
            if (!Instanz.Erste())
            {
                TestLog("andere Instanz läuft – Ende");
                if (!Hintergrund) Instanz.AnderesZeigen();
                return 0;
            }

            // Beim Betrieb aus dem Ordner die eigene Programm-Registrierung erneuern
            // (Entfernen über Windows kennt jetzt den Ort).
            if (!Paket.Aktiv && LaeuftAusInstallOrdner() && TestInstallOrdner == null)
            {
                // Skipped when a test folder is set, so test runs leave the real registry entry
                // and shortcuts untouched. SpielVerknuepfungen does nothing once its flag in
                // Einstellungen is set.
                Einstellungen.AutostartAbgleichen();
                Registrieren(EigenePfad);
                SpielVerknuepfungen(EigenePfad);
            }

            hauptfenster = new Hauptfenster();
            app.MainWindow = hauptfenster;
            tray = new Tray(hauptfenster);

            // Instanz.Lauschen gets the dispatcher and two callbacks: one shows the main window,
            // the other is Beenden.
            Instanz.Lauschen(app.Dispatcher, delegate { hauptfenster.Zeigen(); }, Beenden);

            // Sent crash reports are handed to the main window on the UI dispatcher. The window
            // gets the watcher before Nachholen is called.
            AbsturzWache wache = new AbsturzWache(app.Dispatcher, delegate(System.Collections.Generic.List<AbsturzBericht> gesendet) { hauptfenster.AbsturzGesendet(gesendet); });
            hauptfenster.Wache = wache;
            wache.Nachholen();

            // The update watcher exists only outside the package; it gets 2 seconds under
            // --update-test and 20 seconds otherwise.
            if (!Paket.Aktiv) new UpdateWache(app.Dispatcher, hauptfenster, TimeSpan.FromSeconds(UpdateTest ? 2 : 20));

            // Im Hintergrund (Autostart): kein Fenster.
            if (!Hintergrund) hauptfenster.Show();
            // Blocks until Application.Shutdown. Afterwards the tray is disposed unless Beenden
            // already did it and set it to null, and Instanz.Freigeben is called.
            app.Run();

            if (tray != null) tray.Dispose();
            Instanz.Freigeben();
            TestLog("Ende Main");
            return 0;
        }

        /// <summary>Testläufe schreiben nur mit explizitem Testordner.</summary>
        public static void TestLog(string text)
        {
            // Every call returns at once without a test folder, and write errors are swallowed.
            // Each line carries a time with milliseconds and the process id, since more than one
            // launcher process can log to the same file.
            if (TestInstallOrdner == null) return;
            try { File.AppendAllText(Path.Combine(TestInstallOrdner, "launcher-test.log"), DateTime.Now.ToString("HH:mm:ss.fff") + " [" + System.Diagnostics.Process.GetCurrentProcess().Id + "] " + text + Environment.NewLine); }
            catch (Exception) { }
        }

        public static void Beenden()
        {
            TestLog("Beenden angefordert");
            // TestLog runs before the guard, so repeated requests are still logged.
            if (beendet) return;
            beendet = true;
            if (hauptfenster != null) hauptfenster.EndgueltigSchliessen();
            if (tray != null) { tray.Dispose(); tray = null; }
            // Needs Application.Current, so Beenden only works after Main has created the
            // Application.
            Application.Current.Shutdown();
        }

        private static bool LaeuftAusInstallOrdner()
        {
            try
            {
                // Both paths are made absolute and stripped of a trailing backslash, then compared
                // case-insensitively, so C:\X\ and c:\x match. Any path error counts as not
                // running from the install folder.
                string eigenerOrdner = Path.GetFullPath(Path.GetDirectoryName(EigenePfad)).TrimEnd('\\');
                string inst = Path.GetFullPath(InstallOrdner).TrimEnd('\\');
                return string.Equals(eigenerOrdner, inst, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        private static bool Installieren(out string ziel)
        {
            // ziel is set before the try, so the out parameter always holds the target path, even
            // when installing fails.
            ziel = Path.Combine(InstallOrdner, ExeName);
            try
            {
                Directory.CreateDirectory(InstallOrdner);
                // If overwriting throws an I/O error but a file is already at the target, that
                // file is kept and installing goes on; only a missing target rethrows.
                try { File.Copy(EigenePfad, ziel, true); }
                catch (IOException) { if (!File.Exists(ziel)) throw; /* läuft bereits: so in Ordnung */ }
                Verknuepfung(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), VerknuepfungName), ziel);
                Verknuepfung(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), VerknuepfungName), ziel);
                SpielVerknuepfungen(ziel);
                Registrieren(ziel);
                Einstellungen.AutostartAbgleichen();
                // Any exception in these steps returns false, and Main then keeps running from the
                // current location.
                return true;
            }
            catch (Exception) { return false; }
        }

        private static void Registrieren(string exe)
        {
            // CreateSubKey also opens an existing key, so later runs overwrite the same values.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallSchluessel))
            {
                if (key == null) return;
                key.SetValue("DisplayName", "CALVETIX Launcher");
                // Icon index 0 of the quoted EXE path.
                key.SetValue("DisplayIcon", "\"" + exe + "\",0");
                key.SetValue("DisplayVersion", Version);
                key.SetValue("Publisher", "CALVETIX");
                key.SetValue("URLInfoAbout", "https://calvetix.example/installation/");
                key.SetValue("InstallLocation", InstallOrdner);
                // Windows runs this command for removal; the --deinstallieren flag leads Main into
                // Deinstallieren.
                key.SetValue("UninstallString", "\"" + exe + "\" --deinstallieren");
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // EstimatedSize is in kilobytes, with the division truncating: a 2,621,440-byte
                // EXE gives 2560.
                try { key.SetValue("EstimatedSize", (int)(new FileInfo(exe).Length / 1024), RegistryValueKind.DWord); }
                catch (Exception) { /* Größenangabe optional */ }
            }
        }

        /// <summary>Legt die „CALVETIX spielen"-Verknüpfungen an (TeamSpeak öffnen + in die Stadt).</summary>
        public static readonly bool SpielenVerknuepfung = true;
        public const string SpielenVerknuepfungName = "CALVETIX spielen.lnk";

        private static void SpielVerknuepfungen(string ziel)
        {
            // Runs once per installation. The flag is set after both shortcut attempts, and
            // Verknuepfung swallows its own errors, so a shortcut that failed is not retried.
            if (!SpielenVerknuepfung || Einstellungen.SpielenVerknuepfungAngelegt) return;
            Verknuepfung(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), SpielenVerknuepfungName), ziel, "--spielen", "CALVETIX – TeamSpeak öffnen und direkt in die Stadt");
            Verknuepfung(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), SpielenVerknuepfungName), ziel, "--spielen", "CALVETIX – TeamSpeak öffnen und direkt in die Stadt");
            Einstellungen.SpielenVerknuepfungAngelegt = true;
        }

        private static void Verknuepfung(string lnk, string ziel)
        {
            // Plain launcher shortcut: no arguments, a fixed description.
            Verknuepfung(lnk, ziel, null, "CALVETIX – Roleplay in Serienqualität");
        }

        private static void Verknuepfung(string lnk, string ziel, string argumente, string beschreibung)
        {
            try
            {
                // Late-binds the Windows Script Host shell COM object, so no interop assembly is
                // needed. If the ProgID is not registered, no shortcut is made.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return;
                object sh = Activator.CreateInstance(t);
                object s = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
                Type st = s.GetType();
                st.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, s, new object[] { ziel });
                st.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, s, new object[] { Path.GetDirectoryName(ziel) });
                // Icon index 0 of the target EXE.
                st.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, s, new object[] { ziel + ",0" });
                if (argumente != null)
                    st.InvokeMember("Arguments", System.Reflection.BindingFlags.SetProperty, null, s, new object[] { argumente });
                st.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, s, new object[] { beschreibung });
                // Only Save writes the .lnk file to disk; the properties set above exist only in
                // memory until then.
                st.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, s, null);
                // Both COM objects are released at once instead of waiting for finalization.
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(s);
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(sh);
            }
            catch (Exception) { /* ohne Verknüpfung: Programm läuft trotzdem */ }
        }

        private static void Deinstallieren()
        {
            // A false answer returns before anything is removed.
            bool ja = Dialog.Frage(null, "Launcher entfernen?",
                "Der CALVETIX Launcher wird mit Verknüpfungen von diesem PC entfernt. GTA V, FiveM, TeamSpeak und SaltyChat bleiben installiert.",
                "ENTFERNEN", "ABBRECHEN");
            if (!ja) return;

            Instanz.AnderesBeenden(6000);
            // Instanz.AnderesBeenden(6000) runs first, and only then are the settings removed.
            Einstellungen.AllesEntfernen();

            LoescheDatei(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), VerknuepfungName));
            LoescheDatei(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), VerknuepfungName));
            LoescheDatei(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), SpielenVerknuepfungName));
            LoescheDatei(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), SpielenVerknuepfungName));

            // The false argument makes a missing key no error.
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstallSchluessel, false); }
            catch (Exception) { /* nicht vorhanden */ }

            try
            {
                string temp = Werkzeug.TempOrdner;
                if (Directory.Exists(temp)) Directory.Delete(temp, true);
            }
            catch (Exception) { }

            // Die laufende EXE wird nach %TEMP% verschoben, dann der Ordner gelöscht;
            // was sich nicht löschen lässt, entfernt Windows beim nächsten Neustart.
            try
            {
                string exePfad = EigenePfad;
                string instOrdner = Path.GetFullPath(InstallOrdner).TrimEnd('\\');
                // The EXE is moved only when it lies inside the install folder. Adding the
                // backslash keeps a sibling folder whose name merely starts the same from
                // matching.
                if (Path.GetFullPath(exePfad).StartsWith(instOrdner + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    // An eight-character random suffix from a new GUID keeps repeated removals
                    // from colliding in the temp folder.
                    string laufende = Path.Combine(Path.GetTempPath(), "CALVETIX-Launcher-entfernt-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
                    File.Move(exePfad, laufende);
                }
                // Up to 15 attempts with 300 ms pauses, about 4.5 seconds in total, in case files
                // are still held open.
                for (int versuch = 0; versuch < 15 && Directory.Exists(instOrdner); versuch++)
                {
                    try { Directory.Delete(instOrdner, true); }
                    catch (Exception) { System.Threading.Thread.Sleep(300); }
                }
                if (Directory.Exists(instOrdner))
                {
                    // Each file is scheduled before the folder itself, using the delay flag with a
                    // null destination.
                    foreach (string d in Directory.GetFiles(instOrdner, "*", SearchOption.AllDirectories)) MoveFileEx(d, null, 4 /* MOVEFILE_DELAY_UNTIL_REBOOT */);
                    MoveFileEx(instOrdner, null, 4);
                }
            }
            catch (Exception) { /* Ordner bleibt notfalls zurück */ }

            // Shown at the end even if the folder could not be deleted and is only scheduled for
            // the next restart.
            Dialog.Hinweis(null, "Erledigt", "Der CALVETIX Launcher wurde entfernt. Bis bald in der Stadt.");
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool MoveFileEx(string vorhanden, string neu, int flags);

        private static void LoescheDatei(string pfad)
        {
            // Missing files are skipped, and a failed delete is ignored.
            try { if (File.Exists(pfad)) File.Delete(pfad); }
            catch (Exception) { /* schon weg */ }
        }
    }

    /// <summary>Prüfergebnis mit Ampelstand, Text, Detail und Pfad.</summary>
    internal class Ergebnis
    {
        public Ampel Stand;
        public string Text;
        public string Detail;
        public string Pfad;
        public Ts3Stand Ts3;
        public bool NameFalsch;
        /// <summary>
        /// Ts3 and NameFalsch are not set here; they keep their default values until a caller
        /// assigns them.
        /// </summary>
        public Ergebnis(Ampel stand, string text, string detail, string pfad)
        {
            Stand = stand; Text = text; Detail = detail; Pfad = pfad;
        }
    }
}
