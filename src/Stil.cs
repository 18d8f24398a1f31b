/*
 * Supplies the launcher's shared look: hex colour constants, path-markup icons, a XAML resource
 * dictionary of button, progress bar, switch and tooltip styles, and helpers that build brushes,
 * images, icons and buttons. Ressourcen parses that XAML into a dictionary, while Vorlage and
 * Klein read styles from Application.Current.Resources, so the parsed dictionary has to be in the
 * application resources before any button is built. Text is drawn from Segoe UI glyph outlines
 * rather than laid-out text, using a per-weight cache of glyph faces. When no face is found, it
 * falls back to FormattedText geometry.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace CalveTix.Launcher
{
    // ================================================= Marke / Vektoren
    static class Stil
    {
        /// <summary>
        /// Colours as "#RRGGBB" strings, turned into brushes by Pinsel or Farbe; Rot and Orange
        /// also form the last two stops of Haupt.
        /// </summary>
        public const string Gruen = "#7BD84A";
        public const string Orange = "#FFB35C";
        public const string Rot = "#FF7A6B";
        public const string Grau = "#A8A3B3";
        public const string Text = "#F6F4F8";
        public const string TextGrau = "#D0CCD8";
        public const string TextDim = "#9E99AA";

        /// <summary>
        /// Path markup strings for Symbol, drawn in roughly a 14 by 15 box, the size Klein gives
        /// its icons. SymSpielen is closed with Z and suits a fill; the others are open strokes,
        /// and SymNeu uses an arc command.
        /// </summary>
        public const string SymSpielen = "M1,0 L13,7.5 L1,15 Z";
        public const string SymPfeil = "M0,0 L6,6 L0,12";
        public const string SymLaden = "M7,0 L7,10 M2.5,6 L7,10.5 L11.5,6 M0.5,14 L13.5,14";
        public const string SymNeu = "M12.5,7 A5.5,5.5 0 1 1 10.9,3.1 M11,0 L11,3.3 L7.7,3.3";
        public const string SymEimer = "M0.5,3 L13.5,3 M5,3 L5,0.8 L9,0.8 L9,3 M2,3 L3,14 L11,14 L12,3 M5.5,6 L5.8,11 M8.5,6 L8.2,11";
        public const string SymMinus = "M0,0 L11,0";
        public const string SymKreuz = "M0,0 L10,10 M10,0 L0,10";

        /// <summary>
        /// Attributes use single quotes so this verbatim string needs no escaped double quotes.
        /// Verlauf is declared first because the StaticResource references below resolve only to
        /// keys defined earlier. Its stops match Haupt. The ProgressBar template must keep the
        /// PART_Track and PART_Indicator names, because ProgressBar sizes the indicator's width
        /// from them; with Minimum 0 and Maximum 1, Value is a fraction. The ToolTip style has no
        /// key, so it applies to every tooltip within the dictionary's scope.
        /// </summary>
        const string Vorlagen = @"
<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
  <LinearGradientBrush x:Key='Verlauf' StartPoint='0,0.4' EndPoint='1,0.6'>
    <GradientStop Color='#E45CAE' Offset='0'/><GradientStop Color='#FF7A6B' Offset='0.55'/><GradientStop Color='#FFB35C' Offset='1'/>
  </LinearGradientBrush>

  <Style x:Key='KnopfVoll' TargetType='Button'>
    <Setter Property='Foreground' Value='White'/>
    <Setter Property='Background' Value='{StaticResource Verlauf}'/>
    <Setter Property='Cursor' Value='Hand'/>
    <Setter Property='Focusable' Value='False'/>
    <Setter Property='Padding' Value='22,0'/>
    <Setter Property='HorizontalContentAlignment' Value='Center'/>
    <Setter Property='Template'><Setter.Value>
      <ControlTemplate TargetType='Button'>
        <Grid x:Name='g' Background='Transparent'>
          <Border x:Name='schein' CornerRadius='10' Background='{TemplateBinding Background}' Opacity='0.38' Margin='12,16,12,-8'>
            <Border.Effect><BlurEffect Radius='26'/></Border.Effect>
          </Border>
          <Border CornerRadius='10' Background='{TemplateBinding Background}'/>
          <Border x:Name='hell' CornerRadius='10' Background='#1FFFFFFF' Opacity='0'/>
          <Border CornerRadius='10' BorderThickness='1' BorderBrush='#38FFFFFF'/>
          <ContentPresenter Margin='{TemplateBinding Padding}' HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' VerticalAlignment='Center'/>
        </Grid>
        <ControlTemplate.Triggers>
          <Trigger Property='IsMouseOver' Value='True'>
            <Setter TargetName='g' Property='RenderTransform'><Setter.Value><TranslateTransform Y='-2'/></Setter.Value></Setter>
            <Setter TargetName='schein' Property='Opacity' Value='0.62'/>
            <Setter TargetName='hell' Property='Opacity' Value='1'/>
          </Trigger>
          <Trigger Property='IsPressed' Value='True'>
            <Setter TargetName='g' Property='RenderTransform'><Setter.Value><TranslateTransform Y='0'/></Setter.Value></Setter>
          </Trigger>
          <Trigger Property='IsEnabled' Value='False'><Setter TargetName='g' Property='Opacity' Value='0.45'/></Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate>
    </Setter.Value></Setter>
  </Style>

  <Style x:Key='KnopfGlas' TargetType='Button'>
    <Setter Property='Foreground' Value='White'/>
    <Setter Property='Background' Value='#17FFFFFF'/>
    <Setter Property='BorderBrush' Value='#33FFFFFF'/>
    <Setter Property='Cursor' Value='Hand'/>
    <Setter Property='Focusable' Value='False'/>
    <Setter Property='Padding' Value='20,0'/>
    <Setter Property='HorizontalContentAlignment' Value='Center'/>
    <Setter Property='Template'><Setter.Value>
      <ControlTemplate TargetType='Button'>
        <Grid x:Name='g' Background='Transparent'>
          <Border CornerRadius='10' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1'/>
          <Border x:Name='hell' CornerRadius='10' Background='#14FFFFFF' Opacity='0'/>
          <ContentPresenter Margin='{TemplateBinding Padding}' HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' VerticalAlignment='Center'/>
        </Grid>
        <ControlTemplate.Triggers>
          <Trigger Property='IsMouseOver' Value='True'>
            <Setter TargetName='g' Property='RenderTransform'><Setter.Value><TranslateTransform Y='-2'/></Setter.Value></Setter>
            <Setter TargetName='hell' Property='Opacity' Value='1'/>
          </Trigger>
          <Trigger Property='IsPressed' Value='True'>
            <Setter TargetName='g' Property='RenderTransform'><Setter.Value><TranslateTransform Y='0'/></Setter.Value></Setter>
          </Trigger>
          <Trigger Property='IsEnabled' Value='False'><Setter TargetName='g' Property='Opacity' Value='0.45'/></Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate>
    </Setter.Value></Setter>
  </Style>

  <Style x:Key='KnopfKlein' TargetType='Button'>
    <Setter Property='Foreground' Value='White'/>
    <Setter Property='Background' Value='#14FFFFFF'/>
    <Setter Property='BorderBrush' Value='#2EFFFFFF'/>
    <Setter Property='Cursor' Value='Hand'/>
    <Setter Property='Focusable' Value='False'/>
    <Setter Property='Height' Value='34'/>
    <Setter Property='Padding' Value='14,0'/>
    <Setter Property='Template'><Setter.Value>
      <ControlTemplate TargetType='Button'>
        <Grid x:Name='g' Background='Transparent'>
          <Border CornerRadius='8' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1'/>
          <Border x:Name='hell' CornerRadius='8' Background='#1AFFFFFF' Opacity='0'/>
          <ContentPresenter Margin='{TemplateBinding Padding}' HorizontalAlignment='Center' VerticalAlignment='Center'/>
        </Grid>
        <ControlTemplate.Triggers>
          <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='hell' Property='Opacity' Value='1'/></Trigger>
          <Trigger Property='IsEnabled' Value='False'><Setter TargetName='g' Property='Opacity' Value='0.45'/></Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate>
    </Setter.Value></Setter>
  </Style>

  <Style x:Key='Fensterknopf' TargetType='Button'>
    <Setter Property='Foreground' Value='#C8C4D0'/>
    <Setter Property='Cursor' Value='Hand'/>
    <Setter Property='Focusable' Value='False'/>
    <Setter Property='Width' Value='46'/>
    <Setter Property='Template'><Setter.Value>
      <ControlTemplate TargetType='Button'>
        <Grid>
          <Border x:Name='hell' Background='{TemplateBinding Background}' Opacity='0'/>
          <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
        </Grid>
        <ControlTemplate.Triggers>
          <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='hell' Property='Opacity' Value='1'/></Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate>
    </Setter.Value></Setter>
  </Style>

  <Style x:Key='Balken' TargetType='ProgressBar'>
    <Setter Property='Height' Value='4'/>
    <Setter Property='Minimum' Value='0'/>
    <Setter Property='Maximum' Value='1'/>
    <Setter Property='Template'><Setter.Value>
      <ControlTemplate TargetType='ProgressBar'>
        <Grid>
          <Border x:Name='PART_Track' CornerRadius='2' Background='#1FFFFFFF'/>
          <Border x:Name='PART_Indicator' CornerRadius='2' HorizontalAlignment='Left' Background='{TemplateBinding Foreground}'/>
        </Grid>
      </ControlTemplate>
    </Setter.Value></Setter>
  </Style>

  <Style x:Key='Schalter' TargetType='CheckBox'>
    <Setter Property='Foreground' Value='#C9C5D2'/>
    <Setter Property='Cursor' Value='Hand'/>
    <Setter Property='Focusable' Value='False'/>
    <Setter Property='FontSize' Value='11.5'/>
    <Setter Property='Template'><Setter.Value>
      <ControlTemplate TargetType='CheckBox'>
        <StackPanel Orientation='Horizontal' Background='Transparent'>
          <Grid Width='30' Height='17' VerticalAlignment='Center'>
            <Border x:Name='bahn' CornerRadius='8.5' Background='#26FFFFFF' BorderBrush='#33FFFFFF' BorderThickness='1'/>
            <Ellipse x:Name='knopf' Width='11' Height='11' Fill='#D8D4E0' HorizontalAlignment='Left' Margin='3,0,0,0'/>
          </Grid>
          <ContentPresenter Margin='8,0,0,1' VerticalAlignment='Center'/>
        </StackPanel>
        <ControlTemplate.Triggers>
          <Trigger Property='IsChecked' Value='True'>
            <Setter TargetName='bahn' Property='Background' Value='{StaticResource Verlauf}'/>
            <Setter TargetName='bahn' Property='BorderBrush' Value='#00FFFFFF'/>
            <Setter TargetName='knopf' Property='Fill' Value='White'/>
            <Setter TargetName='knopf' Property='HorizontalAlignment' Value='Right'/>
            <Setter TargetName='knopf' Property='Margin' Value='0,0,3,0'/>
          </Trigger>
          <Trigger Property='IsMouseOver' Value='True'><Setter Property='Foreground' Value='White'/></Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate>
    </Setter.Value></Setter>
  </Style>

  <Style TargetType='ToolTip'>
    <Setter Property='Background' Value='#F01A1920'/>
    <Setter Property='Foreground' Value='#F6F4F8'/>
    <Setter Property='BorderBrush' Value='#33FFFFFF'/>
    <Setter Property='FontFamily' Value='Segoe UI'/>
    <Setter Property='FontSize' Value='12'/>
    <Setter Property='Padding' Value='10,6'/>
    <Setter Property='Template'><Setter.Value>
      <ControlTemplate TargetType='ToolTip'>
        <Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' CornerRadius='8' Padding='{TemplateBinding Padding}'>
          <ContentPresenter/>
        </Border>
      </ControlTemplate>
    </Setter.Value></Setter>
  </Style>
</ResourceDictionary>";

        /// <summary>
        /// Parses the string with ColorConverter, so "#AARRGGBB" and named colours also work, and
        /// an unparsable string makes the converter throw. Freezing makes the brush immutable and
        /// shareable across threads.
        /// </summary>
        public static SolidColorBrush Pinsel(string hex)
        {
            SolidColorBrush p = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            p.Freeze();
            return p;
        }

        /// <summary>
        /// Same parse as Pinsel but returns the bare Color, for use as gradient stops.
        /// </summary>
        public static Color Farbe(string hex)
        {
            return (Color)ColorConverter.ConvertFromString(hex);
        }

        /// <summary>
        /// Builds a slightly diagonal gradient with the same start and end points as the XAML
        /// Verlauf resource. With no colours it returns a frozen brush without stops.
        /// </summary>
        public static LinearGradientBrush Verlauf(params string[] farben)
        {
            LinearGradientBrush v = new LinearGradientBrush();
            v.StartPoint = new Point(0, 0.4);
            v.EndPoint = new Point(1, 0.6);
            for (int i = 0; i < farben.Length; i++)
            {
                // Stops are spread evenly: two colours give offsets 0 and 1, and four give 0,
                // 0.333, 0.667 and 1. A single colour sits at 0, which also avoids dividing by
                // zero.
                double o = farben.Length == 1 ? 0 : (double)i / (farben.Length - 1);
                // With three colours the middle stop moves from 0.5 to 0.55, so the result matches
                // the stops of the XAML Verlauf resource.
                if (farben.Length == 3 && i == 1) o = 0.55;
                v.GradientStops.Add(new GradientStop(Farbe(farben[i]), o));
            }
            v.Freeze();
            return v;
        }

        /// <summary>
        /// Each read builds a new frozen brush, the code-side twin of the XAML Verlauf resource.
        /// </summary>
        public static LinearGradientBrush Haupt
        {
            get { return Verlauf("#E45CAE", Rot, Orange); }
        }

        // ---- eingebettete Grafiken ---------------------------------------

        public static BitmapImage Bild(string name)
        {
            // The name must be the full manifest resource name; an unknown name gives a null
            // stream and the method returns null.
            using (var strom = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (strom == null) return null;
                BitmapImage b = new BitmapImage();
                b.BeginInit();
                // OnLoad decodes the whole image during EndInit, so the bitmap stays valid after
                // the using block disposes the stream.
                b.CacheOption = BitmapCacheOption.OnLoad;
                b.StreamSource = strom;
                b.EndInit();
                b.Freeze();
                return b;
            }
        }

        /// <summary>
        /// Cache of glyph faces keyed by the weight's text form. It also stores null, so a weight
        /// with no usable face is looked up only once.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, System.Windows.Media.GlyphTypeface> schnitte
            = new System.Collections.Generic.Dictionary<string, System.Windows.Media.GlyphTypeface>();

        /// <summary>
        /// For Black the dedicated "Segoe UI Black" family is tried first, then Segoe UI at the
        /// requested weight. The first candidate that yields a physical glyph face wins.
        /// </summary>
        static System.Windows.Media.GlyphTypeface Schnitt(System.Windows.FontWeight gewicht)
        {
            string schluessel = gewicht.ToString();
            System.Windows.Media.GlyphTypeface treffer;
            if (schnitte.TryGetValue(schluessel, out treffer)) return treffer;
            treffer = null;
            System.Collections.Generic.List<System.Windows.Media.Typeface> kandidaten
                = new System.Collections.Generic.List<System.Windows.Media.Typeface>();
            if (gewicht == System.Windows.FontWeights.Black)
                kandidaten.Add(new System.Windows.Media.Typeface(new System.Windows.Media.FontFamily("Segoe UI Black"),
                    System.Windows.FontStyles.Normal, System.Windows.FontWeights.Black, System.Windows.FontStretches.Normal));
            kandidaten.Add(new System.Windows.Media.Typeface(new System.Windows.Media.FontFamily("Segoe UI"),
                System.Windows.FontStyles.Normal, gewicht, System.Windows.FontStretches.Normal));
            System.Windows.Media.GlyphTypeface gefunden;
            foreach (System.Windows.Media.Typeface tf in kandidaten)
            {
                if (tf.TryGetGlyphTypeface(out gefunden)) { treffer = gefunden; break; }
            }
            schnitte[schluessel] = treffer;     // auch die Abwesenheit wird gemerkt
            return treffer;
        }

        /// <summary>
        /// Returns the outline of text with its baseline at y = kappe, so cap tops sit near y = 0.
        /// breite is the total advance, and kappe is the cap height in device-independent units.
        /// sperrEm is extra tracking per glyph in em.
        /// </summary>
        public static System.Windows.Media.Geometry TextGeometrie(string text, double groesse,
            System.Windows.FontWeight gewicht, double sperrEm,
            out double breite, out double kappe)
        {
            System.Windows.Media.GlyphTypeface tf = Schnitt(gewicht);
            if (tf == null)
            {
                // Fallback when no glyph face is found: FormattedText with the German culture.
                // kappe is estimated as 0.7 of the size, and tracking is not applied on this path.
                System.Windows.Media.Typeface tpf = new System.Windows.Media.Typeface(
                    new System.Windows.Media.FontFamily("Segoe UI"), System.Windows.FontStyles.Normal, gewicht,
                    System.Windows.FontStretches.Normal);
                System.Windows.Media.FormattedText ft = new System.Windows.Media.FormattedText(text,
                    System.Globalization.CultureInfo.GetCultureInfo("de-DE"), System.Windows.FlowDirection.LeftToRight, tpf,
                    groesse, System.Windows.Media.Brushes.White, 1.0);
                breite = ft.Width;
                kappe = groesse * 0.7;
                // Shifting the origin by kappe minus Baseline puts the baseline at y = kappe. For
                // size 20 that gives kappe 14.
                return ft.BuildGeometry(new System.Windows.Point(0, kappe - ft.Baseline));
            }

            kappe = tf.CapsHeight * groesse;
            System.Collections.Generic.List<ushort> glyphs = new System.Collections.Generic.List<ushort>();
            System.Collections.Generic.List<double> breiten = new System.Collections.Generic.List<double>();
            breite = 0;
            foreach (char ch in text)
            {
                ushort g;
                // A character missing from the font takes the glyph for '?'. If that is missing
                // too, TryGetValue leaves g at 0, the font's first glyph.
                if (!tf.CharacterToGlyphMap.TryGetValue(ch, out g)) tf.CharacterToGlyphMap.TryGetValue('?', out g);
                // AdvanceWidths are in em, so multiplying by the size gives device-independent
                // units. Tracking is added after every glyph, including the last one for now.
                double adv = tf.AdvanceWidths[g] * groesse + sperrEm * groesse;
                glyphs.Add(g);
                breiten.Add(adv);
                breite += adv;
            }
            // Removes the trailing tracking, so spacing falls only between glyphs. For "AB" at
            // size 10 with sperrEm 0.3, three units are added twice and one is taken back.
            if (text.Length > 0) breite -= sperrEm * groesse;
            // Empty text returns an empty geometry with breite 0, before any GlyphRun is built
            // from an empty glyph list.
            if (glyphs.Count == 0) return System.Windows.Media.Geometry.Empty;

            // Bidi level 0, not sideways, pixelsPerDip 1, and the baseline origin at (0, kappe).
            // The explicit advance list carries the tracking.
            System.Windows.Media.GlyphRun lauf = new System.Windows.Media.GlyphRun(
                tf, 0, false, groesse, 1f, glyphs, new System.Windows.Point(0, kappe), breiten, null, null, null, null, null, null);
            System.Windows.Media.Geometry geo = lauf.BuildGeometry();
            geo.Freeze();
            return geo;
        }

        /// <summary>
        /// Prefers a GlyphText element that draws the glyph run directly. For empty text, or when
        /// no glyph face exists, it uses a Path on a Canvas built from TextGeometrie. Both report a
        /// size of cap height by total advance, rounded up.
        /// </summary>
        public static System.Windows.FrameworkElement Schrift(string text, double groesse,
            System.Windows.FontWeight gewicht, double sperrEm, System.Windows.Media.Brush fuellung)
        {
            System.Windows.Media.GlyphTypeface tfDirekt = Schnitt(gewicht);
            if (tfDirekt != null && text.Length > 0)
            {
                double kappe = tfDirekt.CapsHeight * groesse;
                double gesBreite = 0;
                System.Collections.Generic.List<ushort> glyphs = new System.Collections.Generic.List<ushort>();
                System.Collections.Generic.List<double> breiten = new System.Collections.Generic.List<double>();
                foreach (char ch in text)
                {
                    ushort g;
                    if (!tfDirekt.CharacterToGlyphMap.TryGetValue(ch, out g)) tfDirekt.CharacterToGlyphMap.TryGetValue('?', out g);
                    double adv = tfDirekt.AdvanceWidths[g] * groesse + sperrEm * groesse;
                    glyphs.Add(g);
                    breiten.Add(adv);
                    gesBreite += adv;
                }
                // Subtracted unconditionally because the check above already guarantees at least
                // one character.
                gesBreite -= sperrEm * groesse;
                System.Windows.Media.GlyphRun lauf = new System.Windows.Media.GlyphRun(tfDirekt, 0, false,
                    groesse, 1f, glyphs, new System.Windows.Point(0, kappe), breiten, null, null, null, null, null, null);
                // Example: advances of 6.5 and 6 units with 1 unit of tracking give 7.5 + 7 - 1 =
                // 13.5, reported as width 14. The height covers only the cap height, so descenders
                // reach below the measured box.
                return new GlyphText(lauf, fuellung, new System.Windows.Size(Math.Ceiling(gesBreite), Math.Ceiling(kappe)));
            }

            double breite, kappeTf;
            System.Windows.Media.Geometry geo = TextGeometrie(text, groesse, gewicht, sperrEm, out breite, out kappeTf);
            System.Windows.Shapes.Path pfad = new System.Windows.Shapes.Path();
            pfad.Data = geo;
            pfad.Fill = fuellung;
            // The canvas does not clip by default, so outline parts beyond its rounded cap-height
            // size, such as descenders, stay visible.
            System.Windows.Controls.Canvas leinwand = new System.Windows.Controls.Canvas();
            leinwand.Width = Math.Ceiling(breite);
            leinwand.Height = Math.Ceiling(kappeTf);
            leinwand.Children.Add(pfad);
            leinwand.SnapsToDevicePixels = true;
            return leinwand;
        }

        /// <summary>
        /// Small bold label at size 10.5, tracked 0.3 em, in the given hex colour.
        /// </summary>
        public static System.Windows.FrameworkElement Augenbraue(string text, string farbe)
        {
            return Schrift(text, 10.5, System.Windows.FontWeights.Bold, 0.3, Pinsel(farbe));
        }

        /// <summary>
        /// Unlike Schrift, this yields an ordinary laid-out TextBlock, which can wrap and be
        /// selected by text tools.
        /// </summary>
        public static TextBlock Zeile(string text, double groesse, FontWeight gewicht, string farbe)
        {
            return new TextBlock {
                Text = text, FontFamily = new FontFamily("Segoe UI"),
                FontSize = groesse, FontWeight = gewicht, Foreground = Pinsel(farbe) };
        }

        /// <summary>
        /// With fuellen the brush fills the shape and dicke is ignored. Otherwise the brush strokes
        /// it with round caps and joins. Geometry.Parse throws on invalid markup.
        /// </summary>
        public static Path Symbol(string daten, Brush strich, double dicke, bool fuellen)
        {
            Path p = new Path();
            p.Data = Geometry.Parse(daten);
            if (fuellen) p.Fill = strich;
            else
            {
                p.Stroke = strich;
                p.StrokeThickness = dicke;
                p.StrokeStartLineCap = PenLineCap.Round;
                p.StrokeEndLineCap = PenLineCap.Round;
                p.StrokeLineJoin = PenLineJoin.Round;
            }
            p.VerticalAlignment = VerticalAlignment.Center;
            return p;
        }

        public static ResourceDictionary Ressourcen()
        {
            // Each call parses a new dictionary from Vorlagen; the StaticResource references
            // inside are resolved during this parse.
            return (ResourceDictionary)System.Windows.Markup.XamlReader.Parse(Vorlagen);
        }

        public static Style Vorlage(string name)
        {
            // A key missing from the application resources yields null here, which leaves the
            // button on its default style.
            return (Style)Application.Current.Resources[name];
        }

        /// <summary>
        /// Builds a KnopfKlein button whose content is an optional stroked white icon followed by a
        /// glyph-outline label. A custom background also swaps the style's border for a fixed
        /// semi-transparent white border.
        /// </summary>
        public static Button Klein(string text, Brush hintergrund = null, string pfad = null)
        {
            Button b = new Button();
            b.Style = Vorlage("KnopfKlein");
            if (hintergrund != null)
            {
                b.Background = hintergrund;
                b.BorderBrush = Pinsel("#33FFFFFF");
            }
            StackPanel zeile = new StackPanel();
            zeile.Orientation = Orientation.Horizontal;
            if (pfad != null)
            {
                Path zeichen = Symbol(pfad, Brushes.White, 1.6, false);
                zeichen.Margin = new Thickness(0, 0, 8, 0);
                zeichen.Width = 14; zeichen.Height = 15;
                zeile.Children.Add(zeichen);
            }
            FrameworkElement beschriftung = Schrift(text, 10.5, FontWeights.Bold, 0.1, Brushes.White);
            beschriftung.VerticalAlignment = VerticalAlignment.Center;
            zeile.Children.Add(beschriftung);
            b.Content = zeile;
            return b;
        }

        /// <summary>
        /// Element that draws a prebuilt glyph run at its own origin and always asks layout for the
        /// fixed size given at construction. Its fields never change, so it never invalidates
        /// itself.
        /// </summary>
        sealed class GlyphText : FrameworkElement
        {
            readonly GlyphRun lauf;
            readonly Brush pinsel;
            readonly Size groesse;

            public GlyphText(GlyphRun r, Brush b, Size s)
            {
                lauf = r;
                pinsel = b;
                groesse = s;
            }

            /// <summary>
            /// Ignores the available space, so a parent with less room still gets the full text
            /// size.
            /// </summary>
            protected override Size MeasureOverride(Size verfuegbar)
            {
                return groesse;
            }

            protected override void OnRender(DrawingContext dc)
            {
                dc.DrawGlyphRun(pinsel, lauf);
            }
        }
    }
}
