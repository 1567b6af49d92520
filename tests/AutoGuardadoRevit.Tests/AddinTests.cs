using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.UI;
using AutoGuardadoRevit.Infrastructure;
using AutoGuardadoRevit.Models;
using PyRevitLabs.PyRevit.Runtime;
using Xunit;

namespace AutoGuardadoRevit.Tests
{
    public class BackupTests : IDisposable
    {
        readonly string _dir = Directory.CreateTempSubdirectory("fendelor").FullName;
        public void Dispose() { Directory.Delete(_dir, true); }

        string Model(string name)
        {
            string path = Path.Combine(_dir, name); File.WriteAllText(path, "v1"); return path;
        }

        static string[] Snapshots(string model) { return Directory.GetFiles(BackupManager.GetBackupDirectory(model)); }

        [Fact]
        public void ProtectSaveKeepsTheNewestSnapshotsAndDropsOnlyTheNativeBackupsItsSaveMade()
        {
            // A native backup that existed before any protected save must survive.
            string model = Model("Tower.rvt"), older = Path.Combine(_dir, "Tower.0001.rvt");
            File.WriteAllText(older, "older");
            // Each save writes the model and a native backup Tower.000N.rvt that ProtectSave is
            // expected to remove.
            for (int save = 2; save <= 4; save++)
            {
                BackupSaveReport report = BackupManager.ProtectSave(model, 2, () =>
                {
                    File.WriteAllText(model, "v" + save);
                    File.WriteAllText(Path.Combine(_dir, "Tower.000" + save + ".rvt"), "native");
                });
                // The copy is taken before the save runs: save 2 keeps 1 copy, then saves 3 and 4
                // keep 2 each.
                Assert.Equal(Math.Min(save - 1, 2), report.RetainedCount);
            }
            // With a limit of 2, v1 is dropped and the copies made before saves 3 and 4 (v2, v3)
            // remain.
            Assert.Equal(new[] { "v2", "v3" }, Snapshots(model).Select(File.ReadAllText).OrderBy(t => t));
            Assert.Equal(new[] { older }, Directory.GetFiles(_dir, "Tower.0*.rvt"));
            BackupFolderInfo info = BackupManager.ReadBackupInfo(model);
            Assert.Equal(2, info.CopyCount);
            // LatestCopyLocal is local time, so it must fall within the last minute.
            Assert.InRange(info.LatestCopyLocal.Value, DateTime.Now.AddMinutes(-1), DateTime.Now);
        }

        [Fact]
        public void AFailedSaveLeavesTheFileAndItsSnapshot()
        {
            string model = Model("Tower.rfa");
            Assert.Throws<IOException>(() => BackupManager.ProtectSave(model, 1, () => throw new IOException("locked")));
            Assert.Equal("v1", File.ReadAllText(model));
            // The snapshot taken before the failed save stays on disk.
            Assert.Equal("v1", File.ReadAllText(Assert.Single(Snapshots(model))));
        }

        [Fact]
        public void ProtectSaveRefusesOtherFilesAndCountsBeforeCopying()
        {
            Assert.Throws<InvalidOperationException>(() => BackupManager.ProtectSave(Model("notes.txt"), 1, () => { }));
            // 21 is above the accepted backup count.
            Assert.Throws<ArgumentOutOfRangeException>(() => BackupManager.ProtectSave(Model("Tower.rvt"), 21, () => { }));
            // Both checks run before any backup folder is created.
            Assert.False(Directory.Exists(BackupManager.GetBackupDirectory(Path.Combine(_dir, "Tower.rvt"))));
        }
    }

    public class SettingsTests : IDisposable
    {
        // .NET gives an empty AppData path for a folder that does not exist, so it is created first.
        readonly string _home = Directory.CreateTempSubdirectory("fendelor-home").FullName;
        /// <summary>
        /// On Unix .NET takes ApplicationData from XDG_CONFIG_HOME, so settings land in the
        /// temporary folder.
        /// </summary>
        public SettingsTests() { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _home); }
        public void Dispose() { Directory.Delete(_home, true); }

