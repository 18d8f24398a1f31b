/*
 * Tests each check in Pruefung, which returns an Ergebnis carrying an Ampel state, a text, a
 * detail and a path. Each test builds the installation step by step in test folders and, for GTA
 * V, in the registry. It asserts how the state moves from red or orange to green.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace CalveTix.Launcher.Tests
{
    /// <summary>Die vier Schritte: GTA V, TeamSpeak 3, SaltyChat, FiveM.</summary>
    public class PruefungTests : Umgebung
    {
        /// <summary>
        /// The HKLM path of the 32-bit registry view, where the check looks for InstallFolder.
        /// </summary>
        const string Rockstar = @"SOFTWARE\WOW6432Node\Rockstar Games\Grand Theft Auto V";

        [Fact]
        public void Gta_ueber_den_Rockstar_Schluessel_erst_ohne_dann_mit_GTA5exe()
        {
            Assert.Equal(Ampel.Rot, Pruefung.Gta().Stand);
            string ordner = Ordner("GTAV");
            // The topmost key on the way that this test creates goes again afterwards, with all below it.
            string neu = Rockstar;
            // Walks upward from the parent key. neu ends up as the highest ancestor that is still
            // missing. For example, if only Rockstar Games is absent, neu becomes ...\Rockstar
            // Games and the loop stops at WOW6432Node. The walk also ends at a top-level key that
            // has no backslash.
            for (string oben = Rockstar.Substring(0, Rockstar.LastIndexOf('\\')); ; oben = oben.Substring(0, oben.LastIndexOf('\\')))
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(oben)) if (k != null) break;
                neu = oben;
                if (!oben.Contains("\\")) break;
            }
            try
            {
                // A registered folder that still lacks GTA5.exe gives orange, with that folder as
                // the path.
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Rockstar)) k.SetValue("InstallFolder", ordner);
                Ergebnis ohne = Pruefung.Gta();
                Assert.Equal(Ampel.Orange, ohne.Stand);
                Assert.Equal(ordner, ohne.Pfad);

                File.WriteAllText(Path.Combine(ordner, "GTA5.exe"), "");
                Ergebnis mit = Pruefung.Gta();
                Assert.Equal(Ampel.Gruen, mit.Stand);
                Assert.Equal("Gefunden über Rockstar Launcher · Legacy-Version", mit.Text);
            }
            finally { Registry.LocalMachine.DeleteSubKeyTree(neu, false); }
        }

        [Fact]
        public void TeamSpeak_nie_gestartet_nicht_eingerichtet_eingerichtet()
        {
            string exe = Ts3Installieren();
            Ergebnis nie = Pruefung.TeamSpeak();
            Assert.Equal(Ampel.Orange, nie.Stand);
            Assert.StartsWith("Installiert, noch nie gestartet", nie.Text);

            // A database as it looks after the first start has sound on, no bookmark and SaltyChat
            // disabled. That is exactly the three open points the detail lists.
            string db = Ts3Db.Anlegen(Ts3Einrichtung.DbPfad());
            Ergebnis offen = Pruefung.TeamSpeak();
            Assert.Equal("Offen: Töne aus, Lesezeichen CALVETIX, SaltyChat aktivieren", offen.Detail);

            // Einrichten clears all three points, so the state turns green and the path is the
            // installed EXE.
            Ts3Einrichtung.Einrichten(db, Ts3Einrichtung.Adresse);
            Ergebnis fertig = Pruefung.TeamSpeak();
            Assert.Equal(Ampel.Gruen, fertig.Stand);
            Assert.Equal(exe, fertig.Pfad);
        }

        [Fact]
        public void SaltyChat_fehlt_dann_andere_Version()
        {
            Ts3Installieren();
            Ergebnis fehlt = Pruefung.SaltyChat();
            Assert.Equal(Ampel.Rot, fehlt.Stand);
            Assert.Equal("Plugin fehlt", fehlt.Text);

            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // A DLL under Roaming\TS3Client\plugins is found but not accepted as the expected
            // version, so the state is orange with that DLL as the path.
            string dll = Datei(Path.Combine(roaming, "TS3Client", "plugins", "SaltyChat_win64.dll"), "nicht 4.1.0", DateTime.Now);
            Ergebnis andere = Pruefung.SaltyChat();
            Assert.Equal(Ampel.Orange, andere.Stand);
            Assert.Equal(dll, andere.Pfad);
        }

        [Fact]
        public void FiveM_Name_passt_oder_ist_falsch()
        {
            Datei(Pruefung.FiveMExe, "", DateTime.Now);
            // An empty log is needed so that Setzen has a LevelDB file to write into.
            Datei(Path.Combine(FiveMName.LevelDbOrdner, "000003.log"), "", DateTime.Now);
            FiveMName.Setzen(FiveMName.LevelDbOrdner, "AV | Nachtfalke");
            try
            {
                // Konto.SollName is static, so the finally block resets it to null to keep it out
                // of later tests.
                Konto.SollName = "AV | Nachtfalke";
                Ergebnis passt = Pruefung.FiveM();
                Assert.Equal(Ampel.Gruen, passt.Stand);
                Assert.False(passt.NameFalsch);

                Konto.SollName = "AV | Tagfalke";
                Ergebnis falsch = Pruefung.FiveM();
                Assert.Equal(Ampel.Orange, falsch.Stand);
                Assert.True(falsch.NameFalsch);
            }
            finally { Konto.SollName = null; }
        }
    }
}
