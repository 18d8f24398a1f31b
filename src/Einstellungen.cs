/*
 * Keeps the launcher's user options in a per-user registry key, as DWORD 0/1 flags and strings,
 * and keeps a per-user Run entry in step with the autostart option. Four private helpers do all
 * access to the options key: Lesen, Schreiben, TextLesen and TextSchreiben. Each swallows
 * exceptions, so a missing or unreadable key gives the caller's default or null, and a failed
 * write is lost without notice. The public properties wrap these helpers with fixed value names
 * and defaults. Setting MitWindows also runs AutostartAbgleichen, which writes or deletes the Run
 * value, and AllesEntfernen removes the Run value, the options key and, if it is empty, the vendor
 * key.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace CalveTix.Launcher
{
    // Nutzereinstellungen & Optionen (HKCU\Software\CALVETIX\Launcher) + Autostart (Run-Key).
    internal static class Einstellungen
    {
        public const string Schluessel = @"Software\CALVETIX\Launcher";
        public const string RunSchluessel = @"Software\Microsoft\Windows\CurrentVersion\Run";
        public const string RunName = "CALVETIX Launcher";

        /// <summary>
        /// Any stored value goes through Convert.ToInt32, so every nonzero number reads as true. A
        /// missing key or value returns standard, and so does a value that fails to convert,
        /// because that throws inside the try.
        /// </summary>
        private static bool Lesen(string name, bool standard)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Schluessel))
                {
                    object v = (k == null) ? null : k.GetValue(name);
                    if (v == null) return standard;
                    return Convert.ToInt32(v) != 0;
                }
            }
            catch (Exception) { return standard; }
        }
        /// <summary>
        /// CreateSubKey creates the key on the first write, so the key need not exist beforehand;
        /// true is stored as DWORD 1 and false as 0.
        /// </summary>
        private static void Schreiben(string name, bool wert)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Schluessel))
                {
                    if (k != null) k.SetValue(name, wert ? 1 : 0, RegistryValueKind.DWord);
                }
            }
            catch (Exception) { }
        }
        // String-Einstellungen
        private static string TextLesen(string name)
        {
            // Returns null when the key or value is missing or when the stored value is not a
            // string, for example a DWORD.
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Schluessel))
                    return (k == null) ? null : k.GetValue(name) as string;
            }
            catch (Exception) { return null; }
        }
        private static void TextSchreiben(string name, string wert)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Schluessel))
                {
                    if (k == null) return;
                    // A null or empty value deletes the entry instead of storing "", so later
                    // reads return null; the false argument keeps an already missing value from
                    // throwing.
                    if (string.IsNullOrEmpty(wert)) k.DeleteValue(name, false);
                    else k.SetValue(name, wert);
                }
            }
            catch (Exception) { }
        }

        // Einstellungs-Token (im Test-Build ein eigener Schlüssel)
        public static string Token
        {
            // A non-null Programm.TestInstallOrdner selects a separate value name, so a test build
            // and the installed build never read or overwrite each other's token.
            get { return TextLesen(Programm.TestInstallOrdner != null ? "TokenTest" : "Token"); }
            set { TextSchreiben(Programm.TestInstallOrdner != null ? "TokenTest" : "Token", value); }
        }

        // Absturzberichte senden (Standard an)
        public static bool Absturzberichte
        {
            get { return Lesen("Absturzberichte", true); }
            set { Schreiben("Absturzberichte", value); }
        }

        // Automatisch auf Launcher-Updates prüfen (Standard an)
        public static bool AutoUpdatePruefen
        {
            get { return Lesen("AutoUpdatePruefen", true); }
            set { Schreiben("AutoUpdatePruefen", value); }
        }

        // Zeitpunkt der letzten Update-Prüfung (UTC); DateTime.MinValue, solange keine war
        public static DateTime LetztePruefung
        {
            get
            {
                DateTime wert;
                // The value is stored as a round-trip "o" string in UTC; RoundtripKind keeps the
                // trailing Z, so ToUniversalTime does not shift it again. A missing or unparsable
                // value gives MinValue.
                return DateTime.TryParse(TextLesen("LaPruefung"), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out wert) ? wert.ToUniversalTime() : DateTime.MinValue;
            }
            set { TextSchreiben("LaPruefung", value.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture)); }
        }

        // Einmaliger Hinweis schon gezeigt
        public static bool HinweisGezeigt
        {
            get { return Lesen("HinweisGezeigt", false); }
            set { Schreiben("HinweisGezeigt", value); }
        }

        // die einmalige Erklärung zu "Mit Windows starten" wurde schon gezeigt
        public static bool AutostartGefragt
        {
            get { return Lesen("AutostartGefragt", false); }
            set { Schreiben("AutostartGefragt", value); }
        }

        // Einmaliger Hinweis beim Schließen des Fensters schon gezeigt
        public static bool SchliessenHinweis
        {
            get { return Lesen("SchliessenHinweis", false); }
            set { Schreiben("SchliessenHinweis", value); }
        }

        // Einmalige "Verknüpfung angelegt"-Meldung für die Spielen-Verknüpfung.
        public static bool SpielenVerknuepfungAngelegt
        {
            get { return Lesen("SpielenVerknuepfungAngelegt", false); }
            set { Schreiben("SpielenVerknuepfungAngelegt", value); }
        }

        // Autostart "Mit Windows starten" (Standard an)
        public static bool MitWindows
        {
            get { return Lesen("MitWindows", true); }
            // The option is written first because AutostartAbgleichen reads it back through
            // MitWindows; in the other order the Run entry would follow the old setting.
            set { Schreiben("MitWindows", value); AutostartAbgleichen(); }
        }

        // Autostart zeigt auf die installierte Kopie (nie auf eine Test-Kopie o.Ä.)
        public static string InstallierteExe
        {
            // Built from Programm.InstallOrdner rather than from the location of the running exe,
            // so a copy started elsewhere still registers the installed path.
            get { return Path.Combine(Programm.InstallOrdner, "CALVETIX Launcher.exe"); }
        }
        public static string AutostartBefehl
        {
            // The path is quoted so that spaces in the folder or file name survive in the Run
            // command line.
            get { return "\"" + InstallierteExe + "\" --hintergrund"; }
        }
        // Stimmt der Autostart-Eintrag noch - bei Ordnerwechsel/Änderung korrigieren.
        public static void AutostartAbgleichen()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunSchluessel))
                {
                    if (k == null) return;
                    // The entry should exist only when the option is on and the exe is present;
                    // for example, with the option on but the exe missing, an existing entry is
                    // deleted.
                    bool soll = MitWindows && File.Exists(InstallierteExe);
                    string ist = k.GetValue(RunName) as string;
                    // The value is rewritten only when it differs, which also corrects an entry
                    // that still points to an earlier install folder.
                    if (soll && ist != AutostartBefehl) k.SetValue(RunName, AutostartBefehl);
                    else if (!soll && ist != null) k.DeleteValue(RunName, false);
                }
            }
            catch (Exception) { }
        }
        public static bool AutostartEingetragen
        {
            get
            {
                try
                {
                    // Checks only that a Run value exists, not that it matches AutostartBefehl.
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunSchluessel))
                        return k != null && k.GetValue(RunName) != null;
                }
                catch (Exception) { return false; }
            }
        }

        // Deinstallation: ALLE persönlichen Daten entfernen (Autostart, Einstellungen, Token).
        public static void AllesEntfernen()
        {
            try
            {
                // Opened writable so that DeleteValue can work; false tolerates an already missing
                // value.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunSchluessel, true))
                    if (k != null) k.DeleteValue(RunName, false);
            }
            catch (Exception) { }
            // Removes the whole options key, including both token value names and every flag.
            try { Registry.CurrentUser.DeleteSubKeyTree(Schluessel, false); } catch { }
            // den leeren Vendor-Ordner Software\CALVETIX nur löschen, wenn er wirklich leer ist
            try
            {
                // The vendor key is removed only when nothing else is stored under it, so other
                // data below Software\CALVETIX survives.
                using (RegistryKey v = Registry.CurrentUser.OpenSubKey(@"Software\CALVETIX", true))
                    if (v != null && v.SubKeyCount == 0 && v.ValueCount == 0)
                        Registry.CurrentUser.DeleteSubKey(@"Software\CALVETIX", false);
            }
            catch { }
        }
    }
}
