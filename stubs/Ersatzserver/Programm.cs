// STAND-IN, nicht der echte Dienst: startet den Ersatzserver für Spielerkonto, Update-Quelle,
// Absturzberichte und Server-Status auf diesem Rechner (siehe Ersatzserver.cs und README).
using System;
using System.IO;
using System.Threading;

namespace CalveTix.Ersatz
{
    internal static class Programm
    {
        private static int Main(string[] args)
        {
            int port = 8787;
            string berichte = Path.Combine(Path.GetTempPath(), "calvetix-berichte");
            string exe = null, version = null, hinweis = null;
            int? spieler = null;
            int max = 0;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i].ToLowerInvariant())
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--berichte": berichte = Path.GetFullPath(args[i + 1]); break;
                    case "--exe": exe = Path.GetFullPath(args[i + 1]); break;
                    case "--version": version = args[i + 1]; break;
                    case "--hinweis": hinweis = args[i + 1]; break;
                    case "--spieler": spieler = int.Parse(args[i + 1]); break;
                    case "--max": max = int.Parse(args[i + 1]); break;
                    default: Console.Error.WriteLine("Unbekannt: " + args[i]); return 2;
                }
            }
            if ((exe == null) != (version == null))
            {
                Console.Error.WriteLine("--exe und --version gehören zusammen.");
                return 2;
            }

            using (var server = new Ersatzserver(port, berichte, exe, version, hinweis, spieler, max))
            {
                server.Starten();
                string basis = "http://127.0.0.1:" + port;
                Console.WriteLine("Ersatzserver (stand-in) auf " + basis);
                Console.WriteLine("  Konto:   --konto-quelle " + basis);
                if (exe != null) Console.WriteLine("  Update:  --update-quelle " + basis + "/launcher-version.json  (" + version + ")");
                Console.WriteLine("  Berichte: --absturz-ziel " + basis + Ersatzserver.AbsturzPfad + "  → " + berichte);
                if (spieler != null) Console.WriteLine("  Status:  --status-quelle " + basis + Ersatzserver.StatusPfad + "  (" + spieler + "/" + max + ")");
                // Runs until the process is ended (Ctrl+C).
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
