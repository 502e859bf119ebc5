/*
 * Builds and drives the main WPF window of the Edge Manager tool: it loads the window from XAML,
 * looks up its named controls, builds the module cards and tool rows in code, and wires every
 * button, radio and checkbox to an action. Each action runs an engine call on a worker thread
 * through a fresh bridge whose log and progress events are marshalled back to the UI thread. The
 * returned status is stored in Status and pushed into the hero, banners, tiles, module lists,
 * sidebar and about page by Render. Busy, ReadOnly and Initializing are shared by most handlers
 * and gate which controls are enabled, whether settings are saved and whether a second operation
 * may start.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;

namespace EdgeManager
{
    /// <summary>Contrôleur principal : relie l'interface aux actions et garde l'état de l'écran.</summary>
    public sealed class MainController
    {
        /// <summary>
        /// The window loaded from MainWindow.xaml; every control reference below is resolved from
        /// it by name, so it must be assigned before any E&lt;T&gt; call.
        /// </summary>
        public readonly Window Window;

        /// <summary>
        /// Shared settings object; handlers mutate its properties and call Save, except while
        /// Initializing is true for the preset and module-selection paths.
        /// </summary>
        private readonly Settings S;
        /// <summary>
        /// True when the app runs without administrator rights; it disables the modifying actions
        /// and makes EnsureWritable offer an elevated relaunch instead.
        /// </summary>
        private readonly bool ReadOnly;
        /// <summary>
        /// Last status snapshot from the engine; null until the first successful refresh, and
        /// several handlers check it for null before reading module states.
        /// </summary>
        private StatusModel Status;
        /// <summary>
        /// Set only through SetBusy; while true, new actions, refreshes and window closing are
        /// refused so only one engine call runs at a time.
        /// </summary>
        private bool Busy;
        /// <summary>
        /// True from construction until the window's Loaded event, so Checked events raised while
        /// the window is being set up do not write settings to disk.
        /// </summary>
        private bool Initializing = true;
        /// <summary>
        /// Created lazily on the first toast and reused afterwards, so restarting it extends the
        /// display time instead of stacking timers.
        /// </summary>
        private DispatcherTimer ToastTimer;
        /// <summary>
        /// Plain-text copy of every log line of the session; clearing the log view does not touch
        /// it, so copy and report export still contain the full session.
        /// </summary>
        private readonly StringBuilder LogText = new StringBuilder();

        // Références des contrôles (chargés par nom depuis MainWindow.xaml)
        private readonly Grid RootGrid, HeroBusy, TitleSpinner, HeroSpinner, AboutGrid;
        /// <summary>
        /// Navigation radios in the same order as Pages; WireNavigation and ShowPage rely on index
        /// i of one matching index i of the other.
        /// </summary>
        private readonly RadioButton NavDashboard, NavModules, NavJournal, NavTools, NavAbout;
        private readonly RadioButton PresetRecommended, PresetStrict;
        /// <summary>
        /// Page index 2 is the journal page, which ShowResultDialog opens directly.
        /// </summary>
        private readonly FrameworkElement[] Pages;
        private readonly RadioButton[] NavItems;
        private readonly StackPanel Banners, ModuleSummary, ModuleCards, ToolRows, SearchPanel;
        private readonly WrapPanel HeroMeta;
        private readonly Ellipse HeroHalo, HeroRing, SideStatusDot;
        private readonly TextBlock HeroIcon, HeroTitle, HeroText, HeroBusyText, HeroBusyPct, PresetHint;
        private readonly TextBlock TitleText, SideStatusText, SideVersion;
        private readonly TextBlock TileEdgeValue, TileEdgeSub, TileWvValue, TileWvSub, TileBrowserValue, TileBrowserSub;
        private readonly TextBlock TileProcValue, TileProcSub, ToastIcon, ToastText, AboutVersion, JournalSubtitle;
        private readonly ProgressBar TopProgress, HeroProgress;
        /// <summary>
        /// BtnDisable, BtnEnable, BtnApplySel and BtnRestoreSel are also collected in
        /// ActionButtons, which ApplyAccessState disables while busy or read-only.
        /// </summary>
        private readonly Button BtnDisable, BtnEnable, BtnRefresh, BtnApplySel, BtnRestoreSel, BtnMax;
        private readonly RichTextBox LogBox;
        private readonly Border Toast;
        private readonly CheckBox OptRedirect, OptRestorePoint;
        private readonly TextBox CliText;
        /// <summary>
        /// Checkbox of each module card keyed by module id, filled once by BuildModuleCards and
        /// read by SelectedModules, SelectModules and ApplyAccessState.
        /// </summary>
        private readonly Dictionary<string, CheckBox> ModuleChecks = new Dictionary<string, CheckBox>();
        /// <summary>
        /// Hosts for each card's state chip and detail text, keyed by module id so
        /// RenderModuleCards can swap their content without rebuilding the cards.
        /// </summary>
        private readonly Dictionary<string, ContentControl> CardChips = new Dictionary<string, ContentControl>();
        private readonly Dictionary<string, TextBlock> CardDetails = new Dictionary<string, TextBlock>();
        private readonly List<Button> ActionButtons = new List<Button>();
        /// <summary>
        /// Maps the search-engine id stored in settings to its radio button; the same ids are
        /// passed to OnSearchEngineChanged and to the engine.
        /// </summary>
        private readonly Dictionary<string, RadioButton> SearchRadios = new Dictionary<string, RadioButton>();

        /// <summary>
        /// Loads the window, resolves all named controls, builds the dynamic parts and attaches the
        /// handlers; any missing XAML element throws from E&lt;T&gt; and aborts construction.
        /// </summary>
        public MainController(Settings settings, bool readOnly)
        {
            S = settings;
            ReadOnly = readOnly;
            // The cast throws if the XAML root is not a Window.
            Window = (Window)Res.Xaml("MainWindow.xaml");
            // A failure to load the icon is ignored so the window still opens with the default
            // icon.
            try { Window.Icon = Res.Icon(); } catch { }
            Window.Title = "Edge Manager 3.0.0";

            RootGrid = E<Grid>("RootGrid");
            NavDashboard = E<RadioButton>("NavDashboard"); NavModules = E<RadioButton>("NavModules");
            NavJournal = E<RadioButton>("NavJournal"); NavTools = E<RadioButton>("NavTools"); NavAbout = E<RadioButton>("NavAbout");
            NavItems = new[] { NavDashboard, NavModules, NavJournal, NavTools, NavAbout };
            // Same order as NavItems above; a page added to the XAML needs an entry at the
            // matching index in both arrays.
            Pages = new FrameworkElement[] { E<FrameworkElement>("PageDashboard"), E<FrameworkElement>("PageModules"), E<FrameworkElement>("PageJournal"), E<FrameworkElement>("PageTools"), E<FrameworkElement>("PageAbout") };
            Banners = E<StackPanel>("Banners"); ModuleSummary = E<StackPanel>("ModuleSummary"); ModuleCards = E<StackPanel>("ModuleCards");
            ToolRows = E<StackPanel>("ToolRows"); SearchPanel = E<StackPanel>("SearchPanel"); HeroMeta = E<WrapPanel>("HeroMeta");
            HeroHalo = E<Ellipse>("HeroHalo"); HeroRing = E<Ellipse>("HeroRing"); SideStatusDot = E<Ellipse>("SideStatusDot");
            HeroIcon = E<TextBlock>("HeroIcon"); HeroTitle = E<TextBlock>("HeroTitle"); HeroText = E<TextBlock>("HeroText");
            HeroBusy = E<Grid>("HeroBusy"); HeroBusyText = E<TextBlock>("HeroBusyText"); HeroBusyPct = E<TextBlock>("HeroBusyPct");
            HeroSpinner = E<Grid>("HeroSpinner"); TitleSpinner = E<Grid>("TitleSpinner"); PresetHint = E<TextBlock>("PresetHint");
            TitleText = E<TextBlock>("TitleText"); SideStatusText = E<TextBlock>("SideStatusText"); SideVersion = E<TextBlock>("SideVersion");
            TileEdgeValue = E<TextBlock>("TileEdgeValue"); TileEdgeSub = E<TextBlock>("TileEdgeSub");
            TileWvValue = E<TextBlock>("TileWvValue"); TileWvSub = E<TextBlock>("TileWvSub");
            TileBrowserValue = E<TextBlock>("TileBrowserValue"); TileBrowserSub = E<TextBlock>("TileBrowserSub");
            TileProcValue = E<TextBlock>("TileProcValue"); TileProcSub = E<TextBlock>("TileProcSub");
            ToastIcon = E<TextBlock>("ToastIcon"); ToastText = E<TextBlock>("ToastText"); Toast = E<Border>("Toast");
            AboutVersion = E<TextBlock>("AboutVersion"); AboutGrid = E<Grid>("AboutGrid"); JournalSubtitle = E<TextBlock>("JournalSubtitle");
            TopProgress = E<ProgressBar>("TopProgress"); HeroProgress = E<ProgressBar>("HeroProgress");
            BtnDisable = E<Button>("BtnDisable"); BtnEnable = E<Button>("BtnEnable"); BtnRefresh = E<Button>("BtnRefresh");
            BtnApplySel = E<Button>("BtnApplySel"); BtnRestoreSel = E<Button>("BtnRestoreSel"); BtnMax = E<Button>("BtnMax");
            PresetRecommended = E<RadioButton>("PresetRecommended"); PresetStrict = E<RadioButton>("PresetStrict");
            LogBox = E<RichTextBox>("LogBox");
            OptRedirect = E<CheckBox>("OptRedirect"); OptRestorePoint = E<CheckBox>("OptRestorePoint"); CliText = E<TextBox>("CliText");
            SearchRadios["bing"] = E<RadioButton>("SeBing"); SearchRadios["google"] = E<RadioButton>("SeGoogle");
            SearchRadios["duckduckgo"] = E<RadioButton>("SeDuck"); SearchRadios["qwant"] = E<RadioButton>("SeQwant");
            SearchRadios["ecosia"] = E<RadioButton>("SeEcosia"); SearchRadios["brave"] = E<RadioButton>("SeBrave");
            // Tool-row buttons are handled separately in ApplyAccessState because some of them
            // stay usable in read-only mode.
            ActionButtons.AddRange(new[] { BtnDisable, BtnEnable, BtnApplySel, BtnRestoreSel });

            // InitLog runs first because it replaces the log document that AppendLog writes into.
            InitLog();
            WireChrome();
            WireNavigation();
            // The cards must exist before InitOptions and ApplyAccessState, which reach the module
            // checkboxes through ModuleChecks.
            BuildModuleCards();
            BuildToolRows();
            InitOptions();
            InitCli();

            AboutVersion.Text = "Version 3.0.0  ·  PelbeVex";
            SideVersion.Text = "Version 3.0.0  ·  " + (ReadOnly ? "Lecture seule" : "Administrateur");

            // The dashboard button ignores the checked cards: the Strict preset sends every module
            // id, any other preset sends only the recommended ones.
            BtnDisable.Click += delegate { DoDisable(PresetStrict.IsChecked == true ? ModuleInfo.Ids : ModuleInfo.Recommendeds, true); };
            // Passing null asks DoEnable for a full restore rather than a per-module one.
            BtnEnable.Click += delegate { DoEnable(null); };
            BtnRefresh.Click += async delegate { await RefreshAsync(); };
            BtnApplySel.Click += delegate { DoDisable(SelectedModules(), false); };
            BtnRestoreSel.Click += delegate { DoEnable(SelectedModules()); };
            E<Button>("SelRecommended").Click += delegate { SelectModules(ModuleInfo.Recommendeds); };
            E<Button>("SelAll").Click += delegate { SelectModules(ModuleInfo.Ids); };
            // An empty array unchecks every card, since SelectModules sets each box to whether its
            // id is in the list.
            E<Button>("SelNone").Click += delegate { SelectModules(new string[0]); };
            E<Button>("BtnLogCopy").Click += delegate { try { Clipboard.SetText(LogText.ToString()); ShowToast("Success", "Journal copié dans le presse-papiers."); } catch { } };
            // Clears only the displayed paragraphs; LogText keeps the lines for copy and export.
            E<Button>("BtnLogClear").Click += delegate { LogBox.Document.Blocks.Clear(); };
            E<Button>("BtnLogFolder").Click += delegate { OpenFolderOrToast(AppInfo.LogDir); };
            E<Button>("BtnCopyCli").Click += delegate { try { Clipboard.SetText(CliText.Text); ShowToast("Success", "Commandes copiées."); } catch { } };
            E<Hyperlink>("AboutLink").Click += delegate { Native.OpenUrl("https://pelbevex.fr/software/edge-manager"); };
            // Handlers are attached before the preset radio is set below, so setting it raises
            // OnPresetChanged while Initializing is still true and nothing is saved.
            PresetRecommended.Checked += delegate { OnPresetChanged("Recommended"); };
            PresetStrict.Checked += delegate { OnPresetChanged("Strict"); };

            (S.Preset == "Strict" ? PresetStrict : PresetRecommended).IsChecked = true;
            // Called explicitly as well because Checked does not fire if the chosen radio was
            // already checked in the XAML, and the hint text must still be set.
            OnPresetChanged(S.Preset);

            Window.SourceInitialized += delegate { Native.ApplyWindowFrame(Window, Theme.IsDark); };
            // Initializing is cleared only once the window is loaded, then the first status scan
            // runs; settings changes from then on are saved.
            Window.Loaded += async delegate
            {
                StartSpinner(TitleSpinner);
                StartSpinner(HeroSpinner);
                Initializing = false;
                await RefreshAsync();
            };
            Window.KeyDown += async delegate (object s, KeyEventArgs e)
            {
                // F5 refreshes only when idle; RefreshAsync also returns early when busy.
                if (e.Key == Key.F5 && !Busy) { await RefreshAsync(); }
            };
            Window.Closing += delegate (object s, CancelEventArgs e)
            {
                // Closing is cancelled while an engine call runs, so the window cannot close under
                // a running operation.
                if (Busy) { e.Cancel = true; ShowToast("Warning", "Une opération est en cours : patientez quelques secondes."); }
            };
            // Sets the initial enabled state, which in read-only mode already disables the action
            // buttons.
            ApplyAccessState();
        }

        /// <summary>
        /// Looks up a named element and casts it; a missing name and a wrong type both give null
        /// from the as-cast and throw with the element name.
        /// </summary>
        private T E<T>(string name) where T : class
        {
            T found = Window.FindName(name) as T;
            if (found == null) { throw new InvalidOperationException("Élément d'interface introuvable : " + name); }
            return found;
        }

        // ------------------------------------------------------------------ fenêtre

        private void WireChrome()
        {
            E<Button>("BtnMin").Click += delegate { Window.WindowState = WindowState.Minimized; };
            BtnMax.Click += delegate { Window.WindowState = Window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; };
            E<Button>("BtnClose").Click += delegate { Window.Close(); };
            Window.StateChanged += delegate
            {
                bool max = Window.WindowState == WindowState.Maximized;
                // While maximised the root content gets an 8-unit margin on each side, removed
                // again when the window is restored.
                RootGrid.Margin = max ? new Thickness(8) : new Thickness(0);
                BtnMax.Content = max ? "\uE923" : "\uE922";
                BtnMax.ToolTip = max ? "Restaurer" : "Agrandir";
            };
        }

        /// <summary>
        /// Each radio's Checked event shows the page with the same index.
        /// </summary>
        private void WireNavigation()
        {
            for (int i = 0; i < NavItems.Length; i++)
            {
                // The loop index is copied so each handler keeps its own value instead of the
                // final loop value.
                int index = i;
                NavItems[i].Checked += delegate { ShowPage(index); };
            }
        }

        /// <summary>
        /// Shows exactly one page and collapses the others; it also checks the matching nav radio
        /// when called from code, and the check is skipped if already set so Checked does not loop
        /// back.
        /// </summary>
        private void ShowPage(int index)
        {
            for (int i = 0; i < Pages.Length; i++) { Pages[i].Visibility = i == index ? Visibility.Visible : Visibility.Collapsed; }
            if (NavItems[index].IsChecked != true) { NavItems[index].IsChecked = true; }
        }

        /// <summary>
        /// Gives the grid its own RotateTransform and spins it 0 to 360 degrees every 0.9 s with no
        /// end; visibility is driven separately by SetBusy.
        /// </summary>
        private static void StartSpinner(Grid g)
        {
            RotateTransform rotate = new RotateTransform();
            g.RenderTransform = rotate;
            rotate.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9))
            {
                RepeatBehavior = RepeatBehavior.Forever
            });
        }

        /// <summary>
        /// Recomputes enabled flags from Busy and ReadOnly: modifying buttons need both idle and
        /// writable, while module checkboxes, preset radios and refresh need only idle, so a
        /// read-only user can still select modules.
        /// </summary>
        private void ApplyAccessState()
        {
            bool canAct = !Busy && !ReadOnly;
            foreach (Button b in ActionButtons) { b.IsEnabled = canAct; }
            foreach (CheckBox c in ModuleChecks.Values) { c.IsEnabled = !Busy; }
            PresetRecommended.IsEnabled = PresetStrict.IsEnabled = !Busy;
            BtnRefresh.IsEnabled = !Busy;
            foreach (object child in ToolRows.Children)
            {
                // Tool rows are Grids whose Tag holds their button (set in AddToolRow); separator
                // Borders have no Tag and are skipped.
                Button b = (child as FrameworkElement)?.Tag as Button;
                // A tool button tagged "ro" stays usable in read-only mode; all tool buttons are
                // disabled while busy.
                if (b != null) { b.IsEnabled = !Busy && (!ReadOnly || "ro".Equals(b.Tag)); }
            }
        }

        /// <summary>
        /// Switches the busy overlay, spinners, progress bars and cursor together and resets both
        /// progress values to 0, then reapplies control enablement.
        /// </summary>
        private void SetBusy(bool busy, string text, bool withProgress)
        {
            Busy = busy;
            HeroBusy.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            HeroProgress.Visibility = withProgress ? Visibility.Visible : Visibility.Collapsed;
            TitleSpinner.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            // Hidden rather than Collapsed keeps the top bar's layout space when it is not shown.
            TopProgress.Visibility = (busy && withProgress) ? Visibility.Visible : Visibility.Hidden;
            TopProgress.Value = 0;
            HeroProgress.Value = 0;
            HeroBusyText.Text = text ?? "";
            HeroBusyPct.Text = "";
            // The title text mirrors the busy text and is blanked when idle.
            TitleText.Text = busy ? text : "";
            // A null cursor lets the window fall back to its normal cursor.
            Window.Cursor = busy ? Cursors.AppStarting : null;
            ApplyAccessState();
        }

        /// <summary>
        /// Applies an engine progress report to both bars and the percentage label; for example
        /// (40, "") updates the numbers but keeps the previous step text.
        /// </summary>
        private void OnProgress(int percent, string text)
        {
            // Reports posted to the dispatcher can arrive after SetBusy(false); they are dropped
            // here so the cleared bars are not refilled.
            if (!Busy) { return; }
            if (!string.IsNullOrEmpty(text)) { HeroBusyText.Text = text; TitleText.Text = text; }
            HeroBusyPct.Text = percent + " %";
            HeroProgress.Value = percent;
            TopProgress.Value = percent;
        }

        /// <summary>
        /// Creates a new bridge per call and runs Engine.Run on the thread pool; the bridge's
        /// events come from that worker thread, so they are posted to the UI thread with
        /// BeginInvoke before touching any control.
        /// </summary>
        private Task<EngineResult> RunEngineAsync(string action, Dictionary<string, object> parameters)
        {
            EngineBridge bridge = new EngineBridge();
            bridge.LogReceived += delegate (string level, string msg) { Window.Dispatcher.BeginInvoke((Action)delegate { AppendLog(level, msg); }); };
            bridge.ProgressChanged += delegate (int pct, string txt) { Window.Dispatcher.BeginInvoke((Action)delegate { OnProgress(pct, txt); }); };
            return Task.Run(() => Engine.Run(action, parameters, bridge));
        }

        // ------------------------------------------------------------------ actions

        private async Task RefreshAsync()
        {
            // Also guards RunAction's follow-up call: that call works only because RunAction
            // clears Busy first.
            if (Busy) { return; }
            SetBusy(true, "Analyse du système…", false);
            EngineResult r = await RunEngineAsync("Status", null);
            SetBusy(false, null, false);
            // An engine error is logged and shown in the hero text, and the earlier snapshot stays
            // on screen.
            if (r.Error != null) { AppendLog("ERROR", "Analyse impossible : " + r.Error.Message); HeroTitle.Text = "Analyse impossible"; HeroText.Text = r.Error.Message; return; }
            PSObject data = r.Find("Overall");
            // A result with no "Overall" object is logged and leaves Status unchanged.
            if (data == null) { AppendLog("ERROR", "Le moteur n'a renvoyé aucun état."); return; }
            Status = StatusModel.From(data);
            Render();
        }

        /// <summary>
        /// Common path for every modifying action: busy with progress, run the engine, leave busy,
        /// rescan, then report the outcome.
        /// </summary>
        private async Task RunAction(string action, Dictionary<string, object> parameters, string busyText, string successText)
        {
            SetBusy(true, busyText, true);
            EngineResult r = await RunEngineAsync(action, parameters);
            // The result summary is built before the refresh so the rescan cannot affect what is
            // reported.
            ActionResult result = ActionResult.From(r);
            if (r.Error != null) { AppendLog("ERROR", r.Error.Message); }
            // Busy must be cleared before RefreshAsync, otherwise its own Busy check would skip
            // the rescan.
            SetBusy(false, null, false);
            // The toast or error dialog appears only after the screen shows the post-action state.
            await RefreshAsync();
            if (result.Success) { ShowToast("Success", successText); }
            else { ShowResultDialog(result); }
        }

        /// <summary>
        /// Lists each result line as its title, or its module id when no title is given, followed
        /// by its message; ERROR lines get the same "!" prefix used for warning items passed
        /// elsewhere.
        /// </summary>
        private void ShowResultDialog(ActionResult result)
        {
            List<string> details = result.Lines.Select(l => (l.Status == "ERROR" ? "!" : "") + (string.IsNullOrEmpty(l.Title) ? l.Module : l.Title) + " : " + l.Message).ToList();
            // Exit code 2 is treated as partial success with a warning dialog; any other failing
            // code gets the error wording.
            bool partial = result.ExitCode == 2;
            int choice = Dialogs.Show(Window, partial ? DialogKind.Warning : DialogKind.Error,
                partial ? "Opération terminée avec des erreurs" : "L'opération a échoué",
                partial ? "Certaines étapes n'ont pas pu être réalisées. Les autres ont été appliquées normalement et restent réversibles." : "Aucune modification n'a pu être appliquée. Consultez le journal pour le détail.",
                details, new[] { new DialogButton("Voir le journal", "SecondaryButton", false, false), new DialogButton("Fermer", "PrimaryButton", true, true) });
            // Button 0 is "Voir le journal", which opens the journal page at index 2.
            if (choice == 0) { ShowPage(2); }
        }

        /// <summary>
        /// Returns true only in admin mode; in read-only mode it always returns false, offering a
        /// relaunch that ends this process if it succeeds.
        /// </summary>
        private bool EnsureWritable()
        {
            if (!ReadOnly) { return true; }
            int r = Dialogs.Show(Window, DialogKind.Warning, "Droits administrateur requis", "Edge Manager est ouvert en lecture seule. Relancez-le en tant qu'administrateur pour modifier la configuration.", null,
                new[] { new DialogButton("Annuler", "SecondaryButton", false, true), new DialogButton("Relancer en administrateur", "PrimaryButton", true, false) });
            // Index 1 is the "Relancer en administrateur" button.
            if (r == 1) { RelaunchElevated(); }
            return false;
        }

        /// <summary>
        /// Releases the instance before starting the elevated copy and shuts this one down; if
        /// elevation throws Win32Exception, the instance is claimed again and the app stays
        /// read-only.
        /// </summary>
        private void RelaunchElevated()
        {
            try { Gui.ReleaseInstance(); Elevation.StartElevated(""); Application.Current.Shutdown(); }
            catch (Win32Exception) { Gui.ClaimInstance(); ShowToast("Warning", "Élévation refusée : Edge Manager reste en lecture seule."); }
        }

        // ------------------------------------------------------------------ modules

        private async void DoDisable(string[] modules, bool fromDashboard)
        {
            if (Busy || !EnsureWritable()) { return; }
            // An empty selection stops here with a toast instead of running the engine with no
            // modules.
            if (modules.Length == 0) { ShowToast("Warning", "Sélectionnez au moins un module."); return; }
            // Blocking while Edge is the default browser gets a three-way prompt: 0 cancels, 1
            // continues, 2 opens the Windows default-apps page and stops.
            if (Status != null && Status.DefaultIsEdge && modules.Contains("Block"))
            {
                int pre = Dialogs.Show(Window, DialogKind.Warning, "Edge est votre navigateur par défaut", "Une fois Edge bloqué, les liens ne pourront plus s'ouvrir automatiquement. Choisissez d'abord un autre navigateur par défaut dans les paramètres Windows.", null,
                    new[] { new DialogButton("Annuler", "GhostButton", false, true), new DialogButton("Continuer quand même", "SecondaryButton", false, false), new DialogButton("Choisir un navigateur", "PrimaryButton", true, false) });
                if (pre == 2) { Native.OpenUrl("ms-settings:defaultapps"); return; }
                // Any result other than "continue", including closing the dialog, abandons the
                // action.
                if (pre != 1) { return; }
            }
            // Select keeps the order of modules, so an index found in modules points to the same
            // entry in names.
            List<string> names = modules.Select(m => ModuleInfo.Get(m).Title).ToList();
            if (modules.Contains("Block") && S.Redirect) { names[Array.IndexOf(modules, "Block")] += " (avec redirection des liens)"; }
            // Extra notes are appended after the module titles; entries starting with "!" are the
            // warning lines of the confirmation.
            if (Status != null && Status.EdgeProcesses > 0 && modules.Contains("Block")) { names.Add("!Edge est ouvert : il va être fermé (les onglets non enregistrés seront perdus)."); }
            if (modules.Contains("Tasks") || modules.Contains("Services")) { names.Add("!Les mises à jour automatiques de WebView2 seront suspendues."); }
            if (modules.Contains("Hosts")) { names.Add("!Microsoft Defender peut signaler la modification du fichier hosts."); }
            if (Status != null && Status.Legacy.Count > 0) { names.Add("Les résidus de la version 2.0 seront nettoyés au passage."); }
            if (S.RestorePoint) { names.Add("Un point de restauration système sera créé au préalable."); }
            string title = fromDashboard ? "Désactiver Microsoft Edge ?" : "Appliquer les modules sélectionnés ?";
            if (!Dialogs.Confirm(Window, DialogKind.Question, title,
                "Les protections suivantes vont être appliquées. Tout reste réversible à l'aide de « Restaurer Edge ».",
                names, fromDashboard ? "Désactiver Edge" : "Appliquer")) { return; }
            // The engine receives the module array and, when redirection is on, the executable
            // path and search engine; without them the block is applied without redirection.
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters["Modules"] = modules;
            if (S.Redirect) { parameters["RedirectorSource"] = AppInfo.ExePath; parameters["SearchEngine"] = S.SearchEngine; }
            if (S.RestorePoint) { parameters["RestorePoint"] = true; }
            await RunAction("Disable", parameters, "Désactivation de Microsoft Edge…", fromDashboard ? "Microsoft Edge a été désactivé." : "Modules appliqués avec succès.");
        }

        /// <summary>
        /// Null means a full restore with no Modules parameter, while a non-null array restores
        /// only those modules and must not be empty.
        /// </summary>
        private async void DoEnable(string[] modules)
        {
            if (Busy || !EnsureWritable()) { return; }
            if (modules != null && modules.Length == 0) { ShowToast("Warning", "Sélectionnez au moins un module."); return; }
            bool all = modules == null;
            List<string> items = new List<string>();
            // A full restore lists fixed explanatory lines instead of module titles.
            if (all) { items.Add("Toutes les modifications d'Edge Manager sont annulées."); items.Add("Les valeurs d'origine du registre, des services et des tâches sont rétablies."); items.Add("Les raccourcis retirés sont remis en place."); }
            else { items.AddRange(modules.Select(m => ModuleInfo.Get(m).Title)); }
            if (!Dialogs.Confirm(Window, DialogKind.Question, all ? "Restaurer Microsoft Edge ?" : "Restaurer les modules sélectionnés ?",
                all ? "Edge retrouvera exactement l'état dans lequel il se trouvait avant l'intervention d'Edge Manager." : "Les modules suivants vont être retirés et leurs valeurs d'origine rétablies.",
                items, "Restaurer", false)) { return; }
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            if (!all) { parameters["Modules"] = modules; }
            await RunAction("Enable", parameters, "Restauration de Microsoft Edge…", all ? "Microsoft Edge a été restauré dans son état d'origine." : "Modules restaurés.");
        }

        /// <summary>
        /// Removes legacy items found by the last scan; with no scan yet (Status null) it still
        /// asks, with no item list.
        /// </summary>
        private async void DoRepair()
        {
            if (Busy || !EnsureWritable()) { return; }
            // When a scan exists and found nothing, only an info dialog is shown and the engine is
            // not called.
            if (Status != null && Status.Legacy.Count == 0) { Dialogs.Info(Window, "Aucun résidu détecté", "Ce poste ne contient aucun réglage hérité de la version 2.0."); return; }
            List<string> items = Status != null ? Status.Legacy.Select(l => l.Description).ToList() : null;
            if (!Dialogs.Confirm(Window, DialogKind.Question, "Réparer les résidus de la version 2.0 ?",
                "Les réglages incorrects ou inutiles suivants vont être retirés :", items, "Réparer")) { return; }
            await RunAction("Repair", new Dictionary<string, object>(), "Réparation en cours…", "Résidus de la version 2.0 nettoyés.");
        }

        /// <summary>
        /// Deletes the current user's Edge data after a confirmation, with no per-item choice.
        /// </summary>
        private async void DoCleanData()
        {
            if (Busy || !EnsureWritable()) { return; }
            if (!Dialogs.Confirm(Window, DialogKind.Error, "Supprimer les données de navigation Edge ?",
                "Cette opération est irréversible. Les éléments suivants de l'utilisateur " + Environment.UserName + " seront définitivement effacés :",
                new List<string> { "Favoris et historique", "Mots de passe et données de formulaires enregistrés", "Extensions, cookies et cache", "!Edge sera fermé s'il est ouvert." }, "Supprimer définitivement", true)) { return; }
            await RunAction("CleanUserData", new Dictionary<string, object>(), "Suppression des données Edge…", "Données de navigation Edge supprimées.");
        }

        // ------------------------------------------------------------------ rendu

        private void Render()
        {
            if (Status == null) { return; }
            RenderHero();
            RenderBanners();
            RenderTiles();
            RenderModuleSummary();
            RenderModuleCards();
            RenderAbout();
            RenderSidebar();
        }

        /// <summary>
        /// Name of the default browser, or a generic phrase when the scan found none; reads Status
        /// without a null check, so only call it after a snapshot exists.
        /// </summary>
        private string BrowserLabel
        {
            get { return !string.IsNullOrEmpty(Status.DefaultBrowserName) ? Status.DefaultBrowserName : "votre navigateur par défaut"; }
        }

        /// <summary>
        /// Picks wording, icon and colour resources from Status.Overall ("Protected", "Partial",
        /// anything else) and from whether Edge is installed, then rebuilds the meta chips under
        /// the title.
        /// </summary>
        private void RenderHero()
        {
            string tone, soft, glyph;
            switch (Status.Overall)
            {
                case "Protected":
                    tone = "Success"; soft = "SuccessSoft"; glyph = "\uEA18";
                    HeroTitle.Text = Status.EdgeInstalled ? "Microsoft Edge est désactivé" : "Microsoft Edge est bloqué";
                    HeroText.Text = Status.EdgeInstalled ? "Edge ne peut plus être lancé ni mis à jour sur ce poste." : "Edge n'est pas installé : sa réinstallation et toute exécution future sont bloquées.";
                    if (Status.BlockMode == "Redirect") { HeroText.Text += " Les liens qui lui étaient destinés s'ouvrent dans " + BrowserLabel + "."; }
                    break;
                case "Partial":
                    tone = "Warning"; soft = "WarningSoft"; glyph = "\uE7BA";
                    HeroTitle.Text = "Protection partielle";
                    HeroText.Text = Status.Module("Block").IsApplied
                        ? "Edge est bloqué, mais certaines stratégies ne sont pas en place. Désactivez Edge à nouveau pour compléter la protection."
                        : "Certaines protections sont en place, mais Edge peut encore être lancé. Désactivez Edge pour compléter la protection.";
                    break;
                default:
                    tone = "Info"; soft = "InfoSoft";
                    if (Status.EdgeInstalled)
                    {
                        glyph = "\uE774"; HeroTitle.Text = "Microsoft Edge est actif";
                        HeroText.Text = "Aucune protection n'est appliquée. « Désactiver Edge » bloque son exécution et ses mises à jour, de façon entièrement réversible.";
                    }
                    else
                    {
                        glyph = "\uE946"; HeroTitle.Text = "Microsoft Edge n'est pas installé";
                        HeroText.Text = "Windows Update ou Microsoft Edge Update peuvent toutefois le réinstaller. Appliquez la protection pour l'en empêcher.";
                    }
                    break;
            }
            HeroIcon.Text = glyph;
            // Resource references, not fixed brushes, so a theme change recolours the hero without
            // re-rendering.
            HeroIcon.SetResourceReference(TextBlock.ForegroundProperty, tone);
            HeroHalo.SetResourceReference(Shape.FillProperty, soft);
            HeroRing.SetResourceReference(Shape.StrokeProperty, tone);

            HeroMeta.Children.Clear();
            if (Status.AppliedModules.Count > 0)
            {
                HeroMeta.Children.Add(MetaChip("\uEA18", "Profil " + ProfileName(Status.AppliedModules)));
                // The apply date is shown only if LastApplied parses exactly as "yyyy-MM-dd
                // HH:mm:ss" in the invariant culture; any other text drops that chip silently.
                DateTime when;
                if (DateTime.TryParseExact(Status.LastApplied, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out when))
                { HeroMeta.Children.Add(MetaChip("\uE787", "Appliqué le " + when.ToString("dd/MM/yyyy 'à' HH:mm"))); }
            }
            if (Status.BlockMode == "Redirect") { HeroMeta.Children.Add(MetaChip("\uE71B", "Liens redirigés vers " + BrowserLabel)); }
            else if (Status.BlockMode == "Silent") { HeroMeta.Children.Add(MetaChip("\uE8D8", "Blocage silencieux")); }
            if (!string.IsNullOrEmpty(Status.OsName)) { HeroMeta.Children.Add(MetaChip("\uE7F8", Status.OsName)); }
            BtnEnable.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Compares as sets, so order and duplicates do not matter; all module ids give "Strict",
        /// exactly the recommended set gives "Recommandé", anything else "Personnalisé".
        /// </summary>
        private static string ProfileName(List<string> modules)
        {
            HashSet<string> set = new HashSet<string>(modules);
            if (set.SetEquals(ModuleInfo.Ids)) { return "Strict"; }
            if (set.SetEquals(ModuleInfo.Recommendeds)) { return "Recommandé"; }
            return "Personnalisé";
        }

        /// <summary>
        /// Builds a small rounded tag with an icon and text, coloured through theme resource keys.
        /// </summary>
        private UIElement MetaChip(string glyph, string text)
        {
            Border b = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(9, 4, 10, 5), Margin = new Thickness(0, 0, 8, 6) };
            b.SetResourceReference(Border.BackgroundProperty, "Surface2");
            b.SetResourceReference(Border.BorderBrushProperty, "Border"); b.BorderThickness = new Thickness(1);
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
            TextBlock ic = new TextBlock { Text = glyph, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0) };
            ic.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont"); ic.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
            TextBlock t = new TextBlock { Text = text, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
            t.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
            row.Children.Add(ic); row.Children.Add(t); b.Child = row;
            return b;
        }

        /// <summary>
        /// Rebuilt from scratch on every render; each condition adds one banner, in this order.
        /// </summary>
        private void RenderBanners()
        {
            Banners.Children.Clear();
            if (ReadOnly) { AddBanner("Warning", "\uE72E", "Mode lecture seule", "Les droits administrateur sont nécessaires pour modifier la configuration.", "Relancer en administrateur", RelaunchElevated); }
            // The redirector banner appears only when the Block module is partial and the block
            // mode is "Broken".
            if (Status.Module("Block").State == "Partial" && Status.BlockMode == "Broken")
            {
                AddBanner("Danger", "\uE783", "Le redirecteur d'Edge Manager est introuvable", "Windows ne peut plus traiter les liens destinés à Edge. Réappliquez le blocage pour corriger.", "Réappliquer", delegate { DoDisable(new[] { "Block" }, false); });
            }
            if (Status.Legacy.Count > 0)
            {
                // Shows the count and at most three descriptions; with five items the text is the
                // first three joined by " · " followed by " …".
                AddBanner("Warning", "\uE90F", Status.Legacy.Count + " résidu(s) de l'ancienne version 2.0 détecté(s)",
                    string.Join(" · ", Status.Legacy.Select(l => l.Description).Take(3)) + (Status.Legacy.Count > 3 ? " …" : ""), "Réparer", DoRepair);
            }
            if (Status.DefaultIsEdge)
            {
                AddBanner("Info", "\uE71B", "Microsoft Edge est votre navigateur par défaut",
                    "Choisissez un autre navigateur avant de désactiver Edge pour que vos liens continuent de s'ouvrir.", "Choisir un navigateur",
                    delegate { Native.OpenUrl("ms-settings:defaultapps"); });
            }
        }

        /// <summary>
        /// The tone names both the icon colour resource and, with "Soft" appended, the background
        /// and border resource; buttonText null gives a banner without a button.
        /// </summary>
        private void AddBanner(string tone, string glyph, string title, string text, string buttonText, Action action)
        {
            Border b = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 12, 12, 12), Margin = new Thickness(0, 0, 0, 12), BorderThickness = new Thickness(1) };
            b.SetResourceReference(Border.BackgroundProperty, tone + "Soft"); b.SetResourceReference(Border.BorderBrushProperty, tone + "Soft");
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock ic = new TextBlock { Text = glyph, FontSize = 17, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) };
            ic.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont"); ic.SetResourceReference(TextBlock.ForegroundProperty, tone);
            StackPanel sp = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            sp.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            TextBlock t = new TextBlock { Text = text, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
            t.SetResourceReference(TextBlock.ForegroundProperty, "TextDim"); sp.Children.Add(t);
            Grid.SetColumn(sp, 1);
            g.Children.Add(ic); g.Children.Add(sp);
            if (buttonText != null)
            {
                Button b2 = new Button { Content = buttonText, Margin = new Thickness(14, 0, 0, 0), Height = 32, VerticalAlignment = VerticalAlignment.Center };
                b2.SetResourceReference(FrameworkElement.StyleProperty, "SecondaryButton");
                b2.Click += delegate { action(); };
                // Enablement is fixed when the banner is built; ApplyAccessState does not revisit
                // banner buttons, though Render runs after SetBusy(false), so they are built
                // enabled.
                b2.IsEnabled = !Busy;
                Grid.SetColumn(b2, 2); g.Children.Add(b2);
            }
            b.Child = g; Banners.Children.Add(b);
        }

        /// <summary>
        /// Fills the four dashboard tiles from the snapshot.
        /// </summary>
        private void RenderTiles()
        {
            TileEdgeValue.Text = Status.EdgeInstalled ? Status.EdgeVersion : "Non installé";
            TileEdgeSub.Text = Status.EdgeInstalled ? "Canal " + Status.EdgeChannels : "Aucune installation détectée";
            // WebView2 updates count as suspended when either the Tasks or the Services module is
            // applied.
            bool wvSuspended = Status.Module("Tasks").IsApplied || Status.Module("Services").IsApplied;
            TileWvValue.Text = Status.WebView2Installed ? Status.WebView2Version : "Absent";
            TileWvSub.Text = !Status.WebView2Installed ? "Requis par Teams, Outlook, Widgets…" : wvSuspended ? "Mises à jour suspendues (strict)" : "Mises à jour actives";
            TileBrowserValue.Text = string.IsNullOrEmpty(Status.DefaultBrowserName) ? "Non défini" : Status.DefaultBrowserName;
            TileBrowserSub.Text = Status.DefaultIsEdge ? "À changer avant la désactivation" : (Status.BlockMode == "Redirect" ? "Reçoit les liens destinés à Edge" : "Ouvre les liens de Windows");
            TileBrowserValue.SetResourceReference(TextBlock.ForegroundProperty, Status.DefaultIsEdge ? "Warning" : "Text");
            TileProcValue.Text = Status.EdgeProcesses.ToString();
            TileProcSub.Text = Status.EdgeProcesses == 0 ? "Aucun processus actif" : "Edge est en cours d'exécution";
        }

        /// <summary>
        /// One row per module in ModuleInfo.All order, with a separator before each row except the
        /// first.
        /// </summary>
        private void RenderModuleSummary()
        {
            ModuleSummary.Children.Clear();
            for (int i = 0; i < ModuleInfo.All.Length; i++)
            {
                ModuleInfo info = ModuleInfo.All[i];
                ModuleState state = Status.Module(info.Id);
                if (i > 0) { Border sep = new Border { Height = 1, Margin = new Thickness(14, 0, 14, 0) }; sep.SetResourceReference(Border.BackgroundProperty, "Border"); ModuleSummary.Children.Add(sep); }
                Grid g = new Grid { Margin = new Thickness(14, 11, 14, 11) };
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                g.ColumnDefinitions.Add(new ColumnDefinition());
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Border icon = IconTile(info.Icon, 34, state.State);
                StackPanel text = new StackPanel { Margin = new Thickness(14, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
                text.Children.Add(new TextBlock { Text = info.Title, FontWeight = FontWeights.SemiBold, FontSize = 13.5 });
                TextBlock detail = new TextBlock { Text = state.Detail, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0) };
                detail.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
                text.Children.Add(detail);
                Border chip = Chip(state.State);
                Grid.SetColumn(text, 1); Grid.SetColumn(chip, 2);
                g.Children.Add(icon); g.Children.Add(text); g.Children.Add(chip);
                ModuleSummary.Children.Add(g);
            }
        }

        /// <summary>
        /// Rounded square with a centred glyph scaled to the size: size 34 gives a corner radius of
        /// 9.52 and a font size of 15.64; "Applied" and "Partial" pick success and warning colours,
        /// any other state the accent on a soft info background.
        /// </summary>
        private static Border IconTile(string glyph, double size, string state)
        {
            Border b = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size * 0.28), VerticalAlignment = VerticalAlignment.Center };
            string tone = state == "Applied" ? "Success" : (state == "Partial" ? "Warning" : "Accent");
            b.SetResourceReference(Border.BackgroundProperty, state == "Applied" ? "SuccessSoft" : (state == "Partial" ? "WarningSoft" : "InfoSoft"));
            TextBlock t = new TextBlock { Text = glyph, FontSize = size * 0.46, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            t.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont"); t.SetResourceReference(TextBlock.ForegroundProperty, tone);
            b.Child = t; return b;
        }

        /// <summary>
        /// Maps a module state to a label and colours; any state other than Applied, Partial or
        /// NotApplicable shows as "Non appliqué".
        /// </summary>
        private static Border Chip(string state)
        {
            string label, tone, soft;
            switch (state) { case "Applied": label = "Appliqué"; tone = "Success"; soft = "SuccessSoft"; break; case "Partial": label = "Partiel"; tone = "Warning"; soft = "WarningSoft"; break; case "NotApplicable": label = "Sans objet"; tone = "TextFaint"; soft = "NeutralSoft"; break; default: label = "Non appliqué"; tone = "TextDim"; soft = "NeutralSoft"; break; }
            Border b = new Border { CornerRadius = new CornerRadius(11), Padding = new Thickness(10, 3, 11, 4), VerticalAlignment = VerticalAlignment.Center };
            b.SetResourceReference(Border.BackgroundProperty, soft);
            StackPanel sp = new StackPanel { Orientation = Orientation.Horizontal };
            Ellipse dot = new Ellipse { Width = 6, Height = 6, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 7, 0) };
            dot.SetResourceReference(Shape.FillProperty, tone);
            TextBlock t = new TextBlock { Text = label, FontSize = 11.5, FontWeight = FontWeights.SemiBold };
            t.SetResourceReference(TextBlock.ForegroundProperty, tone);
            sp.Children.Add(dot); sp.Children.Add(t); b.Child = sp; return b;
        }

        /// <summary>
        /// Built once in the constructor; later renders only swap chips and details through
        /// CardChips and CardDetails.
        /// </summary>
        private void BuildModuleCards()
        {
            ModuleCards.Children.Clear();
            foreach (ModuleInfo info in ModuleInfo.All)
            {
                string id = info.Id;
                Border card = new Border { Margin = new Thickness(0, 0, 0, 10), Padding = new Thickness(20, 18, 20, 18), Cursor = Cursors.Hand };
                card.SetResourceReference(FrameworkElement.StyleProperty, "Card");
                Grid g = new Grid();
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                g.ColumnDefinitions.Add(new ColumnDefinition());
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // IsChecked is set before the handlers below are attached, so restoring the saved
                // selection does not trigger SaveSelection.
                CheckBox check = new CheckBox { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 8, 18, 0), IsChecked = S.CustomModules.Contains(id) };
                check.SetResourceReference(FrameworkElement.StyleProperty, "Check");
                check.Checked += delegate { SaveSelection(); }; check.Unchecked += delegate { SaveSelection(); };
                ModuleChecks[id] = check;
                // The card icon always uses the neutral look; only the chip reflects the live
                // state.
                Border icon = IconTile(info.Icon, 38, "NotApplied"); icon.VerticalAlignment = VerticalAlignment.Top;
                Grid.SetColumn(icon, 1);
                StackPanel body = new StackPanel { Margin = new Thickness(16, 0, 16, 0) };
                StackPanel titleRow = new StackPanel { Orientation = Orientation.Horizontal };
                titleRow.Children.Add(new TextBlock { Text = info.Title, FontSize = 14.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
                if (info.Recommended)
                {
                    Border pill = new Border { CornerRadius = new CornerRadius(5), Padding = new Thickness(7, 1, 7, 2), Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                    pill.SetResourceReference(Border.BackgroundProperty, "InfoSoft");
                    TextBlock pt = new TextBlock { Text = "Recommandé", FontSize = 10.5, FontWeight = FontWeights.SemiBold };
                    pt.SetResourceReference(TextBlock.ForegroundProperty, "Accent"); pill.Child = pt; titleRow.Children.Add(pill);
                }
                body.Children.Add(titleRow);
                TextBlock desc = new TextBlock { Text = info.Description, TextWrapping = TextWrapping.Wrap, FontSize = 12.5, LineHeight = 19, Margin = new Thickness(0, 5, 0, 0) };
                desc.SetResourceReference(TextBlock.ForegroundProperty, "TextDim"); body.Children.Add(desc);
                StackPanel impactRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
                TextBlock impIcon = new TextBlock { Text = info.Caution ? "\uE7BA" : "\uE946", FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 7, 0) };
                impIcon.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont"); impIcon.SetResourceReference(TextBlock.ForegroundProperty, info.Caution ? "Warning" : "Accent");
                TextBlock imp = new TextBlock { Text = info.Impact, FontSize = 12, TextWrapping = TextWrapping.Wrap };
                imp.SetResourceReference(TextBlock.ForegroundProperty, info.Caution ? "Warning" : "TextDim");
                impactRow.Children.Add(impIcon); impactRow.Children.Add(imp); body.Children.Add(impactRow);
                Grid.SetColumn(body, 2);
                StackPanel right = new StackPanel { VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 130 };
                // Starts with a "not applied" chip until the first render replaces it.
                ContentControl chipHost = new ContentControl { HorizontalAlignment = HorizontalAlignment.Right, Content = Chip("NotApplied") };
                TextBlock detail = new TextBlock { FontSize = 11.5, TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap, MaxWidth = 190 };
                detail.SetResourceReference(TextBlock.ForegroundProperty, "TextFaint");
                right.Children.Add(chipHost); right.Children.Add(detail);
                Grid.SetColumn(right, 3);
                CardChips[id] = chipHost; CardDetails[id] = detail;
                g.Children.Add(check); g.Children.Add(icon); g.Children.Add(body); g.Children.Add(right);
                card.Child = g;
                card.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e)
                {
                    // Clicking anywhere on the card toggles the box, except while disabled or when
                    // the click is on the checkbox itself, which already toggled it.
                    if (check.IsEnabled && !check.IsMouseOver) { check.IsChecked = check.IsChecked != true; }
                };
                ModuleCards.Children.Add(card);
            }
        }

        /// <summary>
        /// Updates chip and detail text of each card from the snapshot.
        /// </summary>
        private void RenderModuleCards()
        {
            foreach (ModuleInfo info in ModuleInfo.All)
            {
                ModuleState state = Status.Module(info.Id);
                CardChips[info.Id].Content = Chip(state.State);
                CardDetails[info.Id].Text = state.Detail;
            }
        }

        /// <summary>
        /// Follows the order of ModuleInfo.Ids, not the order of clicks, and needs a card checkbox
        /// for every id in that list.
        /// </summary>
        private string[] SelectedModules()
        {
            return ModuleInfo.Ids.Where(id => ModuleChecks[id].IsChecked == true).ToArray();
        }

        /// <summary>
        /// Each box whose value changes raises Checked or Unchecked, so SaveSelection, and the
        /// settings save, runs once per changed box.
        /// </summary>
        private void SelectModules(string[] ids)
        {
            foreach (KeyValuePair<string, CheckBox> kv in ModuleChecks) { kv.Value.IsChecked = ids.Contains(kv.Key); }
        }

        /// <summary>
        /// Always updates the stored selection; it is written to disk only after initialization.
        /// </summary>
        private void SaveSelection()
        {
            S.CustomModules = SelectedModules();
            if (!Initializing) { S.Save(); }
        }

        /// <summary>
        /// Maps Overall to the sidebar dot colour and short label with the same three cases as
        /// RenderHero.
        /// </summary>
        private void RenderSidebar()
        {
            string tone, label;
            switch (Status.Overall)
            {
                case "Protected": tone = "Success"; label = Status.EdgeInstalled ? "Edge désactivé" : "Edge bloqué"; break;
                case "Partial": tone = "Warning"; label = "Protection partielle"; break;
                default: tone = "Info"; label = Status.EdgeInstalled ? "Edge actif" : "Non protégé"; break;
            }
            SideStatusDot.SetResourceReference(Shape.FillProperty, tone);
            SideStatusText.Text = label;
        }

        /// <summary>
        /// Rebuilds a two-column grid of label and read-only text box, one auto-height row per
        /// entry, so the values can be selected and copied.
        /// </summary>
        private void RenderAbout()
        {
            AboutGrid.Children.Clear();
            AboutGrid.RowDefinitions.Clear();
            List<string[]> rows = new List<string[]>
            {
                new[] { "Application", "Edge Manager 3.0.0" },
                new[] { "Moteur", "PowerShell " + (string.IsNullOrEmpty(Status.EngineVersion) ? "?" : Status.EngineVersion) + " (intégré)" },
                new[] { "Ordinateur", Status.ComputerName },
                new[] { "Utilisateur", Status.UserName + (Status.IsAdmin ? "  (administrateur)" : "  (standard)") },
                new[] { "Système", Status.OsName },
                new[] { "Journal", Status.LogFile },
                new[] { "Sauvegardes", Status.BackupDir },
                new[] { "Emplacement", AppInfo.ExePath }
            };
            for (int i = 0; i < rows.Count; i++)
            {
                AboutGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                TextBlock l = new TextBlock { Text = rows[i][0], Margin = new Thickness(0, 7, 0, 7) };
                l.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
                TextBox v = new TextBox { Text = rows[i][1], IsReadOnly = true, BorderThickness = new Thickness(0), Background = Brushes.Transparent,
                    Margin = new Thickness(0, 7, 0, 7), TextWrapping = TextWrapping.Wrap, Padding = new Thickness(0) };
                v.SetResourceReference(TextBox.ForegroundProperty, "Text");
                v.SetResourceReference(TextBoxBase.SelectionBrushProperty, "Accent");
                Grid.SetRow(l, i); Grid.SetRow(v, i); Grid.SetColumn(v, 1);
                AboutGrid.Children.Add(l); AboutGrid.Children.Add(v);
            }
        }

        // ------------------------------------------------------------------ outils et options

        private void BuildToolRows()
        {
            AddToolRow("\uE90F", "Réparer les résidus de la version 2.0", "Retire les réglages incorrects laissés par l'ancien script : stratégie ASR vide, fausse règle AppLocker, service AppIDSvc forcé, stratégies globales de mise à jour…", "Réparer", "SecondaryButton", false, DoRepair);
            AddToolRow("\uE74D", "Supprimer les données de navigation Edge", "Efface favoris, mots de passe, historique, cookies et extensions Edge de l'utilisateur " + Environment.UserName + ". Opération irréversible.", "Supprimer…", "DangerButton", false, DoCleanData);
            AddToolRow("\uE71B", "Navigateur par défaut", "Ouvre les paramètres Windows pour choisir le navigateur qui reçoit les liens.", "Ouvrir", "SecondaryButton", true, delegate { Native.OpenUrl("ms-settings:defaultapps"); });
            AddToolRow("\uE838", "Dossier des sauvegardes", "Copies du fichier hosts et raccourcis Edge retirés, conservés pour la restauration.", "Ouvrir", "SecondaryButton", true, delegate { OpenFolderOrToast(AppInfo.BackupDir); });
            AddToolRow("\uE8A5", "Exporter un rapport", "Enregistre l'état complet du poste et le journal de la session dans un fichier texte (support, audit, inventaire).", "Exporter…", "SecondaryButton", true, ExportReport);
        }

        /// <summary>
        /// Appends one row, preceded by a separator except for the first, and stores the button in
        /// the row's Tag so ApplyAccessState can find it later.
        /// </summary>
        private void AddToolRow(string glyph, string title, string text, string buttonText, string style, bool allowedReadOnly, Action action)
        {
            if (ToolRows.Children.Count > 0) { Border sep = new Border { Height = 1 }; sep.SetResourceReference(Border.BackgroundProperty, "Border"); ToolRows.Children.Add(sep); }
            Grid g = new Grid { Margin = new Thickness(0, 14, 0, 14) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The "Danger" state falls into IconTile's default colours, so the danger resources
            // are applied explicitly on the next line.
            Border icon = IconTile(glyph, 36, style == "DangerButton" ? "Danger" : "NotApplied");
            if (style == "DangerButton") { icon.SetResourceReference(Border.BackgroundProperty, "DangerSoft"); ((TextBlock)icon.Child).SetResourceReference(TextBlock.ForegroundProperty, "Danger"); }
            StackPanel sp = new StackPanel { Margin = new Thickness(16, 0, 20, 0), VerticalAlignment = VerticalAlignment.Center };
            sp.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, FontSize = 13.5 });
            TextBlock t = new TextBlock { Text = text, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0), LineHeight = 18 };
            t.SetResourceReference(TextBlock.ForegroundProperty, "TextDim"); sp.Children.Add(t);
            // The "ro" tag is what ApplyAccessState reads to keep this button enabled in read-only
            // mode.
            Button b = new Button { Content = buttonText, MinWidth = 110, VerticalAlignment = VerticalAlignment.Center, Tag = allowedReadOnly ? "ro" : null };
            b.SetResourceReference(FrameworkElement.StyleProperty, style);
            b.Click += delegate { action(); };
            Grid.SetColumn(sp, 1); Grid.SetColumn(b, 2);
            g.Children.Add(icon); g.Children.Add(sp); g.Children.Add(b);
            g.Tag = b; ToolRows.Children.Add(g);
        }

        /// <summary>
        /// Loads saved options into the controls before attaching handlers, so setting the initial
        /// values does not trigger saves or engine calls.
        /// </summary>
        private void InitOptions()
        {
            OptRedirect.IsChecked = S.Redirect;
            OptRestorePoint.IsChecked = S.RestorePoint;
            SearchPanel.IsEnabled = S.Redirect;
            RadioButton sr;
            // An unknown stored engine id leaves every search radio unchecked.
            if (SearchRadios.TryGetValue(S.SearchEngine, out sr)) { sr.IsChecked = true; }
            // Any theme value other than "dark" or "light" selects the system theme radio.
            switch (S.Theme) { case "dark": E<RadioButton>("ThemeDark").IsChecked = true; break; case "light": E<RadioButton>("ThemeLight").IsChecked = true; break; default: E<RadioButton>("ThemeSystem").IsChecked = true; break; }

            OptRedirect.Checked += delegate { OnRedirectChanged(true); };
            OptRedirect.Unchecked += delegate { OnRedirectChanged(false); };
            OptRestorePoint.Checked += delegate { S.RestorePoint = true; S.Save(); };
            OptRestorePoint.Unchecked += delegate { S.RestorePoint = false; S.Save(); };
            foreach (KeyValuePair<string, RadioButton> kv in SearchRadios)
            {
                string id = kv.Key;
                kv.Value.Checked += delegate { OnSearchEngineChanged(id); };
            }
            E<RadioButton>("ThemeSystem").Checked += delegate { OnThemeChanged("system"); };
            E<RadioButton>("ThemeDark").Checked += delegate { OnThemeChanged("dark"); };
            E<RadioButton>("ThemeLight").Checked += delegate { OnThemeChanged("light"); };
        }

        /// <summary>
        /// Stores the preset and updates the hint text; the value is saved only after
        /// initialization.
        /// </summary>
        private void OnPresetChanged(string preset)
        {
            S.Preset = preset;
            if (!Initializing) { S.Save(); }
            PresetHint.Text = preset == "Strict" ? "Tous les modules, y compris services, tâches et hosts. Suspend les mises à jour de WebView2." : "Stratégies, blocage et raccourcis. WebView2 continue de se mettre à jour.";
        }

        /// <summary>
        /// Saves the redirect choice and enables the search-engine panel to match, then offers to
        /// reapply the Block module when its current mode no longer matches the new choice.
        /// </summary>
        private void OnRedirectChanged(bool on)
        {
            S.Redirect = on;
            S.Save();
            SearchPanel.IsEnabled = on;
            // No prompt without a snapshot, in read-only mode, while busy, or when Block is not
            // applied.
            if (Status == null || ReadOnly || Busy || !Status.Module("Block").IsApplied) { return; }
            // A mismatch means redirection turned on while the block is not in "Redirect" mode, or
            // turned off while it is.
            bool mismatch = on ? Status.BlockMode != "Redirect" : Status.BlockMode == "Redirect";
            if (!mismatch) { return; }
            if (Dialogs.Confirm(Window, DialogKind.Question, "Mettre à jour le blocage ?",
                on ? "Le blocage actuel est silencieux. Réappliquer le module pour activer la redirection des liens ?"
                   : "Réappliquer le module pour passer en blocage silencieux (sans redirection des liens) ?", null, "Réappliquer"))
            {
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                parameters["Modules"] = new[] { "Block" };
                // Leaving out the redirector parameters makes the reapplied block silent.
                if (on) { parameters["RedirectorSource"] = AppInfo.ExePath; parameters["SearchEngine"] = S.SearchEngine; }
                RunAction("Disable", parameters, "Mise à jour du blocage…", on ? "Redirection des liens activée." : "Blocage silencieux activé.");
            }
        }

        /// <summary>
        /// Stores the engine id; after initialization it is saved and, if the current block
        /// redirects and the app is writable, written machine-wide at once without an engine run.
        /// </summary>
        private void OnSearchEngineChanged(string id)
        {
            S.SearchEngine = id;
            if (Initializing) { return; }
            S.Save();
            if (!ReadOnly && Status != null && Status.BlockMode == "Redirect")
            {
                Settings.WriteMachineSearchEngine(id);
                ShowToast("Success", "Moteur de recherche mis à jour pour les recherches Windows.");
            }
        }

        /// <summary>
        /// Ignores re-selection of the current mode, otherwise saves it and applies the new theme.
        /// </summary>
        private void OnThemeChanged(string mode)
        {
            if (S.Theme == mode) { return; }
            S.Theme = mode; S.Save();
            Theme.Apply(mode);
        }

        /// <summary>
        /// Fills the read-only box with sample command lines that the copy button puts on the
        /// clipboard.
        /// </summary>
        private void InitCli()
        {
            CliText.Text = string.Join(Environment.NewLine, new[] {
                "EdgeManager.exe /disable /silent                    :: profil recommandé",
                "EdgeManager.exe /disable /strict /search:google /silent",
                "EdgeManager.exe /disable /modules:Policies,Block /noredirect",
                "EdgeManager.exe /enable /silent                     :: restauration complète",
                "EdgeManager.exe /status /json /out:C:\\inventaire\\edge.json",
                "powershell -ExecutionPolicy Bypass -File edge.ps1 -Action Disable -Silent" });
        }

        /// <summary>
        /// Opens the folder if it exists; otherwise only a toast explains that it does not exist
        /// yet.
        /// </summary>
        private void OpenFolderOrToast(string path)
        {
            if (Directory.Exists(path)) { Native.OpenFolder(path); }
            else { ShowToast("Info", "Ce dossier sera créé lors de la première modification."); }
        }

        /// <summary>
        /// Asks for a destination on the desktop by default, named with the machine name and a
        /// yyyyMMdd_HHmm timestamp, and writes the report as UTF-8 with a byte-order mark.
        /// </summary>
        private void ExportReport()
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.FileName = "EdgeManager_Rapport_" + Environment.MachineName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".txt";
            dialog.Filter = "Fichier texte (*.txt)|*.txt";
            dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // A cancelled or closed dialog writes nothing.
            if (dialog.ShowDialog(Window) != true) { return; }
            try
            {
                File.WriteAllText(dialog.FileName, BuildReport(), new UTF8Encoding(true));
                ShowToast("Success", "Rapport enregistré : " + System.IO.Path.GetFileName(dialog.FileName));
            }
            catch (Exception ex) { Dialogs.Error(Window, "Export impossible", ex.Message); }
        }

        /// <summary>
        /// Builds a fixed-width text report: machine summary and module table when a snapshot
        /// exists, then the whole session log.
        /// </summary>
        private string BuildReport()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("EDGE MANAGER 3.0.0 - RAPPORT DE POSTE");
            sb.AppendLine("Généré le " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
            sb.AppendLine(new string('=', 72));
            if (Status != null)
            {
                sb.AppendLine("Ordinateur            : " + Status.ComputerName);
                sb.AppendLine("Utilisateur           : " + Status.UserName);
                sb.AppendLine("Système               : " + Status.OsName);
                // The verdict is the current hero title, which after a failed scan reads "Analyse
                // impossible".
                sb.AppendLine("Verdict               : " + HeroTitle.Text);
                sb.AppendLine("Microsoft Edge        : " + (Status.EdgeInstalled ? Status.EdgeVersion + " (" + Status.EdgeChannels + ")" : "Non installé"));
                sb.AppendLine("WebView2 Runtime      : " + (Status.WebView2Installed ? Status.WebView2Version : "Absent"));
                sb.AppendLine("Navigateur par défaut : " + Status.DefaultBrowserName + " [" + Status.DefaultBrowserProgId + "]");
                sb.AppendLine("Processus Edge        : " + Status.EdgeProcesses);
                sb.AppendLine("Dernière application  : " + (string.IsNullOrEmpty(Status.LastApplied) ? "-" : Status.LastApplied));
                sb.AppendLine();
                sb.AppendLine("MODULES");
                // PadRight only pads, so titles over 26 characters or states over 15 push the
                // following columns right.
                foreach (ModuleState m in Status.Modules) { sb.AppendLine("  " + (m.Title ?? m.Id).PadRight(26) + m.State.PadRight(15) + m.Detail); }
                if (Status.Legacy.Count > 0)
                {
                    sb.AppendLine(); sb.AppendLine("RÉSIDUS DE LA VERSION 2.0");
                    foreach (LegacyItem l in Status.Legacy) { sb.AppendLine("  - " + l.Description); }
                }
            }
            sb.AppendLine(); sb.AppendLine("JOURNAL DE LA SESSION");
            // Uses LogText, so lines cleared from the log view still appear in the report.
            sb.Append(LogText);
            return sb.ToString();
        }

        // ------------------------------------------------------------------ journal et notifications

        private void InitLog()
        {
            FlowDocument doc = new FlowDocument { PagePadding = new Thickness(0), LineHeight = 20 };
            doc.SetResourceReference(FlowDocument.FontFamilyProperty, "MonoFont");
            doc.SetResourceReference(FlowDocument.ForegroundProperty, "Text");
            doc.FontSize = 12.5;
            LogBox.Document = doc;
            AppendLog("INFO", "Edge Manager 3.0.0 - session ouverte par " + Environment.UserDomainName + "\\" + Environment.UserName + (ReadOnly ? " (lecture seule)" : " (administrateur)"));
            JournalSubtitle.Text = "Détail des opérations de cette session. Journal complet : " + System.IO.Path.Combine(AppInfo.LogDir, "EdgeManager.log");
        }

        /// <summary>
        /// Writes a line to both sinks: LogText gets plain padded text, the view gets coloured
        /// runs; it touches UI elements, so engine events reach it only through the dispatcher.
        /// </summary>
        private void AppendLog(string level, string message)
        {
            string stamp = DateTime.Now.ToString("HH:mm:ss");
            string tag, tone;
            switch (level)
            {
                case "OK": tag = "OK   "; tone = "Success"; break;
                case "WARN": tag = "AVERT"; tone = "Warning"; break;
                case "ERROR": tag = "ERREUR"; tone = "Danger"; break;
                case "STEP": tag = "ÉTAPE"; tone = "Accent"; break;
                default: tag = "INFO "; tone = "TextFaint"; break;
            }
            // Tags are padded to six characters so messages line up; "OK   " becomes "OK    " and
            // "ERREUR" is already six.
            LogText.AppendLine(stamp + "  " + tag.PadRight(6) + "  " + message);

            // STEP entries get extra space above and a bold message so steps stand out from their
            // detail lines.
            Paragraph p = new Paragraph { Margin = new Thickness(0, level == "STEP" ? 8 : 0, 0, 0) };
            Run rTime = new Run(stamp + "  "); rTime.SetResourceReference(TextElement.ForegroundProperty, "TextFaint");
            Run rTag = new Run(tag.PadRight(6) + "  ") { FontWeight = FontWeights.SemiBold };
            rTag.SetResourceReference(TextElement.ForegroundProperty, tone);
            Run rMsg = new Run(message);
            rMsg.SetResourceReference(TextElement.ForegroundProperty, level == "STEP" ? "Text" : (level == "ERROR" ? "Danger" : "TextDim"));
            if (level == "STEP") { rMsg.FontWeight = FontWeights.SemiBold; }
            p.Inlines.Add(rTime); p.Inlines.Add(rTag); p.Inlines.Add(rMsg);
            LogBox.Document.Blocks.Add(p);
            LogBox.ScrollToEnd();
        }

        /// <summary>
        /// Shows a message with a tone-based icon, fades it in over 180 ms and hides it 4.5 s after
        /// the last call, fading out over 250 ms.
        /// </summary>
        private void ShowToast(string tone, string text)
        {
            ToastText.Text = text;
            ToastIcon.Text = tone == "Success" ? "\uE73E" : (tone == "Warning" ? "\uE7BA" : (tone == "Danger" ? "\uE783" : "\uE946"));
            // The "Info" tone has no resource of its own here, so its icon uses the accent colour.
            ToastIcon.SetResourceReference(TextBlock.ForegroundProperty, tone == "Info" ? "Accent" : tone);
            Toast.Visibility = Visibility.Visible;
            Toast.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
            if (ToastTimer == null)
            {
                ToastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4.5) };
                ToastTimer.Tick += delegate
                {
                    ToastTimer.Stop();
                    DoubleAnimation a = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(250));
                    a.Completed += delegate { Toast.Visibility = Visibility.Collapsed; };
                    Toast.BeginAnimation(UIElement.OpacityProperty, a);
                };
            }
            // Stop then Start restarts the countdown, so a new toast shown within 4.5 s gets the
            // full display time again.
            ToastTimer.Stop(); ToastTimer.Start();
        }
    }
}
