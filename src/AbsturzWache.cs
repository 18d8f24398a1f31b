using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace CalveTix.Launcher
{
    /// <summary>
    /// Löst das Senden der Absturzberichte aus.
    ///
    /// Ein Takt schaut alle dreißig Sekunden, ob FiveM läuft. Solange es läuft und noch
    /// kurz danach wird der FiveM-Ordner auf neue Dumps überwacht. Endet FiveM, werden
    /// offene Berichte etwas später gesendet.
    /// </summary>
    internal sealed class AbsturzWache
    {
        private readonly Dispatcher ui;
        private readonly Action<List<AbsturzBericht>> gesendet;
        private readonly DispatcherTimer takt;
        private FileSystemWatcher waechter;
        private bool liefVorher;
        private int sendetGerade;
        private DateTime aktivBis = DateTime.MinValue;

        public AbsturzWache(Dispatcher ui, Action<List<AbsturzBericht>> gesendet)
        {
            this.ui = ui;
            this.gesendet = gesendet;
            // Background priority keeps the 30-second check from getting ahead of UI work; Tick
            // runs on the UI thread, so the fields need no locks.
            takt = new DispatcherTimer(DispatcherPriority.Background, ui);
            takt.Interval = TimeSpan.FromSeconds(30);
            takt.Tick += (s, e) => Pruefen();
            takt.Start();
        }

        /// <summary>Von außen aufrufen, wenn gerade gestartet wurde oder noch ein Bericht zu holen ist.</summary>
        public void Wecken(TimeSpan dauer)
        {
            DateTime ende = DateTime.Now + dauer;
            // Waking only ever extends the active window and never shortens a later end time.
            if (ende > aktivBis) aktivBis = ende;
            WaechterAn();
        }

        /// <summary>Beim Öffnen des Fensters offene Berichte der letzten 24 Stunden nachholen.</summary>
        public void Nachholen()
        {
            // Without an installation there is nothing to catch up on.
            if (Programm.KeineInstallation) return;
            SendenSpaeter(TimeSpan.FromSeconds(20), DateTime.Now.AddHours(-24));
        }

        private void Pruefen()
        {
            bool laeuft = false;
            // If the process query fails, FiveM counts as not running.
            try { laeuft = Pruefung.FiveMProzesse().Count > 0; } catch (Exception) { }

            // While FiveM runs, the active window is pushed 2 minutes ahead on every tick, so the
            // watcher stays on about 2 minutes after it ends.
            if (laeuft) aktivBis = DateTime.Now.AddMinutes(2);

            if (DateTime.Now < aktivBis) WaechterAn();
            else WaechterAus();

            // Wenn FiveM eben erst geschlossen wurde, können noch Berichte nachkommen.
            if (liefVorher && !laeuft)
                SendenSpaeter(TimeSpan.FromSeconds(15), DateTime.Now.AddHours(-24));

            liefVorher = laeuft;
        }

        private void WaechterAn()
        {
            // A second watcher is never created, and none is created while crash reports are
            // turned off.
            if (waechter != null || !Einstellungen.Absturzberichte) return;
            try
            {
                if (!Directory.Exists(Pruefung.FiveMApp)) return;
                waechter = new FileSystemWatcher(Pruefung.FiveMApp, "*.dmp");
                waechter.IncludeSubdirectories = true;
                waechter.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
                // Watcher events arrive on a pool thread and are handed to the UI thread before
                // SendenSpaeter runs.
                FileSystemEventHandler neu = (s, e) => ui.BeginInvoke(new Action(
                    () => SendenSpaeter(TimeSpan.FromSeconds(15), DateTime.Now.AddHours(-24))));
                // Auch umbenannte Dumps zählen.
                waechter.Created += neu;
                waechter.Renamed += (s, e) => neu(s, e);
                waechter.EnableRaisingEvents = true;
            }
            catch (Exception) { waechter = null; }
        }

        private void WaechterAus()
        {
            if (waechter == null) return;
            try { waechter.EnableRaisingEvents = false; waechter.Dispose(); }
            catch (Exception) { }
            waechter = null;
        }

        /// <summary>Nach einer Wartezeit offene Berichte im Hintergrund senden.</summary>
        private void SendenSpaeter(TimeSpan warten, DateTime ab)
        {
            if (!Einstellungen.Absturzberichte || Programm.KeineBerichte) return;
            // Nur ein Sendevorgang gleichzeitig.
            if (Interlocked.CompareExchange(ref sendetGerade, 1, 0) != 0) return;
            Task.Run(() =>
            {
                try
                {
                    // Waiting gives FiveM time to finish writing the dump before it is sent.
                    Thread.Sleep(warten);
                    List<AbsturzBericht> liste = Absturz.OffeneSenden(ab);
                    // The callback runs only when something was sent, and always on the UI thread.
                    if (liste.Count > 0)
                        ui.BeginInvoke(new Action(() => gesendet(liste)));
                }
                catch (Exception) { /* beim nächsten Anlass erneut versuchen */ }
                finally { Interlocked.Exchange(ref sendetGerade, 0); }
            });
        }
    }
}
