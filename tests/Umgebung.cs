using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalveTix.Launcher.Tests
{
    /// <summary>
    /// Jeder Test bekommt eigene Ordner: LocalApplicationData (XDG_DATA_HOME) und ApplicationData
    /// (XDG_CONFIG_HOME) zeigen unter Mono in einen frischen Temp-Ordner, der danach verschwindet.
    /// </summary>
    public abstract class Umgebung : IDisposable
    {
        protected readonly string Wurzel;
        readonly string altDaten, altConfig;

        protected Umgebung()
        {
            Wurzel = Path.Combine(Path.GetTempPath(), "calvetix-test-" + Guid.NewGuid().ToString("N"));
            altDaten = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            altConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Ordner("daten"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Ordner("config"));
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

        public virtual void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", altDaten);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", altConfig);
            try { Directory.Delete(Wurzel, true); } catch (Exception) { }
        }
    }
}
