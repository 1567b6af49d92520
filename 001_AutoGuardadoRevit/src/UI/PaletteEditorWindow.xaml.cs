/*
 * A WPF dialog edits one of three custom nine-color series on a cloned copy of the tab color
 * options, and the caller sees the changes only when Save sets DialogResult to true. Choosing a
 * slot stores the previous slot's name and colors in the copy, then loads nine PaletteColorCell
 * items. Selecting a cell turns its hex into the HSV fields. The hue slider, the saturation/value
 * plane, the RGB boxes and the hex box each change those fields and then go through RefreshColor,
 * which writes the hex back to the active cell and updates every control. The _updating flag mutes
 * the change handlers while code writes to controls, and the file also holds two Revit external
 * event handlers that run a save or a tab organization and pass the outcome to a callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using AutoGuardadoRevit.Infrastructure;
using AutoGuardadoRevit.Models;

namespace AutoGuardadoRevit.UI
{
    public partial class PaletteEditorWindow : Window
    {
        /// <summary>
        /// Chooses between the English and Spanish text on each call, according to the current
        /// language setting.
        /// </summary>
        static string L(string en, string es)
        {
            return LocalizationService.IsEnglish ? en : es;
        }

        public TabColorOptions EditedOptions { get; private set; }
        /// <summary>
        /// Maps the zero-based slot to an id, so slot 1 gives "Custom2". While no slot is loaded
        /// (_slot is -1), it gives "Custom0".
        /// </summary>
        public string SelectedPaletteId { get { return "Custom" + (_slot + 1); } }

        /// <summary>
        /// Starts as true so handlers that fire during InitializeComponent and the combo setup do
        /// nothing. The constructor clears it just before setting SlotCombo.SelectedIndex, so that
        /// assignment runs Slot_Changed.
        /// </summary>
        bool _updating = true;
        /// <summary>
        /// _slot stays -1 until the first slot loads, and StoreSlot and the editing handlers check
        /// for it. _cell is the 0–8 index of the cell being edited.
        /// </summary>
        int _slot = -1, _cell;
        double _h, _s, _v;
        ObservableCollection<PaletteColorCell> _cells = new ObservableCollection<PaletteColorCell>();

        public PaletteEditorWindow(TabColorOptions options, string selected = "Custom1")
        {
            // Working on a clone means Cancel or Escape leaves the caller's options untouched.
            // Later code indexes CustomPalettes[_slot] and Colors[0..8] with no checks.
            EditedOptions = options.Clone();
            EditedOptions.Normalize();
            InitializeComponent();
            EditorHeading.Text = L("Create your color series", "Crea tu serie de colores");
            EditorHint.Text = L("Three personal series, nine colors each. Choose a tone and edit it visually, with RGB or HEX.", "Tres series personales de nueve colores. Elige un tono y edítalo visualmente, con RGB o HEX.");
            NineColorsLabel.Text = L("Your nine colors", "Tus nueve colores");
            LoadSeriesLabel.Text = L("Start from a base series", "Partir de una serie base");
            LoadPresetButton.Content = L("Load this series", "Cargar esta serie");
            HueLabel.Text = L("Hue", "Tonalidad");
            CancelButton.Content = L("Cancel", "Cancelar");
            SaveSeriesButton.Content = L("Save series", "Guardar series");
            SlotCombo.ItemsSource = Enumerable.Range(1, 3).Select(i => L("Custom ", "Personalizada ") + i).ToArray();
            PresetCombo.ItemsSource = TabPalettes.Names.Take(15).Select(n => new KeyValuePair<string, string>(n, TabPalettes.DisplayName(n, LocalizationService.IsEnglish))).ToList();
            // The combo's value is the internal palette key, while the localized name is what the
            // user sees.
            PresetCombo.DisplayMemberPath = "Value"; PresetCombo.SelectedValuePath = "Key"; PresetCombo.SelectedValue = "FENDELOR";
            CellsList.ItemsSource = _cells;
            _updating = false;
            // FindIndex gives -1 when no series has the requested id, and Math.Max turns that into
            // the first slot. Because _updating is already false, this assignment loads the cells.
            SlotCombo.SelectedIndex = Math.Max(0, EditedOptions.CustomPalettes.FindIndex(p => p.Id == selected));
            PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape) Close(); };
        }

        /// <summary>
        /// Writes the trimmed name and the nine hex strings, in cell order, back into the clone. It
        /// runs before each slot switch and on save, so edits survive when the user switches
        /// between slots.
        /// </summary>
        void StoreSlot()
        {
            if (_slot < 0) return;
            var p = EditedOptions.CustomPalettes[_slot];
            p.Name = SeriesNameTextBox.Text.Trim();
            p.Colors = _cells.Select(c => c.Hex).ToList();
        }

        void Slot_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_updating || SlotCombo.SelectedIndex < 0) return;
            StoreSlot();
            // _updating stays true while the name box and the cells are refilled, so the load is
            // not treated as user edits.
            _slot = SlotCombo.SelectedIndex; _cell = 0; _updating = true;
            var p = EditedOptions.CustomPalettes[_slot];
            SeriesNameTextBox.Text = p.Name; _cells.Clear();
            for (int i = 0; i < 9; i++) _cells.Add(new PaletteColorCell(i, p.Colors[i]));
            _updating = false; SelectCell(0);
        }

        /// <summary>
        /// RefreshColor writes the color back as uppercase #RRGGBB, so just selecting a cell
        /// rewrites its hex in that form.
        /// </summary>
        void SelectCell(int index)
        {
            _cell = index; var color = (Color)ColorConverter.ConvertFromString(_cells[index].Hex); var hsv = ColorMath.ToHsv(color); _h = hsv[0]; _s = hsv[1]; _v = hsv[2]; RefreshColor(color);
        }

        void RefreshColor(Color c)
        {
            // Builds uppercase hex, for example R=40, G=91, B=135 gives "#285B87". Setting
            // _updating stops the writes to the boxes and the slider from re-entering Hex_Changed,
            // Rgb_Changed or Hue_Changed.
            _updating = true; string hex = "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2"); _cells[_cell].Hex = hex;
            RedTextBox.Text = c.R.ToString(); GreenTextBox.Text = c.G.ToString(); BlueTextBox.Text = c.B.ToString(); HexTextBox.Text = hex; HexTextBox.BorderBrush = new SolidColorBrush(Color.FromRgb(40, 91, 135)); HueSlider.Value = _h;
            // HueBase is filled with the pure hue, at full saturation and value.
            HueBase.Fill = new SolidColorBrush(ColorMath.FromHsv(_h, 1, 1)); CurrentColorPreview.Background = new SolidColorBrush(c);
            SelectedColorLabel.Text = L("Editing color ", "Editando color ") + (_cell + 1) + " / 9";
            SelectedStatus.Text = L("Custom series ", "Serie personalizada ") + (_slot + 1) + " · " + hex;
            SlotStatusText.Text = L("Click any of the nine swatches to edit it. Changes are saved together when you accept.", "Pulsa cualquiera de los nueve tonos para editarlo. Los cambios se guardan juntos al aceptar.");
            UpdateMarker(); _updating = false;
        }

        void UpdateMarker()
        {
            // Saturation runs left to right and value bottom to top, with a 5-pixel shift. On a
            // 200×100 plane, s=0.5 and v=0.25 put the marker at (95, 70).
            System.Windows.Controls.Canvas.SetLeft(PlaneMarker, _s * ColorPlane.ActualWidth - 5);
            System.Windows.Controls.Canvas.SetTop(PlaneMarker, (1 - _v) * ColorPlane.ActualHeight - 5);
        }
        void Cell_Click(object sender, RoutedEventArgs e) { SelectCell((int)((System.Windows.Controls.Button)sender).Tag); }
        void LoadPreset_Click(object sender, RoutedEventArgs e)
        {
            // The loop below expects Resolve to return at least nine colors.
            string[] colors = TabPalettes.Resolve(PresetCombo.SelectedValue as string, "", null);
            for (int i = 0; i < 9; i++) _cells[i].Hex = colors[i];
            // Re-selects the same cell so the controls show the newly loaded color at that
            // position.
            SelectCell(_cell);
        }
        /// <summary>
        /// Only the hue changes; the current saturation and value are kept.
        /// </summary>
        void Hue_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) { if (_updating || _slot < 0) return; _h = e.NewValue; RefreshColor(ColorMath.FromHsv(_h, _s, _v)); }
        void PickPlane(MouseEventArgs e)
        {
            if (_slot < 0) return; var p = e.GetPosition(ColorPlane);
            // Dividing by Math.Max(1, size) avoids dividing by zero before layout, and clamping
            // pins drags outside the plane to its edge. On a 200×100 plane, a point at (150, 25)
            // gives s=0.75 and v=0.75.
            _s = Math.Max(0, Math.Min(1, p.X / Math.Max(1, ColorPlane.ActualWidth)));
            _v = 1 - Math.Max(0, Math.Min(1, p.Y / Math.Max(1, ColorPlane.ActualHeight)));
            RefreshColor(ColorMath.FromHsv(_h, _s, _v));
        }
        /// <summary>
        /// Capturing the mouse keeps move events coming while the drag leaves the plane, until the
        /// mouse is released.
        /// </summary>
        void Plane_MouseDown(object sender, MouseButtonEventArgs e) { ColorPlane.CaptureMouse(); PickPlane(e); }
        void Plane_MouseMove(object sender, MouseEventArgs e) { if (ColorPlane.IsMouseCaptured && e.LeftButton == MouseButtonState.Pressed) PickPlane(e); }
        void Plane_MouseUp(object sender, MouseButtonEventArgs e) { ColorPlane.ReleaseMouseCapture(); }
        void Plane_SizeChanged(object sender, SizeChangedEventArgs e) { UpdateMarker(); }
        void Rgb_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_updating || _slot < 0) return;
            // Input that is partial, empty or out of range, such as "256", is ignored until all
            // three boxes parse as bytes.
            byte r, g, b; if (!byte.TryParse(RedTextBox.Text, out r) || !byte.TryParse(GreenTextBox.Text, out g) || !byte.TryParse(BlueTextBox.Text, out b)) return;
            var c = Color.FromRgb(r, g, b); var hsv = ColorMath.ToHsv(c); _h = hsv[0]; _s = hsv[1]; _v = hsv[2]; RefreshColor(c);
        }
        void Hex_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_updating || _slot < 0) return;
            string[] parsed;
            // Text that is invalid or holds more than one color turns the border orange-red and
            // leaves the cell unchanged. RefreshColor restores the normal border once the text
            // parses.
            if (!TabPalettes.TryParse(HexTextBox.Text, out parsed) || parsed.Length != 1) { HexTextBox.BorderBrush = Brushes.OrangeRed; return; }
            var c = (Color)ColorConverter.ConvertFromString(parsed[0]); var hsv = ColorMath.ToHsv(c); _h = hsv[0]; _s = hsv[1]; _v = hsv[2]; RefreshColor(c);
        }
        void Save_Click(object sender, RoutedEventArgs e)
        {
            string[] hex;
            // Each field is only tested to parse. The values themselves come from the cells.
            if (!byte.TryParse(RedTextBox.Text, out _) || !byte.TryParse(GreenTextBox.Text, out _) || !byte.TryParse(BlueTextBox.Text, out _) || !TabPalettes.TryParse(HexTextBox.Text, out hex) || hex.Length != 1)
            {
                NoticeWindow.Show(this, LocalizationService.IsEnglish ? "Enter RGB values from 0 to 255 and a color in #RRGGBB format." : "Introduce RGB de 0 a 255 y un color con formato #RRGGBB.", null, true, "");
                return;
            }
            // Normalize runs again after storing the slot. Setting DialogResult closes the dialog,
            // and the caller can then read EditedOptions and SelectedPaletteId.
            StoreSlot(); EditedOptions.Normalize(); DialogResult = true;
        }
        void Cancel_Click(object sender, RoutedEventArgs e) { Close(); }
        void Maximize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }
        /// <summary>
        /// A double-click toggles maximize, and a left-button drag moves the window.
        /// </summary>
        void DragTitle(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                Maximize_Click(sender, e);
                return;
            }
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }
    }

    /// <summary>
    /// A bindable swatch for one of the nine positions. Changes to its Hex reach the list through
    /// PropertyChanged.
    /// </summary>
    sealed class PaletteColorCell : INotifyPropertyChanged
    {
        string _hex;
        public int Index { get; private set; }
        /// <summary>
        /// Index 0 shows as "01".
        /// </summary>
        public string Number { get { return (Index + 1).ToString("00"); } }
        /// <summary>
        /// Also raises Foreground, because the text brush is computed from the hex.
        /// </summary>
        public string Hex { get { return _hex; } set { _hex = value; if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs("Hex")); PropertyChanged(this, new PropertyChangedEventArgs("Foreground")); } } }
        public Brush Foreground { get { return TabAppearance.TextBrush(_hex); } }
        public PaletteColorCell(int index, string hex) { Index = index; _hex = hex; }
        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// A Revit external event handler for a manual save. Settings and Completed should be assigned
    /// before the event is raised. Any exception is logged and turned into an Error result, so
    /// Completed, if set, always gets a result.
    /// </summary>
    sealed class SaveRequestHandler : Autodesk.Revit.UI.IExternalEventHandler
    {
        readonly Engine.AutoSaveEngine _engine;
        public AutoSaveSettings Settings { get; set; }
        public Action<SaveAttemptResult> Completed { get; set; }
        public SaveRequestHandler(Engine.AutoSaveEngine engine) { _engine = engine; }
        public void Execute(Autodesk.Revit.UI.UIApplication application)
        {
            SaveAttemptResult result;
            try { result = _engine.SaveEnabledDocuments(application, Settings); }
            catch (Exception error)
            {
                Logger.Error("Guardado manual fallido.", error);
                result = SaveAttemptResult.Create(SaveAttemptState.Error, LocalizationService.SaveFailed, "");
            }
            // The callback runs inside Execute, in Revit's API context, before control returns to
            // Revit.
            if (Completed != null) Completed(result);
        }
        public string GetName() { return "FENDELOR AutoSave — guardar documentos seleccionados"; }
    }

    /// <summary>
    /// Runs tab organization in the same pattern, handing Completed either the engine's message or
    /// a localized failure text.
    /// </summary>
    sealed class OrganizeRequestHandler : Autodesk.Revit.UI.IExternalEventHandler
    {
        readonly Engine.AutoSaveEngine _engine;
        public Action<string> Completed { get; set; }
        public OrganizeRequestHandler(Engine.AutoSaveEngine engine) { _engine = engine; }
        public void Execute(Autodesk.Revit.UI.UIApplication application)
        {
            string message;
            // Like SaveRequestHandler, a failure becomes a message instead of escaping into Revit.
            try { message = _engine.OrganizeDocumentTabs(application); }
            catch (Exception error)
            {
                Logger.Error("Organización manual de pestañas fallida.", error);
                message = L("The tabs could not be organized.", "No se pudieron organizar las pestañas.");
            }
            if (Completed != null) Completed(message);
        }
        public string GetName() { return "FENDELOR AutoSave — organizar pestañas"; }
        static string L(string en, string es) { return LocalizationService.IsEnglish ? en : es; }
    }
}
