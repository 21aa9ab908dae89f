using System.Collections.Generic;

namespace ALIVE.Server.Runtime
{
    // Public result of ServerRuntime.ExecuteEffects(). Ran tells whether the
    // request ran; Refusal carries the diagnostic id when it did not.
    public sealed class EffectOutcome
    {
        public bool Ran { get; }
        public string Refusal { get; }

        // Diagnostic ids of components that were validated but skipped.
        public IReadOnlyList<string> Skipped { get; }

        /// <summary>
        /// Internal, so outcomes are built only inside this assembly; the skipped list is stored as
        /// the reference passed in.
        /// </summary>
        internal EffectOutcome(bool ran, string refusal, IReadOnlyList<string> skipped)
        {
            Ran = ran;
            Refusal = refusal;
            Skipped = skipped;
        }
    }
}
