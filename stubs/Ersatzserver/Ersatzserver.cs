// STAND-IN, nicht der echte Dienst: ersetzt auf diesem Rechner die Server des CALVETIX Teams, die
// hier nicht zu haben sind, soweit der Launcher sie aufruft:
//   - das Spielerkonto (UCP) samt Anmeldung; statt Discord ein schlichtes Formular (Konto.cs),
//   - die Update-Quelle: Steuer-Datei launcher-version.json und die neue EXE (Update.cs),
//   - den Empfänger der Absturzberichte (Absturz.ZielAdresse),
//   - den Status des Spielservers (Werkzeug.StatusAdresse): die Zahlen, mit denen er gestartet wurde.
// Alles liegt im Speicher bzw. im angegebenen Ordner; nichts davon ist die Logik des echten Dienstes.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace CalveTix.Ersatz
{
    public sealed class Ersatzserver : IDisposable
    {
        public const string AbsturzPfad = "/api/launcher/absturz";
        public const string ExePfad = "/downloads/CALVETIX-Launcher.exe";
        public const string StatusPfad = "/shop/api/status";

        readonly HttpListener lauscher = new HttpListener();
        readonly string berichtOrdner, exe, version, hinweis, sha256;
        readonly int? spieler;
        readonly int max;
        Thread faden;

        // Angemeldete Einmalcodes (Code → Discord-Name, Name in der Stadt) und ausgegebene Token.
        readonly Dictionary<string, string[]> angemeldet = new Dictionary<string, string[]>();
        readonly Dictionary<string, string[]> token = new Dictionary<string, string[]>();
        int berichte;

        public int Port { get; }

        /// <param name="exe">Die EXE, die als Update angeboten wird; null: keine Update-Quelle.</param>
        /// <param name="spieler">Spieler, die der Status meldet; null: kein Server-Status.</param>
        public Ersatzserver(int port, string berichtOrdner, string exe, string version, string hinweis, int? spieler = null, int max = 0)
        {
            Port = port;
            this.berichtOrdner = berichtOrdner;
            this.exe = exe;
            this.version = version;
            this.hinweis = hinweis ?? "";
            this.spieler = spieler;
            this.max = max;
            if (exe != null)
                using (var h = SHA256.Create())
                using (var fs = File.OpenRead(exe))
                    sha256 = BitConverter.ToString(h.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            lauscher.Prefixes.Add("http://127.0.0.1:" + port + "/");
            lauscher.Prefixes.Add("http://localhost:" + port + "/");
        }

        public void Starten()
        {
            if (berichtOrdner != null) Directory.CreateDirectory(berichtOrdner);
            lauscher.Start();
            faden = new Thread(() =>
            {
                while (lauscher.IsListening)
                {
                    HttpListenerContext k;
                    try { k = lauscher.GetContext(); } catch (Exception) { return; }
                    try { Beantworten(k); }
                    catch (Exception ex) { try { Antwort(k, 500, "text/plain", ex.Message); } catch (Exception) { } }
                }
            }) { IsBackground = true };
            faden.Start();
        }

        public void Dispose()
        {
            try { lauscher.Stop(); lauscher.Close(); } catch (Exception) { }
        }

        void Beantworten(HttpListenerContext k)
        {
            HttpListenerRequest r = k.Request;
            string pfad = r.Url.AbsolutePath;
            string methode = r.HttpMethod;
            string code = r.QueryString["code"];

            if (methode == "GET" && pfad == "/launcher/verbinden")
            {
                if (string.IsNullOrEmpty(code)) { Antwort(k, 400, "text/plain", "code fehlt"); return; }
                Antwort(k, 200, "text/html; charset=utf-8",
                    "<!doctype html><html lang=\"de\"><meta charset=\"utf-8\"><title>CALVETIX – Launcher verbinden (Ersatz)</title>" +
                    "<h1>Launcher verbinden</h1><p>Stand-in für die Anmeldung, ohne Discord.</p>" +
                    "<form method=\"post\" action=\"/launcher/verbinden\"><input type=\"hidden\" name=\"code\" value=\"" + Html(code) + "\">" +
                    "<p><label>Discord-Name <input name=\"discordName\" required></label></p>" +
                    "<p><label>Name in der Stadt <input name=\"sollName\" required></label></p>" +
                    "<p><button>Anmelden</button></p></form></html>");
            }
            else if (methode == "POST" && pfad == "/launcher/verbinden")
            {
                Dictionary<string, string> felder = Formular(Koerper(r));
                string c, discord, soll;
                felder.TryGetValue("code", out c);
                felder.TryGetValue("discordName", out discord);
                felder.TryGetValue("sollName", out soll);
                if (string.IsNullOrEmpty(c) || string.IsNullOrEmpty(discord) || string.IsNullOrEmpty(soll))
                { Antwort(k, 400, "text/plain", "code, discordName und sollName nötig"); return; }
                lock (angemeldet) angemeldet[c] = new[] { discord, soll };
                Antwort(k, 200, "text/html; charset=utf-8",
                    "<!doctype html><html lang=\"de\"><meta charset=\"utf-8\"><p>Angemeldet als " + Html(discord) + ". Zurück zum Launcher.</p></html>");
            }
            else if (methode == "GET" && pfad == "/api/launcher/verbindung")
            {
                string[] konto;
                // A sign-in code is redeemed once; the token replaces it.
                lock (angemeldet)
                {
                    if (code == null || !angemeldet.TryGetValue(code, out konto)) { Antwort(k, 404, "application/json", "{}"); return; }
                    angemeldet.Remove(code);
                }
                string t = NeuerToken();
                lock (token) token[t] = konto;
                Antwort(k, 200, "application/json", "{\"token\": " + Json(t) + ", \"name\": " + Json(konto[0]) + "}");
            }
            else if (methode == "GET" && pfad == "/api/launcher/ich")
            {
                string[] konto = Konto(r);
                if (konto == null) { Antwort(k, 401, "application/json", "{}"); return; }
                Antwort(k, 200, "application/json", "{\"discordName\": " + Json(konto[0]) + ", \"sollName\": " + Json(konto[1])
                    + ", \"art\": \"Spieler\", \"hauptchar\": " + Json(konto[1]) + "}");
            }
            else if (methode == "POST" && pfad == "/api/launcher/trennen")
            {
                string t = r.Headers["X-Launcher-Token"];
                bool da;
                lock (token) da = t != null && token.Remove(t);
                Antwort(k, da ? 200 : 401, "application/json", "{}");
            }
            else if (methode == "GET" && pfad == "/launcher-version.json" && exe != null)
            {
                string url = r.Url.GetLeftPart(UriPartial.Authority) + ExePfad;
                Antwort(k, 200, "application/json", "{\"version\": " + Json(version) + ", \"url\": " + Json(url)
                    + ", \"sha256\": " + Json(sha256) + ", \"hinweis\": " + Json(hinweis) + "}");
            }
            else if (methode == "GET" && pfad == ExePfad && exe != null)
            {
                Antwort(k, 200, "application/octet-stream", File.ReadAllBytes(exe));
            }
            else if (methode == "GET" && pfad == StatusPfad && spieler != null)
            {
                Antwort(k, 200, "application/json", "{\"online\": " + spieler + ", \"max\": " + max + "}");
            }
            else if (methode == "POST" && pfad == AbsturzPfad && berichtOrdner != null)
            {
                byte[] zip = Koerper(r);
                if (!IstZip(zip)) { Antwort(k, 400, "text/plain", "kein ZIP"); return; }
                string name = "absturz-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Interlocked.Increment(ref berichte) + ".zip";
                File.WriteAllBytes(Path.Combine(berichtOrdner, name), zip);
                Antwort(k, 200, "application/json", "{\"gespeichert\": " + Json(name) + "}");
            }
            else Antwort(k, 404, "text/plain", "nicht gefunden");
        }

        string[] Konto(HttpListenerRequest r)
        {
            string t = r.Headers["X-Launcher-Token"];
            string[] konto;
            lock (token) return t != null && token.TryGetValue(t, out konto) ? konto : null;
        }

        static bool IstZip(byte[] daten)
        {
            try
            {
                using (var archiv = new ZipArchive(new MemoryStream(daten), ZipArchiveMode.Read))
                    return archiv.Entries.Count >= 0;
            }
            catch (Exception) { return false; }
        }

        /// <summary>48 URL-sichere Zeichen aus 36 Zufallsbytes.</summary>
        static string NeuerToken()
        {
            byte[] b = new byte[36];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return Convert.ToBase64String(b).Replace('+', '-').Replace('/', '_');
        }

        static byte[] Koerper(HttpListenerRequest r)
        {
            using (var ms = new MemoryStream()) { r.InputStream.CopyTo(ms); return ms.ToArray(); }
        }

        static Dictionary<string, string> Formular(byte[] koerper)
        {
            var felder = new Dictionary<string, string>();
            foreach (string paar in Encoding.UTF8.GetString(koerper).Split('&'))
            {
                int g = paar.IndexOf('=');
                if (g <= 0) continue;
                felder[Entschluesseln(paar.Substring(0, g))] = Entschluesseln(paar.Substring(g + 1));
            }
            return felder;
        }

        static string Entschluesseln(string s) { return Uri.UnescapeDataString(s.Replace('+', ' ')); }

        static string Html(string s) { return WebUtility.HtmlEncode(s); }

        static string Json(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s ?? "")
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        static void Antwort(HttpListenerContext k, int status, string art, string text)
        {
            Antwort(k, status, art, Encoding.UTF8.GetBytes(text));
        }

        static void Antwort(HttpListenerContext k, int status, string art, byte[] daten)
        {
            k.Response.StatusCode = status;
            k.Response.ContentType = art;
            k.Response.ContentLength64 = daten.Length;
            k.Response.OutputStream.Write(daten, 0, daten.Length);
            k.Response.Close();
        }
    }
}
