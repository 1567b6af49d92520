/*
 * Saves open Revit documents on a timer and on request, and keeps a per-document list with status
 * and backup details for display. Idle events call ProcessPending, which refreshes the document
 * list at most once a second. When the interval elapses, it queues the key of each document whose
 * preference is enabled and then saves one queued document per idle call. RefreshDocuments gives
 * each document a key (its upper-cased path, or a per-session GUID when unsaved), a tab color slot
 * and cached backup-folder info. All saves go through SaveDocument, whose _saveInProgress flag
 * blocks reentry and pauses the view and idle handlers.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AutoGuardadoRevit.Infrastructure;
using AutoGuardadoRevit.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace AutoGuardadoRevit.Engine
{
    internal sealed class AutoSaveEngine
    {
        private readonly SettingsService _settingsService;
        /// <summary>
        /// Session key created once per document and used as its key while it has no path.
        /// </summary>
        private readonly Dictionary<Document, string> _sessions = new Dictionary<Document, string>();
        /// <summary>
        /// Last key computed for each document; used to find the document for a queued key and to
        /// detect when a key changes.
        /// </summary>
        private readonly Dictionary<Document, string> _keys = new Dictionary<Document, string>();
        private readonly Dictionary<Document, string> _colors = new Dictionary<Document, string>();
        private readonly Dictionary<string, string> _statuses = new Dictionary<string, string>();
        private readonly Dictionary<string, DateTime> _lastSaveByPath = new Dictionary<string, DateTime>();
        private readonly Dictionary<string, BackupFolderInfo> _backupInfo = new Dictionary<string, BackupFolderInfo>();
        /// <summary>
        /// Earliest time each key's backup folder may be read again; SaveDocument removes the entry
        /// to force a rescan.
        /// </summary>
        private readonly Dictionary<string, DateTime> _nextBackupScan = new Dictionary<string, DateTime>();
        /// <summary>
        /// Keys queued when the interval elapses; drained one per idle call.
        /// </summary>
        private readonly Queue<string> _pending = new Queue<string>();
        private readonly TabColorService _tabColors = new TabColorService();
        /// <summary>
        /// Slot assigned on first sight from separate project and family counters, so a document
        /// keeps its color across refreshes.
        /// </summary>
        private readonly Dictionary<Document, int> _colorSlots = new Dictionary<Document, int>();
        private DateTime _nextCheckUtc;
        private DateTime _nextRefreshUtc;
        private bool _saveInProgress;
        private int _projectColorIndex;
        private int _familyColorIndex;
        public List<OpenDocumentInfo> OpenDocuments { get; private set; } = new List<OpenDocumentInfo>();
        public string TabColorStatus { get { return _tabColors.Status; } }
        public string LastDocumentTitle { get; private set; } = "";
        public DateTime? LastSuccessfulSaveLocal { get; private set; }
        public string LastStatus { get; private set; }
        public AutoSaveEngine(SettingsService settingsService) { _settingsService = settingsService; LastStatus = LocalizationService.WaitingFirstInterval; _tabColors.PrepareStartup(settingsService.GetSnapshot().ColorTabs); ResetSchedule(); }
        private static string L(string en, string es) { return LocalizationService.IsEnglish ? en : es; }
        /// <summary>
        /// Drops queued saves and puts the next check a full interval away, e.g. 10 minutes from
        /// now for an interval of 10.
        /// </summary>
        public void ResetSchedule() { _pending.Clear(); _nextCheckUtc = DateTime.UtcNow.AddMinutes(_settingsService.GetSnapshot().IntervalMinutes); }
        public void Shutdown() { _tabColors.Shutdown(); _pending.Clear(); }
        public void OnViewActivated(object sender, Autodesk.Revit.UI.Events.ViewActivatedEventArgs eventArgs)
        {
            var application = sender as UIApplication; if (application == null || _saveInProgress) { return; }
            // Nothing is refreshed unless tab-color ownership is obtained; this path passes false
            // to Update, while the idle path passes true.
            try { var settings = _settingsService.GetSnapshot(); if (!_tabColors.EnsureOwnership(application, settings)) { return; } RefreshDocuments(application); _tabColors.Update(application, settings, _colors, false); }
            catch (Exception ex) { Logger.Error("No se pudo colorear la vista recién abierta.", ex); }
        }
        public void RefreshDocuments(UIApplication application)
        {
            // Only valid, non-linked documents with at least one open UI view count as open.
            var documents = application.Application.Documents.Cast<Document>().Where(d => d.IsValidObject && !d.IsLinked && HasOpenViews(d)).ToList();
            // Pruning first keeps the Document-keyed caches from holding closed documents.
            PruneClosedDocuments(_sessions, documents); PruneClosedDocuments(_keys, documents); PruneClosedDocuments(_colors, documents); PruneClosedDocuments(_colorSlots, documents);
            var info = new List<OpenDocumentInfo>(); var tabColors = _settingsService.GetSnapshot().TabColors;
            foreach (var document in documents)
            {
                if (!_sessions.ContainsKey(document)) { _sessions[document] = "session:" + Guid.NewGuid().ToString("N"); }
                // The counters only grow, so slots are not reused. The color is slot modulo
                // palette length, e.g. slot 7 with 5 colors gives index 2.
                if (!_colorSlots.ContainsKey(document)) { _colorSlots[document] = document.IsFamilyDocument ? _familyColorIndex++ : _projectColorIndex++; }
                var colors = tabColors.Colors(document.IsFamilyDocument); _colors[document] = colors[_colorSlots[document] % colors.Length];
                // A path of C:\a\b.rvt gives "file:C:\A\B.RVT", so paths that differ only in case
                // share a key.
                string key = string.IsNullOrWhiteSpace(document.PathName) ? _sessions[document] : "file:" + document.PathName.ToUpperInvariant();
                // When a key changes, e.g. from session to file after a first save gives a path,
                // the stored preference moves to the new key and replaces any preference already
                // there.
                if (_keys.TryGetValue(document, out string previous) && previous != key)
                { var snapshot = _settingsService.GetSnapshot(); var pref = snapshot.Documents.FirstOrDefault(p => p.Key == previous); if (pref != null) { snapshot.Documents.RemoveAll(p => p.Key == key || p.Key == previous); pref.Key = key; snapshot.Documents.Add(pref); _settingsService.Update(snapshot); } }
                _keys[document] = key;
                // Local backups apply only to documents that are not workshared or cloud-hosted
                // and whose file exists on disk.
                bool backupable = !document.IsWorkshared && !document.IsModelInCloud && File.Exists(document.PathName);
                // The default message is chosen in this order: read-only, no path, cloud or
                // workshared, otherwise protected.
                var message = document.IsReadOnly ? LocalizationService.DocumentReadOnly : string.IsNullOrEmpty(document.PathName) ? LocalizationService.DocumentHasNoPath : document.IsModelInCloud || document.IsWorkshared ? L("Native Revit backups · local save only", "Backups nativos de Revit · solo guardado local") : L("Previous version protected before each save", "Versión anterior protegida antes de cada guardado");
                // A message recorded by SetStatus for this key replaces the default.
                if (_statuses.TryGetValue(key, out string last)) { message = last; }
                BackupFolderInfo backupInfo = null;
                // Reads the folder when there is no cached info, no scan time, or the scan time
                // has passed; otherwise backupInfo stays null for this document.
                if (backupable && (!_backupInfo.TryGetValue(key, out backupInfo) || !_nextBackupScan.TryGetValue(key, out DateTime nextScan) || DateTime.UtcNow >= nextScan))
                { backupInfo = BackupManager.ReadBackupInfo(document.PathName); _backupInfo[key] = backupInfo; _nextBackupScan[key] = DateTime.UtcNow.AddSeconds(10); }
                info.Add(new OpenDocumentInfo { Key = key, SessionKey = _sessions[document], Title = document.Title, Path = document.PathName, IsFamily = document.IsFamilyDocument, LocalBackupSupported = backupable, Status = message, Color = _colors[document], BackupDirectory = backupInfo?.DirectoryPath, BackupFolderExists = backupInfo?.FolderExists == true, BackupInfoUnavailable = backupInfo?.Unavailable == true, BackupCopies = backupInfo?.CopyCount ?? 0, LastBackupLocal = backupInfo?.LatestCopyLocal, LastSaveLocal = _lastSaveByPath.TryGetValue(key, out DateTime saved) ? saved : (DateTime?)null });
            }
            OpenDocuments = info;
        }
        private static void PruneClosedDocuments<T>(Dictionary<Document, T> cache, List<Document> open)
        {
            // Fast path: the cache is rebuilt only when some cached document is invalid or no
            // longer open.
            if (!cache.Keys.Any(d => !d.IsValidObject || !open.Contains(d))) { return; }
            var kept = cache.Where(p => p.Key.IsValidObject && open.Contains(p.Key)).ToList(); cache.Clear(); foreach (var pair in kept) { cache.Add(pair.Key, pair.Value); }
        }
        public void OnIdling(object sender, Autodesk.Revit.UI.Events.IdlingEventArgs eventArgs) { ProcessPending(sender as UIApplication); }
        internal void ProcessPending(UIApplication application)
        {
            if (application == null || _saveInProgress) { return; }
            try
            {
                AutoSaveSettings settings = _settingsService.GetSnapshot();
                // The ownership result is ignored here, so refreshing and saving continue either
                // way.
                _tabColors.EnsureOwnership(application, settings);
                if (DateTime.UtcNow >= _nextRefreshUtc) { RefreshDocuments(application); _tabColors.Update(application, settings, _colors, true); _nextRefreshUtc = DateTime.UtcNow.AddSeconds(1); }
                // When saving is globally disabled, queued keys are dropped, but the list keeps
                // refreshing.
                if (!settings.Enabled) { _pending.Clear(); return; }
                if (DateTime.UtcNow >= _nextCheckUtc)
                {
                    // Refreshes before queuing so keys match current documents, and clears
                    // leftovers from the previous interval.
                    RefreshDocuments(application); _pending.Clear();
                    foreach (var info in OpenDocuments.Where(d => settings.ForDocument(d.Key, d.IsFamily).Enabled)) { _pending.Enqueue(info.Key); }
                    _nextCheckUtc = DateTime.UtcNow.AddMinutes(settings.IntervalMinutes);
                }
                if (_pending.Count > 0)
                {
                    // Only one document is saved per idle call, spreading several saves over
                    // successive idle events.
                    string key = _pending.Dequeue();
                    // A document closed since it was queued is not found, so its key is simply
                    // dropped.
                    var document = application.Application.Documents.Cast<Document>().FirstOrDefault(d => d.IsValidObject && !d.IsLinked && _keys.TryGetValue(d, out string k) && k == key);
                    // The preference is checked again because settings may have changed since
                    // queuing. After an error, the next check comes in 30 seconds and requeues all
                    // enabled documents.
                    if (document != null && settings.ForDocument(key, document.IsFamilyDocument).Enabled && SaveDocument(document, settings.ForDocument(key, document.IsFamilyDocument).BackupCount).IsError) { _nextCheckUtc = DateTime.UtcNow.AddSeconds(30); }
                }
            }
            catch (Exception ex) { LastStatus = LocalizationService.SaveFailed; Logger.Error("Error en el ciclo de autoguardado.", ex); }
        }

        public string OrganizeDocumentTabs(UIApplication application)
        {
            // Without tab-color ownership, returns the color service status and organizes nothing.
            if (!_tabColors.EnsureOwnership(application, _settingsService.GetSnapshot())) { return _tabColors.Status; }
            RefreshDocuments(application);
            return _tabColors.OrganizeNow(application, _colors);
        }

        public SaveAttemptResult SaveEnabledDocuments(UIApplication application, AutoSaveSettings settings)
        {
            RefreshDocuments(application);
            int saved = 0, skipped = 0, errors = 0; var messages = new List<string>(); var details = new List<string>();
            // Documents missing from _keys, such as those with no open views, are not considered
            // at all.
            foreach (var document in application.Application.Documents.Cast<Document>().Where(d => d.IsValidObject && !d.IsLinked && _keys.ContainsKey(d)).ToList())
            {
                var preference = settings.ForDocument(_keys[document], document.IsFamilyDocument);
                if (!preference.Enabled) { skipped++; continue; }
                var result = SaveDocument(document, preference.BackupCount);
                // Any result that is neither saved nor an error, e.g. NoChanges or Busy, counts as
                // skipped.
                if (result.WasSaved) saved++; else if (result.IsError) { errors++; messages.Add(document.Title + ": " + result.Message); details.Add(document.Title + ": " + result.Details); } else skipped++;
            }
            // A second refresh picks up the new statuses, and the folders rescan because
            // SaveDocument cleared their scan times.
            RefreshDocuments(application);
            var status = L("Saved: ", "Guardados: ") + saved + L(" · Skipped: ", " · Omitidos: ") + skipped + L(" · Errors: ", " · Errores: ") + errors;
            if (messages.Count > 0) status += "\n\n" + string.Join("\n\n", messages);
            LastStatus = status;
            // The overall state is Error if any save failed, otherwise Saved if any succeeded,
            // otherwise NoChanges.
            return SaveAttemptResult.Create(errors > 0 ? SaveAttemptState.Error : (saved > 0 ? SaveAttemptState.Saved : SaveAttemptState.NoChanges), status, string.Join("\n\n", details));
        }

        public SaveAttemptResult TrySaveActiveDocument(UIApplication application)
        {
            Document document = application?.ActiveUIDocument?.Document;
            if (document == null) { return SetStatus(SaveAttemptState.NoDocument, LocalizationService.NoActiveDocument, null); }
            // The refresh fills _keys, which the next line indexes by this document.
            RefreshDocuments(application);
            return SaveDocument(document, _settingsService.GetSnapshot().ForDocument(_keys[document], document.IsFamilyDocument).BackupCount);
        }

        private SaveAttemptResult SaveDocument(Document document, int backupCount)
        {
            // Checks run in order and the first failing one decides the state. The IsModifiable
            // check refuses the save as Busy.
            if (_saveInProgress) return SetStatus(SaveAttemptState.AlreadySaving, LocalizationService.SaveAlreadyRunning, document);
            if (!document.IsModified) { return SetStatus(SaveAttemptState.NoChanges, LocalizationService.NoPendingChanges, document); }
            if (document.IsReadOnly) { return SetStatus(SaveAttemptState.ReadOnly, LocalizationService.DocumentReadOnly, document); }
            if (document.IsModifiable) { return SetStatus(SaveAttemptState.Busy, LocalizationService.RevitBusy, document); }
            if (string.IsNullOrWhiteSpace(document.PathName)) { return SetStatus(SaveAttemptState.UnsavedDocument, LocalizationService.DocumentHasNoPath, document); }
            // Built the same way as the path key in RefreshDocuments, so both dictionaries below
            // match what the refresh reads.
            string key = "file:" + document.PathName.ToUpperInvariant();
            _saveInProgress = true;
            try
            {
                BackupSaveReport report = null;
                // Workshared and cloud documents save directly; others save through
                // BackupManager.ProtectSave, which receives the save as a delegate.
                if (document.IsWorkshared || document.IsModelInCloud)
                    document.Save();
                else
                    report = BackupManager.ProtectSave(document.PathName, backupCount, delegate { document.Save(); });
                // Stored under the path key and shown as LastSaveLocal on the next refresh.
                LastSuccessfulSaveLocal = DateTime.Now; _lastSaveByPath[key] = LastSuccessfulSaveLocal.Value;
                Logger.Info("Guardado correcto: " + document.Title + " · backups=" + backupCount);
                var savedMessage = report == null
                    ? L("Saved · native Revit recovery", "Guardado · recuperación nativa de Revit")
                    : (report.CleanupWarning
                        ? L("Saved; some backup files could not be rotated.", "Guardado; no se pudieron rotar algunas copias.")
                        : (LocalizationService.SavedCorrectly + " · " + report.RetainedCount + L(" previous versions", " versiones anteriores")));
                return SetStatus(SaveAttemptState.Saved, savedMessage, document);
            }
            catch (Exception ex) { Logger.Error("No se pudo proteger/guardar: " + document.Title, ex);
                // The message depends on the exception type: access denied, then IOException, then
                // a generic failure.
                string message = ex is UnauthorizedAccessException ? L("No permission to write the file or backup folder.", "Sin permiso para escribir el archivo o la carpeta de respaldos.") : ex is IOException ? L("The file is locked or changed during backup. Previous copies are retained.", "El archivo está bloqueado o cambió durante el respaldo. Se conservan las copias anteriores.") : L("Revit could not complete the save. Previous copies are retained.", "Revit no pudo completar el guardado. Se conservan las copias anteriores.");
                return SetStatus(SaveAttemptState.Error, message, document, ex.Message); }
            finally
            {
                // Runs on success or failure: forces a backup-folder rescan on the next refresh
                // and releases the reentry guard.
                _nextBackupScan.Remove(key);
                _saveInProgress = false;
            }
        }
        /// <summary>
        /// A document whose views cannot be listed is treated as having none, so it is left out of
        /// the open list.
        /// </summary>
        private static bool HasOpenViews(Document document) { try { return new UIDocument(document).GetOpenUIViews().Count > 0; } catch (Autodesk.Revit.Exceptions.ArgumentException) { return false; } catch (Autodesk.Revit.Exceptions.InvalidOperationException) { return false; } }
        /// <summary>
        /// The message becomes LastStatus and is stored under the document's key for later
        /// refreshes; the title is recorded only on Saved.
        /// </summary>
        private SaveAttemptResult SetStatus(SaveAttemptState state, string message, Document document, string details = "") { LastStatus = message; if (document != null) { if (state == SaveAttemptState.Saved) LastDocumentTitle = document.Title; if (_keys.TryGetValue(document, out string key)) _statuses[key] = message; } return SaveAttemptResult.Create(state, message, details); }
    }
}
