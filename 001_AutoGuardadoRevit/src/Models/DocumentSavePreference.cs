using System;
namespace AutoGuardadoRevit.Models { [Serializable] public sealed class DocumentSavePreference { public string Key { get; set; } public bool Enabled { get; set; } = true; public int BackupCount { get; set; } = 1; public DocumentSavePreference Clone(){return new DocumentSavePreference{Key=Key,Enabled=Enabled,BackupCount=BackupCount};}} }
