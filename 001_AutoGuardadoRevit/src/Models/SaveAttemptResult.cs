/*
 * Outcome of one save or backup attempt. It can only be built through Create, which sets the
 * state, message and optional details; WasSaved and IsError simply test the state.
 */
namespace AutoGuardadoRevit.Models
{
    /// <summary>Resultado inmediato de un intento de guardado o copia de respaldo.</summary>
    public sealed class SaveAttemptResult
    {
        private SaveAttemptResult(SaveAttemptState state, string message)
        {
            State = state;
            Message = message;
        }

        public SaveAttemptState State { get; private set; }
        public string Message { get; private set; }
        /// <summary>
        /// Starts as an empty string, and Create then overwrites it with its argument, which may
        /// itself be null.
        /// </summary>
        public string Details { get; private set; } = "";
        public bool WasSaved { get { return State == SaveAttemptState.Saved; } }
        public bool IsError { get { return State == SaveAttemptState.Error; } }

        public static SaveAttemptResult Create(SaveAttemptState state, string message, string details = "")
        {
            return new SaveAttemptResult(state, message) { Details = details };
        }
    }
}
