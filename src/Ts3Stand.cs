/*
 * Holds the results of checks on a TeamSpeak setup, which are filled in elsewhere. Fertig is true
 * only when every flag is satisfied and Fehler is null. Offen names the unmet settings in German.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Microsoft.Win32;

namespace CalveTix.Launcher
{
    // ================================================= Teamspeak
    class Ts3Stand
    {
        public string Db;
        public bool DbDa;
        public bool TonAus, Lesezeichen, AutoVerbinden;
        public bool SaltyBekannt, SaltyAktiv;
        public string Nickname, SollNickname;
        public string Fehler;
        /// <summary>
        /// True when no target nickname is set, or while the bookmark is still missing, or on an
        /// exact, case-sensitive match.
        /// </summary>
        public bool NicknameOk
        {
            get { return String.IsNullOrEmpty(SollNickname) || !Lesezeichen || Nickname == SollNickname; }
        }
        public bool Fertig
        {
            get
            {
                // SaltyChat must be active only when SaltyBekannt is set.
                return DbDa && Fehler == null && TonAus && Lesezeichen && AutoVerbinden
                    && (!SaltyBekannt || SaltyAktiv) && NicknameOk;
            }
        }

        // Was noch fehlt, in Worten
        public string Offen()
        {
            // DbDa and Fehler are not listed, so the text can be empty while Fertig is still
            // false.
            List<string> s = new List<string>();
            if (!TonAus) s.Add("Töne aus");
            if (!Lesezeichen) s.Add("Lesezeichen CALVETIX");   // ohne sie steht Beim Start verbinden im Leeren
            else if (!AutoVerbinden) s.Add("Beim Start verbinden");
            if (SaltyBekannt && !SaltyAktiv) s.Add("SaltyChat aktivieren");
            if (!NicknameOk) s.Add("Nickname „" + SollNickname + "“");
            return String.Join(", ", s);
        }
    }
}
