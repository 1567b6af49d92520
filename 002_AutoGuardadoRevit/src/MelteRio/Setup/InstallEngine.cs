/*
 * Installs, upgrades and removes per-year add-in files over two folder trees: a product root for
 * assemblies, receipt and maintenance program, and an add-in root for .addin manifests. `Install`
 * and `Uninstall` build a plan mapping each path to new bytes, or to null for deletion, and pass
 * it to `Apply`. `Apply` performs the plan, verifies each write by hash, runs the registration
 * hook and rolls everything back if anything throws. `CheckPath` confines every path to the roots
 * or the language file and refuses linked folders. The Installed.xml receipt records each year's
 * paths and SHA-256, which `Uninstall` checks before deleting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace MelteRio.Setup
{
    internal sealed class InstallEngine
    {
        /// <summary>
        /// Written into the receipt and passed to the registration hook.
        /// </summary>
        internal const string Version = "1.1.3";
        internal const string MaintenanceName = "FENDELOR_AutoSave_Mantenimiento.exe";
        /// <summary>
        /// Written into every generated manifest and the first test in `IsOwned`.
        /// </summary>
        internal const string AddinId = "A8F3B0C2-7D19-4E65-9F44-5B1C8A0D2E71";
        private readonly string root;
        private readonly string addinRoot;
        private readonly string languagePath;
        /// <summary>
        /// Returns the assembly bytes for a year; `Install` calls it once per selected year.
        /// </summary>
        private readonly Func<int, byte[]> payload;
        private readonly IInstallationRegistration registration;

        /// <summary>
        /// Both roots are canonicalised before comparison, so trailing separators or relative
        /// segments cannot make two equal folders look different.
        /// </summary>
        internal InstallEngine(string root, string addinRoot, Func<int, byte[]> payload,
            IInstallationRegistration registration = null, string languagePath = null)
        {
            this.root = Canonical(root);
            this.addinRoot = Canonical(addinRoot);
            this.payload = payload;
            // Rejects a product root equal to the add-in root, and either root being a bare drive
            // root, because later cleanup deletes and rewrites files directly under them.
            if (this.root == this.addinRoot || this.root == Path.GetPathRoot(this.root)
                || this.addinRoot == Path.GetPathRoot(this.addinRoot))
                throw new ArgumentException("Unsafe installation root.");
            this.registration = registration ?? new WindowsInstallationRegistration(null);
            // When no path is given, the language file defaults to Idioma.txt in an
            // AutoGuardadoRevit folder under the roaming application data folder.
            this.languagePath = Path.GetFullPath(languagePath ??
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "AutoGuardadoRevit", "Idioma.txt"));
        }

        /// <summary>
        /// Turns a path absolute and strips trailing separators, e.g. `C:\P\` becomes `C:\P`, so
        /// equality checks and the `root + separator` prefix test behave consistently.
        /// </summary>
        private static string Canonical(string path)
        {
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Produces the SHA-256 as 64 uppercase hex characters without dashes; the receipt and
        /// every hash comparison use this exact form.
        /// </summary>
        internal static string Digest(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
        }

        /// <summary>
        /// Throws unless the path is the language file or lies strictly inside one of the two
        /// roots, and unless no folder from the path up to that base, and not the file itself, is a
        /// junction or symbolic link.
        /// </summary>
        private void CheckPath(string path)
        {
            string full = Path.GetFullPath(path);
            // The language file is matched exactly and anchored at its own folder. Other paths
            // need the root plus a separator as prefix, so a sibling such as `C:\P2` never passes
            // for root `C:\P`.
            string authoritative = string.Equals(full, languagePath, StringComparison.OrdinalIgnoreCase)
                ? Path.GetDirectoryName(languagePath)
                : full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? root
                : full.StartsWith(addinRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? addinRoot
                : null;
            if (authoritative == null) throw new InvalidDataException(
                "Installation path outside the product folders: " + path);
            // Walks upward from the parent folder; folders that do not exist yet are skipped
            // because `Directory.Exists` is false.
            for (string current = Path.GetDirectoryName(full); !string.IsNullOrEmpty(current);
                current = Path.GetDirectoryName(current))
            {
                if (Directory.Exists(current)
                    && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException(
                        "Installation folders cannot use junctions or symbolic links: " + current);
                // The stop happens after the reparse test, so the authoritative folder itself is
                // checked too.
                if (string.Equals(Canonical(current), authoritative, StringComparison.OrdinalIgnoreCase)) break;
            }
            if (File.Exists(full) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Installation file cannot be a symbolic link: " + path);
        }

        /// <summary>
        /// Replaces a file's content in one step. The bytes go to a uniquely named temp file in the
        /// same folder and are then swapped in, so readers see either the old or the complete new
        /// file.
        /// </summary>
        private static void Atomic(string path, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // `Flush(true)` forces the data to disk before the swap.
                    output.Write(bytes, 0, bytes.Length); output.Flush(true);
                }
                // `File.Replace` needs an existing target, so new files are moved into place
                // instead; no backup copy is kept.
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// An entry belongs to this product if its AddInId matches, ignoring case. It also counts
        /// when both the exact class name and the vendor id match, covering entries written without
        /// the id. Missing elements are read as empty strings.
        /// </summary>
        internal static bool IsOwned(XElement entry)
        {
            string id = ((string)entry.Element("AddInId") ?? "").Trim();
            if (string.Equals(id, AddinId, StringComparison.OrdinalIgnoreCase)) return true;
            return string.Equals(((string)entry.Element("FullClassName") ?? "").Trim(),
                "AutoGuardadoRevit.App", StringComparison.Ordinal)
                && string.Equals(((string)entry.Element("VendorId") ?? "").Trim(),
                    "3DSA", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Scans every .addin file in the 2021–2027 year folders of the add-in root and strips
        /// owned entries. The result maps a file to its rewritten XML, or to null when no AddIn
        /// entry remains. Files without owned entries are left out.
        /// </summary>
        private Dictionary<string, byte[]> ManifestRemovalPlan()
        {
            Dictionary<string, byte[]> removals =
                new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            foreach (int year in Enumerable.Range(2021, 7))
            {
                string folder = Path.Combine(addinRoot, year.ToString());
                // The canonical manifest path is checked even when its year folder is absent, so a
                // linked add-in root is refused before any scanning.
                CheckPath(Path.Combine(folder, "AutoGuardadoRevit.addin"));
                if (!Directory.Exists(folder)) continue;
                foreach (string file in Directory.GetFiles(folder, "*.addin", SearchOption.TopDirectoryOnly))
                {
                    CheckPath(file);
                    XDocument document;
                    // Unparsable files are skipped unless their name starts with AutoGuardadoRevit
                    // or their text contains the add-in id; then installation stops instead of
                    // leaving a stale registration behind.
                    try { document = XDocument.Load(file, LoadOptions.PreserveWhitespace); }
                    catch (Exception ex)
                    {
                        if (Path.GetFileName(file).StartsWith("AutoGuardadoRevit", StringComparison.OrdinalIgnoreCase)
                            || File.ReadAllText(file).Contains(AddinId))
                            throw new InvalidDataException(
                                "Cannot safely migrate malformed AutoSave registration: " + file, ex);
                        continue;
                    }
                    List<XElement> owned = document.Descendants("AddIn").Where(IsOwned).ToList();
                    if (owned.Count == 0) continue;
                    foreach (XElement entry in owned) entry.Remove();
                    // `document.ToString()` serialises without an XML declaration, and the bytes
                    // are written as UTF-8.
                    removals[file] = document.Descendants("AddIn").Any()
                        ? Encoding.UTF8.GetBytes(document.ToString()) : null;
                }
            }
            return removals;
        }

        /// <summary>
        /// Lists the fixed assembly-side file names, matched ignoring case, that count as product
        /// binaries.
        /// </summary>
        private static bool IsBinary(string file)
        {
            return new[] { "AutoGuardadoRevit.dll", "AutoGuardadoRevit.pdb",
                "AutoGuardadoRevit.deps.json", "AutoGuardadoRevit.runtimeconfig.json",
                "AutoGuardadoRevit.dll.config" }
                .Contains(Path.GetFileName(file), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lazily yields old files to delete: setup executables, uninstaller files and receipts at
        /// the root, and binaries in year folders and their version-named subfolders. `CheckPath`
        /// runs as each item is produced, so a bad path throws during enumeration inside `Install`.
        /// </summary>
        private IEnumerable<string> OldProductFiles()
        {
            if (!Directory.Exists(root)) yield break;
            CheckPath(Path.Combine(root, MaintenanceName));
            // The pattern matches names such as FENDELOR_AutoSave_Setup_1.0.0.exe, unins000.dat,
            // Installed.xml and Installed_1.0.0.xml.
            foreach (string file in Directory.GetFiles(root, "*", SearchOption.TopDirectoryOnly))
                if (System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(file),
                    @"^(?:FENDELOR_AutoSave_Setup_\d+\.\d+\.\d+\.exe(?:\.config)?|unins\d{3}\.(?:exe|dat|msg)|Installed(?:_\d+\.\d+\.\d+)?\.xml)$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                { CheckPath(file); yield return file; }
            foreach (int year in Enumerable.Range(2021, 7))
            {
                string folder = Path.Combine(root, year.ToString());
                CheckPath(Path.Combine(folder, "AutoGuardadoRevit.dll"));
                if (!Directory.Exists(folder)) continue;
                foreach (string file in Directory.GetFiles(folder, "*", SearchOption.TopDirectoryOnly)
                    .Where(IsBinary)) { CheckPath(file); yield return file; }
                // Version subfolders are named like 1.0.2 or 1.0.2_beta; only their top-level
                // binary files are yielded, and other files stay.
                foreach (string legacyVersion in Directory.GetDirectories(folder, "*", SearchOption.TopDirectoryOnly)
                    .Where(f => System.Text.RegularExpressions.Regex.IsMatch(
                        Path.GetFileName(f), @"^\d+\.\d+\.\d+(?:_[A-Za-z0-9-]+)*$")))
                {
                    CheckPath(Path.Combine(legacyVersion, "AutoGuardadoRevit.dll"));
                    foreach (string file in Directory.GetFiles(legacyVersion, "*", SearchOption.TopDirectoryOnly)
                        .Where(IsBinary)) { CheckPath(file); yield return file; }
                }
            }
        }

        /// <summary>
        /// Builds and applies one plan for the selected years. Old manifest entries and product
        /// files are marked for deletion first, then overwritten by the new assembly, manifest,
        /// receipt, language file and maintenance program. Returns the installed assembly paths in
        /// ascending year order.
        /// </summary>
        internal List<string> Install(IEnumerable<int> versions, Action<int> progress, byte[] maintenanceExecutable = null, string languageCode = null)
        {
            // Duplicates are removed and years sorted, so {2024, 2022, 2024} installs 2022 then
            // 2024.
            int[] selected = versions.Distinct().OrderBy(v => v).ToArray();
            if (selected.Length == 0 || selected.Any(v => v < 2021 || v > 2027))
                throw new ArgumentException("Invalid Revit selection.");
            if (languageCode != null && languageCode != "en" && languageCode != "es")
                throw new ArgumentException("Invalid installation language.");
            Dictionary<int, byte[]> payloads = selected.ToDictionary(v => v, v => payload(v));
            // Every payload is fetched and checked before anything on disk changes; a null or
            // under-100-byte result aborts the whole install.
            if (payloads.Values.Any(v => v == null || v.Length < 100))
                throw new InvalidDataException("Missing or invalid installer payload.");
            var changes = ManifestRemovalPlan();
            var installed = new List<string>();
            // Later assignments win. Old files marked null here, including the existing dll and
            // Installed.xml, are replaced by the writes below instead of being deleted.
            foreach (string old in OldProductFiles()) changes[old] = null;
            XElement receipt = new XElement("AutoSaveInstallation", new XAttribute("Version", Version));
            if (languageCode != null)
            {
                receipt.SetAttributeValue("Language", languageCode);
                // The language file holds just the code, "en" or "es", with no newline.
                changes[languagePath] = Encoding.UTF8.GetBytes(languageCode);
            }
            foreach (int year in selected)
            {
                string dll = Path.Combine(root, year.ToString(), "AutoGuardadoRevit.dll");
                string manifest = Path.Combine(addinRoot, year.ToString(), "AutoGuardadoRevit.addin");
                CheckPath(dll); CheckPath(manifest);
                // This reads the manifest as it is on disk now. If it holds any entry the product
                // does not own, installation stops rather than overwriting that entry.
                if (File.Exists(manifest) && XDocument.Load(manifest).Descendants("AddIn")
                    .Any(e => !IsOwned(e)))
                    throw new InvalidDataException(
                        "The canonical AutoSave registration contains another add-in: " + manifest);
                // Overrides any deletion entry added for the same dll by `OldProductFiles`.
                changes[dll] = payloads[year];
                XDocument addin = new XDocument(new XElement("RevitAddIns",
                    new XElement("AddIn", new XAttribute("Type", "Application"),
                        new XElement("Name", "FENDELOR AutoSave"), new XElement("Assembly", dll),
                        new XElement("AddInId", AddinId),
                        new XElement("FullClassName", "AutoGuardadoRevit.App"),
                        new XElement("VendorId", "3DSA"), new XElement("VendorDescription", "FENDELOR ARCHITECTS"))));
                changes[manifest] = Encoding.UTF8.GetBytes(addin.ToString());
                installed.Add(dll);
                // The stored hash is what `Uninstall` later compares against the dll on disk.
                receipt.Add(new XElement("Revit", new XAttribute("Year", year), new XAttribute("Assembly", dll),
                    new XAttribute("Manifest", manifest), new XAttribute("SHA256", Digest(payloads[year]))));
            }
            changes[Path.Combine(root, "Installed.xml")] = Encoding.UTF8.GetBytes(receipt.ToString());
            if (maintenanceExecutable != null)
            {
                if (maintenanceExecutable.Length < 100) throw new InvalidDataException("Invalid maintenance executable.");
                changes[Path.Combine(root, MaintenanceName)] = maintenanceExecutable;
                // The config pins the maintenance executable to the .NET Framework 4.8 runtime.
                changes[Path.Combine(root, MaintenanceName + ".config")] =
                    Encoding.UTF8.GetBytes("<configuration><startup><supportedRuntime version=\"v4.0\" sku=\".NETFramework,Version=v4.8\"/></startup></configuration>");
            }
            // Registration runs inside `Apply` after all files are written, so a registration
            // failure also rolls the files back.
            Apply(changes, delegate { registration.Register(root,
                Path.Combine(root, MaintenanceName), Version); }, progress);
            RemoveEmptyProductFolders();
            return installed;
        }

        /// <summary>
        /// Applies a path-to-bytes plan, with null meaning delete, as one transaction. Paths are
        /// validated and the original bytes and registration state are captured first. Deletions
        /// run before writes. Each write is re-read and hash-checked. On any exception every
        /// touched path and the registration are restored, and the error is rethrown.
        /// </summary>
        private void Apply(Dictionary<string, byte[]> plan, Action register, Action<int> progress)
        {
            // All paths are checked before the first change, so a rejected path aborts with
            // nothing modified.
            foreach (string path in plan.Keys) CheckPath(path);
            object originalRegistration = registration.Capture(root);
            // Originals are held in memory; a path absent before the change maps to null, meaning
            // rollback deletes it.
            Dictionary<string, byte[]> originals = plan.Keys.ToDictionary(p => p,
                p => File.Exists(p) ? File.ReadAllBytes(p) : null, StringComparer.OrdinalIgnoreCase);
            var applied = new List<string>();
            try
            {
                var ordered = plan.Where(p => p.Value == null).Concat(plan.Where(p => p.Value != null)).ToList();
                int index = 0;
                foreach (var change in ordered)
                {
                    // The path is recorded before the change runs, so a half-finished change is
                    // also rolled back.
                    applied.Add(change.Key);
                    if (change.Value == null) { if (File.Exists(change.Key)) File.Delete(change.Key); }
                    else
                    {
                        Atomic(change.Key, change.Value);
                        if (Digest(File.ReadAllBytes(change.Key)) != Digest(change.Value))
                            throw new IOException("Installed file hash mismatch: " + change.Key);
                    }
                    // Files take 0–90%, and the last 10% follows registration. With 3 changes,
                    // progress reports 30, 60, 90, then 100.
                    if (progress != null) progress(++index * 90 / Math.Max(1, ordered.Count));
                }
                register();
                if (progress != null) progress(100);
            }
            catch (Exception error)
            {
                var restoreErrors = new List<Exception>();
                // Restores in reverse order of application, and keeps going after individual
                // failures so as many files as possible return to their original state.
                foreach (string path in applied.AsEnumerable().Reverse())
                {
                    try
                    {
                        if (originals[path] == null)
                        {
                            if (File.Exists(path)) File.Delete(path);
                        }
                        else if (!File.Exists(path)
                            || Digest(File.ReadAllBytes(path)) != Digest(originals[path]))
                            Atomic(path, originals[path]);
                    }
                    catch (Exception restoreError) { restoreErrors.Add(restoreError); }
                }
                try { registration.Restore(originalRegistration); }
                catch (Exception restoreError) { restoreErrors.Add(restoreError); }
                // If restoring also failed, the original error comes first in the
                // AggregateException, followed by each restore error.
                if (restoreErrors.Count > 0)
                    throw new AggregateException("Upgrade failed and some original files could not be restored.",
                        new[] { error }.Concat(restoreErrors));
                // A bare `throw` keeps the original exception and stack trace.
                throw;
            }
        }

        /// <summary>
        /// Deletes empty version subfolders, then each year folder under the product root that ends
        /// up empty. Non-recursive deletes mean folders with any remaining entry are kept.
        /// </summary>
        private void RemoveEmptyProductFolders()
        {
            foreach (int year in Enumerable.Range(2021, 7))
            {
                string folder = Path.Combine(root, year.ToString());
                if (!Directory.Exists(folder)) continue;
                foreach (string legacy in Directory.GetDirectories(folder).Where(f =>
                    System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(f),
                        @"^\d+\.\d+\.\d+(?:_[A-Za-z0-9-]+)*$")))
                {
                    CheckPath(Path.Combine(legacy, "AutoGuardadoRevit.dll"));
                    // Subfolders go first so that a year folder holding only empty version folders
                    // can be removed too.
                    if (!Directory.EnumerateFileSystemEntries(legacy).Any()) Directory.Delete(legacy, false);
                }
                if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder, false);
            }
        }

        /// <summary>
        /// Reports, in ascending order, each 2021–2027 year whose add-in folder has at least one
        /// .addin file with an owned entry. Unreadable files are ignored, and the loop stops at the
        /// first match so each year appears once.
        /// </summary>
        internal int[] InstalledYears()
        {
            var result = new List<int>();
            foreach (int year in Enumerable.Range(2021, 7))
            {
                string folder = Path.Combine(addinRoot, year.ToString());
                if (!Directory.Exists(folder)) continue;
                foreach (string file in Directory.GetFiles(folder, "*.addin"))
                {
                    try
                    {
                        if (XDocument.Load(file).Descendants("AddIn").Any(IsOwned))
                        {
                            result.Add(year); break;
                        }
                    }
                    catch { }
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Removes the selected years listed in the receipt. Receipt paths must match the expected
        /// locations, the dll hash must match the receipt, and the manifest's owned entries must
        /// point to that dll. Then the dll is deleted, owned manifest entries are removed, and the
        /// receipt is rewritten or deleted.
        /// </summary>
        internal void Uninstall(IEnumerable<int> versions, Action<int> progress)
        {
            int[] selected = versions.Distinct().ToArray();
            // Years are only range-checked here; selected years without a receipt entry are
            // silently skipped.
            if (selected.Length == 0 || selected.Any(v => v < 2021 || v > 2027)) throw new ArgumentException("Invalid Revit selection.");
            string receiptPath = Path.Combine(root, "Installed.xml");
            if (!File.Exists(receiptPath)) throw new FileNotFoundException("No current installation receipt.");
            XElement receipt = XElement.Load(receiptPath);
            var selectedEntries = receipt.Elements("Revit").Where(e => selected.Contains((int)e.Attribute("Year"))).ToList();
            var changes = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            foreach (XElement entry in selectedEntries)
            {
                int year = (int)entry.Attribute("Year");
                string expectedDll = Path.Combine(root, year.ToString(), "AutoGuardadoRevit.dll");
                string expectedManifest = Path.Combine(addinRoot, year.ToString(), "AutoGuardadoRevit.addin");
                // Paths recorded in the receipt must resolve to the canonical locations, so the
                // receipt cannot direct deletion elsewhere.
                if (!string.Equals(Path.GetFullPath((string)entry.Attribute("Assembly")), expectedDll, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(Path.GetFullPath((string)entry.Attribute("Manifest")), expectedManifest, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Receipt paths do not match the product installation.");
                // A missing dll is allowed; only an existing one whose hash differs from the
                // receipt stops the uninstall.
                if (File.Exists(expectedDll) && Digest(File.ReadAllBytes(expectedDll)) != (string)entry.Attribute("SHA256"))
                    throw new InvalidDataException("The installed binary was changed by another installation.");
                if (File.Exists(expectedManifest))
                {
                    XDocument addin = XDocument.Load(expectedManifest);
                    List<XElement> owned = addin.Descendants("AddIn").Where(IsOwned).ToList();
                    if (owned.Any(e => !string.Equals(Path.GetFullPath((string)e.Element("Assembly")), expectedDll, StringComparison.OrdinalIgnoreCase)))
                        throw new InvalidOperationException("Registration was changed by another installation.");
                    foreach (XElement registration in owned) registration.Remove();
                    // Foreign entries in the manifest are kept; the file is deleted only when no
                    // AddIn entry remains.
                    changes[expectedManifest] = addin.Descendants("AddIn").Any() ? Encoding.UTF8.GetBytes(addin.ToString()) : null;
                }
                changes[expectedDll] = null;
                entry.Remove();
            }
            // When years remain, the receipt is rewritten without the removed entries. Otherwise
            // it is deleted, and the product registration is removed within the same transaction.
            bool remaining = receipt.Elements("Revit").Any();
            changes[receiptPath] = remaining ? Encoding.UTF8.GetBytes(receipt.ToString()) : null;
            Apply(changes, delegate { if (!remaining) registration.Remove(root); }, progress);
            RemoveEmptyProductFolders();
        }
    }
}
