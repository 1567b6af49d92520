/*
 * Copies a local .rvt, .rte or .rfa file into a backup folder beside it before running a
 * caller-supplied save. Afterwards it deletes the numbered files the save added next to the source
 * and trims that file's copies to a retained count. Each copy name carries a 16-hex key hashed
 * from the source file name, plus a UTC stamp and a random nonce. OwnedSnapshots matches these
 * names to find one source's copies newest first, and ReadBackupInfo reuses the same folder, key
 * and stamp format to report on them. Cleanup failures only set a warning flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace AutoGuardadoRevit.Infrastructure
{
    /// <summary>
    /// Keeps dated copies of a local Revit file in a "FENDELOR BACKUPS" folder beside it, and
    /// removes the numbered backups Revit creates during the save.
    /// </summary>
    internal static class BackupManager
    {
        /// <summary>
        /// The order of steps matters here. The snapshot must be complete before save runs, and the
        /// numbered files are listed before save so only the ones it creates are removed. count is
        /// how many copies to keep. Validation, copy and save errors propagate to the caller, while
        /// cleanup errors only set CleanupWarning.
        /// </summary>
        internal static BackupSaveReport ProtectSave(string source, int count, Action save)
        {
            // A count outside 1 to 20 is rejected before any file is touched.
            if (count < 1 || count > 20) { throw new ArgumentOutOfRangeException("count"); }
            source = Path.GetFullPath(source);
            if (!File.Exists(source)) { throw new FileNotFoundException("The previous saved version is unavailable.", source); }
            string sourceDirectory = Path.GetDirectoryName(source), extension = Path.GetExtension(source);
            // The extension is compared case-insensitively, so a name like Plan.RFA is accepted.
            if (!string.Equals(extension, ".rvt", StringComparison.OrdinalIgnoreCase) && !string.Equals(extension, ".rte", StringComparison.OrdinalIgnoreCase) && !string.Equals(extension, ".rfa", StringComparison.OrdinalIgnoreCase)) { throw new InvalidOperationException("A local RVT, RTE or RFA file is required."); }
            string backup = GetBackupDirectory(source); Directory.CreateDirectory(backup);
            // The stamp sorts lexically in time order, and the 8-hex nonce separates two snapshots
            // taken in the same tick. The copy is written under a .tmp name, so a partial file
            // never carries the snapshot name.
            string key = SourceKey(source), snapshot = SnapshotPath(backup, source, key, extension, DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fffffff"), Guid.NewGuid().ToString("N").Substring(0,8)), temp = snapshot + ".tmp";
            // Numbered files present before the save are remembered so the later cleanup leaves
            // them alone.
            HashSet<string> existingNativeBackups = NativeBackups(sourceDirectory, Path.GetFileNameWithoutExtension(source), extension);
            try
            {
                // Length and write time are read before copying and checked again afterwards; any
                // difference means the file was written mid-copy, and the backup is abandoned with
                // an IOException.
                FileInfo start = new FileInfo(source); long length = start.Length; DateTime time = start.LastWriteTimeUtc;
                // ReadWrite and Delete sharing let the copy run while another process holds the
                // file open; CreateNew fails rather than overwriting an existing temp file.
                using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { input.CopyTo(output); output.Flush(true); if (output.Length != length) { throw new IOException("The source changed during backup."); } }
                FileInfo end = new FileInfo(source); if (end.Length != length || end.LastWriteTimeUtc != time) { throw new IOException("The source changed during backup."); }
                // The temp file gets its final name only after both checks pass; the finally block
                // removes the temp if any step threw.
                File.Move(temp, snapshot);
            }
            finally { if (File.Exists(temp)) { File.Delete(temp); } }
            // If save throws, no cleanup runs, the exception reaches the caller, and the snapshot
            // already written stays in place.
            save();
            bool warning = false; int retained = 0;
            try
            {
                // Only stem.NNNN.ext files that appeared during save are deleted; for Model.rvt,
                // Model.0007.rvt is removed only if it was absent beforehand.
                foreach (string stale in NativeBackups(sourceDirectory, Path.GetFileNameWithoutExtension(source), extension).Except(existingNativeBackups, StringComparer.OrdinalIgnoreCase)) { if (!TryDelete(stale)) { warning = true; } }
                List<FileInfo> owned = OwnedSnapshots(backup, key, extension); retained = owned.Count;
                // owned is newest first, so skipping count keeps the newest copies. With 5 copies
                // and count 3, two deletes are tried and retained ends at 3, or one higher for
                // each delete that fails.
                foreach (FileInfo old in owned.Skip(count)) { if (TryDelete(old.FullName)) { retained--; } else { warning = true; } }
            }
            catch (IOException) { warning = true; }
            catch (UnauthorizedAccessException) { warning = true; }
            return new BackupSaveReport { SnapshotPath=snapshot, RetainedCount=retained, CleanupWarning=warning };
        }
        /// <summary>
        /// Hashes only the upper-cased file name with SHA-256 and keeps the first 16 hex digits in
        /// lower case, so Model.rvt and MODEL.RVT share a key.
        /// </summary>
        private static string SourceKey(string source)
        {
            using (SHA256 hash=SHA256.Create()) { return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFileName(source).ToUpperInvariant()))).Replace("-", "").Substring(0,16).ToLowerInvariant(); }
        }
        private static string SnapshotPath(string directory, string source, string key, string extension, string stamp, string nonce)
        {
            string suffix="__fendelor_"+key+"_"+stamp+"_"+nonce+extension, stem=Path.GetFileNameWithoutExtension(source);
            // Caps the stem at 40 characters and at whatever keeps the path within 250. The suffix
            // is 64 characters for .rvt, so a 150-character folder leaves 250-150-1-64 = 35; if
            // the suffix alone is too long, the stem becomes empty.
            int maximum=Math.Min(stem.Length,Math.Min(40,Math.Max(0,250-directory.Length-1-suffix.Length)));
            // Never leave a trailing high surrogate when the path is at a limit.
            if (maximum>0 && char.IsHighSurrogate(stem[maximum-1])) { maximum--; }
            return Path.Combine(directory,stem.Substring(0,maximum)+suffix);
        }
        /// <summary>
        /// The folder sits beside the source, so all files in one directory share it and are told
        /// apart by key.
        /// </summary>
        internal static string GetBackupDirectory(string source) { return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(source)), "FENDELOR BACKUPS"); }
        /// <summary>
        /// IO and access errors are caught and set Unavailable; fields filled before the error keep
        /// their values.
        /// </summary>
        internal static BackupFolderInfo ReadBackupInfo(string source)
        {
            BackupFolderInfo info = new BackupFolderInfo { DirectoryPath = GetBackupDirectory(source) };
            try
            {
                info.FolderExists = Directory.Exists(info.DirectoryPath); if (!info.FolderExists) { return info; }
                List<FileInfo> copies = OwnedSnapshots(info.DirectoryPath, SourceKey(source), Path.GetExtension(source));
                info.CopyCount = copies.Count;
                // BackupManager emits yyyyMMdd_HHmmss_fffffff immediately before a unique nonce.
                DateTime latest;
                // copies[0] is the newest, so its stamp is the latest. With no copies, the empty
                // input fails to match and LatestCopyLocal stays null.
                Match stamp = Regex.Match(copies.Count == 0 ? "" : copies[0].Name, @"_(?<stamp>\d{8}_\d{6}_\d{7})_[0-9a-f]{8}\.[^.]+$", RegexOptions.IgnoreCase);
                string timestamp=stamp.Groups["stamp"].Value;
                // The stamp is parsed as UTC and shown in local time.
                if (copies.Count > 0 && DateTime.TryParseExact(timestamp, "yyyyMMdd_HHmmss_fffffff", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal, out latest)) { info.LatestCopyLocal = latest.ToLocalTime(); }
            }
            catch (IOException) { info.Unavailable = true; }
            catch (UnauthorizedAccessException) { info.Unavailable = true; }
            return info;
        }
        private static List<FileInfo> OwnedSnapshots(string directory, string key, string extension)
        {
            // The GetFiles glob is loose, so this pattern re-checks the exact layout: up to 40
            // stem characters, the key, the stamp, an 8-hex nonce and the source extension.
            Regex pattern=new Regex("^.{0,40}__fendelor_"+key+@"_(?<stamp>\d{8}_\d{6}_\d{7})_[0-9a-f]{8}"+Regex.Escape(extension)+"$", RegexOptions.IgnoreCase);
            // Sorting by stamp and then by full name, both ordinal and descending, puts the newest
            // first and breaks ties within one stamp by nonce.
            return new DirectoryInfo(directory).GetFiles("*__fendelor_"+key+"_*"+extension).Select(f=>new{File=f,Match=pattern.Match(f.Name)}).Where(f=>f.Match.Success).OrderByDescending(f=>f.Match.Groups["stamp"].Value, StringComparer.Ordinal).ThenByDescending(f=>f.File.Name, StringComparer.Ordinal).Select(f=>f.File).ToList();
        }
        private static HashSet<string> NativeBackups(string directory, string stem, string extension)
        {
            // Matches stem.NNNN.ext names with four or more digits in the source's own directory
            // only, not in subfolders.
            return new HashSet<string>(Directory.GetFiles(directory).Where(p=>Regex.IsMatch(Path.GetFileName(p), "^"+Regex.Escape(stem)+@"\.\d{4,}"+Regex.Escape(extension)+"$", RegexOptions.IgnoreCase)), StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Returns false on IO or access errors instead of throwing, so one locked file does not
        /// stop the rest of the cleanup.
        /// </summary>
        private static bool TryDelete(string path)
        {
            try { File.Delete(path); return true; } catch (IOException) { } catch (UnauthorizedAccessException) { } return false;
        }
    }
    /// <summary>
    /// Holds what ReadBackupInfo returns; CopyCount and LatestCopyLocal keep their defaults when
    /// the folder is missing.
    /// </summary>
    internal sealed class BackupFolderInfo
    {
        public string DirectoryPath { get; set; }
        public bool FolderExists { get; set; }
        public bool Unavailable { get; set; }
        public int CopyCount { get; set; }
        public DateTime? LatestCopyLocal { get; set; }
    }
    /// <summary>
    /// Holds what ProtectSave returns; RetainedCount can exceed the requested count when deletions
    /// fail.
    /// </summary>
    internal sealed class BackupSaveReport
    {
        public string SnapshotPath { get; set; }
        public int RetainedCount { get; set; }
        public bool CleanupWarning { get; set; }
    }
}
