/*
 * Possible outcomes of one save attempt, from success to error.
 */
namespace AutoGuardadoRevit.Models
{
    public enum SaveAttemptState
    {
        Saved,
        NoDocument,
        NoChanges,
        UnsavedDocument,
        ReadOnly,
        Busy,
        AlreadySaving,
        Error
    }
}
