using System;
using System.Threading;
using System.Windows.Threading;

namespace CalveTix.Launcher
{
    /// <summary>
    /// Nur ein Launcher gleichzeitig.
    ///
    /// Ein zweiter holt den laufenden nach vorn oder bittet ihn, sich zu beenden.
    /// </summary>
    internal static class Instanz
    {
        private static Mutex mutex;

        /// <summary>
        /// Bei einer Testinstallation eigene Namen, damit sie einem installierten
        /// Launcher nicht in die Quere kommt.
        /// </summary>
        private static string Zusatz => Programm.TestInstallOrdner == null
            ? ""
            : "-test-" + Programm.TestInstallOrdner.ToLowerInvariant().GetHashCode().ToString("x8");

        private static string MutexName => "Local\\CALVETIX-Launcher" + Zusatz;
        private static string ZeigenName => "Local\\CALVETIX-Launcher-Zeigen" + Zusatz;
        private static string BeendenName => "Local\\CALVETIX-Launcher-Beenden" + Zusatz;

        /// <summary>Gibt es schon einen, dann hier sofort wieder Schluss.</summary>
        public static bool Erste()
        {
            bool neu;
            // The mutex is taken at creation; "neu" is false if another launcher already holds
            // this name.
            mutex = new Mutex(true, MutexName, out neu);
            return neu;
        }

        public static void Freigeben()
        {
            try
            {
                // ReleaseMutex throws if called from a thread other than the owner; the catch
                // keeps shutdown going even then.
                if (mutex != null) { mutex.ReleaseMutex(); mutex.Dispose(); mutex = null; }
            }
            catch (Exception) { }
        }

        /// <summary>Einen laufenden Launcher nach vorn holen lassen, statt einen zweiten anzustoßen.</summary>
        public static void AnderesZeigen()
        {
            Signal(ZeigenName);
        }

        /// <summary>
        /// Bittet einen laufenden Launcher, sich zu beenden, und wartet höchstens
        /// <paramref name="ms"/> Millisekunden, bis er seinen Mutex freigibt.
        /// </summary>
        public static void AnderesBeenden(int ms)
        {
            Signal(BeendenName);
            // Kein Launcher mehr da? Der Mutex ist frei, dann ist auch niemand mehr zu hören.
            try
            {
                Mutex andere;
                // If no mutex exists, no launcher is running and there is nothing to wait for.
                if (!Mutex.TryOpenExisting(MutexName, out andere)) return;
                using (andere)
                {
                    try
                    {
                        // Solange der alte gesperrt hält, war er noch da; gibt er ihn frei, ist er weg.
                        if (andere.WaitOne(ms)) andere.ReleaseMutex();
                    }
                    catch (AbandonedMutexException)
                    {
                        // Die andere Seite starb, ohne freizugeben. Dann ist niemand mehr zu hören.
                        try { andere.ReleaseMutex(); } catch (Exception) { }
                    }
                }
            }
            catch (Exception) { }
        }

        private static void Signal(string name)
        {
            try
            {
                EventWaitHandle ew;
                // An event that does not exist means no launcher is listening, so the signal is
                // silently dropped.
                if (EventWaitHandle.TryOpenExisting(name, out ew))
                    using (ew) ew.Set();
            }
            catch (Exception) { }
        }

        /// <summary>Horcht in einem Hintergrundfaden auf Signale von außen.</summary>
        public static void Lauschen(Dispatcher ui, Action zeigen, Action beenden)
        {
            // AutoReset wakes exactly one wait per Set, so each show request brings the window
            // forward once.
            EventWaitHandle ewZeigen = new EventWaitHandle(false, EventResetMode.AutoReset, ZeigenName);
            EventWaitHandle ewBeenden = new EventWaitHandle(false, EventResetMode.AutoReset, BeendenName);

            var faden = new Thread(() =>
            {
                var handle = new WaitHandle[] { ewZeigen, ewBeenden };
                while (true)
                {
                    int welches = WaitHandle.WaitAny(handle);
                    // Index 0 is the show event; any other index ends the loop and leads to
                    // shutdown.
                    if (welches == 0) ui.BeginInvoke(zeigen);
                    else break;
                }
                // Ein zweiter Launcher bittet diesen hier zu schließen.
                ui.BeginInvoke(beenden);
            });
            // As a background thread the listener never keeps the process alive on exit.
            faden.IsBackground = true;
            faden.Start();
        }
    }
}
