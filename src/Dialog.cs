using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace CalveTix.Launcher
{
    /// <summary>
    /// Fragen und Hinweise im Stil des Launchers: eine Karte wie die Mitteilung unten rechts, in
    /// einem randlosen Fenster über dem Launcher (ist er nicht zu sehen, mitten auf dem Bildschirm).
    /// </summary>
    internal static class Dialog
    {
        /// <summary>Zwei Knöpfe; true nur für <paramref name="ja"/>.</summary>
        public static bool Frage(Window besitzer, string titel, string text, string ja, string nein)
        {
            return Auswahl(besitzer, titel, text, new[] { ja, nein }) == 0;
        }

        public static void Hinweis(Window besitzer, string titel, string text)
        {
            Auswahl(besitzer, titel, text, new[] { "OK" });
        }

        /// <summary>Der Index des geklickten Knopfs; -1, wenn ohne Wahl geschlossen wurde.</summary>
        public static int Auswahl(Window besitzer, string titel, string text, string[] knoepfe)
        {
            int wahl = -1;
            var fenster = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                ShowInTaskbar = false,
                Title = titel,
                FontFamily = new FontFamily("Segoe UI")
            };
            // A hidden window (tray mode) or none at all (uninstall) cannot own the dialog.
            if (besitzer != null && besitzer.IsVisible)
            {
                fenster.Owner = besitzer;
                fenster.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                fenster.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                fenster.Topmost = true;
            }
            var karte = Inhalt(titel, text, knoepfe, i => { wahl = i; fenster.Close(); });
            karte.Width = 460;
            // The margin leaves room for the shadow inside the transparent window.
            karte.Margin = new Thickness(24);
            karte.MouseLeftButtonDown += (s, e) => { try { fenster.DragMove(); } catch (Exception) { } };
            fenster.Content = karte;
            fenster.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Escape) fenster.Close(); };
            fenster.ShowDialog();
            return wahl;
        }

        /// <summary>
        /// Die Karte selbst: Strich, Titel, Text und eine Reihe Knöpfe, der erste im Verlauf.
        /// <paramref name="gewaehlt"/> bekommt den Index des Knopfs (null: nur zum Ansehen).
        /// </summary>
        public static FrameworkElement Inhalt(string titel, string text, string[] knoepfe, Action<int> gewaehlt)
        {
            var karte = new Border
            {
                CornerRadius = new CornerRadius(14),
                Background = Stil.Pinsel("#F516151C"),
                BorderBrush = Stil.Pinsel("#66E45CAE"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(22, 20, 20, 18),
                Effect = new DropShadowEffect { BlurRadius = 30, ShadowDepth = 8, Opacity = 0.55, Color = Colors.Black }
            };

            var s = new StackPanel();
            s.Children.Add(new Border { Height = 3, Width = 40, CornerRadius = new CornerRadius(2), Background = Stil.Haupt, HorizontalAlignment = HorizontalAlignment.Left });
            var kopf = Stil.Schrift(titel.ToUpper(), 13, FontWeights.Black, 0.08, Brushes.White);
            kopf.HorizontalAlignment = HorizontalAlignment.Left;
            kopf.Margin = new Thickness(0, 12, 0, 0);
            s.Children.Add(kopf);
            var zeilen = Stil.Zeile(text, 13, FontWeights.Normal, "#D6D2DC");
            zeilen.TextWrapping = TextWrapping.Wrap;
            zeilen.LineHeight = 20;
            zeilen.Margin = new Thickness(0, 10, 0, 0);
            s.Children.Add(zeilen);

            var reihe = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 18, 0, 0) };
            for (int i = 0; i < knoepfe.Length; i++)
            {
                int nr = i;
                Button b = Stil.Klein(knoepfe[i], i == 0 ? Stil.Haupt : null);
                if (i > 0) b.Margin = new Thickness(8, 0, 0, 0);
                if (gewaehlt != null) b.Click += (x, y) => gewaehlt(nr);
                reihe.Children.Add(b);
            }
            s.Children.Add(reihe);

            karte.Child = s;
            return karte;
        }
    }
}
