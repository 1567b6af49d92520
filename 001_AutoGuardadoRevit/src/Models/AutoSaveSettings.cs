/*
 * Holds the user's autosave options and per-document overrides. It offers a lookup that falls back
 * to the global defaults, a deep copy, and a Normalize pass that clamps values into range and
 * removes bad or duplicate entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace AutoGuardadoRevit.Models { [Serializable] public sealed class AutoSaveSettings {
    public bool Enabled { get; set; } = true; public int IntervalMinutes { get; set; } = 5;
    public bool ProjectsEnabled { get; set; } = true; public bool FamiliesEnabled { get; set; } = true;
    public bool ColorTabs { get; set; } = true; public TabColorOptions TabColors { get; set; } = new TabColorOptions();
    public int BackupCount { get; set; } = 1;
    public List<DocumentSavePreference> Documents { get; set; } = new List<DocumentSavePreference>();
    /// <summary>
    /// Returns the stored preference for the key, or builds one from the project or family default
    /// and the global backup count; that new preference is not added to Documents.
    /// </summary>
    public DocumentSavePreference ForDocument(string key,bool family){var p=Documents.FirstOrDefault(x=>x.Key==key);if(p==null){p=new DocumentSavePreference{Key=key,Enabled=family?FamiliesEnabled:ProjectsEnabled,BackupCount=BackupCount};}return p;}
    public AutoSaveSettings Clone() { return new AutoSaveSettings { Enabled = Enabled, IntervalMinutes = IntervalMinutes, ProjectsEnabled = ProjectsEnabled, FamiliesEnabled = FamiliesEnabled, ColorTabs = ColorTabs, TabColors = (TabColors ?? new TabColorOptions()).Clone(), BackupCount = BackupCount, Documents = Documents.Select(p => p.Clone()).ToList() }; }

    public void Normalize()
    {
        TabColors = TabColors ?? new TabColorOptions();
        TabColors.Normalize();
        BackupCount = Math.Max(1, Math.Min(20, BackupCount));
        // Drops null or keyless entries, and for duplicate keys the last one wins, so afterwards
        // Documents holds at most one entry per key.
        Documents = (Documents ?? new List<DocumentSavePreference>())
            .Where(p => p != null && !string.IsNullOrEmpty(p.Key))
            .GroupBy(p => p.Key)
            .Select(g => g.Last())
            .ToList();
        foreach (var document in Documents) document.BackupCount = Math.Max(1, Math.Min(20, document.BackupCount));
        // Keeps the interval within 1 to 240 minutes; for example 0 becomes 1 and 300 becomes 240.
        if (IntervalMinutes < 1) IntervalMinutes = 1;
        if (IntervalMinutes > 240) IntervalMinutes = 240;
    }
} }
