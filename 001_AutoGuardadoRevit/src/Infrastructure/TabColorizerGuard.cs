/*
 * Makes sure external tab colorizers are not regrouping or painting tabs before this add-in paints
 * them. `Enforce` runs before each paint. It acquires or releases a lease through injectable
 * delegates, and rescans loaded assemblies whenever a new one has loaded since the last scan. The
 * scan collects "controller" types: the pyRevit tab utility type and public static types in
 * colorizer-named assemblies that expose `IsUpdatingDocumentTabs` and
 * `StopGroupingDocumentTabs()`. Controllers that are updating get stopped and remembered, so that
 * the last one can be restarted when coloring is switched off. `Enforce` returns false if any
 * controller could not be stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.UI;

namespace AutoGuardadoRevit.Infrastructure
{
    internal sealed class TabColorizerGuard : IDisposable
    {
        internal TabColorizerGuard(
            Func<bool> acquire = null,
            Func<bool> release = null,
            Func<IEnumerable<Assembly>> assemblies = null)
        {
            _acquire = acquire ?? PyRevitColorLease.Acquire;
            _release = release ?? PyRevitColorLease.Release;
            _assemblies = assemblies ?? (() => AppDomain.CurrentDomain.GetAssemblies());
            // The `AssemblyLoad` handler stays attached until `Dispose`, which is why
            // `TabColorService.Shutdown` disposes the guard.
            AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
        }

        private readonly List<Type> _controllers = new List<Type>();
        private readonly List<Type> _paused = new List<Type>();
        /// <summary>
        /// Null until the first call, so the first `Enforce` always applies the lease setting.
        /// </summary>
        private bool? _enabled;
        /// <summary>
        /// Starts at 1 so the first enabled `Enforce` scans every loaded assembly. It is set with
        /// `Interlocked` because `AssemblyLoad` can fire on any thread.
        /// </summary>
        private int _assembliesChanged = 1;
        /// <summary>
        /// Acquire or release is repeated every 2 seconds even without a setting change, or every
        /// 10 seconds after a failure.
        /// </summary>
        private DateTime _retryConfigUtc;
        private string _lastError;
        private readonly Func<bool> _acquire;
        private readonly Func<bool> _release;
        private readonly Func<IEnumerable<Assembly>> _assemblies;

        internal string Status { get; private set; } = "";

        private void OnAssemblyLoad(object sender, AssemblyLoadEventArgs e)
        {
            // Only flags a rescan. The scan itself happens on the next enabled `Enforce`.
            System.Threading.Interlocked.Exchange(ref _assembliesChanged, 1);
        }

        internal static void PrepareStartup(bool enabled)
        {
            try { if (enabled) PyRevitColorLease.Acquire(); else PyRevitColorLease.Release(); }
            catch (Exception ex) { Logger.Error("No se pudo preparar la prioridad de colores FENDELOR.", ex); }
        }

        internal bool Enforce(bool enabled, UIApplication application)
        {
            // Runs when the setting flips or the retry time has passed.
            if (_enabled != enabled || DateTime.UtcNow >= _retryConfigUtc)
            {
                _enabled = enabled;
                try
                {
                    if (enabled) _acquire();
                    else if (_release() && application != null && _paused.Count > 0)
                    {
                        // After a successful release, only the most recently paused controller is
                        // asked to resume grouping; until then the paused list is kept.
                        _paused.Last().GetMethod("StartGroupingDocumentTabs",
                            new[] { typeof(UIApplication) })?.Invoke(null, new object[] { application });
                        _paused.Clear();
                    }
                    _retryConfigUtc = DateTime.UtcNow.AddSeconds(2);
                }
                catch (Exception ex) { Report(ex); _retryConfigUtc = DateTime.UtcNow.AddSeconds(10); }
            }
            // When disabled, the call reports success.
            if (!enabled) { Status = ""; return true; }

            // The flag is read and cleared atomically, so a load that happens during the scan
            // triggers another scan on the next call.
            if (System.Threading.Interlocked.Exchange(ref _assembliesChanged, 0) != 0)
                foreach (var assembly in _assemblies())
                {
                var pyRevitTabs = assembly.GetType("PyRevitLabs.PyRevit.Runtime.DocumentTabEventUtils", false);
                // The pyRevit type is added without checking its members. A mismatch shows up in
                // the stop loop below, where it makes `Enforce` return false.
                if (pyRevitTabs != null && !_controllers.Contains(pyRevitTabs)) _controllers.Add(pyRevitTabs);
                var assemblyName = assembly.GetName().Name;
                if (assemblyName.IndexOf("TabColor", StringComparison.OrdinalIgnoreCase) < 0 &&
                    assemblyName.IndexOf("TabColour", StringComparison.OrdinalIgnoreCase) < 0 &&
                    assemblyName.IndexOf("Coloriz", StringComparison.OrdinalIgnoreCase) < 0) continue;
                Type[] types;
                // Partly loadable assemblies keep their loadable public types, and assemblies that
                // cannot list exported types fall back to all types.
                try { types = assembly.GetExportedTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null && t.IsPublic).ToArray(); }
                catch (NotSupportedException) { types = assembly.GetTypes(); }
                foreach (var type in types)
                {
                    const BindingFlags flags = BindingFlags.Public | BindingFlags.Static;
                    var stop = type.GetMethod("StopGroupingDocumentTabs", flags, null, Type.EmptyTypes, null);
                    // A type qualifies only with a static bool `IsUpdatingDocumentTabs` and a
                    // static `void StopGroupingDocumentTabs()`.
                    if (type.GetProperty("IsUpdatingDocumentTabs", flags)?.PropertyType == typeof(bool) &&
                        stop?.ReturnType == typeof(void) && !_controllers.Contains(type)) _controllers.Add(type);
                }
                }
            bool success = true;
            foreach (var type in _controllers)
                try
                {
                    const BindingFlags flags = BindingFlags.Public | BindingFlags.Static;
                    var updating = type.GetProperty("IsUpdatingDocumentTabs", flags);
                    var stop = type.GetMethod("StopGroupingDocumentTabs", Type.EmptyTypes);
                    if (updating?.PropertyType != typeof(bool) || stop == null) { success = false; continue; }
                    // Controllers that are not currently updating are left untouched.
                    if (!(bool)updating.GetValue(null, null)) continue;
                    stop.Invoke(null, null);
                    // The flag is read again after stopping. A controller that is still updating
                    // counts as a failure.
                    if ((bool)updating.GetValue(null, null)) success = false;
                    else
                    {
                        // Remembered so that a later disable can ask it to restart grouping.
                        if (!_paused.Contains(type)) _paused.Add(type);
                        Logger.Info("Coloreador detenido antes de pintar FENDELOR: " + type.Assembly.FullName);
                    }
                }
                catch (Exception ex) { success = false; Report(ex); }
            // A failure takes priority in the status text over the count of controllers found.
            Status = !success ? L("External colorizer could not be stopped; FENDELOR painting paused.",
                "No se pudo detener el coloreador externo; pintura FENDELOR pausada.") :
                _controllers.Count > 0 ? L("FENDELOR priority · external colorizers disabled", "Prioridad FENDELOR · coloreadores externos desactivados") : L("FENDELOR priority", "Prioridad FENDELOR");
            return success;
        }

        private void Report(Exception ex)
        {
            var message = ex.GetBaseException().Message;
            // Consecutive identical base messages are logged once, so a failure repeated every
            // retry does not flood the log.
            if (_lastError == message) return;
            Logger.Error("Interferencia de coloreado de pestañas: " + message, ex);
            _lastError = message;
        }

        private static string L(string en, string es) => LocalizationService.IsEnglish ? en : es;

        public void Dispose() { AppDomain.CurrentDomain.AssemblyLoad -= OnAssemblyLoad; }
    }
}
