/*
 * Builds and runs the launcher's borderless main window, which shows four checks (GTA V, TeamSpeak
 * 3, SaltyChat, FiveM), offers updates, reports sent crash reports and manages autostart and the
 * Discord account link. The constructor creates the check steps and builds the content. Unless a
 * preview image is being rendered, it then starts a one-minute timer that drives update checks and
 * repeated status checks. Closing only hides the window while a tray icon exists, and
 * EndgueltigSchliessen is the path that really closes it. Update offers and crash notices go to
 * the window when it is shown and not minimized, and otherwise to tray balloons.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Threading;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using Timer = System.Windows.Threading.DispatcherTimer;

namespace CalveTix.Launcher
{
    partial class Hauptfenster : Window
    {
        /// <summary>
        /// Title and body of the autostart question, used by both branches of AutostartFragen.
        /// </summary>
        public const string AutostartTitel = "Mit Windows starten?";
        public const string AutostartText = "Der Launcher startet unsichtbar im Infobereich, meldet Updates und schickt Absturzberichte, falls FiveM abstürzt. Du kannst das jederzeit in den Einstellungen ändern.";

        /// <summary>
        /// Native Desktop Window Manager call, made once from OnSourceInitialized after the window
        /// handle exists.
        /// </summary>
        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int wert, int groesse);

        /// <summary>
        /// The four check steps; NeuerSchritt also keeps them in creation order in schritte.
        /// </summary>
        Schritt gta, ts3, salty, fivem;
        List<Schritt> schritte = new List<Schritt>();
        Grid buehne;
        Ellipse statusPunkt;
        TextBlock statusText;
        Button spielenKnopf, allesKnopf, cacheKnopf, gruendlichKnopf;
        TextBlock allesUnter;
        Ellipse hinweisPunkt;
        TextBlock hinweisText;
        /// <summary>
        /// While true, the timer skips its periodic AllesPruefen so a running action is not
        /// interrupted by a fresh check.
        /// </summary>
        bool beschaeftigt;
        public AbsturzWache Wache;
        /// <summary>
        /// Set only by EndgueltigSchliessen, so that OnClosing lets the close go through instead of
        /// just hiding the window.
        /// </summary>
        bool endgueltig;
        Task erstePruefung;
        Border toast;
        TextBlock toastText;
        /// <summary>
        /// An update that was found but not yet installed; while it is non-null, Zeigen and the
        /// timer show the update pill again.
        /// </summary>
        UpdateInfo updateDa;
        Border updatePille;
        TextBlock updateText;
        Button updateKnopf;
        /// <summary>
        /// While true, UpdateGefunden and UpdatePilleZeigen return at once.
        /// </summary>
        bool updateLaeuft;
        /// <summary>
        /// Last known package autostart state: -1 means not yet known, and 2 or 4 count as switched
        /// on. A value of 1 after a request to switch on leads to the hint that Windows has
        /// autostart disabled.
        /// </summary>
        int paketAutostart = -1;
        /// <summary>
        /// Raised only while AutostartUmschalten changes windowsSchalter.IsChecked itself.
        /// </summary>
        bool schalterSetztSich;
        System.Windows.Controls.CheckBox berichteSchalter;
        System.Windows.Controls.CheckBox windowsSchalter;
        StackPanel kontoBereich;
        /// <summary>
        /// While true, the Discord invitation button shows the waiting text and is disabled.
        /// </summary>
        bool verbindetGerade;
        TextBlock letzteUnterzeile;

        public Hauptfenster()
        {
            Title = "KESTREL Launcher";
            Width = 1120;
            Height = 700;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = false;
            Background = Stil.Pinsel("#0A090E");
            WindowChrome.SetWindowChrome(this, new WindowChrome
            {
                CaptionHeight = 0,
                ResizeBorderThickness = new Thickness(0),
                GlassFrameThickness = new Thickness(0),
                CornerRadius = new CornerRadius(0),
                UseAeroCaptionButtons = false
            });
            ResizeMode = ResizeMode.CanMinimize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = new FontFamily("Segoe UI");
            // Texte immer pixelgetreu auf ganzzahlige Pixel einrasten.
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
            TextOptions.SetTextHintingMode(this, TextHintingMode.Fixed);

            var ikone = Stil.Bild("icon.png");
            if (ikone != null) Icon = ikone;

            // The steps are created before Aufbauen runs, so schritte already holds them in the
            // order 01 to 04.
            gta = NeuerSchritt("01", "GTA V", Pruefung.Gta, "#FF8A5C", "#FFB35C");
            ts3 = NeuerSchritt("02", "TeamSpeak 3", Pruefung.TeamSpeak, "#4F7CFF", "#38C6FF");
            salty = NeuerSchritt("03", "SaltyChat 4.1.0", Pruefung.SaltyChat, "#6A5CFF", "#9A7BFF");
            fivem = NeuerSchritt("04", "FiveM", Pruefung.FiveM, "#E45CAE", "#FF7A9C");

            Content = Aufbauen();

            // Nur für die Vorschau-Bilder: direkt einmal zeichnen und einen PNG schreiben.
            if (!string.IsNullOrEmpty(Programm.VorschauPfad))
            {
                // In preview mode the window is placed far off-screen, kept out of the taskbar and
                // not activated, and only VorschauErstellen runs on Loaded. The early return skips
                // the Loaded and StateChanged handlers and the timer.
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = -30000;
                Top = -30000;
                ShowInTaskbar = false;
                ShowActivated = false;
                Loaded += (s, e) => VorschauErstellen();
                return;
            }

            Loaded += Geladen;
            StateChanged += ZustandGeaendert;

            // Every 60 seconds the tick first re-offers a known update, then may run a network
            // check, and finally re-runs all checks. Because this is a DispatcherTimer, each
            // continuation after an await runs on the UI thread.
            var uhr = new Timer { Interval = TimeSpan.FromSeconds(60) };
            uhr.Tick += async (s, e) =>
            {
                await UpdatePruefenAsync();
                // The automatic check runs at most about once every 20 hours, measured in UTC from
                // LetztePruefung.
                if (Einstellungen.AutoUpdatePruefen && DateTime.UtcNow - Einstellungen.LetztePruefung > TimeSpan.FromHours(20)
                    && await Update.DarfSichAktualisierenAsync())
                {
                    // Example: with auto-check on and LetztePruefung 21 hours ago, this check runs
                    // on the next tick where DarfSichAktualisierenAsync agrees. At 19 hours the
                    // condition is false, and only the other two steps run.
                    UpdateInfo info = await Update.Pruefen();
                    if (info != null) UpdateGefunden(info);
                }
                // Nur prüfen, wenn der Launcher offen steht und nichts läuft.
                if (!IsVisible || WindowState == WindowState.Minimized || beschaeftigt) return;
                // Exceptions from the checks are dropped, so a failing check does not stop later
                // ticks.
                try { await AllesPruefen(); } catch (Exception) { }
            };
            uhr.Start();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            try
            {
                var h = new WindowInteropHelper(this).Handle;
                // Sets DWM attribute 33 to the 4-byte value 2 for this window. The return code is
                // ignored and any exception is swallowed, so the window still opens.
                int v = 2;
                DwmSetWindowAttribute(h, 33, ref v, 4);
            }
            catch (Exception) { }
        }


        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // X / Alt+F4 verstecken nur – der Launcher lebt im Infobereich weiter.
            if (!endgueltig && Programm.TrayIcon != null)
            {
                // Cancelling the close keeps the window object alive, so Zeigen can show it again
                // later.
                e.Cancel = true;
                Hide();
                if (!Einstellungen.SchliessenHinweis)
                {
                    // The flag is set before the balloon appears, so this note is shown at most
                    // once.
                    Einstellungen.SchliessenHinweis = true;
                    Programm.TrayIcon.Blase("KESTREL läuft weiter",
                        "Der Launcher bleibt hier im Infobereich und meldet FiveM-Abstürze. " +
                        "Beenden: Rechtsklick auf das Symbol.", null);
                }
                return;
            }
            base.OnClosing(e);
        }

        public void EndgueltigSchliessen()
        {
            endgueltig = true;
            Close();
        }

        public void Zeigen()
        {
            // Read before Show, because IsVisible is true afterwards.
            bool frisch = !IsVisible;
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            // Switching Topmost on and then off brings the window to the front without leaving it
            // pinned above other windows.
            Topmost = true;
            Topmost = false;
            // The status is refreshed only if the window was hidden before and has finished
            // loading. The returned task is not awaited.
            if (frisch && IsLoaded) _ = StatusAktualisieren();
            if (updateDa != null) UpdatePilleZeigen();
        }

        public void UpdateGefunden(UpdateInfo i)
        {
            // A new offer is ignored while an update is running, so it cannot replace the one
            // being installed.
            if (updateLaeuft) return;
            updateDa = i;
            // Visible here means shown and not minimized, the same test used by AbsturzGesendet
            // and UpdatePruefenAsync.
            bool sichtbar = IsVisible && WindowState != WindowState.Minimized;
            if (Programm.UpdateTest)       // Selbsttest: sofort ausführen
            {
                // In the self-test the update runs at once, silently when the window is not
                // visible.
                UpdateAusfuehren(!sichtbar);
                return;
            }
            if (sichtbar) { UpdatePilleZeigen(); return; }

            // Still im Hintergrund laden, wenn FiveM nicht läuft und diese Version noch nicht
            // versucht wurde; sonst Blase mit "Klick zum Aktualisieren".
            bool fivemLaeuft = Pruefung.FiveMProzesse().Count > 0;
            // Example: the window is hidden, FiveM has no processes, silent mode is on and this
            // version was not tried before, so the update loads silently. If FiveM is running or
            // the version was already tried, the code falls through to the balloon. Clicking the
            // balloon calls Zeigen, which shows the pill because updateDa is set.
            if (Update.StillImHintergrund && !IsVisible && !fivemLaeuft
                && !Update.SchonVersucht(i.Version))
            {
                UpdateAusfuehren(still: true);
                return;
            }
            Programm.TestLog("Update angeboten (Blase), still=" + Update.StillImHintergrund
                + " fivem=" + fivemLaeuft + " versucht=" + Update.SchonVersucht(i.Version));
            // Without a tray icon the offer is only kept in updateDa, and it is shown the next
            // time Zeigen or the timer finds the window visible.
            if (Programm.TrayIcon != null)
                Programm.TrayIcon.Blase("Update auf " + i.Version + " verfügbar",
                    (i.Hinweis.Length > 0 ? i.Hinweis + " " : "") + "Klick zum Aktualisieren.",
                    () => Zeigen());
        }

        void UpdatePilleZeigen()
        {
            if (updateDa == null || updateLaeuft) return;
            // Example: version "1.2" with Hinweis "Fixes" gives "Update auf 1.2 verfügbar · Fixes"
            // and a tooltip "Fixes". An empty Hinweis gives the bare text and no tooltip.
            updateText.Text = "Update auf " + updateDa.Version + " verfügbar" +
                              (updateDa.Hinweis.Length > 0 ? " · " + updateDa.Hinweis : "");
            updatePille.ToolTip = updateDa.Hinweis.Length > 0 ? updateDa.Hinweis : null;
            updateKnopf.Visibility = Visibility.Visible;
            updatePille.Visibility = Visibility.Visible;
        }

        // Ein bekanntes, noch nicht eingesetztes Update im sichtbaren Fenster anbieten; ohne eigene Anfrage.
        Task UpdatePruefenAsync()
        {
            // Only re-shows an update that is already known. The returned task is always already
            // completed.
            if (updateDa != null && IsVisible && WindowState != WindowState.Minimized) UpdatePilleZeigen();
            return Task.CompletedTask;
        }

        FrameworkElement UpdateLeiste()
        {
            updatePille = new Border();
            updatePille.Visibility = Visibility.Collapsed;
            updatePille.HorizontalAlignment = HorizontalAlignment.Center;
            updatePille.VerticalAlignment = VerticalAlignment.Center;
            updatePille.MaxWidth = 380;
            updatePille.Height = 32;
            updatePille.CornerRadius = new CornerRadius(16);
            updatePille.Background = Stil.Pinsel("#E61A1520");
            updatePille.BorderBrush = Stil.Pinsel("#80E45CAE");
            updatePille.BorderThickness = new Thickness(1);
            updatePille.Padding = new Thickness(14, 0, 4, 0);

            var grid = new Grid();
            // The dot and the button size to their content, and the text takes the rest and is cut
            // with an ellipsis. Together with MaxWidth 380, a long hint therefore cannot push the
            // button out of the pill.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var punkt = new Ellipse { Width = 8, Height = 8, Fill = Stil.Haupt, VerticalAlignment = VerticalAlignment.Center };
            grid.Children.Add(punkt);

            updateText = Stil.Zeile("", 12.5, FontWeights.SemiBold, Stil.Text);
            updateText.Margin = new Thickness(10, 0, 12, 1);
            updateText.VerticalAlignment = VerticalAlignment.Center;
            updateText.TextTrimming = TextTrimming.CharacterEllipsis;
            Grid.SetColumn(updateText, 1);
            grid.Children.Add(updateText);

            updateKnopf = Stil.Klein("JETZT AKTUALISIEREN", Stil.Haupt,
                Stil.SymLaden);
            updateKnopf.Height = 24;
            updateKnopf.Padding = new Thickness(10, 0, 10, 0);
            // Clicking the pill button always starts a non-silent update.
            updateKnopf.Click += (s, e) => UpdateAusfuehren(false);
            Grid.SetColumn(updateKnopf, 2);
            grid.Children.Add(updateKnopf);

            updatePille.Child = grid;
            return updatePille;
        }

        void AutostartFragen()
        {
            if (Einstellungen.AutostartGefragt) return;
            // With a package, the question waits until paketAutostart is known, and an autostart
            // that is already on counts as answered. Without a package, an existing entry counts
            // as answered; otherwise the answer is stored in MitWindows and mirrored on the
            // switch.
            if (Paket.Aktiv)
            {
                // Stand des Paket-Autostarts noch unbekannt: später fragen.
                if (paketAutostart < 0) return;
                if (paketAutostart == 2 || paketAutostart == 4)
                {
                    // Autostart ist bereits eingeschaltet.
                    Einstellungen.AutostartGefragt = true;
                    return;
                }
                bool ja = Dialog.Frage(this, AutostartTitel, AutostartText,
                    AutostartKnoepfe[0], AutostartKnoepfe[1]);
                // The question is marked as asked whatever the answer, so it is not asked again.
                Einstellungen.AutostartGefragt = true;
                if (ja) AutostartUmschalten(true);
                return;
            }
            if (Einstellungen.AutostartEingetragen) { Einstellungen.AutostartGefragt = true; return; }
            bool mit = Dialog.Frage(this, AutostartTitel, AutostartText,
                AutostartKnoepfe[0], AutostartKnoepfe[1]);
            Einstellungen.AutostartGefragt = true;
            Einstellungen.MitWindows = mit;
            if (windowsSchalter != null) windowsSchalter.IsChecked = mit;
        }

        // Ohne Paket nur die Einstellung; im Paket den Autostart der App setzen und den
        // Schalter an den tatsächlichen Stand angleichen.
        void AutostartUmschalten(bool an)
        {
            if (!Paket.Aktiv)
            {
                Einstellungen.MitWindows = an;
                return;
            }
            // A negative result keeps the previous known state, so the switch is then aligned to
            // that older value.
            int neu = Paket.AutostartSetzen(an);
            if (neu >= 0) paketAutostart = neu;
            bool aktiv = paketAutostart == 2 || paketAutostart == 4;
            // Example: the user ticks the switch and AutostartSetzen returns 1. The state then
            // does not count as on, the switch is unticked again with schalterSetztSich raised,
            // and the hint below appears.
            if (windowsSchalter != null && windowsSchalter.IsChecked != aktiv)
            {
                schalterSetztSich = true;
                windowsSchalter.IsChecked = aktiv;
                schalterSetztSich = false;
            }
            if (an && neu == 1)
                Dialog.Hinweis(this, "In Windows abgeschaltet",
                    "Der Autostart des Launchers ist in Windows abgeschaltet. Einschalten kannst du ihn unter Einstellungen → Apps → Autostart → „KESTREL Launcher“.");
        }

        void ErsterStartHinweis()
        {
            if (Einstellungen.HinweisGezeigt) return;
            // The flag is set before the dialog opens, so the notice appears only once, however
            // the dialog is closed.
            Einstellungen.HinweisGezeigt = true;
            int w = Dialog.Auswahl(this, "Kurz zur Info",
                "Stürzt FiveM ab, schickt der Launcher automatisch einen Absturzbericht an das KESTREL Team: Crash-Code, Uhrzeit, FiveM-Version, Windows-Version, Grafikkarte, Arbeitsspeicher, einen Auszug aus dem FiveM-Log und den Absturz-Dump (ein Speicherabbild von FiveM im Moment des Absturzes). Kein Discord-Name, keine Passwörter. Damit finden wir Absturzursachen schneller.\n\n" +
                "Du kannst das unten im Launcher jederzeit abschalten. Dort kannst du auch einschalten, dass der Launcher mit Windows im Infobereich startet – dann bekommt er Abstürze immer mit.",
                new[] { "VERSTANDEN", "BERICHTE AUS" });
            // Result 1 is the second choice, "BERICHTE AUS", which turns reports off and unticks
            // the switch. Any other result leaves reports on.
            if (w == 1)
            {
                Einstellungen.Absturzberichte = false;
                if (berichteSchalter != null) berichteSchalter.IsChecked = false;
            }
        }

        // Ein Bericht ist raus: im Fenster als Mini-Message, sonst per Taskleisten-Blase.
        // Gezeigt wird der Code des letzten Berichts.
        public void AbsturzGesendet(List<AbsturzBericht> l)
        {
            // Needs at least one report in the list; only the last report's code is shown.
            var letzter = l[l.Count - 1];
            // The Legacy code is preferred when it is non-empty; otherwise Code is used.
            string code = letzter.Legacy.Length > 0 ? letzter.Legacy : letzter.Code;
            if (IsVisible && WindowState != WindowState.Minimized)
                ToastZeigen(code);
            else if (Programm.TrayIcon != null)
                Programm.TrayIcon.Blase("Absturzbericht gesendet",
                    "An das KESTREL Team gesendet – danke! Tipp: „Cache leeren“ hilft oft bei Abstürzen.",
                    () => { Zeigen(); ToastZeigen(code); });
        }

        void ToastZeigen(string code)
        {
            // Example: code "X" adds a second line "Crash-Code: X". A null or empty code adds
            // nothing.
            toastText.Text = "An das KESTREL Team gesendet – danke! Bei Ladeproblemen und Abstürzen hilft oft „Cache leeren“."
                + (string.IsNullOrEmpty(code) ? "" : "\nCrash-Code: " + code);
            toast.Visibility = Visibility.Visible;
        }

        FrameworkElement Toast()
        {
            // The toast is built hidden at the bottom right. ToastZeigen fills in its text and
            // shows it, and the close button only collapses it again.
            toast = new Border();
            toast.Visibility = Visibility.Collapsed;
            toast.Width = 400;
            toast.HorizontalAlignment = HorizontalAlignment.Right;
            toast.VerticalAlignment = VerticalAlignment.Bottom;
            toast.Margin = new Thickness(0, 0, 34, 50);
            toast.CornerRadius = new CornerRadius(14);
            toast.Background = Stil.Pinsel("#F516151C");
            toast.BorderBrush = Stil.Pinsel("#66E45CAE");
            toast.BorderThickness = new Thickness(1);
            toast.Padding = new Thickness(18, 16, 16, 16);
            toast.Effect = new DropShadowEffect { BlurRadius = 30, ShadowDepth = 8, Opacity = 0.55, Color = Colors.Black };

            var s = new StackPanel();
            var strich = new Border { Height = 3, Width = 40, CornerRadius = new CornerRadius(2), Background = Stil.Haupt, HorizontalAlignment = HorizontalAlignment.Left };
            s.Children.Add(strich);
            var titel = Stil.Schrift("ABSTURZBERICHT GESENDET", 12, FontWeights.Black, 0.08, Brushes.White);
            titel.HorizontalAlignment = HorizontalAlignment.Left;
            titel.Margin = new Thickness(0, 12, 0, 0);
            s.Children.Add(titel);
            toastText = Stil.Zeile("", 12.5, FontWeights.Normal, "#D6D2DC");
            toastText.TextWrapping = TextWrapping.Wrap;
            toastText.LineHeight = 19;
            toastText.Margin = new Thickness(0, 8, 0, 0);
            s.Children.Add(toastText);

            var knoepfe = new StackPanel();
            knoepfe.Orientation = System.Windows.Controls.Orientation.Horizontal;
            knoepfe.Margin = new Thickness(0, 14, 0, 0);
            var cacheK = Stil.Klein("CACHE LEEREN", Stil.Verlauf(new[] { "#FF8A5C", "#FFB35C" }),
                Stil.SymEimer);
            cacheK.Click += (s2, e2) => ToastCacheLeeren();
            knoepfe.Children.Add(cacheK);
            var zu = Stil.Klein("SCHLIESSEN", null, null);
            zu.Margin = new Thickness(8, 0, 0, 0);
            zu.Click += (s2, e2) => toast.Visibility = Visibility.Collapsed;
            knoepfe.Children.Add(zu);
            s.Children.Add(knoepfe);

            toast.Child = s;
            return toast;
        }

        System.Windows.Controls.CheckBox Schalter(string text, bool an, string tipp, Action<bool> geaendert)
        {
            var c = new System.Windows.Controls.CheckBox();
            c.Style = Stil.Vorlage("Schalter");
            c.Content = text;
            // IsChecked is set before the handlers are attached, so the starting value does not
            // call geaendert. Every later tick or untick reports the new state.
            c.IsChecked = an;
            c.ToolTip = tipp;
            c.VerticalAlignment = VerticalAlignment.Center;
            c.Checked += (s, e) => geaendert(true);
            c.Unchecked += (s, e) => geaendert(false);
            return c;
        }

        // Zwei Zustände – verbunden (Discord-Name + Trennen) oder Einladung.
        void KontoAnzeigen()
        {
            // The area does not exist yet before the content is built, and a call at that point
            // does nothing.
            if (kontoBereich == null) return;
            // The area is rebuilt from scratch on each call, so calling this after the link state
            // changes replaces the old controls.
            kontoBereich.Children.Clear();
            if (Konto.Verbunden)
            {
                var box = new Border();
                box.Height = 30;
                box.CornerRadius = new CornerRadius(15);
                box.Background = Stil.Pinsel("#1AFFFFFF");
                box.BorderBrush = Stil.Pinsel("#29FFFFFF");
                box.BorderThickness = new Thickness(1);
                box.Padding = new Thickness(14, 0, 4, 0);
                var zeile = new StackPanel();
                zeile.Orientation = System.Windows.Controls.Orientation.Horizontal;
                zeile.VerticalAlignment = VerticalAlignment.Center;
                var name = Stil.Zeile("Verbunden als " + (Konto.DiscordName ?? "…"), 12.5, FontWeights.SemiBold, Stil.Text);
                name.VerticalAlignment = VerticalAlignment.Center;
                name.Margin = new Thickness(0, 0, 10, 1);
                name.MaxWidth = 210;
                name.TextTrimming = TextTrimming.CharacterEllipsis;
                name.ToolTip = Konto.SollName != null ? "Name in FiveM und TeamSpeak: " + Konto.SollName : null;
                zeile.Children.Add(name);
                var trennen = Stil.Klein("TRENNEN", null, null);
                trennen.Height = 22;
                trennen.Padding = new Thickness(9, 0, 9, 0);
                trennen.ToolTip = "Verbindung zwischen Launcher und Discord-Konto lösen";
                // Disconnecting asks first, forgets the token, rebuilds the view in its unlinked
                // state and checks again.
                trennen.Click += (s, e) => DiscordTrennen();
                zeile.Children.Add(trennen);
                box.Child = zeile;
                kontoBereich.Children.Add(box);
            }
            else
            {
                // While a connection is pending, the button shows the waiting text, loses its
                // accent brush and is disabled, so a second connection cannot be started.
                var einladung = Stil.Klein(verbindetGerade ? "WARTE AUF ANMELDUNG …" : "MIT DISCORD VERBINDEN",
                    verbindetGerade ? null : Stil.Haupt, null);
                einladung.Height = 30;
                einladung.IsEnabled = !verbindetGerade;
                einladung.ToolTip = "Freiwillig: verknüpft den Launcher mit deinem KESTREL Konto (Namen prüfen, Absturzberichte zuordnen)";
                einladung.Click += async (a, b) => await MitDiscordVerbinden();
                kontoBereich.Children.Add(einladung);
            }
        }

        Schritt NeuerSchritt(string nr, string name, Func<Ergebnis> pruefen, string f1, string f2)
        {
            // Each step starts in the Pruefe state with "Wird geprüft …" until its check runs.
            // Steps are appended to schritte, so call order sets the list order.
            var s = new Schritt();
            s.Nr = nr;
            s.Name = name;
            s.Pruefen = pruefen;
            s.Farbe1 = f1;
            s.Farbe2 = f2;
            s.Farbe = Stil.Verlauf(new[] { f1, f2 });
            s.Ergebnis = new Ergebnis(Ampel.Pruefe, "Wird geprüft …", "", null);
            schritte.Add(s);
            return s;
        }
    }
}
