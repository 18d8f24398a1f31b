/*
 * Finds out whether the process runs with a package identity and caches that answer together with
 * the full package name. It reaches the Windows Runtime startup-task and activation APIs only
 * through reflection, so the assembly needs no compile-time WinRT reference. Aktiv is the gate
 * that every public member checks first. StartAufgabe fetches the startup task by its fixed id,
 * and Warten blocks on the asynchronous WinRT call through the AsTask bridge. AutostartZustand,
 * AutostartSetzen and DurchAutostart turn failures into -1 or false, while Diagnose writes the
 * innermost exception into a text report.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace CalveTix.Launcher
{
    /// <summary>
    /// Das Launcher-Paket (MSIX). Kommt die EXE aus dem Paket, verwaltet Windows Autostart und Updates.
    /// </summary>
    internal static class Paket
    {
        /// <summary>Die Autostart-Aufgabe aus der Paketliste (windows.startupTask@TaskId).</summary>
        public const string StartTaskId = "CALVETIXLauncherStart";

        /// <summary>
        /// Three-state cache for Aktiv: -1 means not yet checked, 0 means not packaged and 1 means
        /// packaged. Nothing resets it once set, so the probe runs at most once per process.
        /// </summary>
        private static int stand = -1;
        /// <summary>Vollständiger Paketname (Name_Version_Architektur__Herausgeber).</summary>
        private static string name;

        /// <summary>
        /// Called twice: first with a null buffer to learn the required length in characters, then
        /// with a buffer of that size.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetCurrentPackageFullName(ref int laenge, StringBuilder name);

        /// <summary>True, wenn die EXE aus dem installierten Paket heraus läuft.</summary>
        public static bool Aktiv
        {
            get
            {
                if (stand >= 0) return stand == 1;
                try
                {
                    // A zero length with a null buffer only asks for the needed size; an
                    // unpackaged process answers with the error code checked below.
                    int laenge = 0;
                    int r = GetCurrentPackageFullName(ref laenge, null);
                    if (r == 15700) { stand = 0; return false; } // APPMODEL_ERROR_NO_PACKAGE
                    // One extra character of capacity for the terminating null.
                    StringBuilder sb = new StringBuilder(laenge + 1);
                    r = GetCurrentPackageFullName(ref laenge, sb);
                    // Any other result, including a failed second call, counts as not packaged,
                    // and name then stays null.
                    stand = r == 0 ? 1 : 0;
                    if (r == 0) name = sb.ToString();
                }
                catch (Exception) { stand = 0; }
                return stand == 1;
            }
        }

        /// <summary>Vollständiger Paketname; leer, wenn die EXE nicht aus dem Paket stammt.</summary>
        public static string VollerName
        {
            // Reading Aktiv first fills name on the first access.
            get { return Aktiv ? name : null; }
        }

        /// <summary>Datenordner des Launchers (%LOCALAPPDATA%\CALVETIX Launcher).</summary>
        public static string DatenOrdner
        {
            get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CALVETIX Launcher"); }
        }

        private static Type WinRT(string typ)
        {
            // Resolves a Windows Runtime type from the Windows metadata by its full name and
            // returns null instead of throwing when it cannot be found; Diagnose and the callers
            // use that null to detect missing platform support.
            return Type.GetType(typ + ", Windows, ContentType=WindowsRuntime", false);
        }

        /// <summary>Wartet kurz auf eine Windows-Runtime-Operation (WindowsRuntimeSystemExtensions.AsTask).</summary>
        private static object Warten(object asyncOp, Type ergebnisTyp)
        {
            // Loads the facade that holds the bridge from WinRT asynchronous operations to .NET
            // tasks.
            System.Reflection.Assembly fassade = System.Reflection.Assembly.Load("System.Runtime.WindowsRuntime, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
            Type erweiterung = fassade.GetType("System.WindowsRuntimeSystemExtensions", true);
            System.Reflection.MethodInfo asTask = null;
            // Several AsTask overloads exist. Only the generic one with exactly one
            // IAsyncOperation<T> parameter is wanted, and it is matched by type name because that
            // interface is only known at run time.
            foreach (var m in erweiterung.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                if (m.Name != "AsTask" || !m.IsGenericMethodDefinition) continue;
                System.Reflection.ParameterInfo[] prm = m.GetParameters();
                if (prm.Length == 1 && prm[0].ParameterType.Name == "IAsyncOperation`1") { asTask = m; break; }
            }
            if (asTask == null) throw new MissingMethodException("AsTask(IAsyncOperation<T>)");
            // Closes the generic method over the result type, for example StartupTask for GetAsync
            // or StartupTaskState for RequestEnableAsync.
            var generisch = asTask.MakeGenericMethod(ergebnisTyp);
            var task = (System.Threading.Tasks.Task)generisch.Invoke(null, new object[] { asyncOp });
            task.Wait(TimeSpan.FromSeconds(15));
            // Result is read through reflection because the concrete Task<T> type is only known at
            // run time.
            return task.GetType().GetProperty("Result").GetValue(task, null);
        }

        private static object StartAufgabe()
        {
            Type aufgabe = WinRT("Windows.ApplicationModel.StartupTask");
            // Throws rather than returning null, so the callers' catch blocks and Diagnose's
            // report see that the type is missing.
            if (aufgabe == null) throw new PlatformNotSupportedException("StartupTask fehlt");
            var getAsync = aufgabe.GetMethod("GetAsync", new Type[] { typeof(string) });
            // The id must match the startup task declared in the package manifest.
            object asyncOp = getAsync.Invoke(null, new object[] { StartTaskId });
            return Warten(asyncOp, aufgabe);
        }

        /// <summary>True, wenn Windows den Launcher nach der Anmeldung gestartet hat (Autostart).</summary>
        public static bool DurchAutostart()
        {
            if (!Aktiv) return false;
            try
            {
                Type instanzTyp = WinRT("Windows.ApplicationModel.AppInstance");
                if (instanzTyp == null) return false;
                object args = instanzTyp.GetMethod("GetActivatedEventArgs", Type.EmptyTypes).Invoke(null, null);
                if (args == null) return false;
                Type ifc = WinRT("Windows.ApplicationModel.Activation.IActivatedEventArgs");
                // Reads Kind through the activation interface when it resolves, and otherwise
                // through the concrete type of the arguments object.
                object kind = (ifc != null ? ifc.GetProperty("Kind") : args.GetType().GetProperty("Kind")).GetValue(args, null);
                return Convert.ToInt32(kind) == 1020; // ActivationKind.StartupTask
            }
            catch (Exception) { return false; }
        }

        /// <summary>Autostart-Zustand (StartupTaskState), -1 unbekannt.</summary>
        public static int AutostartZustand()
        {
            if (!Aktiv) return -1;
            try
            {
                object aufgabe = StartAufgabe();
                // State is an enum; Convert.ToInt32 yields its numeric value, so callers need no
                // WinRT type.
                return Convert.ToInt32(aufgabe.GetType().GetProperty("State").GetValue(aufgabe, null));
            }
            catch (Exception) { return -1; }
        }

        /// <summary>Schaltet den Autostart; gibt 0, den vom System genannten Zustand oder -1 zurück.</summary>
        public static int AutostartSetzen(bool an)
        {
            if (!Aktiv) return -1;
            try
            {
                object aufgabe = StartAufgabe();
                if (an)
                {
                    // Enabling is a request and the system reports the resulting state, so that
                    // state is returned instead of assumed. Disabling returns nothing, and 0 is
                    // reported.
                    var anfragen = aufgabe.GetType().GetMethod("RequestEnableAsync");
                    object asyncOp = anfragen.Invoke(aufgabe, null);
                    Type ergebnis = WinRT("Windows.ApplicationModel.StartupTaskState");
                    return Convert.ToInt32(Warten(asyncOp, ergebnis));
                }
                aufgabe.GetType().GetMethod("Disable").Invoke(aufgabe, null);
                return 0;
            }
            catch (Exception) { return -1; }
        }

        public static string Diagnose()
        {
            StringBuilder sb = new StringBuilder();
            // Aktiv is evaluated before VollerName, so the name has been filled by the time it is
            // read.
            sb.AppendLine("Paket aktiv: " + Aktiv + (Aktiv ? " (" + VollerName + ")" : ""));
            sb.AppendLine("StartupTask-Typ: " + (WinRT("Windows.ApplicationModel.StartupTask") != null ? "gefunden" : "FEHLT"));
            sb.AppendLine("StartupTaskState-Typ: " + (WinRT("Windows.ApplicationModel.StartupTaskState") != null ? "gefunden" : "FEHLT"));
            sb.AppendLine("Durch Autostart: " + DurchAutostart());
            try
            {
                object aufgabe = StartAufgabe();
                sb.AppendLine("GetAsync: ok, State=" + aufgabe.GetType().GetProperty("State").GetValue(aufgabe, null));
            }
            catch (Exception ex)
            {
                // Reflection wraps failures in TargetInvocationException and task waits in
                // AggregateException. Walking down to the innermost exception shows the actual
                // error and its HRESULT as eight hex digits.
                Exception inner = ex;
                while (inner.InnerException != null) inner = inner.InnerException;
                sb.AppendLine("GetAsync: " + inner.GetType().Name + " – " + inner.Message.Trim() + " (0x" + inner.HResult.ToString("x8") + ")");
            }
            return sb.ToString();
        }
    }
}
