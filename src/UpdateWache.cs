/*
 * A background-priority dispatcher timer fires first after ersterBlick, then every Update.Abstand;
 * each tick awaits Update.Pruefen and hands any newer version to the main window.
 */
using System;
using System.Windows.Threading;

namespace CalveTix.Launcher
{
    // Prüft in Abständen auf ein Launcher-Update und meldet ein gefundenes ans
    // Hauptfenster.
    internal sealed class UpdateWache
    {
        readonly DispatcherTimer takt;
        readonly Hauptfenster fenster;

        public UpdateWache(Dispatcher ui, Hauptfenster fenster, TimeSpan ersterBlick)
        {
            this.fenster = fenster;
            takt = new DispatcherTimer(DispatcherPriority.Background, ui);
            takt.Interval = ersterBlick;
            takt.Tick += async delegate
            {
                // Setting the interval inside the tick turns the one-off first delay into the
                // regular period for all later ticks.
                takt.Interval = Update.Abstand;
                UpdateInfo info = await Update.Pruefen();
                Programm.TestLog("Update-Prüfung: " + (info == null ? "nichts Neues" : "neu " + info.Version));
                if (info != null) fenster.UpdateGefunden(info);
            };
            takt.Start();
        }
    }
}
