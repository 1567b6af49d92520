/*
 * Supplies user-facing text in English or Spanish, chosen once per process. SelectedLanguage is
 * set in the static initializer from the language file, or else from the UI culture. Every
 * property therefore answers in the same language until Revit restarts, and later edits to the
 * file take effect only then. The panel and window titles are the same in both languages.
 */
using System;
using System.Globalization;

namespace AutoGuardadoRevit.Infrastructure
{
    internal static class LocalizationService
    {
        /// <summary>
        /// Resolved the first time the class is used; a read failure in ResolveLanguage is logged
        /// and replaced by the culture rule, so it does not surface from the initializer.
        /// </summary>
        private static readonly string SelectedLanguage = ResolveLanguage();

        /// <summary>
        /// Any code other than en counts as Spanish, so LanguageCode only yields en or es.
        /// </summary>
        public static bool IsEnglish { get { return string.Equals(SelectedLanguage, "en", StringComparison.OrdinalIgnoreCase); } }
        public static string LanguageCode { get { return IsEnglish ? "en" : "es"; } }

        public static string RibbonPanelName { get { return "FENDELOR AutoSave"; } }
        /// <summary>
        /// The \n splits the caption over two lines on the ribbon button.
        /// </summary>
        public static string RibbonButtonText { get { return IsEnglish ? "AutoSave\nSettings" : "AutoSave\nConfigurar"; } }
        public static string RibbonToolTip
        {
            get { return IsEnglish ? "Configure the autosave interval and status." : "Configura el intervalo y el estado del autoguardado."; }
        }
        public static string RibbonLongDescription
        {
            get
            {
                return IsEnglish
                    ? "Automatically saves the active document when it has changes and Revit is available."
                    : "Guarda automáticamente el documento activo cuando tiene cambios y Revit se encuentra disponible.";
            }
        }

        public static string WaitingFirstInterval { get { return IsEnglish ? "Waiting for the first interval." : "Esperando el primer intervalo."; } }
        public static string SaveAlreadyRunning { get { return IsEnglish ? "A save operation is already running." : "Ya existe un guardado en curso."; } }
        public static string NoActiveDocument { get { return IsEnglish ? "There is no active document." : "No hay un documento activo."; } }
        public static string NoPendingChanges { get { return IsEnglish ? "The document has no pending changes." : "El documento no tiene cambios pendientes."; } }
        public static string DocumentReadOnly { get { return IsEnglish ? "The document is temporarily read-only." : "El documento está temporalmente en modo de solo lectura."; } }
        public static string RevitBusy { get { return IsEnglish ? "Revit is running an operation. Autosave will try again later." : "Revit está ejecutando una operación. Se intentará más tarde."; } }
        public static string DocumentHasNoPath { get { return IsEnglish ? "The document does not have a saved location yet." : "El documento aún no tiene una ubicación de guardado."; } }
        public static string SavedCorrectly { get { return IsEnglish ? "Saved successfully." : "Guardado correctamente."; } }
        public static string SavedDocumentPrefix { get { return IsEnglish ? "Document saved successfully: " : "Documento guardado correctamente: "; } }
        public static string SaveFailed { get { return IsEnglish ? "The save could not be completed. Autosave will try again later." : "No se pudo completar el guardado. Se reintentará más tarde."; } }

        public static string WindowTitle { get { return "FENDELOR AutoSave"; } }
        /// <summary>
        /// The heading reuses the title, so the two cannot drift apart.
        /// </summary>
        public static string WindowHeading { get { return WindowTitle; } }
        public static string WindowSubtitle { get { return IsEnglish ? "Automatic saving of the active document" : "Guardado automático del documento activo"; } }
        public static string EnableAutoSave { get { return IsEnglish ? "Enable autosave when Revit starts" : "Activar autoguardado al iniciar Revit"; } }
        public static string IntervalTitle { get { return IsEnglish ? "Autosave interval" : "Intervalo de autoguardado"; } }
        /// <summary>
        /// The 1 to 240 range here and in InvalidIntervalMessage is only text; this class does not
        /// enforce it.
        /// </summary>
        public static string IntervalHint { get { return IsEnglish ? "Select an option or enter 1 to 240 minutes." : "Selecciona una opción o escribe de 1 a 240 minutos."; } }
        public static string SessionStatus { get { return IsEnglish ? "Session status" : "Estado de la sesión"; } }
        public static string LastSaveLabel { get { return IsEnglish ? "Last save:" : "Último guardado:"; } }
        public static string CurrentStatusLabel { get { return IsEnglish ? "Current status:" : "Estado actual:"; } }
        /// <summary>
        /// Month comes first in English and day first in Spanish, both on a 24-hour clock, so the
        /// same moment shows with day and month swapped between languages.
        /// </summary>
        public static string DateTimeFormat { get { return IsEnglish ? "MM/dd/yyyy HH:mm:ss" : "dd/MM/yyyy HH:mm:ss"; } }
        public static string NoAutomaticSaveYet { get { return IsEnglish ? "No automatic save has been completed yet." : "Aún no se ha realizado un guardado automático."; } }
        public static string NoInformation { get { return IsEnglish ? "No information available." : "Sin información disponible."; } }
        public static string SaveNow { get { return IsEnglish ? "Save now" : "Guardar ahora"; } }
        public static string Cancel { get { return IsEnglish ? "Cancel" : "Cancelar"; } }
        public static string Apply { get { return IsEnglish ? "Apply" : "Aplicar"; } }
        public static string CreatorLabel { get { return IsEnglish ? "Created by" : "Creado por"; } }
        public static string SupportLabel { get { return IsEnglish ? "Support" : "Soporte"; } }
        public static string LocationLabel { get { return IsEnglish ? "Location" : "Ubicación"; } }
        public static string EngineUnavailable { get { return IsEnglish ? "The autosave engine is unavailable. Restart Revit and try again." : "El motor de autoguardado no está disponible. Reinicia Revit e intenta nuevamente."; } }
        public static string InvalidIntervalMessage { get { return IsEnglish ? "Enter a whole interval between 1 and 240 minutes." : "Introduce un intervalo completo entre 1 y 240 minutos."; } }
        public static string InvalidIntervalTitle { get { return IsEnglish ? "Invalid interval" : "Intervalo no válido"; } }
        public static string ConfigurationSaveFailed
        {
            get { return IsEnglish ? "The settings could not be saved. Review the error log." : "No se pudo guardar la configuración. Revisa el registro de errores."; }
        }

        /// <summary>
        /// The fallback passed to Read is the UI culture's two-letter code, so with no usable file
        /// an English UI gives en and any other gives es. The return after the catch applies the
        /// same rule when reading the file throws, for example on a locked file.
        /// </summary>
        private static string ResolveLanguage()
        {
            try { return LanguagePreference.Read(AppPaths.LanguageFile, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName); }
            catch (Exception exception) { Logger.Error("No se pudo leer el idioma configurado.", exception); }
            return string.Equals(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, "en", StringComparison.OrdinalIgnoreCase) ? "en" : "es";
        }
    }
}
