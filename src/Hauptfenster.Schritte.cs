/*
 * Builds the setup column of the main window: a header with a recheck button, one card per entry
 * in `schritte`, and a footer with an autostart switch, a crash-report switch and a version line.
 * Karte creates each card's controls and stores them on its Schritt, so later calls can update the
 * card without rebuilding it. Anzeigen paints a Schritt's Ergebnis onto those controls and
 * rebuilds its buttons through KnoepfeSetzen, while Beschaeftigt overrides that view while work
 * runs. Sperren sets the shared `beschaeftigt` flag, and Neben reads it so that buttons built
 * later match the lock. BereitschaftZeigen sums up all steps in the hint line and the play
 * button's opacity.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Media = System.Windows.Media;

namespace CalveTix.Launcher
{
    /// <summary>die Einrichtung: die vier Schritte untereinander, ganz genau bis du in der Stadt bist.</summary>
    internal partial class Hauptfenster : Window
    {
        // ------------------------------------------------------------ Aufbau

        private FrameworkElement RechteSpalte()
        {
            // The header goes in first and the cards follow, and the whole stack is centred
            // vertically in the column.
            var stapel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

            // The title stack and the recheck button share the grid's single cell, so only their
            // alignments keep them apart: title left, button bottom right.
            var kopf = new Grid { Margin = new Thickness(2, 0, 0, 14) };
            var links = new StackPanel();
            var augenbraue = Stil.Augenbraue("DEINE EINRICHTUNG", "#FF8A5C");
            augenbraue.HorizontalAlignment = HorizontalAlignment.Left;
            links.Children.Add(augenbraue);
            var titel = Stil.Schrift("VIER SCHRITTE", 24, FontWeights.Black, -0.02, Stil.Pinsel(Stil.Text));
            titel.HorizontalAlignment = HorizontalAlignment.Left;
            titel.Margin = new Thickness(0, 12, 0, 0);
            links.Children.Add(titel);
            kopf.Children.Add(links);
            var pruefen = Stil.Klein("ERNEUT PRÜFEN", pfad: Stil.SymNeu);
            pruefen.Height = 36;
            pruefen.HorizontalAlignment = HorizontalAlignment.Right;
            pruefen.VerticalAlignment = VerticalAlignment.Bottom;
            // The recheck button calls Aktualisieren and does not touch any card directly.
            pruefen.Click += (s, e) => Aktualisieren();
            kopf.Children.Add(pruefen);
            stapel.Children.Add(kopf);

            // Cards appear in the order of `schritte`.
            foreach (Schritt s in schritte)
            {
                Border karte = Karte(s);
                // The `fivem` card gets no bottom gap, and every other card gets 9 units below it.
                karte.Margin = new Thickness(0, 0, 0, s == fivem ? 0 : 9);
                stapel.Children.Add(karte);
            }
            return stapel;
        }

        /// <summary>Eine Karte der Einrichtung: links die Nummer, daneben Name, Statuszeile und Detail, rechts die
        /// Kennmarke (BEREIT / PRÜFEN / FEHLT). Darunter der Balken, der nur erscheint, wo ein Fortschritt da ist,
        /// und die Knöpfe des Schritts.</summary>
        private Border Karte(Schritt s)
        {
            var karte = new Border { CornerRadius = new CornerRadius(14), BorderBrush = Stil.Pinsel("#1FFFFFFF"),
                BorderThickness = new Thickness(1), Padding = new Thickness(16, 12, 14, 12) };
            // The gradient runs left to right with a slight downward slope: the step colour on the
            // left, fading into a dark translucent fill by 0.42 of the width.
            var innen = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0.4) };
            Media.Color farbe1 = Stil.Farbe(s.Farbe1);
            // Only the RGB of Farbe1 is used, and alpha is forced to 48 of 255 (about 19%), so the
            // tint stays faint whatever alpha the step colour has.
            innen.GradientStops.Add(new GradientStop(Media.Color.FromArgb(48, farbe1.R, farbe1.G, farbe1.B), 0));
            innen.GradientStops.Add(new GradientStop(Stil.Farbe("#C7131218"), 0.42));
            innen.GradientStops.Add(new GradientStop(Stil.Farbe("#D1131218"), 1));
            karte.Background = innen;

            // There are three columns: a fixed 58 units for the number, the remaining width for
            // the text, and an auto-sized column for the chip. There are two auto rows: the text
            // row and the button row.
            var raster = new Grid();
            raster.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
            raster.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            raster.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            raster.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            raster.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var nummer = Stil.Schrift(s.Nr, 30, FontWeights.Black, -0.04, s.Farbe);
            nummer.HorizontalAlignment = HorizontalAlignment.Left;
            nummer.VerticalAlignment = VerticalAlignment.Top;
            nummer.Margin = new Thickness(0, 2, 0, 0);
            // The number spans both rows, so the button row starts under the text column rather
            // than under the number.
            Grid.SetRowSpan(nummer, 2);
            raster.Children.Add(nummer);

            var text = new StackPanel();
            var name = Stil.Schrift(s.Name.ToUpper(), 15, FontWeights.Black, 0.02, Stil.Pinsel(Stil.Text));
            name.HorizontalAlignment = HorizontalAlignment.Left;
            text.Children.Add(name);
            // Status and Detail start empty and are kept on the Schritt; Anzeigen at the end of
            // this method fills them, and later calls change only their text and colour.
            s.Status = Stil.Zeile("", 13, FontWeights.SemiBold, Stil.Text);
            s.Status.Margin = new Thickness(0, 6, 0, 0);
            s.Status.TextTrimming = TextTrimming.CharacterEllipsis;
            text.Children.Add(s.Status);
            s.Detail = Stil.Zeile("", 11.5, FontWeights.Normal, "#948FA0");
            s.Detail.Margin = new Thickness(0, 1, 0, 0);
            // Long detail text is cut with an ellipsis, and Anzeigen puts the full text in a
            // tooltip.
            s.Detail.TextTrimming = TextTrimming.CharacterEllipsis;
            text.Children.Add(s.Detail);
            Grid.SetColumn(text, 1);
            raster.Children.Add(text);

            // The chip is built empty; ChipSetzen supplies its background, border, dot colour and
            // word.
            s.Chip = new Border { CornerRadius = new CornerRadius(13), Height = 26,
                Padding = new Thickness(9, 0, 11, 0), BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(10, 0, 0, 0) };
            var kennmarke = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            s.Punkt = new Ellipse { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center };
            kennmarke.Children.Add(s.Punkt);
            s.ChipText = Stil.Zeile("", 10.5, FontWeights.Bold, Stil.Text);
            s.ChipText.Margin = new Thickness(7, 0, 0, 1);
            s.ChipText.VerticalAlignment = VerticalAlignment.Center;
            kennmarke.Children.Add(s.ChipText);
            s.Chip.Child = kennmarke;
            Grid.SetColumn(s.Chip, 2);
            raster.Children.Add(s.Chip);

            var knopf = new StackPanel { Margin = new Thickness(0, 9, 0, 0) };
            // The bar starts collapsed, and only Beschaeftigt with a progress of 0 or more makes
            // it visible.
            s.Balken = new ProgressBar { Style = Stil.Vorlage("Balken"), Foreground = s.Farbe,
                Margin = new Thickness(0, 0, 0, 12), Visibility = Visibility.Collapsed };
            knopf.Children.Add(s.Balken);
            s.Knoepfe = new StackPanel { Orientation = Orientation.Horizontal, Height = 30 };
            knopf.Children.Add(s.Knoepfe);
            // The button row sits in row 1 and spans the text and chip columns, so wide button
            // sets can reach under the chip.
            Grid.SetRow(knopf, 1);
            Grid.SetColumn(knopf, 1);
            Grid.SetColumnSpan(knopf, 2);
            raster.Children.Add(knopf);

            karte.Child = raster;
            s.Karte = karte;
            // Anzeigen must come last because it dereferences Chip, Punkt, ChipText, Status,
            // Detail, Balken and Knoepfe, which all have to be assigned above.
            Anzeigen(s);
            return karte;
        }

        /// <summary>Unter der Liste: eine dünne Linie, links die Schalter für Autostart und Absturzberichte,
        /// rechts TeamSpeak-Adresse und Version.</summary>
        private FrameworkElement Fusszeile()
        {
            // The line and both sides share one grid cell: the line is pinned to the top edge, and
            // the switches and version text are centred vertically over it.
            var zeile = new Grid { Margin = new Thickness(52, 0, 34, 0) };
            var linie = new Border { Height = 1, VerticalAlignment = VerticalAlignment.Top,
                Background = Stil.Pinsel("#14FFFFFF") };
            zeile.Children.Add(linie);
            var links = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Im Paket gibt die Installation den Autostart-Zustand vor.
            if (Paket.Aktiv)
            {
                // The state is kept in `paketAutostart`, which is read just below to set the
                // switch and to decide whether to hide it.
                paketAutostart = Paket.AutostartZustand();
            }
            // In package mode the switch is on only for states 2 or 4, so a state of 3 shows it
            // off; outside package mode the saved setting decides.
            bool an = Paket.Aktiv ? paketAutostart == 2 || paketAutostart == 4 : Einstellungen.MitWindows;
            windowsSchalter = Schalter("Mit Windows starten", an,
                "Startet den Launcher beim Hochfahren still im Infobereich, damit FiveM-Abstürze gemeldet werden.",
                an2 => { if (!schalterSetztSich) AutostartUmschalten(an2); });
            // A negative package state hides the autostart switch entirely.
            if (Paket.Aktiv && paketAutostart < 0) windowsSchalter.Visibility = Visibility.Collapsed;
            links.Children.Add(windowsSchalter);
            berichteSchalter = Schalter("Absturzberichte senden", Einstellungen.Absturzberichte,
                "Bei einem FiveM-Absturz gehen Crash-Code, Uhrzeit, FiveM-/Windows-Version, Grafikkarte, RAM, ein Log-Auszug und der Absturz-Dump an das CALVETIX Team. Kein Discord-Name, keine Passwörter.",
                an2 => Einstellungen.Absturzberichte = an2);
            berichteSchalter.Margin = new Thickness(20, 0, 0, 0);
            links.Children.Add(berichteSchalter);
            var hinweis = Stil.Zeile("Crash-Code, Systemdaten und Absturz-Dump gehen automatisch an das CALVETIX Team.", 11,
                FontWeights.Normal, Stil.TextDim);
            hinweis.Margin = new Thickness(14, 0, 0, 1);
            hinweis.VerticalAlignment = VerticalAlignment.Center;
            links.Children.Add(hinweis);
            zeile.Children.Add(links);
            // The version text comes from Programm.Version, so this line follows the running
            // build.
            var unten = Stil.Zeile("TeamSpeak ts.stadtserver.example  ·  Launcher " + Programm.Version,
                11.5, FontWeights.Normal, Stil.TextDim);
            unten.VerticalAlignment = VerticalAlignment.Center;
            unten.HorizontalAlignment = HorizontalAlignment.Right;
            zeile.Children.Add(unten);
            return zeile;
        }

        // ------------------------------------------------------------ Anzeige

        private static string AmpelFarbe(Ampel a)
        {
            // Any value other than the three listed, including Pruefe, falls to grey.
            switch (a)
            {
                case Ampel.Gruen: return Stil.Gruen;
                case Ampel.Orange: return Stil.Orange;
                case Ampel.Rot: return Stil.Rot;
                default: return Stil.Grau;
            }
        }

        private static string AmpelWort(Ampel a)
        {
            // Same mapping as AmpelFarbe: every unlisted state, including Pruefe, reads "PRÜFE …".
            switch (a)
            {
                case Ampel.Gruen: return "BEREIT";
                case Ampel.Orange: return "PRÜFEN";
                case Ampel.Rot: return "FEHLT";
                default: return "PRÜFE …";
            }
        }

        /// <summary>
        /// One colour drives the whole chip at three strengths: background alpha 36 of 255 (about
        /// 14%), border 89 (about 35%), and full strength for the dot and word.
        /// </summary>
        private void ChipSetzen(Schritt s, string farbe, string wort)
        {
            Media.Color f = Stil.Farbe(farbe);
            s.Chip.Background = new SolidColorBrush(Media.Color.FromArgb(36, f.R, f.G, f.B));
            s.Chip.BorderBrush = new SolidColorBrush(Media.Color.FromArgb(89, f.R, f.G, f.B));
            s.Punkt.Fill = new SolidColorBrush(f);
            // With zero shadow depth the drop shadow sits directly under the dot, so it acts as an
            // even glow instead of an offset shadow.
            s.Punkt.Effect = new DropShadowEffect { Color = f, BlurRadius = 8, ShadowDepth = 0, Opacity = 0.9 };
            s.ChipText.Text = wort;
            s.ChipText.Foreground = new SolidColorBrush(f);
        }

        private void Anzeigen(Schritt s)
        {
            Ergebnis e = s.Ergebnis;
            ChipSetzen(s, AmpelFarbe(e.Stand), AmpelWort(e.Stand));
            s.Status.Text = e.Text;
            // Green and checking states keep the normal text colour; orange, red and other states
            // colour the status line to match the chip, so a Rot result turns the status red.
            s.Status.Foreground = Stil.Pinsel(e.Stand == Ampel.Gruen || e.Stand == Ampel.Pruefe ? Stil.Text : AmpelFarbe(e.Stand));
            s.Detail.Text = e.Detail ?? "";
            // A null detail shows as empty text, and the tooltip is set only when there is detail
            // text.
            s.Detail.ToolTip = string.IsNullOrEmpty(e.Detail) ? null : e.Detail;
            // Anzeigen undoes Beschaeftigt: the bar is hidden and the buttons come back before
            // they are rebuilt.
            s.Balken.Visibility = Visibility.Collapsed;
            s.Knoepfe.Visibility = Visibility.Visible;
            KnoepfeSetzen(s);
        }

        /// <summary>Während etwas läuft: die Kennmarke wird orange und die Knöpfe verschwinden. Der Balken erscheint
        /// nur, wo ein Fortschritt da ist.</summary>
        private void Beschaeftigt(Schritt s, string wort, string status, string detail, double fortschritt = -1)
        {
            // While busy, the chip is always orange with the given word, whatever the last result
            // was.
            ChipSetzen(s, Stil.Orange, wort);
            s.Knoepfe.Visibility = Visibility.Collapsed;
            s.Status.Text = status;
            s.Status.Foreground = Stil.Pinsel(Stil.Text);
            // A null detail keeps the previous detail text, while an empty string clears it.
            if (detail != null) s.Detail.Text = detail;
            // The default of -1 means there is no progress to show; any value of 0 or more makes
            // the bar determinate and sets its value as given.
            if (fortschritt >= 0)
            {
                s.Balken.Visibility = Visibility.Visible;
                s.Balken.IsIndeterminate = false;
                s.Balken.Value = fortschritt;
            }
            else s.Balken.Visibility = Visibility.Collapsed;
        }

        private void KnoepfeSetzen(Schritt s)
        {
            // Old buttons are cleared first, so repeated calls replace the row instead of adding
            // to it.
            s.Knoepfe.Children.Clear();
            bool stimmt = s.Ergebnis.Stand == Ampel.Gruen;
            bool prueft = s.Ergebnis.Stand == Ampel.Pruefe;
            // While a step is still being checked, its button row stays empty.
            if (prueft) return;

            if (s == gta)
            {
                if (stimmt)
                {
                    string pfad = s.Ergebnis.Pfad;
                    // The path is copied into a local at build time, and the action passes the
                    // GTA5.exe inside the found folder.
                    Neben(s, Stil.Klein("ORDNER ÖFFNEN"), () => Werkzeug.OrdnerZeigen(System.IO.Path.Combine(pfad, "GTA5.exe")));
                }
                else
                {
                    // If the step is not ready, three store links are offered, and the first uses
                    // the step colour as its emphasis.
                    Neben(s, Stil.Klein("STEAM", s.Farbe), () => Werkzeug.Oeffnen("https://store.steampowered.com/app/271590/"));
                    Neben(s, Stil.Klein("EPIC GAMES"), () => Werkzeug.Oeffnen("https://store.epicgames.com/de/p/grand-theft-auto-v"));
                    Neben(s, Stil.Klein("ROCKSTAR LAUNCHER"), () => Werkzeug.Oeffnen("https://www.rockstargames.com/de/gta-v"));
                }
            }
            else if (s == ts3)
            {
                // A null path for `ts3` leads to the install branch; a found path that is not
                // green leads to the set-up branch.
                string exe = s.Ergebnis.Pfad;
                if (stimmt)
                {
                    Neben(s, Stil.Klein("TEAMSPEAK ÖFFNEN"), () => Werkzeug.UeberExplorer(exe));
                    Neben(s, Stil.Klein("NEU EINRICHTEN"), async () =>
                    {
                        // Setting up is refused while the program is running, and the dialog asks
                        // the user to close it and click again.
                        if (Pruefung.LaeuftTeamSpeak())
                        {
                            Dialog.Hinweis(this, "TeamSpeak 3", "TeamSpeak ist offen und gibt die Datei frei.\n\nSchließe TeamSpeak und klicke dann erneut „Neu einrichten“.");
                            return;
                        }
                        // Every action that changes something runs through Einzeln, which locks
                        // all buttons, and always rechecks in finally, even when it fails.
                        try { await Einzeln(Ts3Einrichten); }
                        finally { await StatusAktualisieren(); }
                    });
                }
                else if (exe == null)
                {
                    Neben(s, Stil.Klein("TEAMSPEAK 3 INSTALLIEREN", s.Farbe,
                        Stil.SymLaden), async () =>
                    {
                        try { await Einzeln(() => Ts3Installieren(true)); }
                        finally { await StatusAktualisieren(); }
                    });
                    Neben(s, Stil.Klein("DOWNLOAD-SEITE"), () => Werkzeug.Oeffnen("https://www.teamspeak.com/de/downloads/"));
                }
                else
                {
                    Neben(s, Stil.Klein("TEAMSPEAK EINRICHTEN", s.Farbe, Stil.SymNeu), async () =>
                    {
                        if (Pruefung.LaeuftTeamSpeak())
                        {
                            Dialog.Hinweis(this, "TeamSpeak 3", "TeamSpeak ist offen und gibt die Datei frei.\n\nSchließe TeamSpeak und klicke dann erneut „TeamSpeak einrichten“.");
                            return;
                        }
                        try { await Einzeln(Ts3Einrichten); }
                        finally { await StatusAktualisieren(); }
                    });
                    Neben(s, Stil.Klein("TEAMSPEAK ÖFFNEN"), () => Werkzeug.UeberExplorer(exe));
                }
            }
            else if (s == salty)
            {
                // Both branches run the same SaltyInstallieren; only the label, colour and icon
                // differ.
                if (stimmt)
                    Neben(s, Stil.Klein("NEU INSTALLIEREN"), async () =>
                    {
                        try { await Einzeln(SaltyInstallieren); }
                        finally { await StatusAktualisieren(); }
                    });
                else
                    Neben(s, Stil.Klein("SALTYCHAT 4.1.0 INSTALLIEREN", s.Farbe,
                        Stil.SymLaden), async () =>
                    {
                        try { await Einzeln(SaltyInstallieren); }
                        finally { await StatusAktualisieren(); }
                    });
            }
            else if (s == fivem)
            {
                // A wrong name takes priority over the ready state, so the name button appears
                // even when the rest would count as ready.
                if (s.Ergebnis.NameFalsch)
                {
                    // Unlike the other changing actions, this one runs through Einzeln without a
                    // following StatusAktualisieren.
                    Neben(s, Stil.Klein("NAMEN SETZEN", s.Farbe, Stil.SymNeu),
                        async () => await Einzeln(NamenSetzen));
                    Neben(s, Stil.Klein("FIVEM ÖFFNEN"), () => Werkzeug.UeberExplorer(Pruefung.FiveMExe));
                }
                else if (stimmt) Neben(s, Stil.Klein("FIVEM ÖFFNEN"), () => Werkzeug.UeberExplorer(Pruefung.FiveMExe));
                else
                {
                    Neben(s, Stil.Klein("FIVEM INSTALLIEREN", s.Farbe, Stil.SymLaden),
                        async () =>
                    {
                        try { await Einzeln(FiveMInstallieren); }
                        finally { await StatusAktualisieren(); }
                    });
                    Neben(s, Stil.Klein("FIVEM.NET"), () => Werkzeug.Oeffnen("https://fivem.net/"));
                }
            }
        }

        private void Neben(Schritt s, Button b, Action klick)
        {
            // The first button gets no left margin, and every later one gets an 8-unit gap.
            if (s.Knoepfe.Children.Count > 0) b.Margin = new Thickness(8, 0, 0, 0);
            b.Height = 30;
            b.Click += (x, y) => klick();
            // New buttons take the current lock state, because Sperren only reaches buttons that
            // already exist when it runs.
            b.IsEnabled = !beschaeftigt;
            s.Knoepfe.Children.Add(b);
        }

        // ------------------------------------------------------------ Bereitschaft

        private bool AllesBereit()
        {
            // Returns true only when every step is green, and also when `schritte` is empty.
            foreach (Schritt s in schritte) if (s.Ergebnis.Stand != Ampel.Gruen) return false;
            return true;
        }

        private List<string> Fehlend()
        {
            var liste = new List<string>();
            // Steps that are green or still being checked are left out, so only real gaps are
            // listed.
            foreach (Schritt s in schritte)
                if (s.Ergebnis.Stand != Ampel.Gruen && s.Ergebnis.Stand != Ampel.Pruefe)
                    liste.Add(s == ts3 && s.Ergebnis.Pfad != null ? "TeamSpeak-Einrichtung" : s.Name);
            return liste;
        }

        /// <summary>unter der Liste: entweder wird noch geprüft, alles ist bereit, oder es sagt ehrlich, was fehlt.</summary>
        private void BereitschaftZeigen()
        {
            bool prueft = false;
            // Any single step still being checked decides the view, ahead of the ready and missing
            // checks; that branch leaves the play button's opacity as it was.
            foreach (Schritt s in schritte) if (s.Ergebnis.Stand == Ampel.Pruefe) prueft = true;
            if (prueft)
            {
                hinweisPunkt.Fill = Stil.Pinsel(Stil.Grau);
                hinweisText.Text = "Wird geprüft …";
                hinweisText.Foreground = Stil.Pinsel(Stil.TextGrau);
            }
            else if (AllesBereit())
            {
                hinweisPunkt.Fill = Stil.Pinsel(Stil.Gruen);
                hinweisText.Text = "Alles bereit. Ein Klick und du bist in der Stadt.";
                hinweisText.Foreground = Stil.Pinsel(Stil.Gruen);
                spielenKnopf.Opacity = 1.0;
            }
            else
            {
                hinweisPunkt.Fill = Stil.Pinsel(Stil.Orange);
                string fehlt = "Noch offen: " + string.Join(", ", Fehlend()) + ".";
                // Up to 52 characters, the hint is appended. For example, "Noch offen: FiveM." has
                // 18 characters and gets the hint, while a longer list is shown alone so the line
                // does not overflow.
                hinweisText.Text = fehlt.Length <= 52 ? fehlt + " „Alles automatisch“ hilft." : fehlt;
                hinweisText.Foreground = Stil.Pinsel(Stil.Orange);
                // The play button is only dimmed to 0.6 here and stays clickable.
                spielenKnopf.Opacity = 0.6;
            }
        }

        // ------------------------------------------------------------ Schritte

        private void Sperren(bool an)
        {
            // The flag is set first so that Neben, called during any rebuild, gives new buttons
            // the same state as the ones switched below.
            beschaeftigt = an;
            allesKnopf.IsEnabled = !an;
            cacheKnopf.IsEnabled = !an;
            gruendlichKnopf.IsEnabled = !an;
            foreach (Schritt s in schritte)
                foreach (UIElement kind in s.Knoepfe.Children)
                    kind.IsEnabled = !an;
        }
    }
}
