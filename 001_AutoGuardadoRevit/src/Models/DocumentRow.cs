/*
 * Bindable row for one open document in the settings list. It copies the state of an
 * OpenDocumentInfo and turns it into localized labels and hints for the view. Enabled and
 * BackupCount raise their own change notifications, while Refresh raises one with an empty
 * property name so bindings reread every property.
 */
using System; using System.ComponentModel; using AutoGuardadoRevit.Infrastructure;
namespace AutoGuardadoRevit.Models { internal sealed class DocumentRow : INotifyPropertyChanged {
    bool _enabled; int _backupCount;
    public string Key {get;set;} public string SessionKey {get;set;} public string Title{get;set;} public string Path{get;set;} public string Status{get;set;} public string Color{get;set;} public bool IsFamily{get;set;}
    public bool LocalBackupSupported {get;set;} public string BackupDirectory {get;set;} public bool BackupFolderExists {get;set;} public bool BackupInfoUnavailable {get;set;} public int BackupCopies {get;set;}
    public DateTime? LastSaveLocal {get;set;} public DateTime? LastBackupLocal {get;set;}
    /// <summary>
    /// True only when the file sits in a location with local backups, whose folder exists, could be
    /// read and holds at least one copy; OpenBackupsHint then shows the folder path instead of a
    /// message.
    /// </summary>
    public bool CanOpenBackups { get { return LocalBackupSupported && BackupFolderExists && !BackupInfoUnavailable && BackupCopies > 0; } }
    public string OpenBackupsLabel { get { return LocalizationService.IsEnglish ? "Open backups" : "Abrir respaldos"; } }
    public string OpenBackupsHint { get { return CanOpenBackups ? BackupDirectory : LocalizationService.IsEnglish ? "Available after this file has a backup in its current location." : "Disponible cuando este archivo tenga respaldos en su ubicación actual."; } }
    /// <summary>
    /// The date uses the shared localization format, and a missing value means no save has been
    /// recorded for this row in the current session.
    /// </summary>
    public string SaveInfo { get { return (LocalizationService.IsEnglish ? "Last FENDELOR save: " : "Último guardado de FENDELOR: ") + (LastSaveLocal.HasValue ? LastSaveLocal.Value.ToString(LocalizationService.DateTimeFormat) : LocalizationService.IsEnglish ? "not yet this session" : "ninguno en esta sesión"); } }
    /// <summary>
    /// The checks run in order and the first failing one picks the message: no path, backups not
    /// handled locally, folder unreadable, then no copies. Otherwise it yields for example "Copies:
    /// 3 · Latest: " followed by the formatted date, or just the count when no backup date is
    /// known.
    /// </summary>
    public string BackupInfo { get { var en = LocalizationService.IsEnglish; if (string.IsNullOrEmpty(Path)) return en ? "Save the file to a location first." : "Guarda primero el archivo en una ubicación."; if (!LocalBackupSupported) return en ? "Backups managed by Revit." : "Respaldos gestionados por Revit."; if (BackupInfoUnavailable) return en ? "Backups folder unavailable." : "Carpeta de respaldos no disponible."; if (BackupCopies == 0) return en ? "No backups in this location yet." : "Sin respaldos en esta ubicación todavía."; return (en ? "Copies: " : "Copias: ") + BackupCopies + (LastBackupLocal.HasValue ? (en ? " · Latest: " : " · Última: ") + LastBackupLocal.Value.ToString(LocalizationService.DateTimeFormat) : ""); } }
    public string BackupHint { get { return LocalizationService.IsEnglish ? "Previous versions to keep · 1 to 20" : "Versiones anteriores que conservar · 1 a 20"; } }
    public string ToggleHint { get { return LocalizationService.IsEnglish ? "Include this file in autosave" : "Incluir este archivo en el autoguardado"; } }
    /// <summary>
    /// Overwrites every display field but leaves Enabled and BackupCount as they were. The empty
    /// property name tells bindings that all properties changed, which also refreshes the computed
    /// labels.
    /// </summary>
    public void Refresh(OpenDocumentInfo info) { Key=info.Key;SessionKey=info.SessionKey;Title=info.Title;Path=info.Path;Status=info.Status;Color=info.Color;IsFamily=info.IsFamily;LocalBackupSupported=info.LocalBackupSupported;BackupDirectory=info.BackupDirectory;BackupFolderExists=info.BackupFolderExists;BackupInfoUnavailable=info.BackupInfoUnavailable;BackupCopies=info.BackupCopies;LastSaveLocal=info.LastSaveLocal;LastBackupLocal=info.LastBackupLocal; if(PropertyChanged!=null)PropertyChanged(this,new PropertyChangedEventArgs("")); }
    public bool Enabled { get { return _enabled; } set { _enabled = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Enabled")); } }
    /// <summary>
    /// Values outside 1 to 20 throw instead of being clamped, unlike AutoSaveSettings.Normalize,
    /// which clamps stored preferences into the same range.
    /// </summary>
    public int BackupCount { get { return _backupCount; } set { if(value<1||value>20) throw new ArgumentOutOfRangeException("BackupCount");_backupCount=value; if(PropertyChanged!=null)PropertyChanged(this,new PropertyChangedEventArgs("BackupCount")); } }
    public event PropertyChangedEventHandler PropertyChanged;
} }
