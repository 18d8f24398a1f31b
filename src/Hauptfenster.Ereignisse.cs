/*
 * Event handlers and helpers of the main window: the startup sequence, status refresh on
 * visibility changes, the launcher self-update, entry points called from outside, Discord connect
 * and disconnect, closing TeamSpeak, and preset states for the four check rows. The first full
 * check is stored in erstePruefung, so Geladen and Bereit await the same task and the check runs
 * only once. The updateLaeuft flag stops a second update from starting while one is still in
 * progress.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Threading.Tasks;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using WForms = System.Windows.Forms;

namespace CalveTix.Launcher
{
    partial class Hauptfenster : Window
    {
        // ============================================================
        //  SCHRITT 2, TEAMSPEAK
        // ============================================================

        private static void Ts3Schliessen()
        {
            // Both the 64-bit and the 32-bit client process names are searched, so either
            // installation gets closed.
            foreach (string n in new string[] { "ts3client_win64", "ts3client_win32" })
            {
                foreach (Process p in Process.GetProcessesByName(n))
                {
                    try
                    {
                        // The client is first asked to close through its main window, so it can
                        // shut down normally; it is killed only if it is still running after 6
                        // seconds.
                        p.CloseMainWindow();
                        if (!p.WaitForExit(6000)) p.Kill();
                    }
                    catch (Exception) { }
                    finally { p.Dispose(); }
                }
            }
        }

        /// <summary>
        /// Sets every row to its red "not found" state with install advice, redraws each row, and
        /// then updates the readiness summary.
        /// </summary>
        private void Leer()
        {
            gta.Ergebnis = new Ergebnis(Ampel.Rot, "Nicht gefunden",
                "Kaufen oder installieren. FiveM braucht die Legacy-Version, nicht Enhanced.", null);
            Anzeigen(gta);
            ts3.Ergebnis = new Ergebnis(Ampel.Rot, "Nicht gefunden",
                "Nur TeamSpeak 3 funktioniert, nicht TeamSpeak 5 oder 6.", null);
            Anzeigen(ts3);
            salty.Ergebnis = new Ergebnis(Ampel.Rot, "Fehlt",
                "Zuerst TeamSpeak 3 installieren, dann SaltyChat 4.1.0.", null);
            Anzeigen(salty);
            fivem.Ergebnis = new Ergebnis(Ampel.Rot, "Nicht installiert",
                "Über FiveM verbindest du dich mit CALVETIX.", null);
            Anzeigen(fivem);
            BereitschaftZeigen();
        }

        /// <summary>
        /// Fills the rows with a mixed sample state and a sample Discord account, with Konto.Demo
        /// switched on.
        /// </summary>
        private void Demo()
        {
            salty.Ergebnis = new Ergebnis(Ampel.Rot, "Plugin fehlt", "", null);
            Anzeigen(salty);
            Konto.Demo = true;
            Konto.DiscordName = "Nachtfalke";
            Konto.SollName = "AV | Nachtfalke";
            KontoAnzeigen();
            fivem.Ergebnis = new Ergebnis(Ampel.Orange, "Name „LeiseEule1234“ statt „AV | Nachtfalke“",
                "„Namen setzen“ trägt ihn in den FiveM-Einstellungen ein (gilt auch mit Steam).", Pruefung.FiveMExe);
            // NameFalsch is set after the Ergebnis is built, marking the row as a wrong-name case.
            fivem.Ergebnis.NameFalsch = true;
            Anzeigen(fivem);
            BereitschaftZeigen();
            // The fraction 0.64 matches the "64 %" label shown in the busy row.
            Beschaeftigt(salty, "LÄDT 64 %", "SaltyChat 4.1.0 wird geladen …", "Quelle: launcher-quelle.example", 0.64);
            allesUnter.Text = "Läuft …";
            // ts3.Ergebnis.Pfad is read here, so ts3 must already hold a result; when its path is
            // null, the plain executable name is used instead.
            ts3.Ergebnis = new Ergebnis(Ampel.Orange, "Installiert, noch nicht für CALVETIX eingerichtet",
                "Offen: Töne aus, Lesezeichen CALVETIX", ts3.Ergebnis.Pfad ?? "ts3client_win64.exe");
            Anzeigen(ts3);
            BereitschaftZeigen();
        }

        private void VorschauGeladen(object s, RoutedEventArgs e) { VorschauErstellen(); }

        private async void Geladen(object s, RoutedEventArgs e)
        {
            AutostartFragen();
            // The status refresh starts right away and runs while the account loads; it is awaited
            // only at the end.
            Task status = StatusAktualisieren();
            // Waits for the account to load for at most 8 seconds, so a slow load cannot hold back
            // the first check.
            await Task.WhenAny(Konto.Laden(), Task.Delay(8000));
            KontoAnzeigen();
            // Reuses a check that Bereit may already have started, so the check is not run twice.
            if (erstePruefung == null) erstePruefung = AllesPruefen();
            await erstePruefung;
            await status;
            ErsterStartHinweis();
        }

        private async void ZustandGeaendert(object s, EventArgs e)
        {
            // Skips the refresh while the window is hidden or minimized.
            if (IsVisible && WindowState != WindowState.Minimized)
            {
                await StatusAktualisieren();
            }
        }

        private Task<bool> Ts3InstallierenUndEinrichten() { return Ts3Installieren(true); }

        public static readonly string[] AutostartKnoepfe = new string[] { "JA, MIT WINDOWS STARTEN", "NEIN" };


        // ============================================================
        //  LAUNCHER-UPDATE (Live-Update)
        // ============================================================

        private async void UpdateAusfuehren(bool still)
        {
            // Returns when no update is known or one is already running; the flag is set before
            // the first await, so a second call is turned away.
            if (updateDa == null || updateLaeuft) return;
            updateLaeuft = true;
            // Keeps a local copy of the update info, which the rest of the method uses.
            UpdateInfo info = updateDa;
            if (!still)
            {
                updatePille.Visibility = Visibility.Visible;
                updateKnopf.Visibility = Visibility.Collapsed;
                updateText.Text = "Update " + info.Version + " wird geladen …";
            }

            string datei = null;
            Exception fehler = null;
            try
            {
                // The progress value p is a fraction; for example 0.375 becomes (int)37.5 = 37 %,
                // because the cast cuts off the decimals.
                datei = await Update.Laden(info, p =>
                {
                    if (!still)
                        updateText.Text = "Update " + info.Version + " wird geladen … " + (int)(p * 100d) + " %";
                });
            }
            catch (Exception ex)
            {
                fehler = ex;
            }

            if (fehler != null)
            {
                // Clears the flag so the update can be tried again; in silent mode the failure is
                // only logged.
                updateLaeuft = false;
                Programm.TestLog("Update-Fehler: " + fehler.Message);
                if (still) return;
                UpdatePilleZeigen();
                // An InvalidDataException means the downloaded file is damaged or altered; any
                // other error gets the general "could not be loaded" message.
                Dialog.Hinweis(this, "Update fehlgeschlagen", fehler is InvalidDataException
                    ? "Die geladene Datei ist beschädigt oder verändert (" + fehler.Message + "). Das Update wurde abgebrochen, dein Launcher bleibt unverändert."
                    : "Das Update konnte nicht geladen werden: " + fehler.Message + " Der Launcher läuft normal weiter, später erneut versuchen.");
                return;
            }

            if (!still)
                updateText.Text = "Update " + info.Version + " wird installiert, der Launcher startet neu …";

            try
            {
                // The third argument is true when the window is hidden.
                Update.Ersetzen(datei, info.Version, !IsVisible);
            }
            catch (Exception ex)
            {
                updateLaeuft = false;
                if (!still)
                {
                    UpdatePilleZeigen();
                    Dialog.Hinweis(this, "Update fehlgeschlagen", "Die neue Version konnte nicht eingesetzt werden: " + ex.Message);
                }
                return;
            }

            // Waits briefly and then ends the launcher; updateLaeuft stays set because the process
            // exits.
            await Task.Delay(300);
            Programm.Beenden();
        }

        private async Task Bereit()
        {
            if (erstePruefung == null) erstePruefung = AllesPruefen();
            await erstePruefung;
        }

        /// <summary>
        /// Shows the window, waits for the first full check, and only then starts the game.
        /// </summary>
        public async void SpielenVonAussen()
        {
            Zeigen();
            await Bereit();
            await Spielen();
        }

        public async void CacheVonAussen()
        {
            Zeigen();
            await CacheLeeren(false);
        }

        private async void ToastCacheLeeren()
        {
            toast.Visibility = Visibility.Collapsed;
            await CacheLeeren(false);
        }

        private async void DiscordTrennen()
        {
            // Returns without changes unless the user confirms with "TRENNEN".
            if (!Dialog.Frage(this, "Verbindung trennen?",
                    "Der Launcher vergisst dein Discord-Konto. Absturzberichte werden dann nur noch über den Zeitpunkt zugeordnet, Namen werden nicht mehr geprüft.",
                    "TRENNEN", "ABBRECHEN")) return;
            await Konto.Trennen();
            KontoAnzeigen();
            // Runs all checks again, because the name check depends on the linked account.
            await AllesPruefen();
        }

        private async void DiscordVerbinden()
        {
            await MitDiscordVerbinden();
        }
    }
}
