/*
 * Connects the launcher to the UCP web service. A random one-time code is built into a browser
 * URL; Abholen later exchanges that code once for a token stored in Einstellungen.Token. Laden
 * sends the token to fetch the account fields, and Trennen clears local state before telling the
 * server. Every HTTP call goes through Anfrage, which never throws and reports status 0 when no
 * response arrived, and JSON values are pulled out with a regex in Feld. The static fields are
 * shared state written from background tasks.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace CalveTix.Launcher
{
    /// <summary>
    /// Die Verbindung zum UCP.
    ///
    /// Angemeldet wird im Browser auf dem UCP; der Launcher löst danach einen
    /// Einmalcode gegen einen Token ein und holt damit die Kontodaten.
    /// </summary>
    internal static class Konto
    {
        // "static", nicht "const": lässt sich zur Laufzeit umstellen.
        public static string BasisAdresse = "https://ucp.calvetix.example";
        public const string Basis = "https://ucp.calvetix.example";

        /// <summary>
        /// Filled by Laden (DiscordName also by Abholen) and reset to null by Leeren.
        /// </summary>
        public static string DiscordName;
        public static string SollName;
        public static string Art;
        public static string Hauptchar;
        /// <summary>
        /// In demo mode this is true regardless of the token. Otherwise it only checks that a token
        /// is stored, not that the server still accepts it.
        /// </summary>
        public static bool Verbunden => Demo || !String.IsNullOrEmpty(Einstellungen.Token);
        public static bool Demo;

        /// <summary>Ein frischer Einmalcode für die Verbindung.</summary>
        public static string NeuerCode()
        {
            // 16 random bytes become 32 lowercase hex characters: bytes 0x0A, 0xFF give "0A-FF",
            // which becomes "0aff".
            byte[] b = new byte[16];
            using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(b);
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>Die Seite, die der Nutzer öffnet.</summary>
        public static string VerbindenUrl(string code) =>
            BasisAdresse.TrimEnd('/') + "/launcher/verbinden?code=" + code;

        // -------------------------------------------------------------
        //  Netz-Hilfen
        // -------------------------------------------------------------
        private static void Tls()
        {
            // Keeps the protocols already enabled, removes Ssl3 and adds Tls12. The setting is
            // process-wide.
            ServicePointManager.SecurityProtocol =
                (ServicePointManager.SecurityProtocol & ~SecurityProtocolType.Ssl3) | SecurityProtocolType.Tls12;
        }

        private sealed class Antwort
        {
            public readonly int Status;
            public readonly string Text;
            public Antwort(int s, string t) { Status = s; Text = t; }
        }

        /// <summary>
        /// Never throws. Status 0 with null text means no HTTP response arrived (timeout, no
        /// connection). Error statuses arrive as a WebException that carries the response, and
        /// their body is still read.
        /// </summary>
        private static Antwort Anfrage(string methode, string pfad, string token)
        {
            try
            {
                Tls();
                var req = (HttpWebRequest)WebRequest.Create(BasisAdresse.TrimEnd('/') + pfad);
                req.Method = methode;
                req.Timeout = 10000;
                req.ReadWriteTimeout = 10000;
                req.UserAgent = "CALVETIX-Launcher/" + Programm.Version;
                // Weiterleitungen werden nicht befolgt.
                req.AllowAutoRedirect = false;
                if (token != null) req.Headers["X-Launcher-Token"] = token;
                // A POST without a body needs an explicit length of zero so it can be sent without
                // writing a request stream.
                if (methode == "POST") req.ContentLength = 0;

                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var leser = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return new Antwort((int)resp.StatusCode, leser.ReadToEnd());
            }
            catch (WebException wex)
            {
                var resp = wex.Response as HttpWebResponse;
                if (resp == null) return new Antwort(0, null);
                try
                {
                    using (var leser = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        return new Antwort((int)resp.StatusCode, leser.ReadToEnd());
                }
                catch (Exception) { return new Antwort((int)resp.StatusCode, null); }
            }
            catch (Exception)
            {
                return new Antwort(0, null);
            }
        }

        /// <summary>
        /// Matches the first "name": "string" pair anywhere in the text, including escaped quotes.
        /// Non-string values such as numbers or null yield null. Regex.Unescape resolves sequences
        /// like \" and \\.
        /// </summary>
        private static string Feld(string json, string name)
        {
            if (json == null) return null;
            var m = Regex.Match(json, "\"" + name + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return m.Success ? Regex.Unescape(m.Groups[1].Value) : null;
        }

        // -------------------------------------------------------------
        //  Anmelden und abholen
        // -------------------------------------------------------------
        /// <summary>
        /// Den Einmalcode gegen einen Token einlösen. Gelingt das nicht, bleibt man unverbunden.
        /// </summary>
        public static Task<bool> Abholen(string code) => Task.Run(() =>
        {
            var antwort = Anfrage("GET", "/api/launcher/verbindung?code=" + code, null);
            if (antwort.Status != 200) return false;
            string t = Feld(antwort.Text, "token");
            // Only a token of 40 to 128 letters, digits, underscores or hyphens is stored;
            // anything else leaves the state unchanged.
            if (t == null || !Regex.IsMatch(t, "^[A-Za-z0-9_-]{40,128}$")) return false;
            Einstellungen.Token = t;
            DiscordName = Feld(antwort.Text, "name");
            return true;
        });

        /// <summary>Die Grunddaten holen. Lehnt der Server den Token ab, wird die Verbindung getrennt.</summary>
        public static Task<bool> Laden() => Task.Run(() =>
        {
            string token = Einstellungen.Token;
            if (String.IsNullOrEmpty(token)) { Leeren(); return false; }

            var antwort = Anfrage("GET", "/api/launcher/ich", token);
            // 401 or 403 counts as a revoked token, so the token and all fields are cleared.
            if (antwort.Status == 401 || antwort.Status == 403)
            {
                Einstellungen.Token = null;
                Leeren();
                return false;
            }
            // Any other status, including 0 for no response, keeps the current state.
            if (antwort.Status != 200)
            {
                // Kein Netz: nicht trennen, die bisherigen Daten bleiben.
                return Verbunden;
            }
            // A field missing from the reply becomes null and overwrites the earlier value.
            DiscordName = Feld(antwort.Text, "discordName");
            SollName = Feld(antwort.Text, "sollName");
            Art = Feld(antwort.Text, "art");
            Hauptchar = Feld(antwort.Text, "hauptchar");
            return true;
        });

        /// <summary>Abmelden. Der Token wird auch auf dem Server verworfen.</summary>
        public static Task Trennen()
        {
            // The token is copied before local state is cleared. The launcher counts as
            // disconnected at once, even if the server call below fails; its result is ignored.
            string token = Einstellungen.Token;
            Einstellungen.Token = null;
            Leeren();
            return Task.Run(() =>
            {
                if (!String.IsNullOrEmpty(token)) Anfrage("POST", "/api/launcher/trennen", token);
            });
        }
        /// <summary>
        /// Leaves the token untouched; callers clear Einstellungen.Token themselves where needed.
        /// </summary>
        private static void Leeren()
        {
            DiscordName = null; SollName = null; Art = null; Hauptchar = null;
        }
    }
}
