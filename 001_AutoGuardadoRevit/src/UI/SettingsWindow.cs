/*
 * A WPF settings dialog, owned by the Revit main window, that edits a working copy of the autosave
 * settings, lists the engine's open documents as project and family rows, and sets up tab
 * coloring. A one-second timer pulls state from the engine into the rows and status labels. Edits
 * stay in the rows and the draft until CollectDraft validates them and writes them into the draft.
 * Apply then persists the draft, while Save now hands a clone to a Revit external event. Save and
 * organize results come back through ExternalEvent handlers whose callbacks marshal to the UI
 * thread and are ignored once the window is closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using AutoGuardadoRevit.Models;

namespace AutoGuardadoRevit.UI
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Picks the English or Spanish text from LocalizationService.IsEnglish at each call, so
        /// strings built on every refresh follow the current setting.
        /// </summary>
        private static string L(string en, string es)
        {
            return Infrastructure.LocalizationService.IsEnglish ? en : es;
        }

        private readonly Infrastructure.SettingsService _settingsService;
        private readonly Engine.AutoSaveEngine _engine;
        /// <summary>
        /// Master list of every document row. Each row is also added to exactly one of _projects or
        /// _families, according to its IsFamily flag.
        /// </summary>
        private readonly List<DocumentRow> _rows = new List<DocumentRow>();
        private readonly System.Collections.ObjectModel.ObservableCollection<DocumentRow> _projects =
            new System.Collections.ObjectModel.ObservableCollection<DocumentRow>();
        private readonly System.Collections.ObjectModel.ObservableCollection<DocumentRow> _families =
            new System.Collections.ObjectModel.ObservableCollection<DocumentRow>();
        /// <summary>
        /// Working copy taken from GetSnapshot. Nothing reaches the settings service until
        /// ApplyButton_Click passes it to Update.
        /// </summary>
        private AutoSaveSettings _draft;
        private readonly SaveRequestHandler _saveHandler;
        private readonly Autodesk.Revit.UI.ExternalEvent _saveEvent;
        private readonly DispatcherTimer _timer;
        private readonly OrganizeRequestHandler _organizeHandler;
        private readonly Autodesk.Revit.UI.ExternalEvent _organizeEvent;
        /// <summary>
        /// Set while code changes rows or switches itself, so that row PropertyChanged and switch
        /// clicks do not feed back into UpdateGroupSwitches or SetGroup.
        /// </summary>
        private bool _updating;
        /// <summary>
        /// Starts true so that handlers fired while the color combos are first filled do not clear
        /// custom text or preview half-populated controls.
        /// </summary>
        private bool _initializingColors = true;
        /// <summary>
        /// Set in the Closed handler so that dispatcher callbacks queued by the save or organize
        /// handlers do nothing after the window is gone.
        /// </summary>
        private bool _closed;

        internal SettingsWindow(Infrastructure.SettingsService settingsService, Engine.AutoSaveEngine engine,
            Autodesk.Revit.UI.UIApplication application)
        {
            _settingsService = settingsService;
            _engine = engine;
            // The snapshot is taken before InitializeComponent because InitializeColors and the
            // row setup read _draft.
            _draft = settingsService.GetSnapshot();
            InitializeComponent();
            // Clamps the height to the work area minus 30, but never below MinHeight. For example,
            // a height of 900 on an 800 work area becomes 770.
            Height = Math.Max(MinHeight, Math.Min(Height, SystemParameters.WorkArea.Height - 30));
            // Revit's main window is a native handle rather than a WPF Window, so ownership is set
            // through WindowInteropHelper to keep the dialog tied to Revit.
            new WindowInteropHelper(this).Owner = application.MainWindowHandle;
            Title = "FENDELOR AutoSave · 1.1.3 · Revit " + application.Application.VersionNumber;
            ApplyLocalization();
            InitializeColors();
            ProjectsList.ItemsSource = _projects;
            FamiliesList.ItemsSource = _families;
            EnabledCheckBox.IsChecked = _draft.Enabled;
            ColorTabsCheckBox.IsChecked = _draft.ColorTabs;
            // Invariant culture keeps the numbers free of locale digit grouping, matching the
            // int.TryParse checks in CollectDraft.
            IntervalComboBox.Text = _draft.IntervalMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture);
            BackupCountTextBox.Text = _draft.BackupCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
            _saveHandler = new SaveRequestHandler(engine) { Completed = SaveCompleted };
            _saveEvent = Autodesk.Revit.UI.ExternalEvent.Create(_saveHandler);
            // The Completed callback may arrive from Revit's API context, so it is queued onto
            // this window's Dispatcher before touching controls.
            _organizeHandler = new OrganizeRequestHandler(engine)
            {
                Completed = message => Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_closed) return;
                    OrganizeButton.IsEnabled = true;
                    TabColorStatusTextBlock.Text = message;
                    // The button disabled in Organize_Click is re-enabled here, once the request
                    // has finished.
                    NoticeWindow.Show(this, message, null, false, "");
                }))
            };
            _organizeEvent = Autodesk.Revit.UI.ExternalEvent.Create(_organizeHandler);
            // Polling every second keeps the lists and status in step with documents opened or
            // closed in Revit while the dialog stays open.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += (s, e) => RefreshFromEngine();
            _timer.Start();
            // Detaches both Completed callbacks and disposes the external events. A request still
            // pending afterwards then has no window to call back into.
            Closed += (s, e) =>
            {
                _closed = true;
                _timer.Stop();
                _saveHandler.Completed = null;
                _saveEvent.Dispose();
                _organizeHandler.Completed = null;
                _organizeEvent.Dispose();
            };
            PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape) Close(); };
            // An immediate refresh fills the lists before the first timer tick.
            RefreshFromEngine();
        }

        private void ApplyLocalization()
        {
            HeaderTitleTextBlock.Text = Infrastructure.LocalizationService.WindowHeading;
            HeaderSubtitleTextBlock.Text = L("Protect your open projects and families", "Protege tus proyectos y familias abiertos");
            GeneralTab.Header = L("AUTOSAVE", "AUTOGUARDADO");
            DocumentsTab.Header = L("OPEN FILES", "ARCHIVOS ABIERTOS");
            EnabledCheckBox.Content = L("Automatic saving", "Guardado automático");
            IntervalTitleTextBlock.Text = Infrastructure.LocalizationService.IntervalTitle;
            IntervalHintTextBlock.Text = Infrastructure.LocalizationService.IntervalHint;
            BackupTitleTextBlock.Text = L("Previous versions to keep", "Versiones anteriores que conservar");
            BackupHintTextBlock.Text = L("1–20 copies per file in FENDELOR BACKUPS, shared by files in the same folder. Revit manages cloud and workshared backups.", "1–20 copias por archivo en FENDELOR BACKUPS, una carpeta común por ubicación. Revit gestiona los backups compartidos y de nube.");
            SessionStatusTitleTextBlock.Text = Infrastructure.LocalizationService.SessionStatus;
            LastSaveLabelTextBlock.Text = Infrastructure.LocalizationService.LastSaveLabel;
            CurrentStatusLabelTextBlock.Text = Infrastructure.LocalizationService.CurrentStatusLabel;
            DocumentsHintTextBlock.Text = L("Choose files to protect. The number on each row is its backup limit.", "Elige qué archivos proteger. El número de cada fila es su límite de copias.");
            AllDocumentsSwitch.Content = L("All files", "Todos los archivos");
            ProjectsSwitch.Content = L("All projects", "Todos los proyectos");
            FamiliesSwitch.Content = L("All families", "Todas las familias");
            ColorTabsCheckBox.Content = L("Tab colors", "Colores de pestañas");
            BackupAllButton.Content = L("Use default backup limit for all", "Usar el límite general en todos");
            NoProjectsTextBlock.Text = L("No projects open.", "No hay proyectos abiertos.");
            NoFamiliesTextBlock.Text = L("No families open.", "No hay familias abiertas.");
            ContactTitleTextBlock.Text = L("Connect with FENDELOR.", "Conecta con FENDELOR.");
            CreatorTextBlock.Text = Infrastructure.LocalizationService.CreatorLabel + ": Arq. Nora Ejemplo";
            SupportTextBlock.Text = Infrastructure.LocalizationService.SupportLabel + ": contacto@estudio.example";
            LocationTextBlock.Text = Infrastructure.LocalizationService.LocationLabel + ": Ciudad Ejemplo";
            WebsiteButton.Content = L("Website ↗", "Página web ↗");
            StoreButton.Content = L("Store ↗", "Tienda ↗");
            SupportButtonLabel.Text = L("Write an email", "Escribir por correo");
            SaveNowButton.Content = Infrastructure.LocalizationService.SaveNow;
            CancelButton.Content = Infrastructure.LocalizationService.Cancel;
            ApplyButton.Content = Infrastructure.LocalizationService.Apply;
            SaveNowButton.ToolTip = L("Save the enabled files using this selection", "Guardar los archivos habilitados con esta selección");
            MinimizeButton.ToolTip = L("Minimize", "Minimizar");
            MaximizeButton.ToolTip = L("Maximize / restore", "Maximizar / restaurar");
            CloseButton.ToolTip = L("Close", "Cerrar");
        }

        /// <summary>
        /// Reconciles the rows with the engine's open documents by SessionKey: it drops rows for
        /// closed documents, adds rows for new ones and refreshes the rest. It then recomputes
        /// switches, counts and status text.
        /// </summary>
        private void RefreshFromEngine()
        {
            // Stops each row's PropertyChanged, raised by Refresh or by new rows, from calling
            // UpdateGroupSwitches once per row. One call follows at the end.
            _updating = true;
            var current = _engine.OpenDocuments.ToList();
            // ToList materialises the stale rows first, because _rows is modified inside the loop.
            // Removing from both collections is harmless since a row sits in only one.
            foreach (var row in _rows.Where(r => !current.Any(i => i.SessionKey == r.SessionKey)).ToList())
            {
                _projects.Remove(row);
                _families.Remove(row);
                _rows.Remove(row);
            }
            foreach (var info in current)
            {
                var row = _rows.FirstOrDefault(r => r.SessionKey == info.SessionKey);
                if (row == null)
                {
                    // A new row starts from the draft's preference for the document Key, so a
                    // reopened document regains the settings stored for it. Existing rows keep any
                    // unsaved edits made in the list.
                    var pref = _draft.ForDocument(info.Key, info.IsFamily);
                    row = new DocumentRow { Enabled = pref.Enabled, BackupCount = pref.BackupCount };
                    row.Refresh(info);
                    _rows.Add(row);
                    (row.IsFamily ? _families : _projects).Add(row);
                    // Toggling a row by hand updates the group switches, but only outside
                    // programmatic updates.
                    row.PropertyChanged += (s, e) => { if (!_updating) UpdateGroupSwitches(); };
                }
                else row.Refresh(info);
            }
            _updating = false;
            UpdateGroupSwitches();
            int projectEnabled = _projects.Count(r => r.Enabled);
            int familyEnabled = _families.Count(r => r.Enabled);
            // Spanish agrees the adjective with the count, for example "Familias · 3 · 1 activa"
            // versus "2 activas", while English always uses " enabled".
            ProjectsTitleTextBlock.Text = L("Projects", "Proyectos") + " · " + _projects.Count +
                " · " + projectEnabled + L(" enabled", projectEnabled == 1 ? " activo" : " activos");
            FamiliesTitleTextBlock.Text = L("Families", "Familias") + " · " + _families.Count +
                " · " + familyEnabled + L(" enabled", familyEnabled == 1 ? " activa" : " activas");
            NoProjectsTextBlock.Visibility = _projects.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            NoFamiliesTextBlock.Visibility = _families.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Shows the local time of the engine's last successful save with the document title,
            // or a placeholder when nothing has been saved yet.
            LastSaveTextBlock.Text = _engine.LastSuccessfulSaveLocal.HasValue
                ? _engine.LastSuccessfulSaveLocal.Value.ToString(Infrastructure.LocalizationService.DateTimeFormat) +
                    " · " + _engine.LastDocumentTitle
                : Infrastructure.LocalizationService.NoAutomaticSaveYet;
            StatusTextBlock.Text = _engine.LastStatus;
            TabColorStatusTextBlock.Text = _engine.TabColorStatus;
        }

        /// <summary>
        /// Derives the three switches from the rows. A group switch is checked only when all its
        /// rows are enabled. An empty group shows the draft's default flag instead, and All files
        /// is checked only when both group switches are.
        /// </summary>
        private void UpdateGroupSwitches()
        {
            // The flag is held while the IsChecked assignments run so the click handlers stay
            // inert.
            _updating = true;
            ProjectsSwitch.IsChecked = _projects.Count == 0 ? _draft.ProjectsEnabled : _projects.All(r => r.Enabled);
            FamiliesSwitch.IsChecked = _families.Count == 0 ? _draft.FamiliesEnabled : _families.All(r => r.Enabled);
            AllDocumentsSwitch.IsChecked = ProjectsSwitch.IsChecked == true && FamiliesSwitch.IsChecked == true;
            AllDocumentsSwitch.ToolTip = _rows.Count(r => r.Enabled) + " / " + _rows.Count +
                L(" files enabled. Click to enable or disable all.", " archivos activos. Pulsa para activar o desactivar todos.");
            _updating = false;
        }

        /// <summary>
        /// Applies one enabled state to a group: null means every row, false the projects, true the
        /// families. It also stores the default for that group in the draft, so documents opened
        /// later inherit it. For example, SetGroup(true, false) clears FamiliesEnabled and disables
        /// only family rows.
        /// </summary>
        private void SetGroup(bool? family, bool enabled)
        {
            _updating = true;
            if (family != true) _draft.ProjectsEnabled = enabled;
            if (family != false) _draft.FamiliesEnabled = enabled;
            foreach (var row in _rows.Where(r => family == null || r.IsFamily == family))
                row.Enabled = enabled;
            // The switches are recomputed once after all rows have changed, rather than once per
            // row.
            _updating = false;
            UpdateGroupSwitches();
        }

        private void AllDocuments_Click(object s, RoutedEventArgs e) { if (!_updating) SetGroup(null, AllDocumentsSwitch.IsChecked == true); }
        private void Projects_Click(object s, RoutedEventArgs e) { if (!_updating) SetGroup(false, ProjectsSwitch.IsChecked == true); }
        private void Families_Click(object s, RoutedEventArgs e) { if (!_updating) SetGroup(true, FamiliesSwitch.IsChecked == true); }

        /// <summary>
        /// Copies the backup limit box to the draft default and to every listed row, after the same
        /// 1–20 range check used by CollectDraft. Out-of-range or non-numeric input changes
        /// nothing.
        /// </summary>
        private void BackupAll_Click(object s, RoutedEventArgs e)
        {
            int count;
            if (!int.TryParse(BackupCountTextBox.Text, out count) || count < 1 || count > 20)
            {
                InvalidBackups();
                return;
            }
            _draft.BackupCount = count;
            foreach (var row in _rows) row.BackupCount = count;
        }

        private void InvalidBackups()
        {
            NoticeWindow.Show(this, L("Enter 1 to 20 previous versions.", "Introduce de 1 a 20 versiones anteriores."), null, true, "");
        }

        /// <summary>
        /// Validates the form and writes it into _draft. It returns false after showing a notice
        /// and leaves the caller to abort. The interval must be 1–240 minutes and the backup count
        /// 1–20, with no WPF validation error anywhere in the window.
        /// </summary>
        private bool CollectDraft()
        {
            int interval;
            if (!int.TryParse(IntervalComboBox.Text.Trim(), out interval) || interval < 1 || interval > 240)
            {
                NoticeWindow.Show(this, Infrastructure.LocalizationService.InvalidIntervalMessage,
                    Infrastructure.LocalizationService.InvalidIntervalTitle, true, "");
                IntervalComboBox.Focus();
                return false;
            }
            int backups;
            // HasValidationError also catches binding errors in the rows, such as an invalid
            // per-row backup number that never reached its DocumentRow.
            if (!int.TryParse(BackupCountTextBox.Text.Trim(), out backups) || backups < 1 || backups > 20 || HasValidationError(this))
            {
                InvalidBackups();
                return false;
            }
            _draft.Enabled = EnabledCheckBox.IsChecked == true;
            _draft.ColorTabs = ColorTabsCheckBox.IsChecked == true;
            if (!CollectColors()) return false;
            _draft.IntervalMinutes = interval;
            _draft.BackupCount = backups;
            // Replaces stored preferences only for documents currently listed. Entries for
            // documents not open now are kept, so their settings survive this session. For
            // example, with stored keys A and B and rows for B and C, the result is A, B and C.
            _draft.Documents.RemoveAll(p => _rows.Any(r => r.Key == p.Key));
            _draft.Documents.AddRange(_rows.Select(r => new DocumentSavePreference
            {
                Key = r.Key,
                Enabled = r.Enabled,
                BackupCount = r.BackupCount
            }));
            return true;
        }

        /// <summary>
        /// Depth-first walk of the visual tree that returns true at the first element whose
        /// Validation.HasError is set.
        /// </summary>
        private static bool HasValidationError(DependencyObject root)
        {
            if (Validation.GetHasError(root)) return true;
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
                if (HasValidationError(System.Windows.Media.VisualTreeHelper.GetChild(root, i)))
                    return true;
            return false;
        }

        /// <summary>
        /// Persists the validated draft and restarts the engine's schedule so a new interval takes
        /// effect. On failure it logs the error and keeps the draft, so the user can retry.
        /// </summary>
        private void ApplyButton_Click(object s, RoutedEventArgs e)
        {
            if (!CollectDraft()) return;
            try { _settingsService.Update(_draft); _engine.ResetSchedule(); StatusTextBlock.Text = L("Settings applied.", "Configuración aplicada."); }
            catch (Exception ex) { Infrastructure.Logger.Error("No se pudo aplicar la configuracion.", ex); NoticeWindow.Show(this, Infrastructure.LocalizationService.ConfigurationSaveFailed, null, true, ""); }
        }

        /// <summary>
        /// Saves immediately using the current form values without persisting them. The handler
        /// receives _draft.Clone() rather than the draft itself, so later edits in the dialog do
        /// not reach the running request.
        /// </summary>
        private void SaveNowButton_Click(object s, RoutedEventArgs e)
        {
            if (!CollectDraft()) return;
            _saveHandler.Settings = _draft.Clone();
            // The buttons are disabled only when Revit accepted the request. If Raise fails,
            // nothing would call SaveCompleted to re-enable them.
            if (_saveEvent.Raise() == Autodesk.Revit.UI.ExternalEventRequest.Accepted)
            {
                SaveNowButton.IsEnabled = false;
                ApplyButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Marshals the save result to the UI thread, re-enables the buttons, refreshes rows and
        /// status, and shows the result. Errors use the attention title and pass the details to the
        /// notice.
        /// </summary>
        private void SaveCompleted(SaveAttemptResult result)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_closed) return;
                SaveNowButton.IsEnabled = true;
                ApplyButton.IsEnabled = true;
                RefreshFromEngine();
                NoticeWindow.Show(this, result.Message, result.IsError ? L("Save needs attention", "Revisa el guardado") : L("Save result", "Resultado del guardado"), result.IsError, result.Details);
            }));
        }

        /// <summary>
        /// Fills the style and series combos from _draft.TabColors, localizes the coloring texts,
        /// and then allows the change handlers to run with a first preview.
        /// </summary>
        private void InitializeColors()
        {
            // The style list order must match TabColorStyle, because its SelectedIndex is cast
            // directly to and from that enum. There are nine entries in both languages.
            string[] styles = Infrastructure.LocalizationService.IsEnglish
                ? new[] { "Top line · thin (1 px)", "Top line · medium (2 px)", "Top line · thick (3 px)", "Top line · extra thick (4 px)",
                    "Border · thin (1 px)", "Border · medium (2 px)", "Border · thick (3 px)", "Border · extra thick (4 px)", "Full tab" }
                : new[] { "Línea superior · fina (1 px)", "Línea superior · media (2 px)", "Línea superior · gruesa (3 px)",
                    "Línea superior · muy gruesa (4 px)", "Borde · fino (1 px)", "Borde · medio (2 px)",
                    "Borde · grueso (3 px)", "Borde · muy grueso (4 px)", "Pestaña completa" };
            ProjectStyleCombo.ItemsSource = styles; FamilyStyleCombo.ItemsSource = styles;
            // Each series is a pair of id and display name. With SelectedValuePath set to Key,
            // SelectedValue is the palette id that is stored in the settings.
            var palettes = TabPalettes.Names
                .Select(n => new KeyValuePair<string, string>(n, PaletteName(n))).ToList();
            ProjectPaletteCombo.ItemsSource = palettes; FamilyPaletteCombo.ItemsSource = palettes;
            ProjectPaletteCombo.DisplayMemberPath = FamilyPaletteCombo.DisplayMemberPath = "Value";
            ProjectPaletteCombo.SelectedValuePath = FamilyPaletteCombo.SelectedValuePath = "Key";
            var colors = _draft.TabColors;
            ProjectStyleCombo.SelectedIndex = (int)colors.ProjectStyle;
            FamilyStyleCombo.SelectedIndex = (int)colors.FamilyStyle;
            ProjectPaletteCombo.SelectedValue = colors.ProjectPalette;
            FamilyPaletteCombo.SelectedValue = colors.FamilyPalette;
            ProjectCustomColorsTextBox.Text = colors.ProjectCustomColors;
            FamilyCustomColorsTextBox.Text = colors.FamilyCustomColors;
            ProjectColorSwitch.IsChecked = colors.Projects;
            FamilyColorSwitch.IsChecked = colors.Families;
            KeepGroupedSwitch.IsChecked = colors.KeepGrouped;
            TabColoringTab.Header = L("TAB COLORS", "COLOR DE PESTAÑAS");
            ColoringHintTextBlock.Text = L("One color per document. Full tabs use black or white text according to contrast; lines preserve Revit's text.", "Un color por documento. El relleno usa texto blanco o negro según el contraste; las líneas conservan el texto de Revit.");
            ProjectColorSwitch.Content = L("Projects", "Proyectos"); FamilyColorSwitch.Content = L("Families", "Familias");
            ProjectStyleLabel.Text = FamilyStyleLabel.Text = L("Style", "Estilo");
            ProjectPaletteLabel.Text = FamilyPaletteLabel.Text = L("Base series", "Serie base");
            ProjectCustomExpander.Header = FamilyCustomExpander.Header = L("Customize color series", "Personalizar serie de colores");
            ProjectCustomHint.Text = FamilyCustomHint.Text = L("15 base series and 3 personal series, all with nine tones. Create your own with the visual editor.", "15 series base y 3 personales, todas de nueve tonos. Crea las tuyas con el editor visual.");
            KeepGroupedSwitch.Content = L("Keep views grouped", "Mantener vistas agrupadas");
            OrganizeButton.Content = L("Organize now", "Organizar ahora");
            OrganizeHintTextBlock.Text = L("Views of each document stay together within their tab row. Split panes are preserved. Apply to keep grouping new views.", "Las vistas de cada documento quedan juntas en su fila. Se respetan las ventanas divididas. Aplica para agrupar también las vistas nuevas.");
            ProjectEditSeriesButton.Content = FamilyEditSeriesButton.Content = L("Edit personal series", "Editar series personales");
            _initializingColors = false; PreviewColors();
        }

        /// <summary>
        /// Choosing a series clears that side's custom color text, so the chosen series is shown
        /// instead of the previous custom list.
        /// </summary>
        private void Palette_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_initializingColors) return;
            if (sender == ProjectPaletteCombo) ProjectCustomColorsTextBox.Text = "";
            else FamilyCustomColorsTextBox.Text = "";
            PreviewColors();
        }

        private void ColorOptions_Changed(object sender, RoutedEventArgs e)
        {
            if (!_initializingColors) PreviewColors();
        }

        /// <summary>
        /// Redraws the preview for projects and then families. It flags unparsable custom text with
        /// an orange-red border, resolves the color list from series, custom text and personal
        /// series, and styles the sample tab with the first resolved color.
        /// </summary>
        private void PreviewColors()
        {
            foreach (bool family in new[] { false, true })
            {
                var box = family ? FamilyCustomColorsTextBox : ProjectCustomColorsTextBox;
                bool valid = TabPalettes.TryParse(box.Text, out _);
                box.BorderBrush = valid ? new SolidColorBrush(Color.FromRgb(0x28, 0x5B, 0x87)) : Brushes.OrangeRed;
                string preset = (family ? FamilyPaletteCombo : ProjectPaletteCombo).SelectedValue as string;
                var colors = TabPalettes.Resolve(preset, box.Text, _draft.TabColors.CustomPalettes);
                (family ? FamilyPalettePreview : ProjectPalettePreview).ItemsSource = colors;
                var border = family ? FamilyExampleBorder : ProjectExampleBorder;
                var sample = family ? FamilyExampleText : ProjectExampleText;
                // Math.Max turns a SelectedIndex of -1, meaning no selection, into the first
                // style.
                var style = (TabColorStyle)Math.Max(0, (family ? FamilyStyleCombo : ProjectStyleCombo).SelectedIndex);
                border.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colors[0]));
                border.BorderThickness = Infrastructure.TabAppearance.Thickness(style);
                // Only a full tab is filled with the document color, with text chosen by
                // TabAppearance.TextBrush for contrast. Line styles keep a fixed dark background
                // and white text.
                border.Background = style == TabColorStyle.FullTab ? border.BorderBrush : new SolidColorBrush(Color.FromRgb(0x07, 0x31, 0x5B));
                sample.Foreground = (style == TabColorStyle.FullTab)
                    ? Infrastructure.TabAppearance.TextBrush(colors[0])
                    : Brushes.White;
                sample.Text = family ? L("Family · Ref. Level", "Familia · Nivel de referencia") : L("Project · Level 1", "Proyecto · Nivel 1");
            }
        }

        /// <summary>
        /// Rejects the form if either custom color box fails TabPalettes.TryParse, before any tab
        /// color field changes. Otherwise it copies switches, styles, series ids and custom text
        /// into _draft.TabColors.
        /// </summary>
        private bool CollectColors()
        {
            if (!TabPalettes.TryParse(ProjectCustomColorsTextBox.Text, out _) || !TabPalettes.TryParse(FamilyCustomColorsTextBox.Text, out _))
            {
                NoticeWindow.Show(this, L("Use colors in #RRGGBB format.", "Usa colores con formato #RRGGBB."), null, true, "");
                return false;
            }
            var colors = _draft.TabColors;
            colors.Projects = ProjectColorSwitch.IsChecked == true; colors.Families = FamilyColorSwitch.IsChecked == true;
            colors.KeepGrouped = KeepGroupedSwitch.IsChecked == true;
            colors.ProjectStyle = (TabColorStyle)ProjectStyleCombo.SelectedIndex;
            colors.FamilyStyle = (TabColorStyle)FamilyStyleCombo.SelectedIndex;
            colors.ProjectPalette = ProjectPaletteCombo.SelectedValue as string;
            colors.FamilyPalette = FamilyPaletteCombo.SelectedValue as string;
            colors.ProjectCustomColors = ProjectCustomColorsTextBox.Text;
            colors.FamilyCustomColors = FamilyCustomColorsTextBox.Text;
            return true;
        }

        /// <summary>
        /// Display name for a series id, with the personal name appended when a personal series
        /// with that id has a non-blank name.
        /// </summary>
        private string PaletteName(string id)
        {
            var custom = _draft.TabColors.CustomPalettes.FirstOrDefault(p => p.Id == id);
            return custom == null || string.IsNullOrWhiteSpace(custom.Name)
                ? TabPalettes.DisplayName(id, Infrastructure.LocalizationService.IsEnglish)
                : TabPalettes.DisplayName(id, Infrastructure.LocalizationService.IsEnglish) + " · " + custom.Name;
        }

        /// <summary>
        /// Opens the series editor for the side named by the button Tag. On OK it copies the edited
        /// personal series into the draft and rebuilds both series lists so renamed series show
        /// their new names.
        /// </summary>
        private void EditSeries_Click(object sender, RoutedEventArgs e)
        {
            bool family = (sender as Button).Tag as string == "Family";
            string current = (family ? FamilyPaletteCombo : ProjectPaletteCombo).SelectedValue as string;
            var editor = new PaletteEditorWindow(_draft.TabColors, current) { Owner = this };
            if (editor.ShowDialog() != true) return;
            _draft.TabColors.CustomPalettes = editor.EditedOptions.CustomPalettes.Select(p => p.Clone()).ToList();
            string project = ProjectPaletteCombo.SelectedValue as string;
            string fam = FamilyPaletteCombo.SelectedValue as string;
            // Reassigning ItemsSource and SelectedValue raises Palette_Changed. Without the flag,
            // that would clear the custom text of the side that was not edited.
            _initializingColors = true;
            var palettes = TabPalettes.Names.Select(n => new KeyValuePair<string, string>(n, PaletteName(n))).ToList();
            ProjectPaletteCombo.ItemsSource = palettes; FamilyPaletteCombo.ItemsSource = palettes;
            // Only the edited side takes the editor's selected id. The other side keeps the
            // selection saved just before the lists were rebuilt.
            ProjectPaletteCombo.SelectedValue = family ? project : editor.SelectedPaletteId;
            FamilyPaletteCombo.SelectedValue = family ? editor.SelectedPaletteId : fam;
            if (family) FamilyCustomColorsTextBox.Text = "";
            else ProjectCustomColorsTextBox.Text = "";
            _initializingColors = false; PreviewColors();
        }

        /// <summary>
        /// Asks Revit to regroup the view tabs through the organize event. The button stays
        /// disabled until the handler's callback re-enables it.
        /// </summary>
        private void Organize_Click(object sender, RoutedEventArgs e)
        {
            if (_organizeEvent.Raise() == Autodesk.Revit.UI.ExternalEventRequest.Accepted)
                OrganizeButton.IsEnabled = false;
        }

        private void CancelButton_Click(object s, RoutedEventArgs e) { Close(); }
        private void Minimize_Click(object s, RoutedEventArgs e) { WindowState = WindowState.Minimized; }
        private void Maximize_Click(object s, RoutedEventArgs e) { WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; }
        /// <summary>
        /// Swaps the maximize glyph and squares the frame corners when maximized, restoring the
        /// radius of 12 otherwise. The null check skips this if the event fires before the named
        /// elements exist.
        /// </summary>
        private void Window_StateChanged(object s, EventArgs e)
        {
            if (MaximizeGlyph != null)
            {
                MaximizeGlyph.Data = Geometry.Parse(WindowState == WindowState.Maximized ? "M4 1L13 1 13 10M1 4L10 4 10 13 1 13Z" : "M1 1L13 1 13 13 1 13Z");
                WindowFrame.CornerRadius = WindowState == WindowState.Maximized ? new CornerRadius(0) : new CornerRadius(12);
            }
        }

        /// <summary>
        /// A double-click on the title bar toggles maximize, and a single left press drags the
        /// borderless window.
        /// </summary>
        private void Titlebar_MouseLeftButtonDown(object s, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2) { Maximize_Click(s, e); return; }
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        /// <summary>
        /// Opens the address in the clicked button's Tag through the shell only when it is an
        /// absolute https or mailto URI. Anything else is ignored without a message, and a launch
        /// failure is logged and reported.
        /// </summary>
        private void OpenLink_Click(object s, RoutedEventArgs e)
        {
            try
            {
                string url = (s as Button)?.Tag as string;
                Uri uri;
                if (Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeMailto))
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Infrastructure.Logger.Error("Enlace no disponible.", ex);
                NoticeWindow.Show(this, L("The link could not be opened.", "No se pudo abrir el enlace."), null, true, "");
            }
        }

        /// <summary>
        /// Opens the backup folder of the row whose button was clicked, found through the button's
        /// DataContext. It does nothing for rows that cannot open backups and warns when the folder
        /// does not exist.
        /// </summary>
        private void OpenBackups_Click(object sender, RoutedEventArgs e)
        {
            var row = (sender as FrameworkElement)?.DataContext as DocumentRow;
            if (row == null || !row.CanOpenBackups) return;
            try
            {
                if (!System.IO.Directory.Exists(row.BackupDirectory))
                {
                    NoticeWindow.Show(this, L("The backups folder is not available in this location.", "La carpeta de respaldos no está disponible en esta ubicación."), null, true, "");
                    return;
                }
                // Explorer is started by its full path in the Windows folder. The directory is
                // wrapped in quotes so paths with spaces arrive as a single argument.
                var explorer = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(explorer, "\"" + row.BackupDirectory + "\"")
                { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Infrastructure.Logger.Error("No se pudo abrir la carpeta de respaldos.", ex);
                NoticeWindow.Show(this, L("The backups folder could not be opened.", "No se pudo abrir la carpeta de respaldos."), null, true, "");
            }
        }
    }
}
