/*
 * Links the launcher to an account, writes the wanted player name into FiveM, and provides thin
 * window handlers that forward to async routines. MitDiscordVerbinden uses the shared
 * verbindetGerade flag as a guard. It opens a link carrying a fresh one-off code, then polls every
 * two seconds until Konto.Abholen confirms that code or five minutes pass. On success it reloads
 * the account and reruns all checks. NamenSetzen needs Konto.SollName, closes FiveM once the user
 * agrees, writes the name off the UI thread, then rechecks the fivem entry.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace CalveTix.Launcher
{
    /// <summary>Das Hauptfenster des CALVETIX Launchers.</summary>
    internal partial class Hauptfenster : Window
    {
        //Die Schaltfläche „Spielen“
        private async void ButtonSpielen()
        {
            await Spielen();
        }

        //Launcher mit dem Konto verbinden: Anmeldung im Browser, dann bis zu 5 Minuten auf die Bestätigung warten
        private async Task MitDiscordVerbinden()
        {
            if (verbindetGerade)
                return;

            // Set before the first await, so a second click on the UI thread returns at the guard
            // above instead of starting a parallel attempt.
            verbindetGerade = true;
            KontoAnzeigen();

            //für diesen Versuch erzeugen wir einen Einmal-Code, schicken ihn zum Verbinden und warten eine Weile
            string versuch = Konto.NeuerCode();
            Werkzeug.UeberExplorer(Konto.VerbindenUrl(versuch));

            bool verbunden = false;
            // Deadline on the local clock; with the two-second delay before each check, the loop
            // polls at most about 150 times.
            DateTime ende = DateTime.Now.AddMinutes(5);

            while (DateTime.Now < ende)
            {
                await Task.Delay(TimeSpan.FromSeconds(2));

                //kam eine Anmeldung unter genau diesem Code an?
                if (await Konto.Abholen(versuch))
                {
                    verbunden = true;
                    break;
                }
            }

            // Cleared before reloading, so a new attempt is possible while Konto.Laden and the
            // checks still run.
            verbindetGerade = false;

            //Konto nachladen
            if (verbunden)
                await Konto.Laden();

            KontoAnzeigen();

            if (verbunden)
                await AllesPruefen();

            if (verbunden)
            {
                // A successful link without a SollName shows no dialog at all.
                if (!string.IsNullOrEmpty(Konto.SollName))
                    Dialog.Hinweis(this, "Verbunden", "Der Launcher ist mit deinem CALVETIX Konto verbunden (" + Konto.DiscordName + "). Dein Name in FiveM und TeamSpeak soll „" + Konto.SollName + "“ sein – das kann der Launcher für dich eintragen.");
            }
            else
                Dialog.Hinweis(this, "Nicht verbunden", "In den letzten 5 Minuten kam keine Anmeldung an. Versuch es noch einmal und melde dich im Browser an.");
        }

        //Den Namen im FiveM setzen – das geht nur, wenn FiveM geschlossen ist
        private async Task<bool> NamenSetzen()
        {
            string soll = Konto.SollName;
            if (string.IsNullOrEmpty(soll))
                return false;

            //läuft FiveM noch, schließen wir es – der Name lässt sich sonst nicht eintragen
            if (Pruefung.FiveMProzesse().Count > 0)
            {
                if (!Dialog.Frage(this, "FiveM schließen?", "Den Namen kann der Launcher nur eintragen, wenn FiveM geschlossen ist. Alle FiveM-Fenster werden jetzt geschlossen.", "FIVEM SCHLIESSEN", "ABBRECHEN"))
                    return false;

                // Runs on a worker thread so the half-second sleeps do not freeze the window;
                // kills each process, ignoring failures, then checks up to 20 times, about 10
                // seconds in total, whether any FiveM process is left.
                bool geschlossen = await Task.Run(() =>
                {
                    foreach (System.Diagnostics.Process p in Pruefung.FiveMProzesse())
                    {
                        try
                        {
                            p.Kill();
                        }
                        catch (Exception) { }
                    }

                    for (int i = 0; i < 20; i++)
                    {
                        if (Pruefung.FiveMProzesse().Count == 0)
                            return true;

                        System.Threading.Thread.Sleep(500);
                    }

                    return false;
                });

                if (!geschlossen)
                {
                    Dialog.Hinweis(this, "FiveM läuft noch", "FiveM ließ sich nicht schließen. Bitte von Hand beenden und es noch einmal versuchen.");
                    return false;
                }

                //nach dem Schließen kurz warten, damit FiveM die Datei freigibt
                await Task.Delay(TimeSpan.FromSeconds(1));
            }

            //nicht auf dem UI-Thread schreiben
            Exception schreibFehler = null;
            // The error is held instead of shown at once, so the fivem check runs after both
            // success and failure, before any dialog.
            try
            {
                await Task.Run(() => FiveMName.Setzen(FiveMName.LevelDbOrdner, soll));
            }
            catch (Exception e)
            {
                schreibFehler = e;
            }

            await EinzelnPruefen(fivem);

            if (schreibFehler != null)
            {
                Dialog.Hinweis(this, "Name nicht gesetzt", schreibFehler.Message + " Du kannst ihn auch selbst eintragen: FiveM-Startbildschirm → Einstellungen → Name: „" + soll + "“.");
                return false;
            }

            return true;
        }

        private async void AllesAutomatischEinrichten()
        {
            await AllesEinrichten();
        }

        //Status und Prüfungen gleichzeitig aktualisieren
        private async void Aktualisieren()
        {
            // While beschaeftigt is set, the whole refresh is skipped rather than queued.
            if (beschaeftigt)
                return;

            // Started without awaiting so the status refresh and the checks run side by side;
            // awaiting it afterwards still raises its exception here.
            Task auftrag = StatusAktualisieren();

            await AllesPruefen();

            await auftrag;
        }

        private async void CacheLeeren(object absender, RoutedEventArgs e)
        {
            await CacheLeeren(false);
        }

        private async void GruendlichLeeren(object absender, RoutedEventArgs e)
        {
            await CacheLeeren(true);
        }

        private async void Ts3EinrichtenEinzeln()
        {
            await Einzeln(Ts3Einrichten);
        }

        /// <summary>
        /// Same action as the parameterless variant, in the signature of a routed event handler.
        /// </summary>
        private async void Ts3EinrichtenKlick(object absender, RoutedEventArgs e)
        {
            await Einzeln(Ts3Einrichten);
        }

        private async void SaltyInstallierenEinzeln()
        {
            await Einzeln(SaltyInstallieren);
        }

        private async void SaltyInstallieren(object absender, RoutedEventArgs e)
        {
            await Einzeln(SaltyInstallieren);
        }
    }
}
