/*
 * Reads a language file and returns en for en or english, or es for es, spanish or espanol, after
 * trimming and lower-casing. Any other content, or no file, falls back, and only a fallback of en
 * yields English.
 */
using System;
using System.IO;

namespace AutoGuardadoRevit.Infrastructure
{
    internal static class LanguagePreference
    {
        internal static string Read(string path, string fallback)
        {
            if (File.Exists(path))
            {
                string code=File.ReadAllText(path).Trim().ToLowerInvariant();
                if (code=="en" || code=="english") { return "en"; }
                if (code=="es" || code=="spanish" || code=="espanol") { return "es"; }
            }
            return string.Equals(fallback, "en", StringComparison.OrdinalIgnoreCase) ? "en" : "es";
        }
    }
}
