/*
 * Builds the launcher window's whole visual tree in code rather than markup. Aufbauen stacks
 * layers in one grid cell: background image, darkening gradients, a glow, an outlined brand word,
 * the content grid, the toast and a border line. Later children paint over earlier ones. The title
 * bar, left column, footer and cache strip come from helper methods. Several of these helpers
 * store controls such as buttons, status dots and text lines in fields, so other members can
 * update them later. ZweiZeilen hands its subtitle back through the letzteUnterzeile field, so
 * that field must be read right after the matching call.
 */
using System;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using WindowsClipboard = System.Windows.Clipboard;

namespace CalveTix.Launcher
{
    // Der Startbildschirm.
    internal partial class Hauptfenster : Window
    {
        /// <summary>
        /// Returns the rounded outer border and fills the buehne field. Every child of buehne sits
        /// in its single cell, so the elements overlap, and the order of the Add calls sets the
        /// drawing order from back to front.
        /// </summary>
        FrameworkElement Aufbauen()
        {
            Border aussen = new Border { CornerRadius = new CornerRadius(12), Background = Stil.Pinsel("#0A090E") };
            buehne = new Grid();
            // The clip is rebuilt on every resize because RectangleGeometry has a fixed size. It
            // rounds the stage's corners to the same 12 radius as the outer border, so the image
            // and glow do not stick out past the corners.
            buehne.SizeChanged += delegate(object s, SizeChangedEventArgs e)
            {
                buehne.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, e.NewSize.Width, e.NewSize.Height), 12, 12);
            };
            aussen.Child = buehne;

            // UniformToFill scales the image to cover the whole stage and crops the overflow. The
            // right alignment keeps the image's right edge visible when it is cropped.
            Image hero = new Image { Source = Stil.Bild("hero.jpg"), Stretch = System.Windows.Media.Stretch.UniformToFill };
            hero.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            hero.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(hero, System.Windows.Media.BitmapScalingMode.HighQuality);
            buehne.Children.Add(hero);

            // Die Seite, auf der geschrieben steht, wird dunkler, das Bild
            // bleibt rechts, deutlich zu sehen.
            buehne.Children.Add(Flaeche(Waagrecht(new[] { "#FA0A090E", "#E60A090E", "#8C0A090E", "#330A090E", "#260A090E" }, new[] { 0.00, 0.30, 0.50, 0.72, 1.00 })));
            // Runs top to bottom: dark at the top edge, clear through the middle (stops 0.16 to
            // 0.55), and darkest at the bottom, behind the footer.
            buehne.Children.Add(Flaeche(Senkrecht(new[] { "#B30A090E", "#000A090E", "#000A090E", "#F20A090E" }, new[] { 0.00, 0.16, 0.55, 1.00 })));

            // The negative top margin of 170 pushes part of the 620-unit circle above the stage.
            // The clip set on SizeChanged cuts that part off.
            Ellipse schein = new Ellipse { Width = 620, Height = 620, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Top, Margin = new Thickness(0, -170, 60, 0) };
            // The two stops share one colour and differ only in alpha, so the glow fades from its
            // centre to fully transparent at the rim.
            RadialGradientBrush scheinBrush = new RadialGradientBrush();
            scheinBrush.GradientStops.Add(new GradientStop(Stil.Farbe("#4DFF8A5C"), 0));
            scheinBrush.GradientStops.Add(new GradientStop(Stil.Farbe("#00FF8A5C"), 1));
            schein.Fill = scheinBrush;
            schein.IsHitTestVisible = false;
            buehne.Children.Add(schein);

            // Die riesige Schrift im Hintergrund ist nur als feine Umrisslinie
            // gezeichnet und ragt unten über den Rand hinaus.
            double breit, hoch;
            // TextGeometrie returns the outline of the word and reports its measured width and
            // height through the out parameters. Only the height is used afterwards.
            System.Windows.Media.Geometry wort = Stil.TextGeometrie("CALVETIX", 210, FontWeights.Black, -0.03, out breit, out hoch);
            System.Windows.Shapes.Path wortPfad = new System.Windows.Shapes.Path { Data = wort, Stroke = Stil.Pinsel("#16FFFFFF"), StrokeThickness = 1.2 };
            wortPfad.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            wortPfad.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
            // A negative bottom margin moves the word down by 42 % of its own height. For example,
            // if hoch were 200, the margin would be -84, so 84 units hang below the stage and are
            // clipped away.
            wortPfad.Margin = new Thickness(34, 0, 0, -hoch * 0.42);
            wortPfad.IsHitTestVisible = false;
            buehne.Children.Add(wortPfad);