        [Fact]
        public void UpdateWritesTheFileAndKeepsSessionKeysInMemoryOnly()
        {
            var service = new SettingsService();
            AutoSaveSettings settings = service.GetSnapshot();
            settings.IntervalMinutes = 12;
            settings.Documents.Add(new DocumentSavePreference { Key = "file:C:\\A.RVT", BackupCount = 4 });
            // Session keys stay in memory and are not written: the snapshot has 2 entries, a fresh
            // service reads 1.
            settings.Documents.Add(new DocumentSavePreference { Key = "session:1", Enabled = false });
            service.Update(settings);
            Assert.Equal(2, service.GetSnapshot().Documents.Count);
            AutoSaveSettings reloaded = new SettingsService().GetSnapshot();
            Assert.Equal(12, reloaded.IntervalMinutes);
            Assert.Equal(4, Assert.Single(reloaded.Documents).BackupCount);
        }

        [Fact]
        public void AnUnreadableFileGivesDefaults()
        {
            Directory.CreateDirectory(AppPaths.SettingsDirectory);
            // Truncated XML falls back to defaults, whose interval is 5.
            File.WriteAllText(AppPaths.SettingsFile, "<AutoSaveSettings><IntervalMinutes>x");
            Assert.Equal(5, new SettingsService().GetSnapshot().IntervalMinutes);
        }

