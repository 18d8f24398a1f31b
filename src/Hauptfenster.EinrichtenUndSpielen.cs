/*
 * The partial window class runs the setup steps for TeamSpeak 3, the SaltyChat plugin and FiveM,
 * and launches a play session. The two TeamSpeak steps ask through Dialog before closing a running
 * TeamSpeak. Each setup step marks its row busy with Beschaeftigt, does the slow work through
 * Task.Run or awaited helpers, and then re-runs EinzelnPruefen on the same row so its Ergebnis
 * reflects the new state. Each returns true only when that re-check reports Ampel.Gruen. Spielen
 * opens TeamSpeak, waits, then passes a fivem connect link to the shell while the play button is
 * disabled.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows; 
using System.Windows.Controls;
using System.Windows.Media.Animation; 
using System.Windows.Threading;

namespace CalveTix.Launcher
{
    partial class Hauptfenster : Window
    {
        /// <summary>
        /// Setup needs both the TeamSpeak executable and its settings database. The database is
        /// only looked for at DbPfad, so if it is missing TeamSpeak is started once and the user
        /// must close it.
        /// </summary>
        async Task<bool> Ts3Einrichten()
        {
            var ts3Exe = Pruefung.Ts3Exe();
            if (ts3Exe == null)
            {
                Dialog.Hinweis(this, "Erst TeamSpeak 3", "TeamSpeak 3 ist noch nicht installiert (Schritt 02).");
                return false;
            }
            string db = Ts3Einrichtung.DbPfad();
            if (!File.Exists(db))
            {
                if (!Dialog.Frage(this, "TeamSpeak einmal starten", "TeamSpeak 3 wurde noch nie gestartet. Es öffnet sich jetzt einmal: Lizenz bestätigen, dann TeamSpeak wieder schließen. Danach richtet der Launcher alles für CALVETIX ein.", "TEAMSPEAK STARTEN", "ABBRECHEN"))
                    return false;
                Beschaeftigt(ts3, "WARTET", "Warte, bis TeamSpeak wieder geschlossen ist", "Lizenz bestätigen, dann TeamSpeak schließen.");
                await Werkzeug.StartenUndWarten(ts3Exe, null);
                // After the started process returns, this polls up to 20 times at 500 ms, so at
                // most about 10 seconds, for TeamSpeak to exit. It runs on a worker thread so the
                // window stays responsive.
                await Task.Run(() => { for (int i = 0; i < 20 && Pruefung.LaeuftTeamSpeak(); i++) System.Threading.Thread.Sleep(500); });
                // The row is re-checked before the hint so its status matches the still-missing
                // database.
                if (!File.Exists(db)) { await EinzelnPruefen(ts3); Dialog.Hinweis(this, "Noch keine Einstellungen", "TeamSpeak hat noch keine Einstellungen gespeichert. Bitte TeamSpeak einmal öffnen, die Lizenz bestätigen und wieder schließen. Dann hier „TeamSpeak einrichten“."); return false; }
            }
            if (Pruefung.LaeuftTeamSpeak())
            {
                if (!Dialog.Frage(this, "TeamSpeak schließen?", "Zum Einrichten muss TeamSpeak kurz geschlossen werden. „Jetzt spielen“ öffnet es danach wieder.", "TEAMSPEAK SCHLIESSEN", "ABBRECHEN"))
                    return false;
                await Task.Run(() => { Ts3Schliessen(); System.Threading.Thread.Sleep(1000); });
                if (Pruefung.LaeuftTeamSpeak()) { Dialog.Hinweis(this, "TeamSpeak läuft noch", "TeamSpeak ließ sich nicht schließen. Bitte von Hand beenden (auch im Infobereich unten rechts) und es noch einmal versuchen."); return false; }
            }
            Beschaeftigt(ts3, "LÄUFT", "TeamSpeak wird eingerichtet …", "Töne aus, Lesezeichen CALVETIX, SaltyChat aktiv");
            Exception fehler = null;
            // The name is read here, before Task.Run, and captured by the lambda.
            string nick = Konto.SollName;
            try { await Task.Run(() => Ts3Einrichtung.Einrichten(db, Ts3Einrichtung.Adresse, nick)); }
            catch (Exception ex) { fehler = ex; }
            await EinzelnPruefen(ts3);
            if (fehler != null) { Dialog.Hinweis(this, "Einrichten fehlgeschlagen", "TeamSpeak konnte nicht eingerichtet werden: " + fehler.Message + " Deine Einstellungen sind unverändert (Sicherung: settings.db.vor-calvetix)."); return false; }
            var ergebnis = ts3.Ergebnis.Ts3;
            // Ts3 may be null. An incomplete result only adds a hint; the return value still comes
            // from Stand alone.
            if (ergebnis != null && !ergebnis.Fertig)
                Dialog.Hinweis(this, "Fast fertig", "Noch offen: " + ergebnis.Offen() + ". Das Lesezeichen kannst du in TeamSpeak auch selbst anlegen: Lesezeichen → Hinzufügen, Adresse " + Ts3Einrichtung.Adresse + ", „Beim Start verbinden“ anhaken.");
            return ts3.Ergebnis.Stand == Ampel.Gruen;
        }

        async Task<bool> SaltyInstallieren()
        {
            string ordner = Pruefung.Ts3Ordner();
            if (ordner == null) { Dialog.Hinweis(this, "Erst TeamSpeak 3", "SaltyChat ist ein Plugin für TeamSpeak 3. Installiere zuerst TeamSpeak 3 (Schritt 02)."); return false; }
            if (Pruefung.LaeuftTeamSpeak())
            {
                if (!Dialog.Frage(this, "TeamSpeak schließen?", "Damit SaltyChat sauber installiert wird, muss TeamSpeak kurz geschlossen werden. „Jetzt spielen“ öffnet es danach wieder.", "TEAMSPEAK SCHLIESSEN", "ABBRECHEN"))
                    return false;
                // Unlike Ts3Einrichten, nothing here waits for TeamSpeak to exit or checks that it
                // did.
                await Task.Run(() => Ts3Schliessen());
            }
            string pfad = await Herunterladen(salty, "https://rp-server.example/downloads/SaltyChat_4.1.0.ts3_plugin", "SaltyChat_4.1.0.ts3_plugin", "SaltyChat 4.1.0");
            if (pfad == null) { if (Dialog.Frage(this, "Download fehlgeschlagen", "SaltyChat konnte nicht geladen werden. Auf rp-server.example/installation gibt es die Datei auch zum Herunterladen.", "SEITE ÖFFNEN", "SCHLIESSEN")) Werkzeug.Oeffnen("https://rp-server.example/installation/"); return false; }
            Beschaeftigt(salty, "LÄUFT", "TeamSpeak-Installer geöffnet", "Im Fenster auf „Yes“ bzw. „Ja“ klicken, danach „OK“.");
            string installer = Path.Combine(ordner, "package_inst.exe");
            // The plugin path is quoted so a path with spaces reaches package_inst.exe as one
            // argument. Without the installer, the file is opened through the shell and a modal
            // hint holds the flow until the user confirms.
            if (File.Exists(installer))
                await Werkzeug.StartenUndWarten(installer, "\"" + pfad + "\"");
            else
            { Werkzeug.Oeffnen(pfad); Dialog.Hinweis(this, "SaltyChat installieren", "Im TeamSpeak-Fenster die Installation bestätigen. Danach hier auf OK klicken."); }
            await EinzelnPruefen(salty);
            return salty.Ergebnis.Stand == Ampel.Gruen;
        }

        async Task<bool> FiveMInstallieren()
        {
            string pfad = await Herunterladen(fivem, "https://runtime.fivem.net/client/FiveM.exe", "FiveM.exe", "FiveM");
            if (pfad == null) { if (Dialog.Frage(this, "Download fehlgeschlagen", "FiveM konnte nicht geladen werden. Soll fivem.net im Browser geöffnet werden? Dort „Download Client“ wählen.", "SEITE ÖFFNEN", "SCHLIESSEN")) Werkzeug.Oeffnen("https://fivem.net/"); return false; }
            Beschaeftigt(fivem, "LÄUFT", "FiveM richtet sich ein", "Im FiveM-Fenster bestätigen. Das erste Laden kann ein paar Minuten dauern.");
            bool gestartet = await Werkzeug.FiveMInstallieren(pfad);
            await EinzelnPruefen(fivem);
            // Both the installer start and the re-check must succeed.
            return gestartet && fivem.Ergebnis.Stand == Ampel.Gruen;
        }

        async Task Spielen()
        {
            // Prevents a second launch while another step is busy.
            if (beschaeftigt) return;
            if (!AllesBereit())
            {
                var fehlend = Fehlend();
                // Falls back to a generic wording when AllesBereit fails but Fehlend lists
                // nothing.
                string was = fehlend.Count > 0 ? String.Join(", ", fehlend) : "die Prüfung";
                if (!Dialog.Frage(this, "Noch nicht alles bereit", "Es fehlt noch: " + was + ". Ohne TeamSpeak 3 und SaltyChat hört dich in der Stadt niemand. Trotzdem starten?", "TROTZDEM STARTEN", "ABBRECHEN"))
                    return;
            }
            spielenKnopf.IsEnabled = false;
            string merkenHinweis = hinweisText.Text;
            var merkenFarbe = hinweisText.Foreground;
            hinweisText.Text = "TeamSpeak wird geöffnet …";
            hinweisText.Foreground = Stil.Pinsel(Stil.Text);
            string verbindung = Werkzeug.TeamSpeakOeffnen(Konto.SollName);

            Programm.TestLog("Jetzt spielen: " + verbindung);
            // The four-second delay gives TeamSpeak time to open before the FiveM link is handed
            // over.
            await Task.Delay(4000);
            hinweisText.Text = "Verbinde mit CALVETIX …";
            Werkzeug.UeberExplorer("fivem://connect/calvetix.example");
            // Wache can be null, so it is only called when set.
            if (Wache != null) Wache.Wecken(TimeSpan.FromMinutes(10));
            await Task.Delay(5000);
            hinweisText.Text = merkenHinweis;
            hinweisText.Foreground = merkenFarbe;
            spielenKnopf.IsEnabled = true;
            // The window closes only when a tray icon exists and the window is visible.
            if (Programm.TrayIcon != null && IsVisible) Close();
        }
    }
}
