/*
 * Two window actions: clearing the FiveM cache, and a preview mode that renders the window to a
 * PNG file and then ends the program. CacheLeeren works as a chain of gates. It offers to kill
 * running FiveM processes and waits up to about ten seconds for them to end, then checks for the
 * FiveM folder and asks for normal or thorough mode, with a second confirmation for thorough. Only
 * then does it lock the window around Werkzeug.CacheLeeren and report the counts.
 * VorschauErstellen runs the status and checks, waits at most 9 seconds for the status, adds
 * optional overlays, renders the window at double scale and calls Shutdown whether or not that
 * worked.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.IO.Path;

namespace CalveTix.Launcher
{
    internal partial class Hauptfenster : Window
    {
        /// <summary>
        /// Leert den FiveM-Cache auf Wunsch. FiveM muss dafür zu sein, sonst sind die Dateien
        /// gesperrt. Also wird es zuerst geschlossen, nachdem gefragt wurde.
        /// </summary>
        private async Task CacheLeeren(bool gruendlich = false)
        {
            // Blocks re-entry while another action holds the window locked. It returns silently,
            // without a dialog.
            if (beschaeftigt) return;

            var prozesse = Pruefung.FiveMProzesse();
            // The first dialog returns the chosen button index. Only 0 (FIVEM BEENDEN) goes on;
            // ABBRECHEN or any other result returns.
            if (prozesse.Count > 0)
            {
                // Im Spiel: nur anbieten, nicht von selbst hereinfunken.
                if (Dialog.Auswahl(this, "Bitte FiveM zuerst schließen",
                        "FiveM läuft gerade. Der Cache lässt sich nur leeren, wenn FiveM geschlossen ist.",
                        new[] { "FIVEM BEENDEN", "ABBRECHEN" }) != 0) return;
                if (!Dialog.Frage(this, "FiveM beenden?",
                        "Alle FiveM-Fenster werden sofort geschlossen. Wenn du gerade auf einem Server bist, wirst du getrennt.",
                        "BEENDEN", "ABBRECHEN")) return;

                // Killing and polling run on a pool thread so the UI stays responsive. The process
                // list is fetched again because processes may have changed while the dialogs were
                // open.
                bool beendet = await Task.Run(() =>
                {
                    foreach (var p in Pruefung.FiveMProzesse())
                    {
                        // Errors from Kill are ignored, for example when the process has already
                        // exited; the polling below alone decides success.
                        try { p.Kill(); }
                        catch (Exception) { }
                    }
                    // Up to 20 rounds of 500 ms, about ten seconds, returning true as soon as no
                    // process is found. One last check follows the final sleep.
                    for (int runde = 0; runde < 20; runde++)
                    {
                        if (Pruefung.FiveMProzesse().Count == 0) return true;
                        System.Threading.Thread.Sleep(500);
                    }
                    return Pruefung.FiveMProzesse().Count == 0;
                });
                if (!beendet)
                {
                    Dialog.Hinweis(this, "FiveM läuft noch",
                        "FiveM ließ sich nicht beenden. Schließ es bitte von Hand (notfalls über den Task-Manager) und versuch es dann noch einmal.");
                    return;
                }
            }

            if (!Directory.Exists(Pruefung.FiveMApp))
            {
                Dialog.Hinweis(this, "Kein FiveM-Ordner",
                    "Unter %LOCALAPPDATA%\\FiveM\\FiveM.app wurde nichts gefunden. Ist FiveM installiert?");
                return;
            }

            if (!gruendlich)
            {
                int frage = Dialog.Auswahl(this, "FiveM-Cache leeren",
                    "Gelöscht werden Cache, Server-Cache, Absturzberichte und Logs von FiveM. "
                    + "Deine Einstellungen bleiben. Hilft bei Ladeproblemen, Abstürzen und fehlenden Texturen. "
                    + "Die Dateien werden direkt gelöscht, nicht in den Papierkorb.",
                    new[] { "CACHE LEEREN", "GRÜNDLICH", "ABBRECHEN" });
                // Index 1 (GRÜNDLICH) switches to thorough mode; any result other than 0 or 1
                // aborts. A call with gruendlich = true skips this choice, but the extra
                // confirmation below still appears.
                if (frage == 1) gruendlich = true;
                else if (frage != 0) return;
            }

            // Der data-Ordner enthält auch Einstellungen aus Server-Menüs.
            // Deshalb noch einmal nachfragen, bevor dieser Ordner auch gelöscht wird.
            if (gruendlich && !Dialog.Frage(this, "Gründlich leeren?",
                    "Der komplette data-Ordner von FiveM wird geleert, dazu Absturzberichte und Logs. "
                    + "Einstellungen aus Server-Menüs können zurückgesetzt werden, der nächste Start lädt alles neu (dauert länger).",
                    "GRÜNDLICH LEEREN", "ABBRECHEN"))
                return;

            // The finally block undoes the lock and resets the status even if Werkzeug.CacheLeeren
            // throws. The exception then propagates, and no result dialog is shown.
            Sperren(true);
            CacheBericht bericht;
            try
            {
                hinweisText.Text = "Cache wird geleert …";
                hinweisText.Foreground = Stil.Pinsel(Stil.Text);

                bericht = await Werkzeug.CacheLeeren(gruendlich);
            }
            finally
            {
                Sperren(false);
                BereitschaftZeigen();
            }

            // Example: Geloescht = 1 gives "1 Datei gelöscht, … frei."; Gesperrt = 3 appends " 3
            // Dateien waren gesperrt und wurden übersprungen."
            string ergebnis = bericht.Geloescht + (bericht.Geloescht == 1 ? " Datei" : " Dateien") + " gelöscht, "
                + Werkzeug.Groesse(bericht.Bytes) + " frei.";
            if (bericht.Gesperrt > 0)
            {
                ergebnis += " " + bericht.Gesperrt
                    + (bericht.Gesperrt == 1 ? " Datei war" : " Dateien waren")
                    + " gesperrt und wurde" + (bericht.Gesperrt == 1 ? "" : "n") + " übersprungen.";
            }
            Dialog.Hinweis(this, "Cache geleert", ergebnis);
        }

        // -------------------------------------------------------------
        //  Vorschau zum Entwickeln, sonst nicht zu sehen
        // -------------------------------------------------------------

        /// <summary>
        /// Sichert ein Bild der gerade sichtbaren Seite und beendet danach das Programm.
        /// </summary>
        private async void VorschauErstellen()
        {
            // The path is made absolute first, so the error file in the catch block goes next to
            // the same target even if the configured path is relative.
            string pfad = Path.GetFullPath(Programm.VorschauPfad);
            try
            {
                // The status task starts without being awaited, so it runs in parallel with
                // AllesPruefen.
                Task status = StatusAktualisieren();
                await AllesPruefen();
                // Das Prüfen kann in einer einzelnen Anfrage hängen bleiben.
                // Deshalb darauf warten, aber nur so lange.
                await Task.WhenAny(status, Task.Delay(9000));
                // Demo and Leer run after the checks and the status wait, so the image shows their
                // changes.
                if (Programm.VorschauDemo) Demo();
                if (Programm.VorschauLeer) Leer();
                // The autostart card is built by hand: a semi-transparent rectangle covers the
                // stage, then a centered card 540 wide is added on top.
                if (Programm.VorschauAutostart)
                {
                    // So wie der Nutzer sie sieht: auf der Bühne, nicht in einem eigenen Fenster darüber.
                    var verblassung = new System.Windows.Shapes.Rectangle { Fill = Stil.Pinsel("#990A090E") };
                    buehne.Children.Add(verblassung);
                    var karte = Dialog.Inhalt(AutostartTitel, AutostartText, AutostartKnoepfe, null);
                    karte.Width = 540;
                    karte.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                    karte.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                    buehne.Children.Add(karte);
                }
                // The pause gives queued rendering work time to finish. UpdateLayout then forces
                // measure and arrange, so ActualWidth and ActualHeight are current.
                await Task.Delay(500);
                UpdateLayout();

                var wurzel = (FrameworkElement)Content;
                // Pixel size is ceil(actual × 2) at 192 DPI, so a 900 × 600 window becomes an
                // image of 1800 × 1200 pixels.
                const double skala = 2.0; // doppelt, damit man etwas erkennt
                var bild = new RenderTargetBitmap(
                    (int)Math.Ceiling(wurzel.ActualWidth * skala),
                    (int)Math.Ceiling(wurzel.ActualHeight * skala),
                    96 * skala, 96 * skala, PixelFormats.Pbgra32);
                bild.Render(wurzel);

                var kodierer = new PngBitmapEncoder();
                kodierer.Frames.Add(BitmapFrame.Create(bild));
                // CreateDirectory adds missing parent folders and does nothing if they exist.
                // File.Create overwrites an existing file.
                Directory.CreateDirectory(Path.GetDirectoryName(pfad));
                using (var datei = File.Create(pfad)) kodierer.Save(datei);
            }
            catch (Exception ex)
            {
                // Wenn gar nichts aufs Bild kommt, steht hier, warum.
                try { File.WriteAllText(pfad + ".fehler.txt", ex.ToString()); } catch (Exception) { }
            }
            // Reached after success and after a caught failure alike, so preview mode always ends
            // the program.
            Application.Current.Shutdown();
        }
    }
}
