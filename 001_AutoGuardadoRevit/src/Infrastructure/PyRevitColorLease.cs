/*
 * Turns off pyRevit's [core] colorize_docs setting and records the prior value so Release can put
 * it back. Acquire saves a byte copy of the config and an XML receipt holding the previous value
 * and the config path. While the receipt is active, later Acquire calls reuse it, keeping the
 * first recorded value. Writes change only the span of the single matching value and go through a
 * temp file, aborting if the file's bytes changed since they were read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
namespace AutoGuardadoRevit.Infrastructure
{
    /// <summary>
    /// Persisted as the receipt; Active true means PreviousValue is still to be restored.
    /// </summary>
    [Serializable] public sealed class PyRevitLeaseRecord { public bool Active { get; set; } public string PreviousValue { get; set; } public string ConfigPath { get; set; } public string BackupPath { get; set; } }
    internal static class PyRevitColorLease
    {
        private static string ConfigPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"pyRevit","pyRevit_config.ini"); } }
        private static string ReceiptPath { get { return Path.Combine(AppPaths.SettingsDirectory,"pyRevit.TabColorLease.xml"); } }
        internal static bool Acquire() { return Acquire(ConfigPath,ReceiptPath); }
        internal static bool Release() { return Release(ConfigPath,ReceiptPath); }
        /// <summary>
        /// Returns false with no changes when the config is missing or lacks exactly one parseable
        /// colorize_docs under [core]. Throws when an active receipt names a different config path.
        /// </summary>
        internal static bool Acquire(string config,string receipt)
        {
            if (!File.Exists(config)) { return false; }
            byte[] original=File.ReadAllBytes(config); string text=Decode(original);
            string value; if (!TryValue(text,out value)) { return false; }
            PyRevitLeaseRecord record=Load(receipt);
            // Only the first acquisition writes a backup and a receipt; repeated calls keep the
            // original PreviousValue even though the key now reads false.
            if (record==null || !record.Active)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(receipt));
                string backup=receipt+"."+DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fffffff")+".ini";
                File.WriteAllBytes(backup,original);
                record=new PyRevitLeaseRecord { Active=true, PreviousValue=value, ConfigPath=Path.GetFullPath(config), BackupPath=backup };
                Save(receipt,record);
            }
            if (!string.Equals(record.ConfigPath,Path.GetFullPath(config),StringComparison.OrdinalIgnoreCase)) { throw new IOException("pyRevit color lease belongs to a different config path."); }
            // If the value is already false there is nothing to write, but the lease stays active.
            if (!IsEnabled(value)) { return true; }
            WriteConfig(config,original,Patch(text,"false"));
            Logger.Info("Prioridad de color FENDELOR: pyRevit colorize_docs=false; respaldo="+record.BackupPath);
            return true;
        }
        internal static bool Release(string config,string receipt)
        {
            PyRevitLeaseRecord record=Load(receipt);
            if (record==null || !record.Active) { return false; }
            if (!string.Equals(record.ConfigPath,Path.GetFullPath(config),StringComparison.OrdinalIgnoreCase)) { return false; }
            if (File.Exists(config))
            {
                byte[] bytes=File.ReadAllBytes(config); string text=Decode(bytes), current;
                // If the key was switched back to true meanwhile, it is left as is; either way the
                // receipt is then marked inactive.
                if (TryValue(text,out current) && !IsEnabled(current)) { WriteConfig(config,bytes,Patch(text,record.PreviousValue)); }
            }
            record.Active=false; Save(receipt,record);
            // Reports whether the recorded value was true, not whether a write happened.
            return IsEnabled(record.PreviousValue);
        }
        private static bool IsEnabled(string value) { return string.Equals(value.Trim(),"true",StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// With byte order mark detection on, a leading mark is removed from the text; WriteConfig
        /// adds it back when needed.
        /// </summary>
        private static string Decode(byte[] bytes) { using (StreamReader r=new StreamReader(new MemoryStream(bytes), Encoding.UTF8, true)) { return r.ReadToEnd(); } }
        internal static bool TryValue(string text,out string value)
        {
            var values=FindValues(text); value=null; if (values.Count!=1) { return false; }
            value=values[0].Item3; return bool.TryParse(value,out _);
        }
        /// <summary>
        /// Walks the file line by line, tracking whether the latest section header is [core],
        /// case-insensitive. It returns the absolute offset, length and text of each colorize_docs
        /// value and allows a trailing ; or # comment. For "[core]\ncolorize_docs = True" the tuple
        /// is (23, 4, "True").
        /// </summary>
        private static List<Tuple<int,int,string>> FindValues(string text)
        {
            var values=new List<Tuple<int,int,string>>(); bool core=false;
            foreach (Match line in Regex.Matches(text,@"[^\r\n]+"))
            {
                var section=Regex.Match(line.Value,@"^\s*\[([^\]]+)\]");
                if (section.Success) { core=string.Equals(section.Groups[1].Value.Trim(),"core",StringComparison.OrdinalIgnoreCase); continue; }
                if (!core) { continue; }
                var match=Regex.Match(line.Value,@"^\s*colorize_docs\s*=\s*(?<value>true|false)(?=\s*(?:[;#].*)?$)",RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    var value=match.Groups["value"]; values.Add(Tuple.Create(line.Index+value.Index,value.Length,value.Value));
                }
            }
            return values;
        }
        internal static string Patch(string text,string value)
        {
            var values=FindValues(text); if (values.Count!=1) { throw new IOException("Expected exactly one pyRevit [core] colorize_docs key."); }
            // Splices the new value over exactly that span, so spacing, comments and line endings
            // around it are kept.
            var current=values[0]; return text.Substring(0,current.Item1)+value+text.Substring(current.Item1+current.Item2);
        }
        private static void WriteConfig(string path,byte[] expected,string text)
        {
            // expected holds the bytes read earlier; any difference means another writer changed
            // the file, so nothing is written.
            byte[] current=File.ReadAllBytes(path); if (!expected.SequenceEqual(current)) { throw new IOException("pyRevit config changed concurrently; retry later."); }
            // Keeps the UTF-8 byte order mark only if the original bytes began with one.
            bool bom=expected.Length>=3 && expected[0]==239 && expected[1]==187 && expected[2]==191;
            // File.Replace swaps the temp file in for the config; the finally block deletes the
            // temp only if it is still there after a failure.
            string temp=path+".fendelor."+Guid.NewGuid().ToString("N")+".tmp"; try { File.WriteAllText(temp,text,new UTF8Encoding(bom)); File.Replace(temp,path,null); }
            finally { if (File.Exists(temp)) { File.Delete(temp); } }
        }
        private static PyRevitLeaseRecord Load(string path)
        {
            if (!File.Exists(path)) { return null; }
            using (var stream=File.OpenRead(path)) { return (PyRevitLeaseRecord)new XmlSerializer(typeof(PyRevitLeaseRecord)).Deserialize(stream); }
        }
        private static void Save(string path,PyRevitLeaseRecord record)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)); string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
            // File.Replace needs an existing target, so the first save moves the temp file into
            // place instead.
            try { using (var stream=File.Create(temp)) { new XmlSerializer(typeof(PyRevitLeaseRecord)).Serialize(stream,record); } if (File.Exists(path)) { File.Replace(temp,path,null); } else { File.Move(temp,path); } }
            finally { if (File.Exists(temp)) { File.Delete(temp); } }
        }
    }
}