        [Fact]
        public void NormalizeClampsAndKeepsTheLastEntryPerKey()
        {
            // 500 clamps to 240 and 0 rises to 1. Of the two "a" entries only the last is kept,
            // and its 35 clamps to 20. The empty key is dropped.
            var settings = new AutoSaveSettings { IntervalMinutes = 500, BackupCount = 0 };
            settings.Documents.AddRange(new[] { new DocumentSavePreference { Key = "a", BackupCount = 3 }, new DocumentSavePreference { Key = "a", BackupCount = 35 }, new DocumentSavePreference { Key = "" } });
            settings.Normalize();
            Assert.Equal(240, settings.IntervalMinutes);
            Assert.Equal(1, settings.BackupCount);
            Assert.Equal(20, Assert.Single(settings.Documents).BackupCount);
        }
    }

    public class TabTests : IDisposable
    {
        readonly string _dir = Directory.CreateTempSubdirectory("fendelor-tabs").FullName;
        public void Dispose() { Directory.Delete(_dir, true); }

        [Fact]
        public void ResolveTakesTheCustomListThenThePersonalSlotThenThePreset()
        {
            var slot = new CustomTabPalette { Id = "Custom1", Colors = Enumerable.Repeat("#112233", 9).ToList() };
            // A non-empty personal colour wins over the slot and is upper-cased.
            Assert.Equal(new[] { "#ABCDEF" }, TabPalettes.Resolve("Custom1", "#abcdef", new[] { slot }));
            // With no personal colour, the custom slot's list is used.
            Assert.Equal("#112233", TabPalettes.Resolve("Custom1", "", new[] { slot })[0]);
            // A preset name is resolved without the slots.
            Assert.Equal("#630820", TabPalettes.Resolve("Rose", "", new[] { slot })[0]);
            // G is not a hex digit.
            Assert.False(TabPalettes.TryParse("#12345G", out _));
        }

        sealed class Tab { public long Document; public bool IsSelected { get; set; } }

        sealed class Pane
        {
            public List<object> Children { get; } = new List<object>();
            // Like the host, a move drops the selection.
            public void MoveChild(int from, int to)
            {
                object item = Children[from]; Children.RemoveAt(from); Children.Insert(to, item);
                foreach (Tab tab in Children) tab.IsSelected = false;
            }
        }

        [Fact]
        public void OrganizePaneGroupsTabsByDocumentAndKeepsTheSelection()
        {
            var pane = new Pane();
            Tab a1 = new Tab { Document = 1 }, free = new Tab(), b = new Tab { Document = 2, IsSelected = true }, a2 = new Tab { Document = 1 };
            pane.Children.AddRange(new object[] { a1, free, b, a2 });
            // One move puts a2 before b. The tab with no document (0) stays where it was.
            Assert.Equal(1, TabOrganizer.OrganizePane(pane, t => ((Tab)t).Document));
            Assert.Equal(new object[] { a1, free, a2, b }, pane.Children);
            // The selection comes back even though Pane.MoveChild clears it.
            Assert.True(b.IsSelected);
            // An object without this pane shape is refused.
            Assert.Throws<NotSupportedException>(() => TabOrganizer.OrganizePane(new object(), t => 0));
        }

        [Fact]
        public void PyRevitLeaseTurnsColoringOffAndGivesItBack()
        {
            string config = Path.Combine(_dir, "pyRevit_config.ini"), receipt = Path.Combine(_dir, "lease", "lease.xml");
            // Only the [core] key belongs to the lease; the other section and the trailing comment
            // must come through untouched.
            string original = "[core]\ncolorize_docs = True ; mine\n[other]\ncolorize_docs = true\n";
            File.WriteAllText(config, original);
            Assert.True(PyRevitColorLease.Acquire(config, receipt));
            // A second Acquire also succeeds and changes nothing more.
            Assert.True(PyRevitColorLease.Acquire(config, receipt));
            // Replace changes only the capitalised True, so this checks that the [other] value
            // stays lowercase true.
            Assert.Equal(original.Replace("True", "false"), File.ReadAllText(config));
            Assert.True(PyRevitColorLease.Release(config, receipt));
            // Release restores the exact original text, comment included.
            Assert.Equal(original, File.ReadAllText(config));
        }

        [Fact]
        public void PyRevitLeaseReleaseLeavesAUsersLaterTrueAlone()
        {
            string config = Path.Combine(_dir, "pyRevit_config.ini"), receipt = Path.Combine(_dir, "lease.xml");
            File.WriteAllText(config, "[core]\ncolorize_docs = false\n");
            Assert.True(PyRevitColorLease.Acquire(config, receipt));
            File.WriteAllText(config, "[core]\ncolorize_docs = true\n");
            // The user turned colouring on after the lease, so Release reports false and keeps the
            // user's value.
            Assert.False(PyRevitColorLease.Release(config, receipt));
            Assert.Equal("[core]\ncolorize_docs = true\n", File.ReadAllText(config));
        }

        [Fact]
        public void GuardStopsAnotherColorizerResumesItAndReportsOneThatKeepsRunning()
        {
            // The fake's state is static, so the test sets it before starting.
            DocumentTabEventUtils.IsUpdatingDocumentTabs = true;
            int releases = 0;
            // The second delegate answers false on its first call and true after that.
            using (var guard = new TabColorizerGuard(() => true, () => ++releases > 1, () => new[] { typeof(DocumentTabEventUtils).Assembly }))
            {
                Assert.True(guard.Enforce(true, null));
                Assert.False(DocumentTabEventUtils.IsUpdatingDocumentTabs);
                // A refused release keeps the colouriser paused until a later release succeeds.
                Assert.True(guard.Enforce(false, new UIApplication(null)));
                Assert.False(DocumentTabEventUtils.IsUpdatingDocumentTabs);
                Assert.True(guard.Enforce(true, null));
                Assert.True(guard.Enforce(false, new UIApplication(null)));
                // The successful release starts the colouriser again.
                Assert.True(DocumentTabEventUtils.IsUpdatingDocumentTabs);
                DocumentTabEventUtils.IgnoresStop = true;
                // Stop now has no effect, so Enforce reports a colouriser that keeps running.
                Assert.False(guard.Enforce(true, null));
            }
        }

        /// <summary>
        /// The content is trimmed and compared without case. Unknown or missing content uses the
        /// fallback, and an unsupported fallback such as "fr" gives "es".
        /// </summary>
        [Theory]
        [InlineData("English", "es", "en")]
        [InlineData(" spanish\n", "en", "es")]
        [InlineData("klingon", "EN", "en")]
        [InlineData(null, "fr", "es")]
        public void LanguagePreferenceReadsTheFileThenTheFallback(string content, string fallback, string expected)
        {
            string path = Path.Combine(_dir, "Idioma.txt");
            if (content != null) File.WriteAllText(path, content);
            Assert.Equal(expected, LanguagePreference.Read(path, fallback));
        }
    }
}

namespace PyRevitLabs.PyRevit.Runtime
{
    // Shaped like the other colouriser that TabColorizerGuard looks for by name.
    public static class DocumentTabEventUtils
    {
        public static bool IsUpdatingDocumentTabs { get; set; }
        public static bool IgnoresStop;
        /// <summary>
        /// IgnoresStop imitates a colouriser that keeps running after a stop request.
        /// </summary>
        public static void StopGroupingDocumentTabs() { if (!IgnoresStop) IsUpdatingDocumentTabs = false; }
        public static void StartGroupingDocumentTabs(UIApplication application) { IsUpdatingDocumentTabs = true; }
    }
}