            Grid innen = new Grid();
            // Three rows: 46 units for the title bar, the remaining height for the body, and 38
            // units for the footer.
            innen.RowDefinitions.Add(new RowDefinition { Height = new GridLength(46) });
            innen.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            innen.RowDefinitions.Add(new RowDefinition { Height = new GridLength(38) });
            buehne.Children.Add(innen);
            // No row is set here, so the title bar takes row 0 by default.
            innen.Children.Add(Titelleiste());

            // Three columns: the left column takes the rest of the width, then a fixed 36-unit
            // gap, then a fixed 500-unit right column. LinkeSpalte goes in column 0 by default.
            Grid koerper = new Grid { Margin = new Thickness(52, 4, 34, 8) };
            koerper.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            koerper.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
            koerper.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(500) });
            Grid.SetRow(koerper, 1);
            innen.Children.Add(koerper);
            koerper.Children.Add(LinkeSpalte());
            FrameworkElement rechts = RechteSpalte();
            Grid.SetColumn(rechts, 2);
            koerper.Children.Add(rechts);

            FrameworkElement fuss = Fusszeile();
            Grid.SetRow(fuss, 2);
            innen.Children.Add(fuss);

            // Added after the content grid, so the toast draws above all the controls.
            buehne.Children.Add(Toast());

            // Added last so its one-unit line lies over every layer. Hit testing is off, so the
            // border does not catch clicks meant for the controls beneath it.
            Border rand = new Border { CornerRadius = new CornerRadius(12), BorderBrush = Stil.Pinsel("#24FFFFFF"), BorderThickness = new Thickness(1), IsHitTestVisible = false };
            buehne.Children.Add(rand);
            return aussen;
        }

        static Rectangle Flaeche(Brush b)
        {
            return new Rectangle { Fill = b, IsHitTestVisible = false };
        }

        /// <summary>
        /// Builds a left-to-right gradient in relative coordinates. farben and stellen are paired
        /// by index, so stellen needs at least as many entries as farben, or the loop throws
        /// IndexOutOfRangeException. Extra entries in stellen are ignored.
        /// </summary>
        static LinearGradientBrush Waagrecht(string[] farben, double[] stellen)
        {
            LinearGradientBrush b = new LinearGradientBrush();
            b.StartPoint = new Point(0, 0.5);
            b.EndPoint = new Point(1, 0.5);
            for (int i = 0; i < farben.Length; i++)
            {
                b.GradientStops.Add(new GradientStop(Stil.Farbe(farben[i]), stellen[i]));
            }
            return b;
        }

        /// <summary>
        /// Same pairing rule as Waagrecht, but the gradient runs from top to bottom.
        /// </summary>
        static LinearGradientBrush Senkrecht(string[] farben, double[] stellen)
        {
            LinearGradientBrush b = new LinearGradientBrush();
            b.StartPoint = new Point(0.5, 0);
            b.EndPoint = new Point(0.5, 1);
            for (int i = 0; i < farben.Length; i++)
            {
                b.GradientStops.Add(new GradientStop(Stil.Farbe(farben[i]), stellen[i]));
            }
            return b;
        }

        FrameworkElement Titelleiste()
        {
            // The background brush is not null, even though it is almost fully transparent.
            // Because of this, the empty parts of the bar still receive mouse hits and can start a
            // window drag. With a null background, clicks there would fall through.
            Grid leiste = new Grid { Background = Stil.Pinsel("#01000000") };
            // Die Leiste zieht am Fenster.
            leiste.MouseLeftButtonDown += delegate(object s, System.Windows.Input.MouseButtonEventArgs e)
            {
                // Zweifach impliziert einfach, WPF meldet den Doppelklick
                // also zuerst als einfachen.
                if (e.ClickCount == 1)
                {
                    // Any exception from DragMove is discarded, so a drag that cannot start just
                    // leaves the window where it is.
                    try { DragMove(); } catch (Exception) { }
                }
            };

            // Ganz links sitzt das Zeichen, daneben der Name.
            StackPanel marke = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(20, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            Image zeichen = new Image { Source = Stil.Bild("av.png"), Height = 24 };
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(zeichen, System.Windows.Media.BitmapScalingMode.HighQuality);
            marke.Children.Add(zeichen);
            FrameworkElement schriftMarke = Stil.Schrift("CALVETIX", 12, FontWeights.Black, 0.16, Brushes.White);
            schriftMarke.Margin = new Thickness(12, 0, 0, 0);
            schriftMarke.VerticalAlignment = VerticalAlignment.Center;
            marke.Children.Add(schriftMarke);
            FrameworkElement schriftLauncher = Stil.Schrift("LAUNCHER", 12, FontWeights.Bold, 0.16, Stil.Pinsel(Stil.TextDim));
            schriftLauncher.Margin = new Thickness(9, 0, 0, 0);
            schriftLauncher.VerticalAlignment = VerticalAlignment.Center;
            marke.Children.Add(schriftLauncher);
            leiste.Children.Add(marke);
            // UpdateLeiste is added to the same cell as the brand and the right-hand controls, so
            // it overlaps them and places itself by its own alignment.
            leiste.Children.Add(UpdateLeiste());

            // Rechts das Spielerkonto, daneben die Fenstertasten.
            StackPanel rechts = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            // The field is assigned and placed in the tree before KontoAnzeigen runs, so that call
            // can already find it.
            kontoBereich = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            rechts.Children.Add(kontoBereich);
            KontoAnzeigen();
            // Both window buttons share the Fensterknopf style and differ only in background,
            // symbol and action.
            Button min = new Button { Style = Stil.Vorlage("Fensterknopf"), Background = Stil.Pinsel("#14FFFFFF") };
            min.Content = Stil.Symbol(Stil.SymMinus, Stil.Pinsel("#D8D4E0"), 1.4, false);
            min.ToolTip = "Minimieren";
            min.Click += delegate { WindowState = WindowState.Minimized; };
            rechts.Children.Add(min);
            Button zu = new Button { Style = Stil.Vorlage("Fensterknopf"), Background = Stil.Pinsel("#CCE5484D") };
            zu.Content = Stil.Symbol(Stil.SymKreuz, Stil.Pinsel("#D8D4E0"), 1.4, false);
            zu.ToolTip = "Schließen";
            zu.Click += delegate { Close(); };
            rechts.Children.Add(zu);
            leiste.Children.Add(rechts);
            return leiste;
        }

        FrameworkElement LinkeSpalte()
        {
            // The bottom-docked help block must be added before the main block. With
            // LastChildFill, the last child added fills the space left above it.
            DockPanel spalte = new DockPanel { LastChildFill = true };

            // Hilfe und Links sitzen unten in der Spalte.
            StackPanel hilfe = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            FrameworkElement hAug = Stil.Augenbraue("HILFE & LINKS", Stil.TextDim);
            hAug.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            hilfe.Children.Add(hAug);
            // The -8 bottom margin cancels the 8-unit bottom margin that Chip gives every chip, so
            // the last chip row adds no extra gap.
            WrapPanel chips = new WrapPanel { Margin = new Thickness(0, 10, 0, -8) };
            chips.Children.Add(Chip("DISCORD", "https://discord.gg/calvetix"));
            chips.Children.Add(Chip("SPIELERKONTO", "https://ucp.calvetix.example"));
            chips.Children.Add(Chip("REGELWERK", "https://calvetix.example/regelwerk/"));
            chips.Children.Add(Chip("INSTALLATION", "https://calvetix.example/installation/"));
            hilfe.Children.Add(chips);
            DockPanel.SetDock(hilfe, Dock.Bottom);
            spalte.Children.Add(hilfe);

            StackPanel block = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            Border pille = new Border { HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Height = 34, CornerRadius = new CornerRadius(17), Background = Stil.Pinsel("#1AFFFFFF"), BorderBrush = Stil.Pinsel("#29FFFFFF"), BorderThickness = new Thickness(1), Padding = new Thickness(14, 0, 16, 0) };
            StackPanel zeile = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            Grid punktGrid = new Grid { Width = 18, Height = 18 };
            // The statusPunkt and statusText fields hold the server status display. They start
            // grey, with a loading text, until other code sets them.
            statusPunkt = new Ellipse { Width = 9, Height = 9, Fill = Stil.Pinsel(Stil.Grau) };
            // The ring is added first so the small dot draws on top of it.
            punktGrid.Children.Add(Ring(statusPunkt));
            punktGrid.Children.Add(statusPunkt);
            zeile.Children.Add(punktGrid);
            statusText = Stil.Zeile("Serverstatus wird geladen …", 13, FontWeights.SemiBold, Stil.Text);
            statusText.Margin = new Thickness(8, 0, 0, 1);
            statusText.VerticalAlignment = VerticalAlignment.Center;
            zeile.Children.Add(statusText);
            pille.Child = zeile;
            block.Children.Add(pille);

            FrameworkElement aug = Stil.Augenbraue("ROLEPLAY IN SERIENQUALITÄT", "#FF8A5C");
            aug.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            aug.Margin = new Thickness(0, 22, 0, 0);
            block.Children.Add(aug);

            FrameworkElement t1 = Stil.Schrift("EIN KLICK", 58, FontWeights.Black, -0.035, Stil.Pinsel(Stil.Text));
            t1.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            // The -3 left margin moves the large headline so its first letter lines up with the
            // smaller text above it.
            t1.Margin = new Thickness(-3, 18, 0, 0);
            block.Children.Add(t1);
            FrameworkElement t2 = Stil.Schrift("IN DIE STADT.", 58, FontWeights.Black, -0.035, Stil.Haupt);
            t2.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            t2.Margin = new Thickness(-3, 14, 0, 0);
            block.Children.Add(t2);

            TextBlock beschreibung = Stil.Zeile("Prüft GTA V, TeamSpeak 3, SaltyChat und FiveM, richtet Fehlendes für dich ein und bringt dich mit einem Klick in die Stadt.", 15, FontWeights.Normal, "#D6D2DC");
            beschreibung.TextWrapping = TextWrapping.Wrap;
            beschreibung.LineHeight = 23;
            beschreibung.MaxWidth = 470;
            beschreibung.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            beschreibung.Margin = new Thickness(0, 20, 0, 0);
            block.Children.Add(beschreibung);

            StackPanel knoepfe = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 22, 0, 0) };
            // Stored in a field so other code can reach the button after the build.
            // HorizontalContentAlignment Stretch lets the three-column ZweiZeilen content span the
            // full width, which pushes the arrow to the right edge.
            spielenKnopf = new Button { Style = Stil.Vorlage("KnopfVoll"), Height = 72, Width = 250, Padding = new Thickness(22, 0, 20, 0), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch };
            spielenKnopf.Content = ZweiZeilen(Stil.SymSpielen, true, "JETZT SPIELEN", 17, "TeamSpeak, dann die Stadt", true, null);
            // The handler awaits Spielen, so the click returns to the UI loop while that method
            // runs.
            spielenKnopf.Click += async delegate { await Spielen(); };
            knoepfe.Children.Add(spielenKnopf);
            allesKnopf = new Button { Style = Stil.Vorlage("KnopfGlas"), Height = 72, Width = 226, Margin = new Thickness(12, 0, 0, 0), Padding = new Thickness(18, 0, 16, 0), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch };
            allesKnopf.Content = ZweiZeilen(Stil.SymLaden, false, "ALLES AUTOMATISCH", 12.5, "Fehlendes einrichten", false, null);
            // ZweiZeilen overwrites letzteUnterzeile on every call. This line must come directly
            // after the allesKnopf content is built, or it would capture the subtitle of the play
            // button or of a later call.
            allesUnter = letzteUnterzeile;
            allesKnopf.Click += async delegate { await AllesEinrichten(); };
            knoepfe.Children.Add(allesKnopf);
            block.Children.Add(knoepfe);

            // Klein darunter ein Hinweis mit farbigem Punkt.
            StackPanel klein = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(2, 14, 0, 0) };
            // The hinweisPunkt and hinweisText fields form the status hint under the buttons. Both
            // start grey, with a checking text.
            hinweisPunkt = new Ellipse { Width = 8, Height = 8, Fill = Stil.Pinsel(Stil.Grau), VerticalAlignment = VerticalAlignment.Center };
            klein.Children.Add(hinweisPunkt);
            hinweisText = Stil.Zeile("Wird geprüft …", 13, FontWeights.SemiBold, Stil.TextGrau);
            hinweisText.Margin = new Thickness(10, 0, 0, 1);
            // With MaxWidth 470 and character trimming, a long hint stays on one line and ends in
            // an ellipsis instead of widening the column.
            hinweisText.TextTrimming = TextTrimming.CharacterEllipsis;
            hinweisText.MaxWidth = 470;
            klein.Children.Add(hinweisText);
            block.Children.Add(klein);

            // The cache strip stretches to the column width, unlike the left-aligned elements
            // above it.
            block.Children.Add(CacheLeiste());

            // Darunter der Befehl, mit dem man sich in FiveM von Hand verbindet.
            WrapPanel helfe = new WrapPanel { Margin = new Thickness(2, 12, 0, 0) };
            TextBlock verbinden = Stil.Zeile("Klappt nicht? In FiveM", 12.5, FontWeights.Normal, Stil.TextDim);
            verbinden.VerticalAlignment = VerticalAlignment.Center;
            helfe.Children.Add(verbinden);
            helfe.Children.Add(Code("F8", new Thickness(8, 0, 6, 0)));
            TextBlock pfeil = Stil.Zeile("→", 12.5, FontWeights.Normal, Stil.TextDim);
            pfeil.VerticalAlignment = VerticalAlignment.Center;
            helfe.Children.Add(pfeil);
            helfe.Children.Add(Code("connect calvetix.example", new Thickness(6, 0, 0, 0)));
            block.Children.Add(helfe);

            spalte.Children.Add(block);
            return spalte;
        }

        /// <summary>
        /// Lays out a button body in three columns: the symbol sized to its content, the title and
        /// subtitle taking the free width, and an arrow when pfeil is true. As a side effect, it
        /// stores the subtitle TextBlock in letzteUnterzeile so the caller can keep a reference to
        /// it.
        /// </summary>
        FrameworkElement ZweiZeilen(string symbol, bool fuellen, string titel, double groesse, string unter, bool pfeil, Brush farbe)
        {
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The fuellen flag goes to Stil.Symbol, which decides whether the symbol is filled or
            // only outlined.
            Path zeichen = Stil.Symbol(symbol, Brushes.White, 1.8, fuellen);
            zeichen.Width = 15;
            zeichen.Height = 16;
            zeichen.Margin = new Thickness(0, 0, 14, 0);
            g.Children.Add(zeichen);

            StackPanel text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            FrameworkElement schrift = Stil.Schrift(titel, groesse, FontWeights.Black, 0.05, Brushes.White);
            schrift.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            text.Children.Add(schrift);
            TextBlock kurz = Stil.Zeile(unter, 12, FontWeights.SemiBold, "#E6FFFFFF");
            kurz.Margin = new Thickness(0, 7, 0, 0);
            text.Children.Add(kurz);
            // Only the most recent call's subtitle is kept, because each call replaces the
            // previous reference.
            letzteUnterzeile = kurz;
            Grid.SetColumn(text, 1);
            g.Children.Add(text);

            if (pfeil)
            {
                Path p = Stil.Symbol(Stil.SymPfeil, Stil.Pinsel("#E6FFFFFF"), 2, false);
                p.Width = 8;
                p.Height = 13;
                Grid.SetColumn(p, 2);
                g.Children.Add(p);
            }
            return g;
        }

        /// <summary>
        /// Makes a small dark pill with bold monospaced text that shows a console command. The
        /// caller's Thickness sets the spacing around it inside the wrap panel.
        /// </summary>
        static Border Code(string text, Thickness rand)
        {
            Border b = new Border { Background = Stil.Pinsel("#73000000"), BorderBrush = Stil.Pinsel("#2EFFFFFF"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(7, 2, 7, 3), Margin = rand };
            TextBlock tb = new TextBlock { Text = text, FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontWeight = FontWeights.Bold, FontSize = 12.5, Foreground = Brushes.White };
            b.Child = tb;
            return b;
        }

        // Ein blasser, größerer Kreis hinter dem Punkt, der dessen Farbe folgt.
        static FrameworkElement Ring(Ellipse punkt)
        {
            // The first Fill assignment is replaced right away by the binding on the next line.
            // The binding makes the ring follow every change to the dot's Fill, and the 0.22
            // opacity keeps the ring pale.
            Ellipse v = new Ellipse { Width = 17, Height = 17, Fill = punkt.Fill, Opacity = 0.22 };
            v.SetBinding(Shape.FillProperty, new System.Windows.Data.Binding("Fill") { Source = punkt });
            return v;
        }

        /// <summary>
        /// Makes a small link button whose tooltip shows the target. A click passes the target
        /// string to Werkzeug.Oeffnen.
        /// </summary>
        Button Chip(string text, string ziel)
        {
            Button b = Stil.Klein(text, null, null);
            b.Height = 36;
            b.Margin = new Thickness(0, 0, 8, 8);
            b.ToolTip = ziel;
            b.Click += delegate { Werkzeug.Oeffnen(ziel); };
            return b;
        }

        /// <summary>
        /// Builds a bordered strip with three columns: a gradient badge with a bucket symbol, a
        /// title and a wrapping description in the flexible middle column, and two action buttons
        /// on the right.
        /// </summary>
        FrameworkElement CacheLeiste()
        {
            Border rahmen = new Border { Margin = new Thickness(0, 14, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, CornerRadius = new CornerRadius(14), Background = Stil.Pinsel("#B3141219"), BorderBrush = Stil.Pinsel("#1FFFFFFF"), BorderThickness = new Thickness(1), Padding = new Thickness(12, 10, 12, 10) };
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Border plakette = new Border { Width = 38, Height = 38, CornerRadius = new CornerRadius(10), Background = Stil.Verlauf(new[] { "#FF8A5C", "#FFB35C" }) };
            Path tonne = Stil.Symbol(Stil.SymEimer, Brushes.White, 1.6, false);
            tonne.Width = 14;
            tonne.Height = 15;
            tonne.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            plakette.Child = tonne;
            g.Children.Add(plakette);

            StackPanel text = new StackPanel { Margin = new Thickness(12, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            FrameworkElement ueber = Stil.Schrift("CACHE LEEREN", 12, FontWeights.Black, 0.08, Brushes.White);
            ueber.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            text.Children.Add(ueber);
            TextBlock unter = Stil.Zeile("Hilft bei Ladeproblemen, Abstürzen und fehlenden Texturen", 12, FontWeights.Normal, Stil.TextGrau);
            // Wrapping works here because the middle column is star-sized, so the description
            // breaks lines instead of pushing the buttons out.
            unter.TextWrapping = TextWrapping.Wrap;
            unter.Margin = new Thickness(0, 6, 0, 0);
            text.Children.Add(unter);
            Grid.SetColumn(text, 1);
            g.Children.Add(text);

            StackPanel knoepfe = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Stored in a field together with gruendlichKnopf so other code can reach both
            // buttons. This one calls CacheLeeren without an argument. The tooltip lists cache,
            // server cache, crash reports and logs.
            cacheKnopf = Stil.Klein("LEEREN", Stil.Verlauf(new[] { "#FF8A5C", "#FFB35C" }), null);
            cacheKnopf.ToolTip = "Cache, Server-Cache, Absturzberichte und Logs von FiveM löschen";
            cacheKnopf.Click += async delegate { await CacheLeeren(); };
            knoepfe.Children.Add(cacheKnopf);
            gruendlichKnopf = Stil.Klein("GRÜNDLICH", null, null);
            gruendlichKnopf.Margin = new Thickness(8, 0, 0, 0);
            gruendlichKnopf.ToolTip = "Ganzen data-Ordner von FiveM leeren";
            // The same method with true as its argument. The tooltip describes this as clearing
            // the entire data folder.
            gruendlichKnopf.Click += async delegate { await CacheLeeren(true); };
            knoepfe.Children.Add(gruendlichKnopf);
            Grid.SetColumn(knoepfe, 2);
            g.Children.Add(knoepfe);

            rahmen.Child = g;
            return rahmen;
        }
    }
}
