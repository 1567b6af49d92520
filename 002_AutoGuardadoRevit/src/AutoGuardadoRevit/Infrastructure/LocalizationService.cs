/*
 * Holds a process-wide language flag that other code reads to choose English or Spanish text.
 */
namespace AutoGuardadoRevit.Infrastructure
{
    internal static class LocalizationService
    {
        public static bool IsEnglish { get; set; }
    }
}
