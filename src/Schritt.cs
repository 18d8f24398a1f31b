using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace CalveTix.Launcher
{
    // Eine Zeile im Fortschritt (Chip · Name · Status · Detail).
    internal class Schritt
    {
        /// <summary>
        /// Nr is the text shown in the chip.
        /// </summary>
        public string Nr, Name;
        /// <summary>
        /// Pruefen produces the Ergebnis for this row, and the latest one is kept in Ergebnis.
        /// </summary>
        public Func<Ergebnis> Pruefen;
        public System.Windows.Media.Brush Farbe;
        public string Farbe1, Farbe2;       // Hex der Verlauf-Chip-Farben
        public Ergebnis Ergebnis;           // letztes Ergebnis
        /// <summary>
        /// The UI fields belong to the row's card and are set when the card is built.
        /// </summary>
        public Border Karte;                // die Karte als Ganzes
        public Border Chip;                 // Nummern-Chip
        public Ellipse Punkt;               // Aktiv-Punkt
        public TextBlock ChipText;          // Nummer im Chip
        public TextBlock Status;            // Status-Text der Zeile
        public TextBlock Detail;            // Detail-Text
        public ProgressBar Balken;
        public StackPanel Knoepfe;          // Knöpfe der Zeile
    }
}
