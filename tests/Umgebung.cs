using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using CalveTix.Ersatz;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalveTix.Launcher.Tests
{
    /// <summary>
    /// Jeder Test bekommt eigene Ordner: LocalApplicationData (XDG_DATA_HOME) und ApplicationData
    /// (XDG_CONFIG_HOME) zeigen unter Mono in einen frischen Temp-Ordner, der danach verschwindet,
    /// ebenso die Arbeitsordner des Launchers im Temp-Verzeichnis, seine Einstellungen (HKCU) und
    /// die gestarteten Ersatzserver.
    /// </summary>
    public abstract class Umgebung : IDisposable
    {
        protected readonly string Wurzel;
        readonly string altDaten, altConfig;
        readonly List<IDisposable> aufraeumen = new List<IDisposable>();

        protected Umgebung()
        {
            Wurzel = Path.Combine(Path.GetTempPath(), "calvetix-test-" + Guid.NewGuid().ToString("N"));
            altDaten = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            altConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Ordner("daten"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Ordner("config"));
        }

        /// <summary>LocalApplicationData des Tests (FiveM, TeamSpeak-Installation).</summary>
        protected static string Lokal { get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } }

        /// <summary>Ein installierter TeamSpeak-3-Client (nur die EXE, wie Pruefung.Ts3Ordner ihn sucht).</summary>
        protected static string Ts3Installieren()
        {
            return Datei(Path.Combine(Lokal, "TeamSpeak 3 Client", "ts3client_win64.exe"), "", DateTime.Now);
        }

        /// <summary>Ein Ordner unter der Testwurzel, angelegt.</summary>
        protected string Ordner(params string[] teile)
        {
            string pfad = Path.Combine(Wurzel, Path.Combine(teile));
            Directory.CreateDirectory(pfad);
            return pfad;
        }

        /// <summary>Eine Datei mit Inhalt und Zeitstempel anlegen.</summary>
        protected static string Datei(string pfad, string inhalt, DateTime zeit)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(pfad));
            File.WriteAllText(pfad, inhalt);
            File.SetLastWriteTime(pfad, zeit);
            return pfad;
        }

        /// <summary>Den Ersatzserver aus stubs/ auf einem freien Port starten; endet mit dem Test.</summary>
        protected string Server(string exe = null, string version = null, int? spieler = null, int max = 0)
        {
            var server = new Ersatzserver(FreierPort(), Ordner("empfangen"), exe, version, "Testupdate", spieler, max);
            server.Starten();
            aufraeumen.Add(server);
            return "http://127.0.0.1:" + server.Port;
        }

        /// <summary>Ein Port, auf dem gerade niemand lauscht.</summary>
        protected static int FreierPort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public virtual void Dispose()
        {
            foreach (IDisposable d in aufraeumen) d.Dispose();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", altDaten);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", altConfig);
            foreach (string o in new[] { Wurzel, Werkzeug.TempOrdner, Path.Combine(Path.GetTempPath(), "CALVETIX Launcher"),
                Path.Combine(Path.GetTempPath(), "BLAUHAFEN Launcher") })
                try { if (Directory.Exists(o)) Directory.Delete(o, true); } catch (Exception) { }
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\CALVETIX", false);
        }
    }
}
