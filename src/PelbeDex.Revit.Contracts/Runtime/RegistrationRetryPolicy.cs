using System;

namespace PelbeDex.Revit.Contracts.Runtime
{
    /// <summary>
    /// Bounded exponential retry policy for relay registration failures.
    /// Key (<c>AccessKeyProblem</c>) failures are retried a bounded number of times before
    /// the plugin requires the user to correct the Key.
    /// </summary>
    public sealed class RegistrationRetryPolicy
    {
        /// <summary>
        /// Counts consecutive key rejections; the fifth one reports KeyRejected and stops automatic
        /// retries.
        /// </summary>
        public const int MaxKeyRejections = 5;

        private readonly TimeSpan _initialDelay;
        private readonly TimeSpan _maxDelay;

        public RegistrationRetryPolicy(TimeSpan initialDelay, TimeSpan maxDelay)
        {
            if (initialDelay <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(initialDelay), initialDelay, "Initial delay must be positive.");
            // An equal max is allowed and gives a constant delay.
            if (maxDelay < initialDelay) throw new ArgumentOutOfRangeException(nameof(maxDelay), maxDelay, "Max delay must not be shorter than the initial delay.");
            _initialDelay = initialDelay;
            _maxDelay = maxDelay;
            NextDelay = initialDelay;
        }

        /// <summary>The delay the reconnection loop should wait before the next attempt.</summary>
        public TimeSpan NextDelay { get; private set; }

        /// <summary>How many consecutive AccessKeyProblem failures have been observed.</summary>
        public int ConsecutiveKeyRejections { get; private set; }

        /// <summary>True once KeyRejected is reported and automatic retries are stopped until recovery.</summary>
        public bool AutomaticRetriesStopped { get; private set; }

        /// <summary>
        /// Records successful registration. Resets to the tightest retry profile.
        /// </summary>
        public PluginStateSnapshot RecordSuccess()
        {
            ConsecutiveKeyRejections = 0;
            AutomaticRetriesStopped = false;
            NextDelay = _initialDelay;
            return PluginStateSnapshot.Ready();
        }

        /// <summary>
        /// Records a registration failure. Returns the state the UI should display.
        /// Key failures are retried up to <see cref="MaxKeyRejections"/> times with exponential
        /// backoff; after that the plugin reports KeyRejected and stops retrying automatically.
        /// </summary>
        public PluginStateSnapshot RecordFailure(RegistrationFailureClassification classification, string detail)
        {
            if (classification == null) throw new ArgumentNullException(nameof(classification));

            if (!classification.IsAccessKeyProblem)
            {
                // Non-key failures leave the rejection count and NextDelay untouched, so an
                // earlier run of key rejections is still reported.
                return PluginStateSnapshot.ForFailure(classification.State, detail, ConsecutiveKeyRejections);
            }

            ConsecutiveKeyRejections++;
            // With the limit of 5, rejections one to four keep reporting Connecting.
            if (ConsecutiveKeyRejections < MaxKeyRejections)
            {
                // Keep reconnecting — the user may still correct the Key manually.
                return PluginStateSnapshot.Connecting(ConsecutiveKeyRejections);
            }

            AutomaticRetriesStopped = true;
            return PluginStateSnapshot.KeyRejected(ConsecutiveKeyRejections, detail);
        }

        /// <summary>
        /// Resets retry state for an explicit user-initiated retry (e.g. "Try again" button).
        /// </summary>
        public PluginStateSnapshot RetryNow()
        {
            ConsecutiveKeyRejections = 0;
            AutomaticRetriesStopped = false;
            // Zero makes the next ConsumeDelay return immediately; the one after that snaps back
            // up to the initial delay.
            NextDelay = TimeSpan.Zero;
            return PluginStateSnapshot.Connecting(0);
        }

        /// <summary>Computes the next delay (doubles the previous, capped at max) and returns the current one.</summary>
        public TimeSpan ConsumeDelay()
        {
            var current = NextDelay;
            // Doubling is floored at the initial delay, so a zero from RetryNow recovers. Example
            // with 2s initial and 30s max: 2, 4, 8, 16, 30, 30 seconds.
            NextDelay = TimeSpan.FromSeconds(Math.Min(_maxDelay.TotalSeconds, Math.Max(_initialDelay.TotalSeconds, current.TotalSeconds * 2.0)));
            return current;
        }
    }
}
