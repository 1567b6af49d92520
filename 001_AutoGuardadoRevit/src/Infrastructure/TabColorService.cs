/*
 * Colors the host's document tabs by matching WPF `TabItem`s to open documents. Matching uses
 * numeric ids read through reflection on both sides. `Update` runs repeatedly: it first asks
 * `TabColorizerGuard` for ownership, then finds tabs in the main window's visual tree and applies
 * cached styles from `TabAppearance`. It optionally regroups tabs through `TabOrganizer` once the
 * tab set has stopped changing. Three dictionaries keyed by tab track the pre-paint style, the
 * style applied and the color/style signature, so a tab can be restored or repainted only when
 * needed. Any failure in `Update` restores every tab and backs off for a minute.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using AutoGuardadoRevit.Models;

namespace AutoGuardadoRevit.Infrastructure
{
    internal sealed class TabColorService
    {
        /// <summary>
        /// The style each tab had before it was first painted. It is captured once per tab, so
        /// repainting never records one of this service's styles as the original.
        /// </summary>
        private readonly Dictionary<TabItem, Style> _original = new Dictionary<TabItem, Style>();
        private readonly Dictionary<TabItem, Style> _applied = new Dictionary<TabItem, Style>();
        /// <summary>
        /// The "color:style" string the applied style was built from, used to rebuild a tab's style
        /// only when that pair changes.
        /// </summary>
        private readonly Dictionary<TabItem, string> _signatures = new Dictionary<TabItem, string>();
        private readonly TabColorizerGuard _guard = new TabColorizerGuard();
        /// <summary>
        /// `_updating` blocks re-entry from nested calls. `_groupingFailed` stays set for the
        /// session until `OrganizeNow` succeeds.
        /// </summary>
        private bool _updating, _groupingFailed;
        /// <summary>
        /// The last seen tab layout string, used to detect when tabs stop being added, removed or
        /// moved.
        /// </summary>
        private string _topology = "";
        private DateTime _stableAfterUtc, _nextAttemptUtc;
        public string Status { get; private set; } = "";

        public void PrepareStartup(bool enabled) => TabColorizerGuard.PrepareStartup(enabled);

        public bool EnsureOwnership(UIApplication application, AutoSaveSettings settings)
        {
            return _guard.Enforce(settings.ColorTabs && (settings.TabColors.Projects || settings.TabColors.Families), application);
        }

        /// <summary>Colors tabs and, when allowed, groups them. Grouping is best effort and kept apart from saving.</summary>
        public void Update(UIApplication application, AutoSaveSettings settings,
            Dictionary<Document, string> colors, bool allowGrouping = true)
        {
            // Skips the call while another update is running or during the one-minute backoff that
            // follows an exception.
            if (_updating || DateTime.UtcNow < _nextAttemptUtc) return;
            _updating = true;
            try
            {
                // When the guard cannot stop an external colorizer, painting is skipped and
                // existing tab styles are left as they are.
                if (!EnsureOwnership(application, settings)) { Status = _guard.Status; return; }
                var tabs = GetTabs(application);
                var mapping = Map(colors);
                // With coloring off, every painted tab is restored, but grouping may still run if
                // `KeepGrouped` is set.
                if (!settings.ColorTabs || (!settings.TabColors.Projects && !settings.TabColors.Families))
                { Restore(); TryGroup(tabs, mapping, settings.TabColors.KeepGrouped && allowGrouping); Status = L("Tab colors disabled.", "Colores de pestañas desactivados."); return; }
                bool mapped = tabs.Any(t => mapping.ContainsKey(TabId(t)));
                if (!mapped) { Status = L("Open document tabs to start coloring.", "Abre vistas de documentos para iniciar el coloreado."); return; }
                // `Item2` is the document's `IsFamilyDocument` flag, so family tabs follow the
                // Families toggle and project tabs the Projects toggle.
                var paintedTabs = tabs.Where(t => mapping.TryGetValue(TabId(t), out var info) && (info.Item2 ? settings.TabColors.Families : settings.TabColors.Projects)).ToList();
                // Tabs painted earlier that are no longer eligible, because they were closed or
                // their category was switched off, go back to their original style.
                foreach (var tab in _original.Keys.Where(t => !paintedTabs.Contains(t)).ToList()) RestoreTab(tab);
                if (paintedTabs.Count == 0) { Restore(); Status = L("No enabled document tabs.", "No hay pestañas de documentos habilitadas."); return; }
                foreach (var tab in paintedTabs)
                {
                    var info = mapping[TabId(tab)]; var style = info.Item2 ? settings.TabColors.FamilyStyle : settings.TabColors.ProjectStyle;
                    // For example, color "#3366CC" with `FullTab` gives "#3366CC:FullTab". A
                    // changed color or style kind forces a new style object.
                    var signature = info.Item1 + ":" + style;
                    if (!_original.ContainsKey(tab)) _original[tab] = tab.Style;
                    if (!_signatures.TryGetValue(tab, out var current) || current != signature)
                    { _applied[tab] = TabAppearance.Create(_original[tab], style, info.Item1); _signatures[tab] = signature; }
                    // Reassigns only when the tab does not already hold the cached style, which
                    // also reapplies it if the host replaced the style.
                    if (!ReferenceEquals(tab.Style, _applied[tab])) tab.Style = _applied[tab];
                }
                TryGroup(tabs, mapping, settings.TabColors.KeepGrouped && allowGrouping);
                Status = L("Colors active", "Colores activos") + " · " + paintedTabs.Count + L(" views", " vistas") + " · " + _guard.Status + (_groupingFailed ? L(" · Grouping paused after host error", " · Agrupación pausada tras error del anfitrión") : (settings.TabColors.KeepGrouped ? L(" · Grouping active", " · Agrupación activa") : ""));
            }
            catch (Exception ex)
            {
                Restore();
                _nextAttemptUtc = DateTime.UtcNow.AddMinutes(1);
                Status = L("Tab coloring / grouping unavailable in this Revit build.", "Coloreado / agrupación no disponible en esta compilación de Revit.");
                Logger.Error(Status, ex);
            }
            finally { _updating = false; }
        }

        /// <summary>
        /// Manual grouping that ignores the settings and the backoff. Any exception propagates to
        /// the caller, while a success clears the session's grouping pause.
        /// </summary>
        public string OrganizeNow(UIApplication application, Dictionary<Document, string> colors)
        {
            if (_updating) return L("Wait until view opening completes.", "Espera a que termine de abrir la vista.");
            _updating = true;
            try
            {
                var tabs = GetTabs(application);
                var mapping = Map(colors);
                if (!tabs.Any(t => mapping.ContainsKey(TabId(t))))
                    return L("No document tabs found to organize.", "No se encontraron pestañas de documentos para organizar.");
                var moved = Organize(tabs, mapping);
                _groupingFailed = false;
                if (moved > 0) Logger.Info("Pestañas agrupadas manualmente: " + moved);
                return L("Views grouped by document", "Vistas agrupadas por documento") + " · " + moved + L(" moves", " movimientos");
            }
            finally { _updating = false; }
        }

        private void TryGroup(List<TabItem> tabs, Dictionary<long, Tuple<string, bool>> mapping, bool enabled)
        {
            if (!enabled || _groupingFailed) return;
            // The identity hash of each header plus its document id means that both a moved tab
            // and a replaced header object count as a layout change.
            var topology = string.Join(";", tabs.Select(t => RuntimeHelpers.GetHashCode(t.Header) + ":" + TabId(t)));
            if (topology != _topology)
            { _topology = topology; _stableAfterUtc = DateTime.UtcNow.AddMilliseconds(500); return; }
            if (DateTime.UtcNow < _stableAfterUtc) return;
            try { var moved = Organize(tabs, mapping); if (moved > 0) Logger.Info("Pestañas agrupadas tras estabilizar vistas: " + moved); }
            catch (Exception ex) { _groupingFailed = true; Logger.Error("Agrupación automática pausada para esta sesión; el coloreado continúa.", ex); }
        }

        private static int Organize(List<TabItem> tabs, Dictionary<long, Tuple<string, bool>> mapping)
        {
            int moved = 0;
            // Each tab's header is asked for its parent pane, so every distinct pane is
            // reorganized once.
            foreach (var pane in tabs.Select(t => TabOrganizer.Member(t.Header, "Parent")).Where(p => p != null).Distinct())
                moved += TabOrganizer.OrganizePane(pane, layout => { long id = LayoutId(layout); return mapping.ContainsKey(id) ? id : 0; });
            return moved;
        }

        private static List<TabItem> GetTabs(UIApplication application)
        {
            var root = HwndSource.FromHwnd(application.MainWindowHandle)?.RootVisual;
            // Searches the whole visual tree under the main window and keeps only tabs whose
            // header type name ends in ".LayoutDocument". With no root visual it returns an empty
            // list.
            return root == null ? new List<TabItem>() : Children(root).OfType<TabItem>()
                .Where(t => t.Header?.GetType().FullName?.EndsWith(".LayoutDocument", StringComparison.Ordinal) == true).ToList();
        }

        private static Dictionary<long, Tuple<string, bool>> Map(Dictionary<Document, string> colors)
        {
            var result = new Dictionary<long, Tuple<string, bool>>();
            foreach (var kv in colors)
            {
                long id = DocumentId(kv.Key);
                // Documents whose id cannot be read are left out. If two documents give the same
                // id, the later one wins.
                if (id != 0) result[id] = Tuple.Create(kv.Value, kv.Key.IsFamilyDocument);
            }
            return result;
        }
        private void RestoreTab(TabItem tab)
        {
            // The original style is put back only if the tab still carries this service's style,
            // so a style set by someone else is left alone. The bookkeeping is always dropped.
            if (_original.TryGetValue(tab, out var original) && _applied.TryGetValue(tab, out var ours) && ReferenceEquals(tab.Style, ours)) tab.Style = original;
            _original.Remove(tab); _applied.Remove(tab);
            _signatures.Remove(tab);
        }

        public void Restore() { foreach (var tab in _original.Keys.ToList()) RestoreTab(tab); }
        public void Shutdown() { Restore(); _guard.Dispose(); }
        private static string L(string en, string es) { return LocalizationService.IsEnglish ? en : es; }

        private static long DocumentId(Document document)
        {
            var method = document.GetType().GetMethod("getMFCDoc", BindingFlags.Instance | BindingFlags.NonPublic);
            var raw = method?.Invoke(document, null);
            var pointer = raw?.GetType().GetMethod("GetPointerValue", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(raw, null);
            // Returns 0 when the non-public methods are missing or do not yield an `IntPtr`, which
            // makes the document unmatchable.
            return pointer is IntPtr ptr ? ptr.ToInt64() : 0;
        }

        private static long TabId(TabItem tab) => LayoutId(tab.Content);

        private static long LayoutId(object layout)
        {
            // Follows Content → Content → document on the layout object. A missing member anywhere
            // in the chain gives null and so an id of 0.
            var raw = TabOrganizer.Member(TabOrganizer.Member(TabOrganizer.Member(layout, "Content"), "Content"), "document");
            return raw is IntPtr ptr ? ptr.ToInt64() : 0;
        }

        private static IEnumerable<DependencyObject> Children(DependencyObject root)
        {
            // Depth-first, pre-order walk yielding every descendant of the root.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                yield return child;
                foreach (var grand in Children(child)) yield return grand;
            }
        }
    }
}
