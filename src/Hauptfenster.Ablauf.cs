using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace CalveTix.Launcher
{
    /// <summary>
    /// Das Hauptfenster des Launchers: prüft, was fehlt, und richtet es ein.
    /// </summary>
    internal partial class Hauptfenster : Window
    {
        /// <summary>Setzt den Namen über denselben gesperrten Ablauf wie jeder Schritt.</summary>
        private async void NamenSetzenKlick(object sender, RoutedEventArgs e)
        {
            await Einzeln(NamenSetzen);
        }

        /// <summary>Installiert FiveM über denselben gesperrten Ablauf wie jeder Schritt.</summary>
        private async void FiveMKlick(object sender, RoutedEventArgs e)
        {
            await Einzeln(FiveMInstallieren);
        }

        /// <summary>Prüft, lädt und startet, je nachdem, wo die Reihe stockt.</summary>
        private async Task AllesEinrichten()
        {
            // A click during a running step or check returns without doing anything; the lock is
            // shared with Einzeln, so only one run of either kind exists at a time.
            if (beschaeftigt) {
                return;
            }
            Sperren(true);
            allesUnter.Text = "Läuft …";
            try {
                await AllesPruefen();
                // The steps follow their dependencies: SaltyChat needs an installed TeamSpeak
                // path, and TeamSpeak is only set up once it exists. A failed install leaves Pfad
                // null and the following TeamSpeak steps are skipped.
                if (ts3.Ergebnis.Pfad == null) { await Ts3Installieren(false); }
                if (salty.Ergebnis.Stand != Ampel.Gruen && ts3.Ergebnis.Pfad != null) { await SaltyInstallieren(); }
                if (ts3.Ergebnis.Pfad != null && ts3.Ergebnis.Stand != Ampel.Gruen) { await Ts3Einrichten(); }
                if (fivem.Ergebnis.NameFalsch) { await NamenSetzen(); }
                if (fivem.Ergebnis.Stand != Ampel.Gruen) { await FiveMInstallieren(); }
                // The second check makes the final dialog reflect the state after the installs,
                // not the state before them.
                await AllesPruefen();
            }
            finally {
                // Runs even when a step throws, so the window is never left locked; the buttons
                // are set again because the steps changed their state during the run.
                Sperren(false);
                allesUnter.Text = "Fehlendes einrichten";
                foreach (var s in schritte) {
                    KnoepfeSetzen(s);
                }
            }
            // Runs only after the finally block, so the dialog shows the unlocked window.
            BereitschaftZeigen();

            if (AllesBereit()) {
                Dialog.Hinweis(this, "Alles bereit", "GTA V, TeamSpeak 3, SaltyChat und FiveM sind eingerichtet. Klick auf „Jetzt spielen“, dann geht es los.");
            } else if (gta.Ergebnis.Stand != Ampel.Gruen) {
                Dialog.Hinweis(this, "GTA V fehlt noch", "GTA V kann der Launcher nicht installieren. Hol dir das Spiel über Steam, Epic Games oder den Rockstar Launcher. Wichtig: FiveM braucht die Legacy-Version, nicht Enhanced.");
            } else {
                Dialog.Hinweis(this, "Noch nicht ganz", "Es fehlt noch: " + string.Join(", ", Fehlend()) + ". Probier den Knopf direkt am Schritt oder schau auf spielstadt.example/installation vorbei.");
            }
        }

        // ----------------------------------------------------------------
        // Bereitschaft: jeden Schritt einzeln, gleichzeitig
        // ----------------------------------------------------------------

        /// <summary>
        /// Prueft alle Schritte gleichzeitig. Einer, der lange braucht, haelt damit
        /// nicht die ganze Reihenfolge auf.
        /// </summary>
        private async Task AllesPruefen()
        {
            foreach (Schritt s in schritte) {
                // Every step is set to the checking state first, so no old green light stays
                // visible while the checks run.
                s.Ergebnis = new Ergebnis(Ampel.Pruefe, "Wird geprüft …", "", null);
                Anzeigen(s);
            }
            BereitschaftZeigen();

            List<Task> pruefungen = new List<Task>();
            foreach (var s in schritte) {
                // All checks start before any is awaited; each one updates its own row as soon as
                // it finishes.
                pruefungen.Add(EinzelnPruefen(s));
            }
            await Task.WhenAll(pruefungen);
        }

        /// <summary>Prueft genau einen Schritt und haelt die Fussleiste aktuell.</summary>
        private async Task EinzelnPruefen(Schritt s)
        {
            // Die Pruefung laeuft im Hintergrund, damit das Fenster nicht anhaelt.
            var ergebnis = await Task.Run<Ergebnis>(() => { try { return s.Pruefen(); } catch (Exception ex) { return new Ergebnis(Ampel.Orange, "Prüfung fehlgeschlagen", ex.Message, null); } });
            // The continuation after await returns to the window thread, so updating the display
            // here is allowed.
            s.Ergebnis = ergebnis;
            Anzeigen(s);
            BereitschaftZeigen();
        }

        /// <summary>Holt den Serverstatus und zeigt ihn mit der aktuellen Spielerzahl.</summary>
        private async Task StatusAktualisieren()
        {
            var status = await Werkzeug.StatusHolen();
            if (!status.Online) {
                statusPunkt.Fill = Stil.Pinsel(Stil.Rot);
                statusText.Text = "Server gerade offline";
                return;
            }
            statusPunkt.Fill = Stil.Pinsel(Stil.Gruen);
            // Below 15 players the count is not shown, only that the server is online.
            statusText.Text = status.Spieler >= 15
                ? status.Spieler + " gerade in der Stadt"
                : "Server online · sei von Anfang an dabei";
        }

        // ----------------------------------------------------------------
        // Einrichten: immer gleich, egal welcher Schritt
        // ----------------------------------------------------------------

        /// <summary>
        /// Sperrt beim Arbeiten alle Klicks und zeigt danach die Bereitschaft neu.
        ///
        /// Ein Doppelklick kann mit async void einen zweiten Lauf starten. Darum
        /// faengt die Sperre ihn vorher ab.
        /// </summary>
        private async Task Einzeln(Func<Task<bool>> schritt)
        {
            // The lock is checked and set before the first await, so a second click on the same
            // thread finds it already set.
            if (beschaeftigt) {
                return;
            }
            Sperren(true);
            try {
                await schritt();
            }
            finally {
                Sperren(false);
            }
            BereitschaftZeigen();
        }

        /// <summary>
        /// Lädt eine Datei, mit einem echten Fortschrittsbalken am Schritt selbst.
        /// </summary>
        private async Task<string> Herunterladen(Schritt s, string url, string datei, string was)
        {
            // The host of the URL is shown so the player can see where the file comes from.
            Beschaeftigt(s, "LÄDT 0 %", was + " wird geladen …", "Offizielle Quelle: " + new Uri(url).Host, 0);
            string ergebnis = null;
            Exception fehler = null;
            try {
                ergebnis = await Werkzeug.Laden(url, datei, p => {
                    // A negative progress value means the total size is unknown; the bar shows no
                    // percentage then.
                    if (p < 0) { Beschaeftigt(s, "LÄDT …", was + " wird geladen …", null, -1); return; }
                    // Progress p runs from 0 to 1; for example 0.427 is shown as "LÄDT 42 %"
                    // because the cast cuts off the fraction.
                    Beschaeftigt(s, "LÄDT " + (int)(p * 100) + " %", was + " wird geladen …", null, p);
                });
            }
            catch (Exception ex) {
                fehler = ex;
            }
            // A failed download marks the step red and returns null; callers take null as failure.
            if (fehler != null) {
                s.Ergebnis = new Ergebnis(Ampel.Rot, "Download fehlgeschlagen", fehler.Message, null);
                Anzeigen(s);
                return null;
            }
            return ergebnis;
        }

        /// <summary>
        /// Lädt TeamSpeak 3, startet den Installer, sobald die Datei da ist, und
        /// richtet TeamSpeak auf Wunsch direkt danach ein.
        /// </summary>
        private async Task<bool> Ts3Installieren(bool danachEinrichten)
        {
            const string download = "https://files.teamspeak-services.com/releases/client/3.6.2/TeamSpeak3-Client-win64-3.6.2.exe";
            string exe = await Herunterladen(ts3, download, "TeamSpeak3-Client-win64-3.6.2.exe", "TeamSpeak 3");
            if (exe == null) {
                const string seite = "https://www.teamspeak.com/de/downloads/";
                if (Dialog.Frage(this, "Download fehlgeschlagen", "TeamSpeak 3 konnte nicht geladen werden. Soll die offizielle Download-Seite im Browser geöffnet werden? Dort „TeamSpeak 3 Client“ wählen, nicht TeamSpeak 5 oder 6.", "SEITE ÖFFNEN", "SCHLIESSEN")) {
                    Werkzeug.Oeffnen(seite);
                }
                return false;
            }
            Beschaeftigt(ts3, "LÄUFT", "Installer geöffnet, bitte dort bestätigen", "Einfach durchklicken. Danach geht es automatisch weiter.", -1);
            bool ergebnis = await Werkzeug.StartenUndWarten(exe, null);
            // The check runs again after the installer closes, because the exit result alone does
            // not show whether TeamSpeak is now found.
            await EinzelnPruefen(ts3);
            if (danachEinrichten && ts3.Ergebnis.Pfad != null && ts3.Ergebnis.Stand != Ampel.Gruen) {
                await Ts3Einrichten();
            }
            // Success needs both a good installer run and a path found by the new check.
            return ergebnis && ts3.Ergebnis.Pfad != null;
        }
    }
}
