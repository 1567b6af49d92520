using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AutoGuardadoRevit.Infrastructure;
using AutoGuardadoRevit.UI;

namespace MelteRio.Setup
{
    /// <summary>
    /// Installs the add-in for the ticked Revit years or, in uninstall mode, removes it. The engine
    /// work runs off the UI thread, and the window cannot be closed until it ends.
    /// </summary>
    public partial class InstallerWindow : Window
    {
        private readonly bool _uninstall;
        private readonly InstallEngine _engine;
        private readonly Dictionary<int, CheckBox> _years = new Dictionary<int, CheckBox>();

        /// <summary>
        /// Reads the flag at call time, so every text must be written again after the language
        /// changes, which Language_Checked does.
        /// </summary>
        private static string L(string en, string es) { return LocalizationService.IsEnglish ? en : es; }

        public InstallerWindow(bool uninstall)
        {
            _uninstall = uninstall;
            InitializeComponent();
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // The engine works under AppData: its own files in FENDELOR\AutoSave, and manifests in
            // the per-user Revit Addins folder.
            _engine = new InstallEngine(Path.Combine(appData, "FENDELOR", "AutoSave"), Path.Combine(appData, "Autodesk", "Revit", "Addins"), Payload);
            int[] installed = _engine.InstalledYears();
            // Range(2021, 7) gives 2021 to 2027; each box starts ticked when that year is already
            // installed.
            foreach (int year in Enumerable.Range(2021, 7))
            {
                _years[year] = new CheckBox { Content = "Revit " + year, IsChecked = installed.Contains(year), Foreground = Heading.Foreground, Margin = new Thickness(0, 0, 16, 6) };
                YearsPanel.Children.Add(_years[year]);
            }
            // Checking a language also writes every text, so this fills the window.
            (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "en" ? EnglishRadio : SpanishRadio).IsChecked = true;
            // The action button is disabled only while the engine runs, so this blocks closing
            // mid-install.
            Closing += (s, e) => e.Cancel = !ActionButton.IsEnabled;
        }

        /// <summary>
        /// Revit 2021–2024 run .NET Framework 4.8 and 2025–2027 run .NET 8, each with its own build.
        /// </summary>
        private static byte[] Payload(int year)
        {
            // Years below 2025 take the net48 build; 2025 and later take the net8.0-windows build.
            using (Stream stream = typeof(InstallerWindow).Assembly.GetManifestResourceStream(year < 2025 ? "AutoGuardadoRevit.net48.dll" : "AutoGuardadoRevit.net8.0-windows.dll"))
            using (MemoryStream memory = new MemoryStream())
            {
                // A missing resource gives null here rather than an exception.
                if (stream == null) return null;
                stream.CopyTo(memory); return memory.ToArray();
            }
        }

        /// <summary>
        /// The flag is set before any text because L reads it.
        /// </summary>
        private void Language_Checked(object sender, RoutedEventArgs e)
        {
            LocalizationService.IsEnglish = EnglishRadio.IsChecked == true;
            Heading.Text = _uninstall ? L("Uninstall FENDELOR AutoSave", "Desinstalar FENDELOR AutoSave") : L("Install FENDELOR AutoSave", "Instalar FENDELOR AutoSave");
            IntroText.Text = _uninstall
                ? L("The add-in is removed from the selected Revit versions.", "El complemento se quita de las versiones de Revit seleccionadas.")
                : L("Autosave with local backups and colored document tabs for the selected Revit versions.", "Autoguardado con copias locales y pestañas de colores para las versiones de Revit seleccionadas.");
            YearsLabel.Text = L("Revit versions", "Versiones de Revit");
            LanguageLabel.Text = L("Language", "Idioma");
            ActionButton.Content = _uninstall ? L("Uninstall", "Desinstalar") : L("Install", "Instalar");
            CloseButton.Content = L("Close", "Cerrar");
        }

        private async void Action_Click(object sender, RoutedEventArgs e)
        {
            int[] years = _years.Where(p => p.Value.IsChecked == true).Select(p => p.Key).ToArray();
            // Returns before the buttons are disabled, so an empty selection never locks the
            // window.
            if (years.Length == 0) { NoticeWindow.Show(this, L("Select at least one Revit version.", "Selecciona al menos una versión de Revit."), null, true, ""); return; }
            string language = LocalizationService.IsEnglish ? "en" : "es", list = string.Join(", ", years);
            // Progress posts each value back to the UI thread.
            IProgress<int> progress = new Progress<int>(value => ProgressBar.Value = value);
            // Disabling the action button also makes the Closing handler refuse to close.
            ActionButton.IsEnabled = CloseButton.IsEnabled = false; ProgressBar.Value = 0;
            try
            {
                // progress.Report is passed as the callback, so engine values reach the bar
                // through the UI thread.
                if (_uninstall) await Task.Run(() => _engine.Uninstall(years, progress.Report));
                // The running setup is kept in the install folder as the maintenance copy.
                else await Task.Run(() => _engine.Install(years, progress.Report, File.ReadAllBytes(Assembly.GetExecutingAssembly().Location), language));
                NoticeWindow.Show(this, _uninstall ? L("Removed from Revit " + list + ".", "Quitado de Revit " + list + ".")
                    : L("Installed for Revit " + list + ". Restart Revit to load it.", "Instalado para Revit " + list + ". Reinicia Revit para cargarlo."), null, false, "");
            }
            catch (Exception ex)
            {
                // The full exception text, stack included, goes into the technical details.
                NoticeWindow.Show(this, L("The operation could not be completed. See the technical details.", "No se pudo completar la operación. Consulta los detalles técnicos."),
                    L("Setup error", "Error de instalación"), true, ex.ToString());
            }
            finally { ActionButton.IsEnabled = CloseButton.IsEnabled = true; }
        }

        private void DragTitle(object sender, MouseButtonEventArgs e) { if (e.ChangedButton == MouseButton.Left) DragMove(); }
        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }
    }
}
