using System;
using System.Drawing;
using System.Windows.Forms;

namespace CalveTix.Launcher
{
    /// <summary>
    /// Symbol neben der Uhr. Über die Windows-Form-Schicht, die gehört zum Framework
    /// und ist damit auf jedem Rechner vorhanden.
    /// </summary>
    internal sealed class Tray : IDisposable
    {
        private readonly NotifyIcon symbol;
        private readonly Hauptfenster fenster;

        /// <summary>
        /// Was geschehen soll, wenn auf die Mitteilung geklickt wird.
        /// </summary>
        private Action nachBlase;

        public Tray(Hauptfenster fenster)
        {
            this.fenster = fenster;

            symbol = new NotifyIcon();
            try
            {
                // An icon that cannot be extracted leaves the tray entry without an image, but it
                // is still shown.
                symbol.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Programm.EigenePfad);
            }
            catch (Exception) { /* bleibt ohne Bild */ }
            symbol.Text = "CALVETIX";

            var menu = new ContextMenuStrip();
            menu.Items.Add("Öffnen", null, (s, e) => fenster.Zeigen());
            menu.Items.Add("Jetzt spielen", null, (s, e) => fenster.SpielenVonAussen());
            menu.Items.Add("Cache leeren", null, (s, e) => fenster.CacheVonAussen());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Beenden", null, (s, e) => Programm.Beenden());
            // The first entry, "Öffnen", is made bold as the default action, matching the
            // double-click.
            menu.Items[0].Font = new System.Drawing.Font(menu.Items[0].Font, System.Drawing.FontStyle.Bold);

            symbol.ContextMenuStrip = menu;
            symbol.DoubleClick += (s, e) => fenster.Zeigen();
            symbol.BalloonTipClicked += (s, e) =>
            {
                // The action is taken and cleared before it runs, so a single balloon click never
                // runs it twice.
                Action aktion = nachBlase;
                nachBlase = null;
                if (aktion != null) aktion();
                else fenster.Zeigen();
            };
            symbol.Visible = true;
        }

        /// <param name="beiKlick">
        /// Was nach einem Klick auf die Mitteilung geschehen soll. Ohne Angabe öffnet
        /// sich das Fenster.
        /// </param>
        public void Blase(string titel, string text, Action beiKlick)
        {
            // Each new balloon replaces the pending action; passing null makes a click open the
            // window.
            nachBlase = beiKlick;
            try { symbol.ShowBalloonTip(8000, titel, text, ToolTipIcon.Info); }
            catch (Exception) { }
        }

        public void Dispose()
        {
            // Hiding the icon before disposing keeps a stale icon from staying in the notification
            // area.
            symbol.Visible = false;
            symbol.Dispose();
        }
    }
}
